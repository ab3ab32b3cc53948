/*
 * Backs the notification list by loading stored notifications through MessageService into an
 * observable collection. Each item offers respond or delete from an action sheet, and bulk delete
 * removes every row flagged for deletion in one database transaction. DeleteAll sets or clears
 * that flag on every row at once. A single-item delete reloads the whole list, while bulk delete
 * removes items from the collection in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;


using DraviLin.Services;
using DraviLin.DataStore;

using Xamarin.Forms;
using Acr.UserDialogs;
using System.Collections.ObjectModel;

using MelsaTix.ViewModel;
using MelsaTix.ViewPages;

namespace MelsaTix.ViewModel
{
    public class MessagesPageViewModel : BaseViewModel
    {
        private ObservableCollection<NotificationMessageData> _MessageList { get; set; }
        public ICommand CommandDeleteSelected { get; set; }

        public ObservableCollection<NotificationMessageData> MessageList
        {
            get { return _MessageList; }

            set
            {
                if (value != _MessageList)
                {
                    _MessageList = value;
                    OnPropertyChanged("MessageList");
                }
            }
        }

        private Command _MessageListItemClickCommand;

        public Command MessageListItemClickCommand
        {
            get
            {
                // Created on first access and reused afterwards.
                return _MessageListItemClickCommand ?? (_MessageListItemClickCommand = new Command(MessageListItemClickFunctionAsync));
            }
        }

        public NotificationMessageData SelectedMessage { get; set; }

        bool deleteAll = false;
        /// <summary>
        /// Replaces each row with a copy whose Delete equals the new value, so the bound list shows
        /// the change. Only Message, ErrorMessage, OrderNumber, Pkey and MessageDate are carried
        /// over; Pkey keeps later deletes aimed at the stored rows. MessageList must already be
        /// loaded.
        /// </summary>
        public bool DeleteAll
        {
            get { return deleteAll; }

            set
            {
                deleteAll = value;
                List<NotificationMessageData> all = MessageList.ToList();
                MessageList.Clear();
                foreach (NotificationMessageData msg in all)
                {
                    MessageList.Add(new NotificationMessageData() { Message = msg.Message, ErrorMessage = msg.ErrorMessage, OrderNumber = msg.OrderNumber, Pkey = msg.Pkey, MessageDate = msg.MessageDate, Delete = value });
                }
            }
        }

        public MessagesPageViewModel()
        {
            GetNotificationList();
            CommandDeleteSelected = new Command(DeleteSelectedMethod);
        }

        /// <summary>
        /// Runs from the constructor without being awaited, so MessageList stays null until the
        /// first load finishes. Each call replaces the collection with a new one.
        /// </summary>
        private async void GetNotificationList()
        {
            UserDialogs.Instance.ShowLoading();
            List<NotificationMessageData> noteList = await MessageService.Instance.GetAllNotifications();

            MessageList = new ObservableCollection<NotificationMessageData>();
            foreach (NotificationMessageData msg in noteList)
            {
                MessageList.Add(msg);
            }
            UserDialogs.Instance.HideLoading();
        }

        public async void MessageListItemClickFunctionAsync(object obj)
        {
            try
            {
                var model = obj as NotificationMessageData;
                if (model != null)
                {
                    // Cancel returns "Cancel", Delete is the destructive button and Respond the
                    // other choice. Dismissing the sheet returns null, which is ignored.
                    var option = await Application.Current.MainPage.DisplayActionSheet("Do you want to: ", "Cancel", "Delete", "Respond");
                    if (option != null)
                    {
                        // Respond opens the dispatch message page without passing the chosen
                        // notification.
                        if (option.Contains("Respond"))
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Navigation.PushAsync(new SendMessageToDispatchPage());
                            });

                        }
                        else if (option.Contains("Delete") && model != null)
                        {

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                var deleted = await MessageService.Instance.DeleteNotificationAsync(model);
                                // A non-zero count from the delete means a row was removed, and
                                // the list is then reloaded from storage.
                                if (deleted != 0)
                                {
                                    GetNotificationList();
                                }
                            });

                        }
                    }
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");
            }
        }

        public async void DeleteSelectedMethod()
        {
            try
            {
                // Flagged rows are captured first. The transaction deletes all of them or none,
                // and the collection is trimmed only after it commits, so a failure leaves the
                // list unchanged and shows an alert.
                List<NotificationMessageData> deleteList = MessageList.Where(x => x.Delete == true).ToList();
                await MelsaTixDatabase.Instance.Database.RunInTransactionAsync(tran =>
                {
                    foreach (NotificationMessageData model in deleteList)
                    {
                        tran.Delete(model);
                    }
                });
                foreach (NotificationMessageData model in deleteList)
                {
                    MessageList.Remove(model);
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "Error deleting notifications", "OK");
            }
        }
    }
}
