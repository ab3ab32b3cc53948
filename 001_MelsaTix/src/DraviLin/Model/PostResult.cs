/*
 * Records the outcome of one outbound post. Construction stamps the start time, SuccessfulCall
 * marks success and measures elapsed milliseconds from that stamp, and the queue methods flag
 * fallback outcomes. ForcedToQueue also sets the shared UpdateService.Instance.HasQueue flag, so a
 * forced queueing is visible beyond this result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DraviLin.Services;

namespace DraviLin.Model
{
    public class PostResult
    {
        DateTime started;
        bool success;
        bool forcedToQueue;
        bool errorPostingToQueue;
        double durationMS;
        public List<PostResult> OtherTasks { get; set; }
        public bool WasSuccessful { get { return success; } }
        public bool WasForcedToQueue { get { return forcedToQueue; } }
        public bool WasErrorPostingToQueue { get { return errorPostingToQueue; } }
        public double DurationMS { get { return durationMS; } }
        public string ResultValue { get; set; }
        
        public PostResult()
        {
            this.started = DateTime.Now;
            // OtherTasks starts empty, so results of related posts can be added without a null
            // check.
            OtherTasks = new List<PostResult>();
            ResultValue = "";
        }

        public void SuccessfulCall()
        {
            success = true;
            durationMS = (DateTime.Now - started).TotalMilliseconds;
        }

        public async Task SuccessfulCall(HttpContent content)
        {
            success = true;
            // The duration is taken before the body is read, so DurationMS does not include the
            // read time.
            durationMS = (DateTime.Now - started).TotalMilliseconds;
            this.ResultValue = await content.ReadAsStringAsync();
        }

        public void ForcedToQueue()
        {
            this.forcedToQueue = true;
            UpdateService.Instance.HasQueue = true;
        }
        public void ErrorPostingToQueue()
        {
            this.errorPostingToQueue = true;
        }

    }
}
