/*
 * Holds one pickup at a location: who did it, the signatures, the scanned items and the order
 * numbers to collect. IsValid checks that enough items were scanned. ToLocationPickupData flattens
 * the header fields into a storage record. The scanned and added items are not carried into that
 * record. The constructor fills every list and string, so the later calls can read them without
 * null checks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DraviLin.DataStore;
using System.Linq;
using System.Xml.Serialization;

namespace DraviLin.Model
{
    public class LocationPickup : IModelWithLineItems_PickupRequest
    {
        public string LocationId { get; set; }
        public DateTime Timestamp { get; set; }
        public string UserId { get; set; }
        public string Pod { get; set; }
        public byte[] Signature { get; set; }
        public byte[] CrewSignature { get; set; }
        public int ScanCountExpected { get; set; }
        public bool ShortException { get; set; }
        public string TransactionKey { get; set; }
        public string WebServiceError { get; set; }
        /// <summary>
        /// The interface properties below return this same list, not a copy, so edits through
        /// either one are seen by both.
        /// </summary>
        public List<ItemScanned> ScannedItems { get; set; }
        public List<LineItem> ItemsToAdd { get; set; }
        public List<string> OrderNumbersToPickup { get; set; }
        /// <summary>
        /// Both ignore attributes keep the interface views out of XML and JSON output, so each list
        /// is written only once.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IList<ItemScanned> ScannedItemsInterface { get { return ScannedItems; } }
        [XmlIgnore]
        [JsonIgnore]
        public IList<LineItem> ItemsToAddInterface { get { return ItemsToAdd; } }

        public LocationPickup()
        {
            LocationId = "";
            UserId = "";
            Pod = "";
            Signature = null;
            CrewSignature = null;
            TransactionKey = "";
            // This is the creation time, and ToLocationPickupData does not copy it into the
            // record.
            Timestamp = DateTime.Now;
            OrderNumbersToPickup = new List<string>();
            ScannedItems = new List<ItemScanned>();
            ItemsToAdd = new List<LineItem>();
			WebServiceError = "";
        }

        /// <summary>
        /// Passes when ScanCountExpected is at most the sum of QuantityScanned over all scanned
        /// items. For example, with 5 expected and quantities 2 and 2, the sum is 4 and the call
        /// fails with a message. An empty list sums to 0.
        /// </summary>
        public bool IsValid(SettingsData settings, out string message)
        {
            message = "";

            if ( this.ScanCountExpected > this.ScannedItems.Sum( x => x.QuantityScanned) )
            {
                message = "There are more items to scan";
            }

            // The result is derived from the message, so any check that sets a message also makes
            // the call fail.
            return (String.IsNullOrEmpty(message));
        }

        public LocationPickupData ToLocationPickupData()
        {
            // Order numbers are joined with commas: ["A1","B2"] gives "A1,B2", and an empty list
            // gives "".
            string orderList = String.Join(",", OrderNumbersToPickup);
			return new LocationPickupData()
			{
				LocationId = this.LocationId,
				TransactionKey = this.TransactionKey,
				UserId = this.UserId,
                OrderNumberList = orderList,
                Timestamp = DateTime.Now,
				WebServiceError = WebServiceError
			};
		}
	}
}
