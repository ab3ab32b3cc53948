/*
 * Marks an order for a contractor, with one SQLite row per OrderNumber.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderNextStopData
    {
        [PrimaryKey]
        public string OrderNumber { get; set; }

        public string ContractorId { get; set; }

        public string WebServiceError { get; set; }
    }
}
