/*
 * Holds the driver's stop list and text messages and turns them into one display list.
 * GetManifestList puts all messages first. It then may refresh each stop's distance from
 * CurrentPosition, sorts the stops by the chosen key, and keeps those that pass the pick and drop
 * filters. The view flags and the position must be set before the call to shape the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DraviLin.Model
{
	public class Manifest : IManifest
	{
		/// <summary>
		/// The lists and ServiceData are created here, and both filters start on, so a fresh
		/// manifest shows every stop.
		/// </summary>
		public Manifest()
		{
			this.StopList = new List<OrderStop>();
			this.TextMessages = new List<NotificationMessage>();
			this.ServiceData = new ServiceData();

			this.ViewCommand = "";
			this.ViewHeader = "";
			this.ErrorMessage = "";

			this.ViewPicks = true;
			this.ViewDrops = true;
		}

		//*********************************************
		// Auto properties
		//*********************************************
		public List<OrderStop> StopList { get; set; }

		public DateTime LastRefreshed { get; set; }

		public List<NotificationMessage> TextMessages { get; set; }

		public long UpdateQueueLength { get; set; }

		public ServiceData ServiceData { get; set; }

		public GeoLocation CurrentPosition { get; set; }

		public string ManifestController { get { return "Manifest"; } }
		public string ItemController { get { return "Order"; } }


		public string ViewCommand { get; set; }


		public string ViewHeader { get; set; }


		public bool ViewPicks { get; set; }


		public bool ViewDrops { get; set; }


		public Order NewOrder { get; set; }

		public bool DrivingManifest { get; set; }

		/// <summary>
		/// The distance pass only runs when a position is known. Otherwise each stop keeps whatever
		/// DistanceToDriver it already had.
		/// </summary>
		public int LastNotificationId { get; set; }

        /// <summary>
        /// Messages go in first and are not filtered or sorted. An unmatched sort value leaves
        /// sortedList empty, so only messages come back.
        /// </summary>
        public List<IManifestItem> GetManifestList(ManifestSort sort)
        {
            List<IManifestItem> returnList = new List<IManifestItem>();

            foreach ( var item in this.TextMessages)
            {
                returnList.Add(item);
            }

            if ( sort == ManifestSort.Distance )
            {
                if ( this.CurrentPosition != null )
                {
                    foreach (var item in this.StopList)
                    {
                        // This writes into the stop objects themselves, so the new distances
                        // persist after the call.
                        item.DistanceToDriver = this.CurrentPosition.DistanceTo(item.Latitude, item.Longitude, "Miles");
                    }
                }
            }

            List<OrderStop> sortedList = new List<OrderStop>();


            if (sort == ManifestSort.City)
            {
                sortedList = StopList.OrderBy(x=>x.City).ToList();
            }
            else if (sort == ManifestSort.Distance)
            {
                sortedList = StopList.OrderBy(x => x.DistanceToDriver).ToList();

            }
            else if (sort == ManifestSort.Driver)
            {
                sortedList = StopList.OrderBy(x => x.ContractorId).ToList();

            }
            else if (sort == ManifestSort.Due)
            {
                // ThenBy breaks ties on the first key by ManifestStopTime. For example, two stops
                // due at the same time are ordered by their stop times.
                sortedList = StopList.OrderBy(x => x.Due).ThenBy(x=>x.ManifestStopTime).ToList();
            }
            else if (sort == ManifestSort.Stop)
            {
                sortedList = StopList.OrderBy(x => x.Sequence).ThenBy(x=>x.ManifestStopTime).ToList();
            }
            else if (sort == ManifestSort.StopDesc)
            {
                sortedList = StopList.OrderByDescending(x=>x.Sequence).ThenBy(x => x.ManifestStopTime).ToList();
            }

            foreach ( var item in sortedList )
            {
                // A stop passes if either filter accepts it. With ViewPicks false and ViewDrops
                // true, only drops pass.
                if ((ViewPicks && item.IsPick ) || ( ViewDrops && item.IsDrop ))
                {
                    returnList.Add(item);
                }
            }
            
            return returnList;
        }
        
        public string BluetoothScanner { get; set; }

        public string SearchString { get; set; }

		public string ErrorMessage { get; set; }

        public IManifestItem ScanSearch(string scanData)
        {
            return null;
        }

        public bool UseAlternateFilters { get; set; }
	}
}
