/*
 * Summarises one pass over an update queue: its time, duration, and the counts queued, processed
 * and failed.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Services
{
    public class UpdateQueueResult
    {
        public UpdateQueueResult()
        {
            // FailedMessages starts as an empty list, so callers can add to it without a null
            // check.
            FailedMessages = new List<string>();
        }

        public DateTime Timestamp { get; set; }
        public int Duration { get; set; }
        public int QueueSize { get; set; }
        public int Processed { get; set; }
        public int Failed { get; set; }
        public List<string> FailedMessages { get; set; }
    }
}
