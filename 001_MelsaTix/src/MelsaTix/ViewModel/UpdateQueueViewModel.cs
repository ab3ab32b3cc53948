/*
 * Shows the outcome of the last run of the update queue and lets the user start another. On
 * construction it copies the service's HasQueue flag and last result, then subscribes to "UPDATE"
 * messages. Those messages and a ProcessQueue run both feed updateFromResult, which turns a
 * result's counts, time and failure messages into bound strings and a list.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Acr.UserDialogs;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class UpdateQueueViewModel : BaseViewModel
    {
        UpdateService updateService;

        string queueSize;
        public string QueueSize
        {
            get
            {
                return queueSize;
            }
            set
            {
                if(queueSize != value)
                {
                    queueSize = value;
                    OnPropertyChanged("QueueSize");
                }
            }
        }

        string processed;
        public string Processed
        {
            get
            {
                return processed;
            }
            set
            {
                if(processed != value)
                {
                    processed = value;
                    OnPropertyChanged("Processed");
                }
            }
        }

        string failed;
        public string Failed
        {
            get
            {
                return failed;
            }
            set
            {
                if(failed != value)
                {
                    failed = value;
                    OnPropertyChanged("Failed");
                }
            }
        }

        string timestamp;
        public string Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                if(timestamp != value)
                {
                    timestamp = value;
                    OnPropertyChanged("Timestamp");
                }
            }
        }

        string duration;
        public string Duration
        {
            get
            {
                return duration;
            }
            set
            {
                if(duration != value)
                {
                    duration = value;
                    OnPropertyChanged("Duration");
                }
            }
        }

        /// <summary>
        /// An auto-property without change notification. The constructor copies it from the
        /// service, and updateFromResult only ever sets it to true.
        /// </summary>
        public bool HasQueue { get; set; }
        public ICommand ProcessQueueCommand { get; set; }

        public ObservableCollection<string> FailedMessages { get; set; }

        public UpdateQueueViewModel()
        {
            updateService = UpdateService.Instance;
            QueueSize = "";
            Processed = "";
            Failed = "";
            Timestamp = "";
            FailedMessages = new ObservableCollection<string>();

            ProcessQueueCommand = new Command(ProcessQueue);
            HasQueue = updateService.HasQueue;

            if(updateService.LastQueueResult != null)
            {
                updateFromResult(UpdateService.Instance.LastQueueResult);
            }

            // The result object is the message sender, so any UpdateQueueResult sent with "UPDATE"
            // refreshes this view model.
            MessagingCenter.Subscribe<UpdateQueueResult>(this, "UPDATE", (result) =>
            {
                updateFromResult(result);
            });
        }

        /// <summary>
        /// Declared async void so it can back ProcessQueueCommand. An exception from the service is
        /// shown in an error alert instead of escaping, and a null result leaves the displayed
        /// values unchanged.
        /// </summary>
        public async void ProcessQueue()
        {
            try
            {
                UpdateQueueResult result = await UpdateService.Instance.ProcessQueue();
                if(result != null)
                {
                    updateFromResult(result);
                }
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error");
            }
        }

        private void updateFromResult(UpdateQueueResult result)
        {
            Processed = result.Processed.ToString();
            Failed = result.Failed.ToString();
            QueueSize = result.QueueSize.ToString();
            // Both parts use the current culture's short formats, joined by a single space.
            Timestamp = result.Timestamp.ToShortDateString() + " " + result.Timestamp.ToShortTimeString();
            Duration = result.Duration.ToString();
            FailedMessages.Clear();
            // With no failures, a placeholder message is added to the result's own list. The
            // displayed list is therefore never empty, and the result object itself now carries
            // that entry.
            if(result.FailedMessages.Count == 0)
            {
                result.FailedMessages.Add("No Errors Occurred");
            }
            foreach(string message in result.FailedMessages)
            {
                FailedMessages.Add(message);
            }
            // Any failure marks the queue as still having work, but a clean result does not reset
            // the flag.
            if(result.Failed > 0)
            {
                HasQueue = true;
            }
        }
    }
}
