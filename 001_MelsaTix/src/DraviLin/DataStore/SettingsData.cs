/*
 * Holds the app's settings as a SQLite row with an auto-incremented key. It covers logging,
 * caching, GPS and location thresholds, device choices, web service details and several driver
 * workflow switches. The constructor runs whenever an instance is created, so a new object starts
 * with HandsFree set to WhenDriving and every other field at its type default.
 */
using SQLite;
using System;
using DraviLin.Model;

namespace DraviLin.DataStore
{
    public class SettingsData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Title { get; set; }

        public bool VerboseLog { get; set; }

        public int CacheTimeout { get; set; }
        
        public int GpsMinTime { get; set; }

        public int GpsMinDistance { get; set; }

        public string MqttServer { get; set; }

        public string WebServiceUrl { get; set; }

        public string WebFormat { get; set; }

        public bool RequireCurrencyEntry { get; set; }

        public string Version { get; set; }

        public int AtLocationThresholdMeters { get; set; }

        public int GPSThresholdMeters { get; set; }

        public int AlmostDueMinutes { get; set; }

        public string BluetoothScanner { get; set; }

        public string BluetoothPrinter { get; set; }

        public bool SkipOrderAccept { get; set; }

        public bool FlashInstructions { get; set; }

        public int WaitThresholdMinutes { get; set; }

        public string ScannerIntent { get; set; }

        public int PromptLevel { get; set; }

        public bool MarkOnDuty { get; set; }

        public bool AvailableForDispatchOption { get; set; }

        public HandsFreeSetting HandsFree { get; set; }

        public string AttachmentMarkup { get; set; }

        public bool RequireInspections { get; set; }

        /// <summary>
        /// sqlite-net builds objects through this parameterless constructor and then assigns the
        /// stored column values. That means this default applies to rows created in code, while the
        /// value in a stored row replaces it when loaded.
        /// </summary>
        public SettingsData()
        {
            HandsFree = HandsFreeSetting.WhenDriving;
        }
    }
}
