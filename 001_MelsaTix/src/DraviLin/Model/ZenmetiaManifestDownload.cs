/*
 * Holds downloaded order bids and vehicle type descriptions, plus view settings for the order, the
 * vehicle type, the sort order and auto refresh.
 */
using System;
using System.Collections.Generic;


namespace DraviLin.Model
{
    public class ZenmetiaManifestDownload
    {
        public List<OrderBid> OrderBids { get; set; }
        public List<String> VehicleTypeDescriptions { get; set; }
        public int OrderToView { get; set; }
        public string VehichleTypeToView { get; set; }
        public string SortOrder { get; set; }
        public bool AutoRefresh { get; set; }

        /// <summary>
        /// Lists and strings start empty, so an empty download holds no nulls.
        /// </summary>
        public ZenmetiaManifestDownload()
        {
            OrderBids = new List<OrderBid>();
            VehicleTypeDescriptions = new List<string>();
            SortOrder = "";
            VehichleTypeToView = "";
        }
    }
}
