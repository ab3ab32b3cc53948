/*
 * Holds the background service's status values and turns them into status text. Dates start at a
 * year-1900 placeholder that the status properties read as not yet happened. NotificationStatus
 * builds its text from the time since the last network connection, plus warnings from NoService
 * and NoNetwork. NoService is true once the last timer event is more than five minutes old.
 * NoNetwork is also true when the last connection is older than the last timer event.
 */
using System;
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class ServiceData
    {
        public bool Connected { get; set; }
        public DateTime LastGpsRefresh { get; set; }
        public bool MqttConnected { get; set; }
        public string Contractor1Id { get; set; }
        public string Contractor2Id { get; set; }
        public string MqttServer { get; set; }
        public Int32 MinGpsDistance { get; set; }
        public Int32 MinGpsTime { get; set; }
        public string Version { get; set; }
        public string WebserviceUrl { get; set; }
        public string Webformat { get; set; }
        public DateTime LastNetworkConnected { get; set; }
        public DateTime LastTimerEvent { get; set; }
        public DateTime ServiceStarted { get; set; }
        public int GPSThresholdMeters { get; set; }
        public ServiceData()
        {
            Contractor1Id = "";
            Contractor2Id = "";
            MqttServer = "";
            Version = "";
            LastGpsRefresh = new DateTime(1900, 1, 1);
            WebserviceUrl = "";
            Webformat = "";
            LastNetworkConnected = new DateTime(1900, 1, 1);
            LastTimerEvent = new DateTime(1900, 1, 1);
            ServiceStarted = new DateTime(1900, 1, 1);
        }

        public string LastNetworkConnectedStatus
        {
            get
            {
                // Both dates unset means no timer event has run yet; only the network date unset
                // means the timer has run but no connection was recorded.
                if (LastNetworkConnected.Year <= 1900 && LastTimerEvent.Year <= 1900)
                    return "Waiting 1 minute for first timer event";
                else if (LastNetworkConnected.Year <= 1900)
                    return "Not connected to network";
                else
                    return LastNetworkConnected.ToString("g");
            }
        }

        public string LastTimerEventStatus
        {
            get
            {
                if (LastTimerEvent.Year <= 1900)
                    return "Waiting 1 minute for first timer event";
                else
                    return LastTimerEvent.ToString("g");
            }
        }

        public string NotificationStatus
        {
            get
            {
                string retVal = "";
                // Seconds and minutes both truncate the same span: 90 seconds gives minutes 1, so
                // the text reads "90 seconds ago" until minutes reach 2.
                int seconds = (int)(DateTime.Now - LastNetworkConnected).TotalSeconds;
                int minutes = (int)(DateTime.Now - LastNetworkConnected).TotalMinutes;
                // Text is built only when the last timer event is in the current year, which
                // excludes the placeholder; otherwise the result is an empty string.
                if (LastTimerEvent.Year ==  DateTime.Now.Year)
                {
                    if (LastNetworkConnected.Year == DateTime.Now.Year)
                    {
                        if (minutes >= 2)
                            retVal = "Notifications checked last " + minutes.ToString() + " minutes ago";
                        else
                            retVal = "Notifications checked last " + seconds.ToString() + " seconds ago";
                    }
                    // NoNetwork is true whenever NoService is, so testing NoService first and
                    // using else-if stops the network warning from being added after the timer
                    // warning.
                    if (NoService)
                        retVal +=Environment.NewLine + "The timer has not executed for " +  (DateTime.Now - this.LastTimerEvent).TotalMinutes.ToString() + " minutes!!  You need to re-login to the application";
                    else if (NoNetwork)
                        retVal += Environment.NewLine + "The device has not been connected to a network for " + minutes.ToString() + " minutes!!";

                }
                return retVal;
            }
        }

        public bool NoNetwork
        {
            get
            {
                return LastNetworkConnected < LastTimerEvent || this.NoService;
            }
        }
        public bool NoService
        {
            get
            {
                // A last timer event at 10:00 gives true from just after 10:05; a placeholder year
                // gives false.
                if (LastTimerEvent.Year == DateTime.Now.Year)
                    return LastTimerEvent < DateTime.Now.AddMinutes(-5);
                else
                    return false;
            }
        }

    }
}
