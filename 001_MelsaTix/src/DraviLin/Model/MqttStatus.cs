/*
 * One connection event for a contractor: connected state, time and notes.
 */
using System;

namespace DraviLin.Model
{
    public class MqttStatus
    {
        public string ContractorId { get; set; }
        public bool Connected { get; set; }

        public DateTime Eventtime { get; set; }
        public string Notes { get; set; }
    }
}
