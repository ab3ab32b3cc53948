/*
 * A notification message as a SQLite row keyed by an auto-incremented Pkey, with its order number,
 * date, a Delete flag and error text.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class NotificationMessageData
    {
        [PrimaryKey, AutoIncrement]
        public int Pkey { get; set; }

        public string Message { get; set; }

        public string OrderNumber { get; set; }

        public DateTime MessageDate { get; set; }

        public bool Delete { get; set; }

        public string ErrorMessage { get; set; }
    }
}
