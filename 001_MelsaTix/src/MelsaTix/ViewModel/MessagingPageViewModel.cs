/*
 * Backs a messaging page with two lists: incoming notifications and canned outgoing dispatch
 * messages, both fetched from MessageService on a background task and then added to observable
 * collections on the main thread. An incoming item can be handled one at a time through an action
 * sheet (delete or respond), or flagged through DeleteAll and removed in one batch by
 * DeleteSelectedCommand. That batch is deleted from the database in a single transaction before
 * the items leave the list. Tapping a canned message toggles its Selected flag, and SendCommand
 * sends every selected message plus any custom text in one call, then leaves the page on success.
 */
using Acr.UserDialogs;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class MessagingPageViewModel : BaseViewModel
    {
        private ObservableCollection<NotificationMessageData> _IncomingMessageList;
        private Command _IncomingMessageListItemClickCommand;
        private bool deleteAll;
        private Command outgoingMessageListItemClickCommand;
        private Command sendCommand;
        private ObservableCollection<CannedDispatchMessageModel> cannedOutgoingMessageList;
        public ICommand BackCommand { get; set; }

        public MessagingPageViewModel()
        {
            IncomingMessageList = new ObservableCollection<NotificationMessageData>();
            CannedOutgoingMessageList = new ObservableCollection<CannedDispatchMessageModel>();
            DeleteSelectedCommand = new Command(DeleteSelectedMethod);
            BackCommand = new Command(async () =>
            {
                await Navigation.PopAsync();
            });


            // Raises a change for the whole CannedOutgoingMessageList property whenever items are
            // added or removed, so bindings on the list itself refresh as well as the item views.
            CannedOutgoingMessageList.CollectionChanged += MessageList_CollectionChanged;
            // Starting empty means SendFunction adds no custom message until the user types
            // something.
            CustomOutgoingMessage = "";
            // The constructor returns before the lists are filled. Notifications and canned
            // messages are fetched one after the other, and if either call throws, the task faults
            // and nothing is added to either list.
            Task.Run(async () =>
            {
                var notifications = await MessageService.Instance.GetAllNotifications();
                var cannedItems = await MessageService.Instance.GetCannedDispatchMessages();

                // The collections are bound to the UI, so the adds are moved to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    lock (IncomingMessageList)
                    {
                        foreach (var notification in notifications)
                        {
                            IncomingMessageList.Add(notification);
                        }
                    }

                    lock (CannedOutgoingMessageList)
                    {
                        foreach (var cannedMessage in cannedItems)
                        {
                            // Each canned message is wrapped in a model that carries the Selected
                            // flag toggled by OutgoingMessageListItemClickFunction.
                            CannedOutgoingMessageList.Add(new CannedDispatchMessageModel(cannedMessage));
                        }
                    }
                });
            });
        }

        private void MessageList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("CannedOutgoingMessageList");
        }

        public ICommand DeleteSelectedCommand { get; set; }

        public ObservableCollection<NotificationMessageData> IncomingMessageList
        {
            get => _IncomingMessageList;
            set
            {
                if (value != _IncomingMessageList)
                {
                    _IncomingMessageList = value;
                    OnPropertyChanged(nameof(IncomingMessageList));
                }
            }
        }

        /// <summary>
        /// Created on first access and reused on every later access.
        /// </summary>
        public Command IncomingMessageListItemClickCommand => _IncomingMessageListItemClickCommand ?? (_IncomingMessageListItemClickCommand = new Command(IncomingMessageListItemClickFunctionAsync));

        public NotificationMessageData SelectedMessage { get; set; }

        public bool DeleteAll
        {
            get => deleteAll;
            set
            {
                deleteAll = value;
                // Takes a snapshot, clears the list and adds a new copy of every item with Delete
                // set to the new value, so every row shows the new state. For example, three
                // messages with DeleteAll set to true give three new objects, each with Delete
                // true. Items added later keep their own flag.
                var copy = IncomingMessageList.ToList();
                IncomingMessageList.Clear();
                foreach (var item in copy)
                {
                    IncomingMessageList.Add(new NotificationMessageData
                    {
                        Message = item.Message,
                        ErrorMessage = item.ErrorMessage,
                        OrderNumber = item.OrderNumber,
                        Pkey = item.Pkey,
                        MessageDate = item.MessageDate,
                        Delete = value
                    });
                }
            }
        }

        public async void IncomingMessageListItemClickFunctionAsync(object obj)
        {
            try
            {
                var item = obj as NotificationMessageData;

                if (item != null)
                {
                    // The action sheet returns the text of the pressed button. "Cancel" matches
                    // neither branch below, and a null result is skipped.
                    var nextFunction = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Do you want to: ", "Cancel", "Delete", "Respond");

                    if (nextFunction != null)
                    {
                        if (nextFunction.Contains("Respond"))
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    // Only an Ok result sends anything. The typed text goes out
                                    // through SendTextFunction as a single message with Code 0.
                                    var result = await UserDialogs.Instance.PromptAsync("Enter your message:", "Send Message", "Send", "Cancel");
                                    if (result.Ok)
                                    {
                                        await SendTextFunction(result.Text);
                                    }
                                }
                                catch (Exception)
                                {
                                    // A failure from either the prompt or the send shows this same
                                    // alert.
                                    await UserDialogs.Instance.AlertAsync("Could not send messages to the Web Service");
                                }
                            });
                        }
                        else if (nextFunction.Contains("Delete") && item != null)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // The item leaves the list only when the service reports a
                                // non-zero change count, so the list keeps showing anything that
                                // was not deleted from the store.
                                var changed = await MessageService.Instance.DeleteNotificationAsync(item);

                                if (changed != 0)
                                {
                                    lock (IncomingMessageList)
                                    {
                                        IncomingMessageList.Remove(item);
                                    }
                                }

                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Clears any loading indicator before showing the error text.
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception", "Ok");
            }
        }

        public async void DeleteSelectedMethod()
        {
            List<NotificationMessageData> deleteList;
            try
            {
                // Collects the flagged items, which are the same instances held in the list, so
                // Remove below finds them.
                deleteList = IncomingMessageList.Where(x => x.Delete == true).ToList();
                // Every delete runs inside one transaction. The list is changed only after the
                // transaction completes, and on an exception no item is removed from the list.
                await MelsaTixDatabase.Instance.Database.RunInTransactionAsync(tran =>
                {
                    foreach (var item in deleteList)
                    {
                        tran.Delete(item);
                    }
                });
                foreach (var item in deleteList)
                {
                    IncomingMessageList.Remove(item);
                }
                
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Error deleting notifications", "OK");
            }
        }

        public ObservableCollection<CannedDispatchMessageModel> CannedOutgoingMessageList
        {
            get => cannedOutgoingMessageList;
            set
            {
                if (value != cannedOutgoingMessageList)
                {
                    cannedOutgoingMessageList = value;
                    OnPropertyChanged(nameof(CannedOutgoingMessageList));
                }
            }
        }

        public Command SendCommand => sendCommand ?? (sendCommand = new Command(SendFunction));

        /// <summary>
        /// Flips the Selected flag on the tapped canned message. SendFunction later sends every
        /// item whose flag is set.
        /// </summary>
        public void OutgoingMessageListItemClickFunction(object obj)
        {
            try
            {
                (obj as CannedDispatchMessageModel).Selected = !(obj as CannedDispatchMessageModel).Selected;
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Unhandled Exception", "Ok");
            }
        }

        public Command OutgoingMessageListItemClickCommand => outgoingMessageListItemClickCommand ?? (outgoingMessageListItemClickCommand = new Command(OutgoingMessageListItemClickFunction));

        public string CustomOutgoingMessage { get; set; }

        public async Task SendTextFunction(string text)
        {
            // Wraps the free text as one selected message with Code 0, the same shape SendFunction
            // uses for the custom message.
            List<CannedDispatchMessage> messages = new List<CannedDispatchMessage>
            {
                new CannedDispatchMessage
                {
                    Message = text,
                    Selected = true,
                    Code = 0
                }
            };

            await MessageService.Instance.SendMessagesToDispatch(messages);
        }

        public async void SendFunction()
        {
            // Gathers the selected canned items first and then the custom text. For example, two
            // selected canned items plus the text "Late" are sent as three messages in one call.
            var selected = new List<CannedDispatchMessage>();

            foreach (var item in CannedOutgoingMessageList.Where(x => x.Selected))
            {
                // Each selected model is added directly to the list of CannedDispatchMessage.
                selected.Add(item);
            }

            if (!string.IsNullOrEmpty(CustomOutgoingMessage))
            {
                selected.Add(new CannedDispatchMessage
                {
                    Message = CustomOutgoingMessage,
                    Selected = true,
                    Code = 0
                });
            }

            // With nothing selected and no custom text, no request is made and the page stays
            // open.
            if (selected.Count > 0)
            {

                try
                {
                    await MessageService.Instance.SendMessagesToDispatch(selected);

                    // The page is popped only after the send returns without an error, so a failed
                    // send leaves the user's selections in place.
                    await Navigation.PopAsync();
                }
                catch (HttpRequestException)
                {
                    await UserDialogs.Instance.AlertAsync("Could not send messages to the Web Service");
                }
                catch (Exception ex)
                {
                    await UserDialogs.Instance.AlertAsync("Error: " + ex.Message);
                }

            }
        }
    }
}
