/*
 * Describes one delivery exception reason with its flags and the customers it applies to, and
 * expands it into one data-store record per customer.
 */
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class DeliveryException
    {
        /// <summary>
        /// Strings start as "" and the customer list starts empty, so ToString and
        /// ToCustomerDeliveryExceptionList work on a freshly built instance.
        /// </summary>
        public DeliveryException()
        {
            CustomerIds = new List<string>();
            Description = "";
            Category = "";
        }

        public int SystemPkey { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public bool DropAllowed { get; set; }

        public bool CopyToPod { get; set; }

        public bool RequirePhoto { get; set; }

        public bool RequireNotes { get; set; }

        public List<string> CustomerIds { get; set; }

        public override string ToString()
        {
            return Description;
        }


        public List<DraviLin.DataStore.CustomerDeliveryExceptionData> ToCustomerDeliveryExceptionList()
        {
            var list = new List<DraviLin.DataStore.CustomerDeliveryExceptionData>();

            // Produces one record per customer ID, each copying the shared fields. An empty list
            // gives an empty result, and duplicate IDs give duplicate records.
            foreach (var item in CustomerIds)
            {
                list.Add(new DataStore.CustomerDeliveryExceptionData()
                {
                    CustomerId = item,
                    SystemPkey = SystemPkey,
                    Description = Description,
                    Category = Category,
                    CopyToPod = CopyToPod,
                    DropAllowed = DropAllowed,
                    RequirePhoto = RequirePhoto,
                    RequireNotes = RequireNotes
                });
            }

            return list;
        }
    }
}
