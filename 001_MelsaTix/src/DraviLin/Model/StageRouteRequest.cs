/*
 * Carries an order number, a timestamp, a user id and an existing route id.
 */
using System;

namespace DraviLin.Model
{
    public class StageRouteRequest
    {
        public string OrderNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public string UserId { get; set; }
        public string ExistRouteId { get; set; }
    }
}
