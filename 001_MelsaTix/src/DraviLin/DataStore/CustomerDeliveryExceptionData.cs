/*
 * Stores one delivery exception as it applies to a single customer, as a SQLite row, and turns it
 * back into the DeliveryException model.
 */
using SQLite;
using System;
using System.Collections.Generic;
using DraviLin.Model;

namespace DraviLin.DataStore
{
    public class CustomerDeliveryExceptionData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string CustomerId { get; set; }

        public int SystemPkey { get; set; }

        /// <summary>
        /// Description starts as an empty string rather than null.
        /// </summary>
        public string Description { get; set; } = "";

        public string Category { get; set; }

        public bool CopyToPod { get; set; }

        public bool DropAllowed { get; set; }

        public bool RequirePhoto { get; set; }

        public bool RequireNotes { get; set; }

        /// <summary>
        /// Copies every field except Id onto a new DeliveryException. The single CustomerId becomes
        /// a one-item CustomerIds list, so each row yields a model that names only its own
        /// customer.
        /// </summary>
        public DeliveryException ToDeliveryException()
        {
            return new DeliveryException
            {
                SystemPkey = SystemPkey,
                Description = Description,
                Category = Category,
                CopyToPod = CopyToPod,
                DropAllowed = DropAllowed,
                RequirePhoto = RequirePhoto,
                RequireNotes = RequireNotes,
                CustomerIds = new List<string> { CustomerId }
            };
        }
    }
}
