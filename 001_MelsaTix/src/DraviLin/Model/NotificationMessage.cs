/*
 * A text notification that also acts as a manifest item, so it can sit in the manifest list with
 * stops. Setting Message may extract an order number from it. Equality and hashing use only the
 * message text, and most manifest members return fixed values.
 */
using System;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class NotificationMessage : IManifestItem
    {
        /// <summary>
        /// A fixed date given to MessageDate by the default constructor and always returned by Due.
        /// </summary>
        DateTime emptyDate = new DateTime(1900, 1, 1);
        string message;

        public NotificationMessage()
        {
            this.Message = "";
            this.OrderNumber = "";
            this.ErrorMessage = "";
            this.MessageDate = emptyDate;
        }

        /// <summary>
        /// Message is set before OrderNumber, so the stored data.OrderNumber overwrites any number
        /// parsed from the text.
        /// </summary>
        public NotificationMessage(NotificationMessageData data)
        {
            this.Pkey = data.Pkey;
            this.Message = data.Message;
            this.OrderNumber = data.OrderNumber;
            this.MessageDate = data.MessageDate;
            this.Delete = data.Delete;
            this.ErrorMessage = data.ErrorMessage;
        }

        public int Pkey { get; set; }
        public string Message
        {
            get { return message; }
            // A null value throws on Contains. When the text has "Order:", the nine characters
            // after the first colon are taken and trimmed. "Order:123456789" gives "123456789",
            // and "Order: 123456789" gives "12345678". With fewer than nine characters after the
            // colon, OrderNumber becomes "". Text without "Order:" leaves OrderNumber untouched.
            set
            {
                message = value;
                if (value.Contains("Order:"))
                {
                    int pos = Message.IndexOf(":");
                    string orderNumber = "";
                    if (value.Substring(pos + 1).Length >= 9)
                    {
                        orderNumber = value.Substring(pos + 1, 9).Trim();
                    }
                    OrderNumber = orderNumber;
                }
            }
        }
        public string OrderNumber { get; set; }
        public DateTime MessageDate { get; set; }
        public bool Delete { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Both conditions are needed. Text starting "New Order" without a parsed number does not
        /// count.
        /// </summary>
        public bool IsNewOrderNotification { get { return !String.IsNullOrEmpty(this.OrderNumber) && this.Message.StartsWith("New Order"); } }

        /// <summary>
        /// Two messages with the same text are equal even if their Pkey or date differ. This
        /// matches GetHashCode, so hashed sets keep one copy per text.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is NotificationMessage)
            {
                NotificationMessage comp = obj as NotificationMessage;
                return this.Message.Equals(comp.Message);

            }
            return false;
        }

        public override int GetHashCode()
        {
            return this.Message.GetHashCode();
        }

        public NotificationMessageData ToNotificationMessageData()
        {
            return new NotificationMessageData()
            {
                Pkey = this.Pkey,
                Message = this.Message,
                OrderNumber = this.OrderNumber,
                MessageDate = this.MessageDate,
                Delete = this.Delete,
                ErrorMessage = this.ErrorMessage
            };
        }

        public string KeyValue
        {
            get { return this.Pkey.ToString(); }
        }

        public string KeyValue2
        {
            get { return this.Message.Trim(); }
        }
        public string ManifestLine1
        {
            get { return string.Concat("Text: ", Message.Trim()); }
        }

        public string ManifestLine2
        {
            get { return string.Concat(MessageDate.ToShortDateString(), " ", MessageDate.ToShortTimeString()); }
        }

        public string ManifestLine3
        {
            get { return Message.Trim(); }
        }

        public bool IsTextMessage
        {
            get { return true; }
        }

        public string ShowIfSecondary(string primaryId, string showText)
        {
            return "";
        }

        /// <summary>
        /// Both flags return true, so a filter that checks either one accepts the message.
        /// </summary>
        public bool IsPick
        {
            get { return true; }
        }

        public bool IsDrop
        {
            get { return true; }
        }

        public AppColors Color
        {
            get
            {
                return AppColors.ManifestNotification;
            }
        }

        public bool IsWaiting { get { return false; } }
        public bool IsLate { get { return false; } }
        public bool IsAlmostDue { get { return false; } }
        public int Sequence { get; set; }
        /// <summary>
        /// Exposes MessageDate, so a sort on stop time places messages by when they were sent.
        /// </summary>
        public DateTime ManifestStopTime { get { return this.MessageDate; } }
        public decimal Latitude { get { return 0.0M; } }
        public decimal Longitude { get { return 0.0M; } }
        public GeoLocation CurrentPosition { get; set; }
        public string City { get { return ""; } }
        public DateTime Due { get { return emptyDate; } }
        public decimal DistanceToDriver { get; set; }
        public string ContractorId { get { return ""; } }
        public bool NextStop { get; set; }
        public string StreetAddress { get; set; }
        public string Zip { get; set; }
        public decimal Lat { get; set; }
        public decimal Lon { get; set; }
        public int CalculatedSequence { get; set; }
        public string ManifestStatus { get { return ""; } }
    }
}
