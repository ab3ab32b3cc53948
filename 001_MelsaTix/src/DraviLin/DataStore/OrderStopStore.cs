/*
 * Keeps one process-wide, in-memory list of order stops in a static field. Saving a null list
 * throws. Reading throws until a list has been saved, so SaveOrderStops must run before
 * GetOrderStops.
 */
using DraviLin.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.DataStore
{
    [Obsolete]
    public class OrderStopStore
    {
        private static IList<OrderStop> orderStops;

        public static IList<OrderStop> OrderStops
        {
            get
            {
                if (orderStops == null)
                {
                    throw new Exception("Uninitialized Order Stops");
                }

                return orderStops;
            }

            set
            {
                if (value == null)
                {
                    throw new Exception("Attempting to save null orderstop list");
                }

                orderStops = value;
            }
        }

        public static void SaveOrderStops(IList<OrderStop> newStops)
        {
            // Goes through the property setter, so a null argument throws here too.
            OrderStops = newStops;
        }

        public static List<OrderStop> GetOrderStops()
        {
            // ToList returns a new list, so adding or removing entries on it leaves the stored
            // list unchanged.
            return OrderStops.ToList();
        }
    }
}
