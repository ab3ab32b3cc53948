/*
 * One location sample for a contractor as a SQLite row: decimal position, velocity, heading and
 * accuracy, plus when it was taken, under an auto-incremented Id.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class GeoLocationData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string ContractorId { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        public decimal Velocity { get; set; }

        public decimal Heading { get; set; }

        public decimal Accuracy { get; set; }

        public DateTime TimeStamp { get; set; }
    }
}
