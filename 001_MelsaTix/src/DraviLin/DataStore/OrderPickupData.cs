/*
 * Stores one order's pickup record as a SQLite row keyed by order number, so an order has at most
 * one pickup row; it carries signatures as byte arrays alongside original and new weight and piece
 * counts.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderPickupData
    {
        /// <summary>
        /// Being the primary key, a second insert with the same order number violates the key
        /// instead of adding a row.
        /// </summary>
        [PrimaryKey]
        public string OrderNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public decimal WaitTime { get; set; }

        public int WaitTimeCalculated { get; set; }

        public int Weight { get; set; }

        public int NewWeight { get; set; }

        public int Pieces { get; set; }

        public int NewPieces { get; set; }

        public string Notes { get; set; }

        public string UserId { get; set; }

        /// <summary>
        /// Byte arrays are stored by SQLite as blobs.
        /// </summary>
        public byte[] CrewSignature { get; set; }

        public byte[] Signature { get; set; }

        public string Pod { get; set; }

        public string DriverEtaToDrop { get; set; }

        public int ScanCountExpected { get; set; }

        public bool ShortException { get; set; }

        public string RouteId { get; set; }

        public DateTime StartWaiting { get; set; }

        public bool Waiting { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        public string WebServiceError { get; set; }

        public string NewDeliveryAddress { get; set;}
    }
}
