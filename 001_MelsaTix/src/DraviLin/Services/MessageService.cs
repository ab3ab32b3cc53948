/*
 * MessageService is a lazily created singleton that handles dispatch messaging for the signed-in
 * contractor. It reads canned replies from a local store, downloading them when the store is
 * empty, and it posts dispatch messages and compliance photos to the server as XML.
 * DownloadMessagesNotReceived polls the server and passes each notification to
 * ProcessSaveIncomingMessage. That method uses the recentMessages list, kept across calls, to drop
 * repeats, and it sets logout flags, downloads or marks orders, stores rows and raises
 * MessagingCenter events. Sending and polling both read LoginService.Instance.CurrentUser, so a
 * user must be logged in first.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using DraviLin.DataStore;
using DraviLin.Model;
using System.Net.Http.Headers;


namespace DraviLin.Services
{
    public class MessageService : BaseService
    {
        /// <summary>
        /// Created on first access to Instance; every later access returns the same object, so
        /// recentMessages and the logout flags live for the whole app session.
        /// </summary>
        static MessageService instance;
        /// <summary>
        /// How long, in seconds, a message stays in recentMessages for duplicate detection; 180 is
        /// three minutes.
        /// </summary>
        private const int SECOND_THRESHOLD = 180; 

       
        public static MessageService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MessageService();
                }
                return instance;
            }
        }

        /// <summary>
        /// Messages seen within the last SECOND_THRESHOLD seconds, judged by their message date;
        /// pruned at the start of each ProcessSaveIncomingMessage call.
        /// </summary>
        List<NotificationMessage> recentMessages = new List<NotificationMessage>();

        /// <summary>
        /// Set by logout commands in incoming messages or by poll errors; nothing in this class
        /// clears them.
        /// </summary>
        public bool RequestLogout { get; set; }
        public bool ForceLogout { get; set; }


        private async Task<List<CannedDispatchMessage>> downloadCannedMessages()
        {
            string url = "/messageservice/dispatchmessage.json/cannedmessages/get";
            return await HttpGet<List<CannedDispatchMessage>>(url, false);
        }


        /// <summary>
        /// Uses the local store when it holds any item; otherwise it downloads and saves. On
        /// HttpRequestException the empty list from the store is returned, and other exceptions
        /// propagate.
        /// </summary>
        public async Task<List<CannedDispatchMessage>> GetCannedDispatchMessages()
        {
            var items = CannedDispatchMessageStore.Get();
            if (items.Count == 0)
            {
                try
                {
                    items = await downloadCannedMessages();
                    CannedDispatchMessageStore.Save(items);
                }
                catch (HttpRequestException)
                { }
            }
            return items;
        }

        public async Task SendMessagesToDispatch(IList<CannedDispatchMessage> messages)
        {
            var contractorId = LoginService.Instance.CurrentUser.Id;
            List<DispatchMessage> dispatchMessages = new List<DispatchMessage>();
            // Each canned message becomes a public dispatch message with an empty order number,
            // the current user's id and the local time, and the whole list is posted as one XML
            // body.
            foreach(var message in messages)
            {
                dispatchMessages.Add(new DispatchMessage() { Message = message.Message, isPublic = true, OrderNumber = "", ContractorId = contractorId, Timestamp= DateTime.Now });
            }
            ByteArrayContent content = new ByteArrayContent(XmlSerializeObjectToBytes(dispatchMessages));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            await HttpPost("/messageservice/dispatchmessage.xml", content);
        }

        public async Task<List<NotificationMessage>> GetTextMessages()
        {
            // New-order notifications are left out, so only text and removed-order messages are
            // returned, each wrapped in a NotificationMessage.
            var items = await Database.Table<NotificationMessageData>().Where(x => !x.Message.StartsWith("New Order")).ToListAsync();
            List<NotificationMessage> messages = new List<NotificationMessage>();
            foreach(var item in items)
            {
                messages.Add(new NotificationMessage(item));
            }
            return messages;
        }


        public async Task<CreateNotificationResult> ProcessSaveIncomingMessage(string message, DateTime messageDate)
        {
            // The defaults (no device notification, no hands-free message) are returned unchanged
            // for blank input, suppressed duplicates and logout commands.
            CreateNotificationResult result = new CreateNotificationResult();
            result.CreateDeviceNotification = false;
            result.HandsFreeNotification = null;

            if (string.IsNullOrWhiteSpace(message))
            {
                return result;
            }
            
            //flag the fact that a new message has arrived.  Used by forms to force a refresh of order list
            OrderService.Instance.ForceRefresh = true;

            string payload;

            //remove older messages 
            foreach (var item in recentMessages.ToList())
            {
                if ((DateTime.Now - item.MessageDate).TotalSeconds > SECOND_THRESHOLD)
                {
                    recentMessages.Remove(item);
                }
            }


            //we attempt to remove duplicate messages
            if (!message.ToUpper().StartsWith("NEW ORDER") && recentMessages.Where(x => x.Message.Equals(message)).FirstOrDefault() != null)
            {
                return result;
            }

            NotificationMessage notification = new NotificationMessage { Message = message.Trim(), MessageDate = messageDate, OrderNumber = "" };
            // Added before the command checks, so a repeated logout command within the window is
            // also suppressed.
            recentMessages.Add(notification);
            // The upper-cased copy makes the keyword checks case-insensitive, while storage and
            // lookups use the original text.
            payload = message.ToUpper();
            string orderNumber = "";

            // The checks run in order, so a message containing several keywords is handled by the
            // first one that matches; AUTOMATIC LOGOUT is treated the same as REQUEST LOGOUT.
            if (payload.Contains("REQUEST LOGOUT"))
            {
                RequestLogout = true;
                MessagingCenter.Send<MessageService>(this, "REQUESTLOGOUT");
                return result;
            }

            if (payload.Contains("FORCE LOGOUT"))
            {
                ForceLogout = true;
                MessagingCenter.Send<MessageService>(this, "FORCELOGOUT");
                return result;
            }

            if (payload.Contains("AUTOMATIC LOGOUT"))
            {
                RequestLogout = true;
                MessagingCenter.Send<MessageService>(this, "REQUESTLOGOUT");
                return result;
            }


            if (payload.Contains("NEW ORDER"))
            {
                // Example: "New Order: 12345" becomes "NEW ORDER: 12345" and then "12345". The
                // order number comes from the upper-cased copy.
                orderNumber = payload.Replace("NEW ORDER", "").Replace(":", "").Trim();
                notification.OrderNumber = orderNumber;
                //see if message exists
                var notificationData = await Database.Table<NotificationMessageData>().Where(x=>x.Message.Equals(message)).FirstOrDefaultAsync();
                if (notificationData == null)
                {
                    await Database.InsertAsync(notification.ToNotificationMessageData());
                }
                await OrderService.Instance.DownloadOrder(orderNumber);
                result.HandsFreeNotification = notification;
                result.CreateDeviceNotification = true;
                MessagingCenter.Send<NotificationMessage>(notification, "NEWORDER");

            }
            else if (payload.Contains("REMOVED ORDER"))
            {
                // Removed-order messages are always inserted. The key is copied from the data row
                // after the insert so the notification can refer to the stored row.
                orderNumber = payload.Replace("REMOVED ORDER", "").Replace(":", "").Trim();
                notification.OrderNumber = orderNumber;
                var notificationData = notification.ToNotificationMessageData();
                await Database.InsertAsync(notificationData);
                notification.Pkey = notificationData.Pkey;
                result.CreateDeviceNotification = true;
                var item = await Database.Table<OrderData>().Where(x=>x.OrderNumber.Equals(orderNumber)).FirstOrDefaultAsync();
                // Only when the order exists locally is its status set to "UND", the hands-free
                // text replaced by a generic removed-orders notice and DELORDER sent.
                if ( item != null)
                {
                    item.StatusDescription = "UND";
                    await Database.UpdateAsync(item);
                    result.HandsFreeNotification = new NotificationMessage { MessageDate = notification.MessageDate, Message = "You Have Removed Orders.  Call Dispatch with any questions" };
                    MessagingCenter.Send<NotificationMessage>(notification, "DELORDER");
                }
            }
            else
            {
                // Any other text is stored as a plain text message and announced as NEWTEXT.
                var data = notification.ToNotificationMessageData();
                await Database.InsertAsync(data);
                notification.Pkey = data.Pkey;
                result.CreateDeviceNotification = true;
                result.HandsFreeNotification = notification;
                MessagingCenter.Send<NotificationMessage>(notification, "NEWTEXT");
            }

            return result;

        }

        public async Task<List<NotificationMessageData>> GetAllNotifications()
        {
            return await Database.Table<NotificationMessageData>().ToListAsync();
        }

        /// <summary>
        /// Matches on the exact stored text and returns null when no row matches.
        /// </summary>
        public async Task<NotificationMessage> GetMessage(string message)
        {
            var result = await Database.Table<NotificationMessageData>().Where(x => x.Message.Equals(message)).FirstOrDefaultAsync();
            if (result != null)
            {
                return new NotificationMessage(result);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the number of rows deleted; both null input and any exception give 0.
        /// </summary>
        public async Task<int> DeleteNotificationAsync(NotificationMessageData notificationMessageData)
        {
            
            try
            {
                if (notificationMessageData != null)
                {
                    return await Database.DeleteAsync<NotificationMessageData>(notificationMessageData.Pkey);
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }

        }

        public async Task<string> DownloadMessagesNotReceived()
        {
            var notificationToCreate = "";
            var contractorId = LoginService.Instance.CurrentUser.Id.Trim();
            var secondaryId = LoginService.Instance.CurrentUser.SecondaryId.Trim();
            // Replacing the colon in the format string gives the format "HHmm", so 14:05 is sent
            // as "1405".
            var currentTime = DateTime.Now.ToString("HH:mm".Replace(":", ""));
            var siteUrl = $"/messageservice/notificationrequest.json/get?contractor1={contractorId}&contractor2={secondaryId}&time={currentTime}";
            var result = await HttpGet<NotificationRequest>(siteUrl, false);
            // These two server errors force a logout and skip processing notifications entirely.
            if (result.WebServiceError.Equals("CONTRACTOR TERMINATED") || result.WebServiceError.Equals("INACCURATE DEVICE CLOCK"))
            {
                ForceLogout = true;
                MessagingCenter.Send<MessageService>(this, "FORCELOGOUT");
                return "You were logged out of the app";
            }


            List<NotificationMessage> handsfreelist = new List<NotificationMessage>();
            int deviceMessageCount = 0;
            foreach (var message in result.Notifications)
            {
                // Each notification is stamped with the current local time rather than a server
                // time, and it passes through the same dedupe and command handling as a pushed
                // message.
                var createResult = await ProcessSaveIncomingMessage(message,DateTime.Now);
                if (createResult.CreateDeviceNotification)
                {
                    deviceMessageCount++;
                }
                if (createResult.HandsFreeNotification != null)
                {
                    // Only the first removed-orders notice is kept, so several removed orders in
                    // one poll produce one hands-free announcement; all other hands-free messages
                    // are kept.
                    if (createResult.HandsFreeNotification.Message.ToLower().Contains("removed orders"))
                    {
                        if (handsfreelist.Where(x => x.Message.ToLower().Contains("removed orders")).Count() == 0)
                        {
                            handsfreelist.Add(createResult.HandsFreeNotification);
                        }
                    }
                    else
                    {
                        handsfreelist.Add(createResult.HandsFreeNotification);
                    }
                }
            }

            if (handsfreelist.Count > 0)
            {
                // Sent once per poll with the whole list, not once per message.
                MessagingCenter.Send<List<NotificationMessage>>(handsfreelist, "HANDSFREE");
            }

            if (deviceMessageCount > 0)
            {
                // For example, a count of 3 gives "You have 3 new messages"; when nothing needs a
                // device notification, the empty string is returned.
                notificationToCreate = $"You have {deviceMessageCount } new messages";
            }
            return notificationToCreate;

        }

        public async Task SaveNewNotificationMessage(string message, DateTime messageDate, string orderNumber)
        {
            // Stores the row directly, with no duplicate check and no events.
            NotificationMessageData notification = new NotificationMessageData();
            notification.Message = message;
            notification.MessageDate = messageDate;
            notification.ErrorMessage = "";
            notification.OrderNumber = orderNumber;
            notification.Delete = false;
            await Database.InsertAsync(notification);
        }

        public async Task SaveCompliancePhoto(CompliancePhoto photo)
        {
            var data = photo.ToCompliancePhotoData();
            // An Id of 0 marks a photo not yet stored, so it is inserted; otherwise the existing
            // row is updated.
            if (photo.Id == 0)
            {
                await Database.InsertAsync(data);
            }
            else
            {
                await Database.UpdateAsync(data);
            }
        }

        public async Task<HttpContent> WSContractorSendCompliancePhoto(CompliancePhoto photo)
        { 
            // The photo is serialized to XML and posted, and the response content is returned to
            // the caller.
            ByteArrayContent content = new ByteArrayContent(XmlSerializeObjectToBytes(photo));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            return await HttpPost("/messageservice/CompliancePhoto.xml", content); 
        }

        public async Task<PostResult> TryWSContractorSendCompliancePhoto(CompliancePhoto photo)
        {
            PostResult result = new PostResult();
            try
            {
                result.SuccessfulCall(await WSContractorSendCompliancePhoto(photo));
            }
            catch (Exception ex)
            { 
                // Any failure records its message on the photo and marks the result as queued. If
                // marking the result throws, the result is marked as a queue error instead.
                photo.WebServiceError = ex.Message;
                try
                {
                    result.ForcedToQueue();
                }
                catch (Exception)
                {
                    result.ErrorPostingToQueue();
                }

            }
            return result;
        }



    }
}
