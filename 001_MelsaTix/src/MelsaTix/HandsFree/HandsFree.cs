/*
 * Drives a voice dialog over a queue of driver notifications: it reads each one aloud through a
 * text-to-speech dependency and interprets recognized replies such as yes, no, details, accept,
 * reject and respond. The caller builds a SpeechCommand with the pending messages, calls
 * SayFirstMessage or SayNextMessage, and then passes each recognized phrase to ProcessCommand. The
 * returned SpeechProcessResult, together with AwaitingFurtherCommands, tells the caller whether to
 * keep listening or to mark messages processed through DequeueOrders or DequeueAll. Between calls,
 * shared fields remember the message and order being discussed, what a bare "yes" means, and
 * whether the next utterance is dictated text rather than a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraviLin.Model;

using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using DraviLin.Services;

using Phrases = Newtonsoft.Json.Linq.JObject;
using MelsaTix.DependencyService;

namespace MelsaTix.HandsFree
{
    /// <summary>
    /// Holds the state of one hands-free session: a queue of messages not yet spoken and
    /// CurrentMessage, the one being discussed, which has already been taken out of the queue.
    /// </summary>
    public class SpeechCommand
    {
        /// <summary>
        /// Pending notifications in arrival order; TryEnqueue, DequeueOrders and DequeueAll lock on
        /// this object while changing it.
        /// </summary>
        Queue<NotificationMessage> messageQueue;

        /// <summary>
        /// Reset to the current time at the start of SayFirstMessage, SayNextMessageOld and
        /// SayNextMessage.
        /// </summary>
        DateTime lastCommandRecorded = DateTime.Now;
        /// <summary>
        /// "short" or "long" after an order summary or its details are read, and "" after
        /// sayMessageCommand; "repeat" uses it to re-read the same form.
        /// </summary>
        string orderCommand = "";
        /// <summary>
        /// True while a spoken prompt expects a reply; the caller reads it through
        /// AwaitingFurtherCommands to decide whether to keep listening.
        /// </summary>
        bool awaitFurtherCommands = true;
        /// <summary>
        /// Text captured from the utterance that follows a "record your message" prompt; it is read
        /// back for confirmation and then sent to dispatch.
        /// </summary>
        string recordedMessage = "";
        int numberText;
        int numberOrders;

        /// <summary>
        /// Decides what a bare "yes" or "no" does in ProcessCommand; each prompt that asks a yes/no
        /// question sets it before returning.
        /// </summary>
        SpeechYesCommand yesCommand;
        OrderService orderService = OrderService.Instance;
        MessageService messageService = MessageService.Instance;

        /// <summary>
        /// The message being spoken or acted on; SayFirstMessage, SayNextMessage and
        /// SayNextMessageOld set it by dequeuing, so it is never also in messageQueue.
        /// </summary>
        public NotificationMessage CurrentMessage { get; set; }
        
        /// <summary>
        /// Order loaded for CurrentMessage by sayOrderShortCommand; it is cleared when a plain text
        /// message is read, so accept and reject then do nothing.
        /// </summary>
        Order currentOrder = null;
        /// <summary>
        /// When true, ProcessCommand treats the next input as dictated text instead of as a
        /// command.
        /// </summary>
        bool recordingMessage;
        /// <summary>
        /// Reset to zero whenever a known command is handled.
        /// </summary>
        int didNotUnderstandCounter;
         
        bool needsManifestRefresh;

        public bool AwaitingFurtherCommands { get { return awaitFurtherCommands; } }
        public bool HasMoreItems { get { return messageQueue.Count > 0; } }
        bool doneAwaiting;
        bool stopProcessing; //said quit,shut up, stop....as soon as we get a cancel processCommand will start over
        public bool IsSpeechRecognitionSupported { get; set; }

        /// <summary>
        /// Duplicates in the initial list are dropped by TryEnqueue, so numberOrders counts queued
        /// messages after de-duplication.
        /// </summary>
        public SpeechCommand (List<NotificationMessage>messages,bool speechRecognitionSupported)
        {
            IsSpeechRecognitionSupported = speechRecognitionSupported;
            messageQueue = new Queue<NotificationMessage>();
            TryEnqueue(messages);
            // Snapshot taken once at construction; later TryEnqueue or MoreMessages calls do not
            // update it, and sayAcceptAllPrompt relies on it.
            numberOrders = messageQueue.Where(x => x.OrderNumber != string.Empty).Count();
        }

        int emptyResponse;
        /// <summary>
        /// Says the first answer... 	says something like "you have one new message... do you want to hear it?" will wait for response
        /// Call ProcessCommand and see if anything needs to happen
        /// </summary>
        
        public async Task SayFirstMessage()
        {
            // The queue must be non-empty here, because Queue.Dequeue throws
            // InvalidOperationException on an empty queue.
            lastCommandRecorded = DateTime.Now;
            // Counted before the dequeue, so it includes CurrentMessage; with 3 queued the prompt
            // becomes "You have 3 new notifications.Do you want to hear them?    Say Yes,No or
            // Accept All".
            int queueCount = messageQueue.Count;

            Console.WriteLine(String.Format("HandsFree.  Starting with a new queue {0} items", queueCount));

            CurrentMessage = messageQueue.Dequeue();
            Console.WriteLine(String.Format("HandsFree: SayFirstMessage: Message {0} Order {1}", CurrentMessage.Message, CurrentMessage.OrderNumber));
            string text = "";

            if (queueCount > 1 )
            {
                text = String.Format("You have {0} new {1}.", queueCount, queueCount == 1 ? "notification" : "notifications");
            }
            else
            {
                // A single "removed order" message is read out at once with no yes/no question,
                // and the method returns before yesCommand and the flags below are reset.
                if (CurrentMessage.Message.ToLower().Contains("removed order"))
                {
                    await sayMessageCommand();
                    return;
                }
                else if (!string.IsNullOrEmpty(CurrentMessage.OrderNumber))
                {
                    text = "You have a new job.";
                }
                else
                {
                    text = "You have a new message.";
                }
            }
            // Without recognition only the announcement is spoken, because no reply could be
            // heard.
            if (IsSpeechRecognitionSupported)
            {
                text += String.Format("Do you want to hear {0}?", queueCount == 1 ? "it" : "them");
                if (queueCount > 1)
                {
                    text += "    Say Yes,No or Accept All";
                }
            }

            Console.WriteLine (text);

			// Makes the user's "yes" read CurrentMessage through sayMessageCommand; "no" stops the
			// session with ProcessAll.
			yesCommand = SpeechYesCommand.ReadMessage;
			awaitFurtherCommands = true;
            doneAwaiting = false;
            stopProcessing = false;
            recordingMessage = false;
            recordedMessage = "";
            await textToSpeech(text);
           
        }

		/// <summary>
		/// Says the next answer....says something like "Do you want to hear the next one?"  will wait for response
		/// Call ProcessCommand and see if anything needs to happen
		/// </summary>
		/// <returns><c>true</c>, if next message was sayed, <c>false</c> otherwise.</returns>
		public async Task<bool> SayNextMessageOld ()
		{
            // Asks whether to hear the next notification instead of reading it; returns false
            // without speaking when the queue is empty.
            lastCommandRecorded = DateTime.Now;

			string text = "Do you want to hear the next notification?";
            Console.WriteLine(text);
			yesCommand = SpeechYesCommand.ReadMessage;
			awaitFurtherCommands = true;
            recordingMessage = false;
            recordedMessage = "";

            if (messageQueue.Count > 0)
			{
				CurrentMessage = messageQueue.Dequeue();
				await textToSpeech(text);
			}
			else
			{
				awaitFurtherCommands = false;
			}
			return awaitFurtherCommands;
		}

        /// <summary>
        /// Says the next answer....just says next message
        /// </summary>
        /// <returns><c>true</c>, if next message was sayed, <c>false</c> otherwise.</returns>
        public async Task<bool> SayNextMessage()
        {
            lastCommandRecorded = DateTime.Now;
            Console.WriteLine("HandsFree: SayNextMessage");
            // Starts false so an empty queue returns false; sayMessageCommand returns InProgress
            // in every case, so the result is true exactly when a message was dequeued and read.
            awaitFurtherCommands = false;
            recordingMessage = false;
            recordedMessage = "";

            if (messageQueue.Count > 0)
            {
                CurrentMessage = messageQueue.Dequeue();
                var result = await sayMessageCommand();
                if (result == SpeechProcessResult.InProgress)
                    awaitFurtherCommands = true;
                else
                    awaitFurtherCommands = false;
            }
            return awaitFurtherCommands;
        }

        /// <summary>
        /// If response is "repeat", "respond, "details" or "reject" (  and 'yesCommand' is set (usually after SayMessage
        /// </summary>
        /// <returns>The command.</returns>
        /// <param name="cmd">Cmd.</param>
        public async Task<SpeechProcessResult> ProcessCommand (string cmd)
        {
			SpeechProcessResult result = SpeechProcessResult.Ignored;

			Console.WriteLine(String.Format ("...SpeechRecognizeCommand:   {0}", cmd));

			// Dictation step: after sayRecordMessageCommand, the whole recognized phrase becomes
			// the message body and is rewritten to "confirm recording", which reads it back and
			// asks to send it.
			if (recordingMessage) {
				recordingMessage = false;
				recordedMessage = cmd;
				cmd = "confirm recording";
			}

            // Checked case-insensitively before the switch, and "except all" is treated the same
            // as "accept all". The accept-all popup is pushed on the UI thread and ProcessOrders
            // is returned so the caller can mark the orders handled.
            if (cmd.Equals("accept all", StringComparison.CurrentCultureIgnoreCase) ||
                cmd.Equals("except all", StringComparison.CurrentCultureIgnoreCase))
            {
                await textToSpeech("Accept All Screen Loaded");
                awaitFurtherCommands = false;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopupNavigation.Instance.PushAsync(new ViewPages.OrderPages.OrderAcceptAllPromptPage(), true);
                });
                return SpeechProcessResult.ProcessOrders;
            }


            // Cases are matched exactly and case-sensitively, so the recognizer must deliver
            // lower-case phrases; any other text falls to default, which ends the session.
            switch (cmd)
            {


                // Meaning depends on the last question asked, recorded in yesCommand; each branch
                // either asks a new question (InProgress) or finishes the current item.
                case "yes":
                    didNotUnderstandCounter = 0;
                    if (yesCommand == SpeechYesCommand.ReadMessage)
                    {
                        result = await sayMessageCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.AcceptOrder)
                    {
                        Console.WriteLine("...accepting order       no more commands");
                        result = await acceptOrderCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.ConfirmRecording)
                    {
                        Console.WriteLine("...sending message to dispatch     no more commands");
                        result = await sendMessageToDispatchCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.ReRecordMessage)
                    {
                        Console.WriteLine("...re-record your message     <awaiting command>");
                        result = await sayRecordMessageCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.RejectOrder)
                    {
                        Console.WriteLine("...rejecting order.     no more commands");
                        result = await rejectOrderCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.ReadPickupAddress)
                    {
                        // Set before the call; sayOrderLongCommand sets it again itself, so a
                        // later "repeat" re-reads the details.
                        orderCommand = "long";
                        result = await sayOrderLongCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.AcceptAllOrders)
                    {
                        result = SpeechProcessResult.ProcessOrders;
                        await textToSpeech("Accept All Screen Loaded");
                        awaitFurtherCommands = false;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            await PopupNavigation.Instance.PushAsync(new ViewPages.OrderPages.OrderAcceptAllPromptPage(), true);
                        });
                    }
                    break;
                // "No" to sending a recording offers a re-record, "no" to accepting offers
                // rejection, and "no" to hearing the messages ends the session.
                case "no":
                    didNotUnderstandCounter = 0;
                    if (yesCommand == SpeechYesCommand.ConfirmRecording)
                    {
                        Console.WriteLine("...umm ok.  do you want to re-record message instead?   <awaiting command>");
                        result = await sayReRecordMessageCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.AcceptOrder)
                    {
                        Console.WriteLine("...umm ok.   do you want to reject the order instead?    <awaiting command>");
                        result = await sayRejectCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.ReadMessage)
                    {
                        result = SpeechProcessResult.ProcessAll;
                        stopProcessingCommand();
                    }
                    else
                    {
                        // Any other pending question, such as re-record or reject, is dropped:
                        // listening stops, the recording is discarded and ProcessAll is returned.
                        awaitFurtherCommands = false;
                        result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                        recordedMessage = "";
                        Console.WriteLine("... no more commands");
                        if (yesCommand == SpeechYesCommand.ReadMessage)
                        {
                            Console.WriteLine("...Quitting");
                            stopProcessing = true;
                        }
                    }
                    break;
                // After an order summary "more" lists extra options; after the options prompt it
                // reads the full details. Otherwise it moves on with ProcessCurrent.
                case "more":
                    didNotUnderstandCounter = 0;
                    if (yesCommand == SpeechYesCommand.AcceptOrder)
                    {
                        Console.WriteLine("..Available commands are Details or Reject    <awaiting command>");
                        result = await sayMoreOrderOptionsCommand();
                    }
                    else if (yesCommand == SpeechYesCommand.ReadPickupAddress)
                    {
                        Console.WriteLine("... saying OrderLongCommand()");
                        result = await sayOrderLongCommand();
                    }
                    else
                    {
                        awaitFurtherCommands = false;
                        result = SpeechProcessResult.ProcessCurrent;
                    }
                    break;

                case "options":
                    didNotUnderstandCounter = 0;
                    if (yesCommand == SpeechYesCommand.AcceptOrder)
                    {
                        Console.WriteLine("..Available commands are Details or Reject    <awaiting command>");
                        result = await sayMoreOrderOptionsCommand();
                    }
                    else
                    {
                        awaitFurtherCommands = false;
                        result = SpeechProcessResult.ProcessCurrent;
                    }
                    break;

                // "next" and "next message" end the current item; the caller then decides whether
                // to call SayNextMessage.
                case "next":
                    didNotUnderstandCounter = 0;
                    awaitFurtherCommands = false;
                    result = SpeechProcessResult.ProcessCurrent;
                    break;

                case "next message":
                    didNotUnderstandCounter = 0;
                    awaitFurtherCommands = false;
                    result = SpeechProcessResult.ProcessCurrent;
                    break;

                // Re-reads whichever form was last spoken, such as order details when orderCommand
                // is "long"; sayMessageCommand resets orderCommand, so a repeat of a summary stays
                // a summary.
                case "repeat":
                    didNotUnderstandCounter = 0;
                    if (orderCommand == "long")
                        result = await sayOrderLongCommand();
                    else
                        result = await sayMessageCommand();
                    break;

                case "details":
                    didNotUnderstandCounter = 0;
                    result = await sayOrderLongCommand();
                    break;

                // "except" is handled the same as "accept". Neither checks yesCommand, so saying
                // accept while a text message is current returns ProcessCurrent without opening a
                // page.
                case "accept":
                    didNotUnderstandCounter = 0;
                    result = await acceptOrderCommand();
                    break;
                case "except":
                    didNotUnderstandCounter = 0;
                    result = await acceptOrderCommand();
                    break;

                // Asks for confirmation and sets yesCommand to RejectOrder; the rejection itself
                // happens only on a following "yes".
                case "reject":
                    didNotUnderstandCounter = 0;
                    result = await sayRejectCommand();
                    break;

                case "what":
                    didNotUnderstandCounter = 0;
                    result = await sayMessageCommand();
                    break;
                // Starts dictation: the next phrase passed in becomes the message text.
                case "respond":
                    didNotUnderstandCounter = 0;
                    Console.WriteLine("...record your message     <more command>");
                    result = await sayRecordMessageCommand();
                    break;
                case "confirm recording":
                    didNotUnderstandCounter = 0;
                    Console.WriteLine("...confirm your message.  do you want to send?   <more command>");
                    result = await sayConfirmMessageCommand();
                    break;

                // "cancel", "quit", "stop" and "shut up" all set stopProcessing and return
                // ProcessAll so the caller can end the service.
                case "cancel":
                    result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                    didNotUnderstandCounter = 0;
                    stopProcessingCommand();
                    break;

                case "quit":
                    result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                    didNotUnderstandCounter = 0;
                    stopProcessingCommand();
                    break;

                case "stop":
                    result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                    didNotUnderstandCounter = 0;
                    stopProcessingCommand();
                    break;

                case "shut up":
                    result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                    didNotUnderstandCounter = 0;
                    stopProcessingCommand();
                    break;

                // Unlike the stop words, a timeout ends listening without setting stopProcessing;
                // the first assignment is overwritten, so the result is ProcessAll.
                case "speech.timeout":
                    result = SpeechProcessResult.Ignored;
                    didNotUnderstandCounter = 0;
                    awaitFurtherCommands = false;
                    result = SpeechProcessResult.ProcessAll; //so main app can stop the service
                    break;

                // Unknown phrases end the session instead of asking again.
                default:
                    stopProcessingCommand();
                    result = SpeechProcessResult.ProcessAll; //cancel anything this was doing and just let manifest process
                    break;
            }
            return result;
		}


        /// <summary>
        /// Adds only messages whose text differs, ignoring case, from every message already queued;
        /// this includes items added earlier in the same call, so a batch with two identical texts
        /// queues one. CurrentMessage is no longer in the queue, so a copy of it can still be
        /// added.
        /// </summary>
        public void TryEnqueue(List<NotificationMessage>messages)
        {
            lock(messageQueue)
            {
                foreach(var msg in messages)
                {
                    if (!messageQueue.Any(x=>x.Message.Equals(msg.Message, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        messageQueue.Enqueue(msg);
                    }
                    
                }
             }
        }

        /// <summary>
        /// Collects every new-order notification, CurrentMessage included if it is one, and drains
        /// them from the queue. Non-order messages are put back in their original order.
        /// CurrentMessage must be set before calling.
        /// </summary>
        public List<NotificationMessage> DequeueOrders()
        {
            var ret = new List<NotificationMessage>();
            var toPutBack = new List<NotificationMessage>();

            if (CurrentMessage.IsNewOrderNotification)
            {
                ret.Add(CurrentMessage);
            }

            lock (messageQueue)
			{ 

                // Emptying the queue and then re-adding the kept messages is how order messages
                // are removed from the middle of a Queue, which has no remove-at operation.
                while (messageQueue.Count > 0)
				{
                    var msg = messageQueue.Dequeue();
					if (!msg.IsNewOrderNotification)
                    {
                        toPutBack.Add(msg);
                    }
                    else
                    {
						ret.Add(msg);
                    }
                }
                foreach(var msg in toPutBack)
                {
                    messageQueue.Enqueue(msg);
                }
			}
            Console.WriteLine(String.Format("HandsFree dequeue {0} orders to mark processed", ret.Count));
			return ret;
        }

        /// <summary>
        /// Returns CurrentMessage followed by all queued messages and leaves the queue empty;
        /// CurrentMessage is added even if it is null.
        /// </summary>
        public List<NotificationMessage> DequeueAll()
        {
            var ret = new List<NotificationMessage>();
            ret.Add(CurrentMessage);
            Console.WriteLine("HandsFree: DequeueAll adding CurrentMessage");
            lock (messageQueue)
            {
                while (messageQueue.Count > 0)
                {
                    ret.Add(messageQueue.Dequeue());
                    Console.WriteLine("HandsFree: DequeueAll adding From the Queue");
                }
            }
            Console.WriteLine(String.Format("HandsFree dequeue {0} items to mark processed", ret.Count));
            return ret;
        }


        /// <summary>
        /// Unlike TryEnqueue, this compares texts case-sensitively and does not take the lock.
        /// </summary>
        public void MoreMessages(List<NotificationMessage>moremessages)
        {
			foreach (var m in moremessages)
			{
                if (messageQueue.Where(x => x.Message.Equals(m.Message)).FirstOrDefault() == null)
                { 
                    messageQueue.Enqueue(m);
                }
			}
		}

		/// <summary>
		/// Uses the construction-time order count; with orders it asks for confirmation and sets
		/// yesCommand so "yes" opens the accept-all popup, otherwise it returns ProcessOrders.
		/// </summary>
		async Task<SpeechProcessResult> sayAcceptAllPrompt()
		{
			if (numberOrders > 0)
			{
				await textToSpeech("Are you sure you want to accept all orders?");
				awaitFurtherCommands = true;
				yesCommand = SpeechYesCommand.AcceptAllOrders;
				return SpeechProcessResult.InProgress;
			}

			await textToSpeech("You don't have any open orders to accept");
			awaitFurtherCommands = false;
			return SpeechProcessResult.ProcessOrders;
		}








		
        /// <summary>
        /// Both flags must be cleared together: the caller stops listening, and stopProcessing
        /// marks that the user asked to quit.
        /// </summary>
        void stopProcessingCommand()
        {
            awaitFurtherCommands = false;
            stopProcessing = true;
        }

        /// <summary>
        /// A message counts as a new order only if it has an order number and its text starts with
        /// "NEW ORDER", ignoring case. Such messages are read as an order summary and all others as
        /// text. Returns InProgress in every case, including when CurrentMessage is null.
        /// </summary>
        async Task<SpeechProcessResult> sayMessageCommand ()
		{
			Console.WriteLine("...sayMessageCommand");
			if (CurrentMessage != null) {
				orderCommand = "";
                // Checks the order number first so that GetOrder in sayOrderShortCommand is only
                // called with a non-empty number.
                if (!string.IsNullOrEmpty(CurrentMessage.OrderNumber) &&
                    CurrentMessage.Message.StartsWith("NEW ORDER", StringComparison.CurrentCultureIgnoreCase))
                {

                    await sayOrderShortCommand();
                }
                else
                {
                    // Cleared so that accept, reject and details cannot act on an order from an
                    // earlier message.
                    currentOrder = null;
					await sayTextMessageCommand ();
				}
			}
			return SpeechProcessResult.InProgress;
		}

        async Task<SpeechProcessResult> sayOrderShortCommand ()
		{
            // If the lookup gives null, the message is read as plain text instead.
            currentOrder = await orderService.GetOrder(CurrentMessage.OrderNumber);
            string orderNumber = "";
            if (currentOrder != null)
            {
                // Characters at indexes 4 to 7 are read separately so each is spoken on its own,
                // e.g. "ORD-56789012" yields "5 6 7 8 ". The order number must be at least 8
                // characters long.
                for (int i = 4; i < 8; i++)
                {
                    orderNumber += currentOrder.OrderNumber[i].ToString() + " ";
                }
            }

            orderCommand = "short";
			if (currentOrder!=null)
			{
				var message =  String.Format("Order Number {0}.  Customer {1}.  from {2} to {3}.  On Service Level {4}.", orderNumber, currentOrder.CustomerName, currentOrder.Origin.City, currentOrder.Dest.City, currentOrder.PriorityDescription);                      
				var yesNo = "";
                await textToSpeech(message);
                if (IsSpeechRecognitionSupported)
                {
                    yesNo = "Say Yes to Accept or More for more options.";
					// "Next" is only offered while more messages are queued.
					if (messageQueue.Count > 0)
					{
						yesNo = yesNo + "  Or say Next.  Or Stop";
					}
					else
					{
						yesNo = yesNo + "  Or say Stop";
					}

                    await textToSpeech(yesNo);

                    // Only with recognition is a reply expected; without it the summary is spoken
                    // and awaitFurtherCommands keeps its previous value.
                    yesCommand = SpeechYesCommand.AcceptOrder;
                    awaitFurtherCommands = true;
                }

				Console.WriteLine ("..." + message + " " + yesNo);

			}
			else
			{
				return await sayTextMessageCommand ();
			}
			return SpeechProcessResult.InProgress;
		}

        /// <summary>
        /// Reads pickup details and pay for currentOrder. It returns ProcessCurrent without
        /// speaking if CurrentMessage or currentOrder is null.
        /// </summary>
        async Task<SpeechProcessResult> sayOrderLongCommand ()
		{
			if (CurrentMessage != null) {
				orderCommand = "long";
				if (currentOrder != null) {
					string orderNumber = "";
					for (int i = 4; i < 8; i++) 
					{
						orderNumber += currentOrder.OrderNumber[i].ToString () + " ";
					}

					var r = currentOrder.Origin.Addr1.Trim ();
					var address = ""; 
					var numbers = "0123456789";
					// Puts a space after each digit so the address number is spoken digit by
					// digit, e.g. "123 Main St" becomes "1 2 3  Main St".
					for (int i = 0; i < r.Length; i++) {
						if (numbers.Contains (r [i])) {
							address = address + r [i].ToString () + " ";
						} else {
							address = address + r [i].ToString ();
						}
					}
					var message = String.Format ("Order Number {0}.  Customer {1}.  On Service Level {2}.   Picking Up at Address {3} in {4}. ", orderNumber, currentOrder.CustomerName, currentOrder.PriorityDescription, address, currentOrder.Origin.City);                      
                    await textToSpeech(message);
                    await textToSpeech(String.Format("Pay On is ${0}", currentOrder.TotalAmountForSettlement));


                    // The accept prompt is offered only for orders whose StatusDescription is
                    // "OPN" and only with recognition; otherwise the item ends with
                    // ProcessCurrent.
                    if (currentOrder.StatusDescription == "OPN" && IsSpeechRecognitionSupported)
                    {
                        await textToSpeech("Do you want to accept?  Other commands are:  Repeat.  Or  Reject.");
                        Console.WriteLine(message + ".  Do you want to accept?");

					yesCommand = SpeechYesCommand.AcceptOrder;
					awaitFurtherCommands = true;
					return SpeechProcessResult.InProgress;
				}

				Console.WriteLine (message);
				awaitFurtherCommands = false;
				return SpeechProcessResult.ProcessCurrent;
			}
		}
		return SpeechProcessResult.ProcessCurrent;}

        /// <summary>
        /// Does not change yesCommand, so a "yes" here keeps whatever meaning the previous prompt
        /// gave it (ReadMessage after SayFirstMessage, which re-reads the message).
        /// </summary>
        async Task<SpeechProcessResult> sayTextMessageCommand ()
		{
			Console.WriteLine("....sayTextMessage   <more command>");
			var message = CurrentMessage.Message;
			// Inserts a spoken pause before the first "(" unless it opens the text, e.g. "Call
			// dispatch (urgent)" becomes "Call dispatch .  (urgent)".
			if (message.IndexOf ("(") > 0) {
				message = message.Insert (message.IndexOf ("("), ".  ");
			}


            await textToSpeech(message);

			var yncommands = "";
			// "Next" is only offered while more messages are queued.
			if (messageQueue.Count > 0) {
				yncommands = "Available commands are Repeat.  Or Respond.  Or Next.  Or Stop.";
			} else {
				yncommands = "Available commands are.  Repeat.   Or Respond.   Or Stop.";
			}
            await textToSpeech(yncommands);
			
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress;
		}

        async Task<SpeechProcessResult> sayDidNotUnderstandCommand ()
		{
			var text = "I did not understand.Please repeat your command";
			Console.WriteLine(text);
            await textToSpeech(text);
			awaitFurtherCommands = true;
			return SpeechProcessResult.InProgress;
		}

        /// <summary>
        /// After this prompt a "yes" or "more" reads the full order details through
        /// sayOrderLongCommand.
        /// </summary>
        async Task<SpeechProcessResult> sayMoreOrderOptionsCommand ()
		{
            await textToSpeech("Do you want to hear more details?   Say Yes to hear more.   Or say:  Reject.  Or  Accept.  ");
			
			yesCommand = SpeechYesCommand.ReadPickupAddress;
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress;
		}

        async Task<SpeechProcessResult> sayRejectCommand ()
		{
            await textToSpeech("Do you want to reject this order?");

			yesCommand = SpeechYesCommand.RejectOrder;
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress;
		}
        
        /// <summary>
        /// Sets recordingMessage; the next ProcessCommand call captures the phrase as text instead
        /// of treating it as a command.
        /// </summary>
        async Task<SpeechProcessResult> sayRecordMessageCommand ()
		{
            await textToSpeech("Please re-cord your message.  ");

			recordingMessage = true;
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress; 
		}

        async Task<SpeechProcessResult> sayReRecordMessageCommand ()
		{
            await textToSpeech("Do you want to re re-cord your message?");

			yesCommand = SpeechYesCommand.ReRecordMessage;
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress; 
		}

        /// <summary>
        /// Reads the dictated text back; "yes" sends it to dispatch and "no" offers to record it
        /// again.
        /// </summary>
        async Task<SpeechProcessResult> sayConfirmMessageCommand ()
		{
            await textToSpeech("Your message is: ");
            await textToSpeech(recordedMessage);
            await textToSpeech("Do you want to send this message?");

			yesCommand = SpeechYesCommand.ConfirmRecording;
			awaitFurtherCommands = true;

			return SpeechProcessResult.InProgress; 
		}

		/// <summary>
		/// Sets needsManifestRefresh and ends listening before anything else, so both happen even
		/// when no order is loaded. The accept page is queued on the UI thread while the
		/// confirmation is spoken, and the result is ProcessCurrent in every case.
		/// </summary>
		public async Task<SpeechProcessResult> acceptOrderCommand ()
		{
			awaitFurtherCommands = false;
            needsManifestRefresh = true;
            
            if (currentOrder!=null)
			{
                Device.BeginInvokeOnMainThread(async () =>
                                               {
                                                   await Application.Current.MainPage.Navigation.PushAsync(new ViewPages.OrderPages.OrderAcceptPage(currentOrder));
                                               });
                await textToSpeech("Order Accept screen has been loaded");
			}
			return SpeechProcessResult.ProcessCurrent;
		}

        async Task<SpeechProcessResult> rejectOrderCommand ()
		{
            
			awaitFurtherCommands = false;
			if (currentOrder!=null)
			{
				// The call's result is not awaited or checked before "Order Rejected" is spoken.
				orderService.RejectOrder(currentOrder);
                await textToSpeech("Order Rejected");
			}

			return SpeechProcessResult.ProcessCurrent;
		}

        async Task<SpeechProcessResult> sendMessageToDispatchCommand ()
		{
			// The dictated text is sent as a one-item list through the shared MessageService.
			var msg = new CannedDispatchMessage { Message = recordedMessage };
			messageService.SendMessagesToDispatch(new List<CannedDispatchMessage> { msg });


            await textToSpeech("Message Sent");
			awaitFurtherCommands = false;

			return SpeechProcessResult.ProcessCurrent;
		}

        /// <summary>
        /// The speech service is looked up through Xamarin.Forms DependencyService on every call.
        /// Awaiting SpeakAsync makes consecutive prompts play one after another, and
        /// ConfigureAwait(true) resumes on the captured context.
        /// </summary>
        async Task textToSpeech(string text)
        {
            Console.WriteLine("*****************************************************************");
            Console.WriteLine("\t\t Calling Text To speech Dependency");
            Console.WriteLine("*****************************************************************");
            await Xamarin.Forms.DependencyService.Get<ITextToSpeechService>().SpeakAsync(text).ConfigureAwait(true);
            Console.WriteLine("*****************************************************************");
            Console.WriteLine("\t\t Finished Text To speech Dependency");
            Console.WriteLine("*****************************************************************");
        }


	}


}
