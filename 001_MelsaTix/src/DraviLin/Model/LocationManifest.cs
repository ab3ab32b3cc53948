/*
 * Holds the state of a location-based manifest: the list of LocationManifestItem stops, plus view
 * settings, messages, service data and a refresh time. GetManifestList exposes the stops through
 * the IManifestItem interface. Stop optimisation is handed to the ManifestOptimizeStops helper
 * along with the driver's position. The constructor fills the strings with empty values and turns
 * on both the pick and the drop view, so a fresh manifest shows every kind of stop.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace DraviLin.Model
{
    public class LocationManifest : IManifest
    {
        /// <summary>
        /// LastRefreshed is stamped with local time when the manifest is built. TextMessages,
        /// CurrentPosition and NewOrder stay null until something assigns them.
        /// </summary>
        public LocationManifest()
        {
            LastRefreshed = DateTime.Now;
            LocationStops = new List<LocationManifestItem>();
            ServiceData = new ServiceData();
            ViewCommand = "";
            ViewHeader = "";
            ErrorMessage = "";
            ViewPicks = true;
            ViewDrops = true;
        }

        public DateTime LastRefreshed { get; set; }
        public GeoLocation CurrentPosition { get; set; }
        public long UpdateQueueLength { get; set; }

        /// <summary>
        /// The sort argument is not read, so items come back in LocationStops order. The list is
        /// new, so callers can add or remove entries without changing LocationStops, but the items
        /// themselves are the same objects.
        /// </summary>
        public List<IManifestItem> GetManifestList(ManifestSort sort)
        {
            List<IManifestItem> manifestItems = new List<IManifestItem>();
            foreach (var loc in LocationStops)
            {
                manifestItems.Add(loc);
            }

            return manifestItems;
        }

        public List<LocationManifestItem> LocationStops { get; set; }

        public List<NotificationMessage> TextMessages { get; set; }

        public ServiceData ServiceData { get; set; }

        public string ViewCommand { get; set; }
        public string ViewHeader { get; set; }
        public bool ViewPicks { get; set; }
        public bool ViewDrops { get; set; }

        public Order NewOrder { get; set; }

        public bool DrivingManifest { get; set; }

        public int LastNotificationId { get; set; }

        public string BluetoothScanner { get; set; }

        public string SearchString { get; set; }
        public bool UseAlternateFilters { get; set; }

        public string ManifestController
        {
            get { return "LocationManifest"; }
        }

        public string ItemController
        {
            get { return "LocationManifestItem"; }
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Optimize Delivery Order
        /// </summary>
        /// <param name="routeApiUri">Base URL for Route API</param>
        /// <param name="currentLat">Current latitude of driver to use to seed optimizer</param>
        /// <param name="currentLon">Current longitude of driver to use to seed optimizer</param>
        public void OptimizeStops(string routeApiUri, decimal currentLat, decimal currentLon)
        {
            this.ManifestOptimizeStops(routeApiUri, currentLat, currentLon);
        }
        
        /// <summary>
        /// Always true, so optimisation is offered for every location manifest.
        /// </summary>
        public bool CanOptimizeStops()
        {
            return true;
        }

        /// <summary>
        /// No scan lookup is done here: any scan data yields null.
        /// </summary>
        public IManifestItem ScanSearch(string scanData)
        {
            return null;
        }
    }
}
