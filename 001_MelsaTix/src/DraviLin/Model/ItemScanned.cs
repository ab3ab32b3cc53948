/*
 * Records one scan: load key, barcode, quantity and scan time. Barcode defaults to "" rather than
 * null.
 */
using System;

namespace DraviLin.Model
{
    public class ItemScanned
    {
        public int LoadKey { get; set; }
        public int QuantityScanned { get; set; }
        public string Barcode { get; set; }
        public DateTime ScanTime { get; set; }

        public ItemScanned()
        {
            Barcode = "";
        }
    }
}
