/*
 * Started Android service that, on each start command, runs UpdateService's queue processing on a
 * background task, logs the queue, processed and failed counts along with each failed message, and
 * then drains the pending log messages to the console. It cannot be bound, and it returns
 * NotSticky, so the system does not recreate it after killing it.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using DraviLin.Services;

namespace MelsaTix.Droid.LocationServices
{
    public class SFAndroidQueueService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        [return: GeneratedEnumAttribute]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnumAttribute] StartCommandFlags flags, int startId)
        {
            Android.Util.Log.Info("TalnoVio", "starting update service");
            UpdateService service = UpdateService.Instance;
            // OnStartCommand returns at once while the queue work runs on the thread pool; the
            // catch keeps any exception from escaping the task unlogged.
            System.Threading.Tasks.Task.Run(async () => 
            {
                try
                {
                    var processResult = await service.ProcessQueue();
                    // A null result skips the summary, and the log queue is still drained.
                    if (processResult != null)
                    {
                        Android.Util.Log.Debug("TalnoVio", $"Queue: {processResult.QueueSize} Processed: {processResult.Processed} Failed: {processResult.Failed}");
                        System.Console.WriteLine($"Queue: {processResult.QueueSize} Processed: {processResult.Processed} Failed: {processResult.Failed}");

                        foreach (var failed in processResult.FailedMessages)
                        {
                            Android.Util.Log.Debug("TalnoVio", failed);
                        }
                    }

                    while (service.LogMessages.Count > 0)
                    {
                        System.Console.WriteLine(service.LogMessages.Dequeue());
                    }
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Debug("TalnoVio", "SFAndroidQueueService Crash: " + ex);
                }
            });

            return StartCommandResult.NotSticky;
        }
    }
}
