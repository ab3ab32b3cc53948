/*
 * Lets the user pick canned dispatch messages and optionally type their own, then sends them
 * together and leaves the page. The view model loads the canned list into MessageList when
 * constructed, wrapping each message so a tap can flip its Selected flag. SendFunction later
 * gathers every selected item plus any custom text. Failures while loading or toggling show an
 * alert instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel.Deprecated
{
    public class CannedDispatchMessageModel : CannedDispatchMessage
    {
        public System.Windows.Input.ICommand ToggleSelectedCommand;
        /// <summary>
        /// Only Message and Selected are copied from the source message; the command runs the
        /// inherited ToggleSelected.
        /// </summary>
        public CannedDispatchMessageModel(CannedDispatchMessage msg)
        {
            this.Message = msg.Message;
            this.Selected = msg.Selected;

            ToggleSelectedCommand = new Command(ToggleSelected);
        }

    }
    public class SendMessageToDispatchPageViewModel : BaseViewModel
    {
        private Command sendCommand;

        private ObservableCollection<CannedDispatchMessageModel> _MessageList;
        public ObservableCollection<CannedDispatchMessageModel> MessageList
        {
            get
            {
                return _MessageList;
            }
            set
            {
                if (_MessageList != value)
                {
                    _MessageList = value;
                    OnPropertyChanged(nameof(MessageList));
                }
            }
        }

        public Command SendCommand
        {
            get
            {
                return sendCommand ?? (sendCommand = new Command(SendFunction));
            }
        }

        public string CustomMessage { get; set; }
        public System.Windows.Input.ICommand BackCommand { get; set; }

        public SendMessageToDispatchPageViewModel()
        {
            // Starts empty; getCannedMessages is not awaited, so items arrive after the
            // constructor returns.
            MessageList = new ObservableCollection<CannedDispatchMessageModel>();
            getCannedMessages();
            BackCommand = new Command(BackFunction);
        }

        private async void getCannedMessages()
        {
            try
            {
                var messages = await MessageService.Instance.GetCannedDispatchMessages();
                // Cleared first so that a reload replaces the list instead of appending to it.
                MessageList.Clear();
                foreach (var msg in messages)
                {
                    MessageList.Add(new CannedDispatchMessageModel(msg));
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Unhandled Exception", "Ok");
            }


        }

        public Command MessageListItemClickCommand
        {
            get
            {
                return _MessageListItemClickCommand ?? (_MessageListItemClickCommand = new Command(MessageListItemClickFunction));
            }
        }

        public void MessageListItemClickFunction(object obj)
        {
            try
            {
                // A parameter that is not a CannedDispatchMessageModel makes tappedItem null; the
                // toggle then throws, and the catch shows an alert.
                var tappedItem = obj as CannedDispatchMessageModel;
                tappedItem.Selected = !tappedItem.Selected;

            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception", "Ok");
            }
        }

        public async Task SendTextFunction(string text)
        {
            // Sends just the given text as one selected message with Code 0; exceptions reach the
            // caller.
            List<CannedDispatchMessage> messages = new List<CannedDispatchMessage>() { new CannedDispatchMessage() { Message = text, Selected = true, Code = 0 } };
            await MessageService.Instance.SendMessagesToDispatch(messages);
        }

        private Command _MessageListItemClickCommand;

        public async void SendFunction()
        {

            List<CannedDispatchMessage> messages = new List<CannedDispatchMessage>();
            // Selected canned items go first, then the custom text; for example, two ticked items
            // plus typed text send three messages.
            foreach (var tm in MessageList.Where(x => x.Selected == true))
            {
                messages.Add(tm);
            }
            if (!string.IsNullOrEmpty(CustomMessage))
            {
                messages.Add(new CannedDispatchMessage() { Message = CustomMessage, Selected = true, Code = 0 });
            }
            // With nothing selected and no text, nothing is sent and the page stays open.
            if (messages.Count > 0)
            {
                try
                {
                    await MessageService.Instance.SendMessagesToDispatch(messages);
                    // The page is popped only after the send succeeds; a failed send keeps it open
                    // and shows an alert.
                    await this.Navigation.PopAsync();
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

        private void BackFunction()
        {
            this.Navigation.PopAsync();
        }
    }
}
