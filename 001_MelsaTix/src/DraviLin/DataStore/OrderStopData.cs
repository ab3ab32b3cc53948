/*
 * Stores one stop of an order as a SQLite row; the auto-incremented Id lets one order number own
 * several stops.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderStopData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public int Pkey { get; set; }

        public int Sequence { get; set; }

        public string Type { get; set; }

        public DateTime ArrivalTime { get; set; }
    }
}
