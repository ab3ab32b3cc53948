/*
 * Records what was delivered at one location: proof-of-delivery name, up to three signatures,
 * scanned items, expected count, notes and order numbers. It implements
 * IModelWithLineItems_DeliveryRequest by exposing ScannedItems through ScannedItemsInterface, so
 * scans added through the interface land in the same list.
 */
using DraviLin.DataStore;
using System;
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class LocationDelivery : IModelWithLineItems_DeliveryRequest
    {
        /// <summary>
        /// locationid needs to be unique for this signature
        /// </summary>
        public string LocationId { get; set; }

        public string Pod { get; set; }

        public byte[] Signature { get; set; }

        public byte[] Signature2 { get; set; }

        public byte[] CrewSignature { get; set; }

        public List<ItemScanned> ScannedItems { get; set; }

        public DateTime Timestamp { get; set; }

        public int ScanCountExpected { get; set; }

        public bool ShortException { get; set; }

        public string UserId { get; set; }

        public string Notes { get; set; }

        public string TransactionKey { get; set; }

        public List<string> OrderNumbersToDeliver { get; set; }

        public bool VerifyCoinDelivery { get; set; }

        /// <summary>
        /// XmlIgnore keeps this alias out of XML output, because ScannedItems already serializes
        /// the same list.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IList<ItemScanned> ScannedItemsInterface
        {
            get
            {
                return this.ScannedItems;
            }
        }

        public LocationDelivery()
        {
            // Lists start empty and strings start as "", so the interface property and its callers
            // never see null.
            LocationId = "";
            Pod = "";
            Notes = "";
            Timestamp = DateTime.Now;
            UserId = "";
            Notes = "";
            OrderNumbersToDeliver = new List<string>();
            ScannedItems = new List<ItemScanned>();
        }
    }
}
