/*
 * A single log line tied to a contractor, with a flag for whether it has been sent.
 */
using System;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class LogItem
    {
        public int Pkey { get; set; }
        public string ContractorId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Text { get; set; }
        public bool LogSent { get; set; }

        public LogItem() { }
    }
}
