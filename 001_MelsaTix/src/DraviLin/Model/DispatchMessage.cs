/*
 * Carries a dispatch text message with its contractor, order number, time and a public flag; it
 * has no behaviour of its own.
 */
using System;

namespace DraviLin.Model
{
    public class DispatchMessage
    {
        public string Message { get; set; }

        public string ContractorId { get; set; }

        public DateTime Timestamp { get; set; }

        public bool isPublic { get; set; }

        public string OrderNumber { get; set; }


        public DispatchMessage()
        {
        }
    }
}
