/*
 * Stores a time of day as 24-hour Hours and Minutes, parses it from strings such as "1:30 PM" or
 * "13:30", and renders it back in 12-hour form with AM/PM. Parsing converts to 24-hour values and
 * the display properties convert back, so ToString of an Eta built from "1:30 PM" yields "01:30
 * PM".
 */
using System;
using System.Linq;

namespace DraviLin.Model
{
    public class Eta
    {
        public int Hours { get; set; }
        public int Minutes { get; set; }

        public Eta()
        {
            Hours = Minutes = 0;
        }

        public Eta(string eta)
        {
            Hours = Minutes = 0;
            SetTime(eta);
        }

        public Eta(int hours, int minutes)
        {
            Hours = hours;
            Minutes = minutes;
        }

        /// <summary>
        /// Set the hours and minutes expecting a string of format H:mm or HH:mm
        /// </summary>
        /// <param name="eta"></param>
        public void SetTime(string eta)
        {
            // Null or empty input leaves Hours and Minutes unchanged, which is zero when called
            // from the string constructor.
            if (string.IsNullOrEmpty(eta))
            {
                return;
            }

            int position = eta.IndexOf(':');
            int hours;
            // Hours come from the text before the first colon and minutes from the two characters
            // after it. A failed TryParse leaves that part at 0.
            Int32.TryParse(eta.Substring(0, position), out hours);
            int minutes;
            Int32.TryParse(eta.Substring(position + 1, 2), out minutes);

            //check and parse am/pm
            if (eta.Contains("PM") && hours < 12)
            {
                hours = hours + 12;
            }
            else if (eta.Contains("AM") && hours == 12)
            {
                hours = 0;
            }

            Hours = hours;
            Minutes = minutes;
        }

        public string DisplayHours
        {
            get
            {
                // Examples: 9 shows as "09", 13 as "01", and 0 as "12".
                if (Hours >= 1 && Hours <= 12)
                {
                    return Hours.ToString().PadLeft(2, '0');
                }
                else if (Hours == 0)
                {
                    return "12";
                }

                //anything else return pm
                return (Hours - 12).ToString().PadLeft(2, '0');
            }
        }

        public string DisplayMinutes
        {
            get
            {
                return Minutes.ToString().PadLeft(2, '0');
            }
        }

        public string AmPm
        {
            get
            {
                if (Hours < 12)
                {
                    return "AM";
                }
                return "PM";
            }
        }

        public override string ToString()
        {
            try
            {
                return DisplayHours + ":" + DisplayMinutes + " " + AmPm;
            }
            catch (Exception)
            {
                return "";
            }
           
        }
    }

    
}
