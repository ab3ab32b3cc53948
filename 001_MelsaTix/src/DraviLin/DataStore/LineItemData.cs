/*
 * Stores one line item of an order as a SQLite row, linked by OrderNumber and LoadKey, with the
 * expected Quantity and the counts scanned at pickup and at drop.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class LineItemData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public int LoadKey { get; set; }

        public int Quantity { get; set; }

        public string Barcode { get; set; }

        public string Description { get; set; }

        public string PartNumber { get; set; }

        public int QuantityScannedAtPick { get; set; }

        /// <summary>
        /// The scan times are non-nullable, so an item that was never scanned holds
        /// DateTime.MinValue unless a caller sets the time.
        /// </summary>
        public DateTime TimeScannedAtPick { get; set; }

        public int QuantityScannedAtDrop { get; set; }

        public DateTime TimeScannedAtDrop { get; set; }

        public string Commodity { get; set; }

        public string Notes { get; set; }

        public bool HandEntered { get; set; }

        public bool IsCurrencyCoins { get; set; }

        public bool ScanInProgressAtDrop { get; set; }
    }
}
