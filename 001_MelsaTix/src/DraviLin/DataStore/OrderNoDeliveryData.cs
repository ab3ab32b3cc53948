/*
 * Records an order that was not delivered, as one SQLite row per OrderNumber, with a SystemPkey,
 * the user, the time and driver notes.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderNoDeliveryData
    {
        [PrimaryKey]
        public string OrderNumber { get; set; }

        public int SystemPkey { get; set; }

        public string UserId { get; set; }

        public DateTime NoDeliveryTime { get; set; }

        public string WebServiceError { get; set; }

        public string DriverNotes { get; set; }
    }
}
