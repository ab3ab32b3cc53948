/*
 * Records the delivery of one order as a SQLite row keyed by OrderNumber, so each order has at
 * most one delivery row. The row holds the time, Pod, wait time, notes, up to three signature
 * images, scan counts, coordinates and the waiting state.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderDeliveryData
    {
        [PrimaryKey]
        public string OrderNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public string Pod { get; set; }

        /// <summary>
        /// WaitTime is decimal while WaitTimeCalculated is int, and the two are stored
        /// independently of each other.
        /// </summary>
        public decimal WaitTime { get; set; }

        public int WaitTimeCalculated { get; set; }

        public string Notes { get; set; }

        public string UserId { get; set; }

        public byte[] Signature { get; set; }

        public byte[] Signature2 { get; set; }

        public byte[] CrewSignature { get; set; }

        public int ScanCountExpected { get; set; }

        public bool ShortException { get; set; }

        public decimal ArriveLatitude { get; set; }

        public decimal ArriveLongitude { get; set; }

        public decimal DeliveryLatitude { get; set; }

        public decimal DeliveryLongitude { get; set; }

        public bool MileageWarning { get; set; }

        public bool VerifyCoinDelivery { get; set; }

        public int ExceptionSystemPkey { get; set; }

        public string RouteId { get; set; }

        public DateTime StartWaiting { get; set; }

        public bool Waiting { get; set; }

        public string WebServiceError { get; set; }
    }
}
