/*
 * A downloaded manifest with order stops, orders, route stops and customer exceptions.
 */
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class ManifestDownload
    {
        public List<OrderStop> OrderStops { get; set; }
        public List<Order> Orders { get; set; }

        public List<LocationManifestItem> RouteStops { get; set; }
        public List<DeliveryException> CustomerExceptions { get; set; }

        public ManifestDownload()
        {
            OrderStops = new List<OrderStop>();
            Orders = new List<Order>();
            RouteStops = new List<LocationManifestItem>();
            // Unlike the other three lists, CustomerExceptions starts null, so readers must check
            // it before use.
            this.CustomerExceptions = null;
        }
    }
}
