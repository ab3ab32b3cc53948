/*
 * Records one pickup made at a location as a SQLite row: location, transaction key, user, the
 * order numbers held in a single string, and the time.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class LocationPickupData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string LocationId { get; set; }

        public string TransactionKey { get; set; }

        public string UserId { get; set; }

        public string OrderNumberList { get; set; }

        public DateTime Timestamp { get; set; }

        public string WebServiceError { get; set; }
    }
}
