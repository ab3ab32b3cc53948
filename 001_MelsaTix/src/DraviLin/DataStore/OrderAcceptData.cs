/*
 * Records one order acceptance as a SQLite row: who accepted it and when, the ETA to pickup, the
 * confirmation flags, and the settlement amount and instructions text.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderAcceptData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public string UserId { get; set; }

        public string DriverEtaToPick { get; set; }

        public string WebServiceError { get; set; }

        public bool SpecialInstructionsConfirmed { get; set; }

        public bool SettlementConfirmed { get; set; }

        public bool ConfirmationsRequired { get; set; }

        public decimal DriverSettlement { get; set; }

        public string SpecialInstructions { get; set; }
    }
}
