/*
 * Holds the app's configuration and turns it into a SettingsData record for the data store by
 * copying each property one to one.
 */
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class Settings
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string WebServiceUrl { get; set; }
        public int CacheTimeout { get; set; }
        public bool RequireInspections { get; set; }
        public bool FlashInstructions { get; set; }
        public bool RequireCurrencyEntry { get; set; }
        public int WaitThresholdMinutes { get; set; }
        public string AttachmentMarkup { get; set; }
        public string BluetoothScanner { get; set; }
        /// <summary>
        /// Starts at WhenDriving, not at Off (the enum's zero), so a Settings made without setting
        /// this gets WhenDriving.
        /// </summary>
        public HandsFreeSetting HandsFree { get; set; } = HandsFreeSetting.WhenDriving;

        /// <summary>
        /// Returns a new SettingsData on each call and copies all eleven properties, so a property
        /// added to this class must also go into this initializer or the stored copy loses it.
        /// </summary>
        public SettingsData ToSettingsData()
        {
            return new SettingsData
            {
                Title = Title,
                Version = Version,
                WebServiceUrl = WebServiceUrl,
                CacheTimeout = CacheTimeout,
                RequireInspections = RequireInspections,
                FlashInstructions = FlashInstructions,
                RequireCurrencyEntry = RequireCurrencyEntry,
                WaitThresholdMinutes = WaitThresholdMinutes,
                AttachmentMarkup = AttachmentMarkup,
                BluetoothScanner = BluetoothScanner,
                HandsFree = HandsFree
            };
        }
    }
}
