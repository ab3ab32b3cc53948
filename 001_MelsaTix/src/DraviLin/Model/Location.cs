/*
 * Describes a stop: name, address, contact, scheduled and actual times, coordinates and a business
 * type code, with display helpers for address blocks and manifest columns. String fields default
 * to "" and the copy constructor copies every field. This matters because the display members call
 * Trim on these fields and would throw on null.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace DraviLin.Model
{
    public class Location
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Addr1 { get; set; }

        public string Addr2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Zip { get; set; }

        public string ContactName { get; set; }

        public string ContactPhone { get; set; }

        public string Comments { get; set; }

        public DateTime ScheduledTime { get; set; }

        public DateTime ActualTime { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        /// <summary>
        /// Is B = Bank, E= ExchangeCenter
        /// </summary>
        public string BusinessType { get; set; }

        public Location()
        {
            Id = "";
            Name = "";
            Addr1 = "";
            Addr2 = "";
            City = "";
            State = "";
            Zip = "";
            ContactName = "";
            ContactPhone = "";
            Comments = "";
            BusinessType = "";
        }

        public Location(Location loc)
        {
            Id = loc.Id;
            Name = loc.Name;
            Addr1 = loc.Addr1;
            Addr2 = loc.Addr2;
            City = loc.City;
            State = loc.State;
            Zip = loc.Zip;
            ContactName = loc.ContactName;
            ContactPhone = loc.ContactPhone;
            Comments = loc.Comments;
            BusinessType = loc.BusinessType;
            ScheduledTime = loc.ScheduledTime;
            ActualTime = loc.ActualTime;
            Latitude = loc.Latitude;
            Longitude = loc.Longitude;
        }

        public string CityStateZip
        {
            get
            {
                // Example: City "Springfield ", State "IL" and Zip "" give "Springfield, IL " with
                // a trailing space.
                return City.Trim() + ", " + State.Trim() + " " + Zip.Trim();
            }
        }

        public override string ToString()
        {
            string result = Name.Trim();
            result += Environment.NewLine;
            // The ContactName and Addr2 lines are added only when they are not blank, so the block
            // has three to five lines and no trailing newline.
            if(!string.IsNullOrEmpty(ContactName.Trim()))
                {
                result += ContactName.Trim();
                result += Environment.NewLine;
            }
            result += Addr1.Trim();
            result += Environment.NewLine;
            if (!string.IsNullOrWhiteSpace(Addr2))
            {
                result += Addr2.Trim();
                result += Environment.NewLine;
            }
            result += string.Format("{0}, {1} {2}", City.Trim(), State.Trim(), Zip.Trim());
            return result;
        }

        public string ViewComments(int lineLength)
        {
            return Comments.Trim();
        }

        /// <summary>
        /// Data required for the manifest view
        /// </summary>
        public string ManifestName
        {
            get
            {
                // A name longer than 14 characters after trimming is cut to its first 14
                // characters plus "..", so a 20-character name becomes 16 characters. Shorter
                // names are returned trimmed.
                if (Name.Trim().Length > 14)
                {
                    return Name.Substring(0, 14) + "..";
                }
                return Name.Trim();
            }
        }

        public string ManifestCity
        {
            get
            {
                if (City.Trim().Length > 14)
                {
                    return City.Substring(0, 14) + "..";
                }
                return City.Trim();
            }
        }

        public string ScheduledHeader
        {
            get
            {
                // Days counts whole elapsed days, so a ScheduledTime less than 24 hours in the
                // past or less than a day ahead counts as today and shows the full date-time. Any
                // other time shows only month/day and the short time.
                if ((DateTime.Now - ScheduledTime).Days == 0)
                {
                    return ScheduledTime.ToString();
                }
                return ScheduledTime.ToString("MM/dd") + " " + ScheduledTime.ToString("t");
            }
        }
    }
}
