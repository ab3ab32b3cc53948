/*
 * Represents one pickup or delivery stop on a manifest, built by pairing a stored stop record with
 * its order and copying the origin or destination side of that order according to the stop type.
 * The stop then feeds manifest display through formatted text lines, truncated names and a colour
 * chosen from status and due time. ToOrderStopData writes the stop's own fields back into a
 * record. Equality and hashing use order number plus type, so the pickup and delivery of one order
 * stay separate items in sets and dictionaries.
 */
using System;
using System.Xml.Serialization;
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class OrderStop : IManifestItem
    {
        public int Pkey { get; set; }
        public int Sequence { get; set; }
        public string Type { get; set; }
        public string OrderNumber { get; set; }
        public DateTime ArrivalTime { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// XmlSerializer skips the properties marked XmlIgnore, so a deserialized stop keeps the
        /// parameterless constructor's values for them; only the order-based constructor fills
        /// them.
        /// </summary>
        [XmlIgnore] public string MasterOrderNumber { get; private set; }
        [XmlIgnore] public string StatusDescription { get; private set; }
        [XmlIgnore] public string LocationName { get; private set; }
        [XmlIgnore] public string LocationId { get; private set; }
        [XmlIgnore] public string Address1 { get; private set; }
        [XmlIgnore] public string Address2 { get; private set; }
        [XmlIgnore] public string City { get; private set; }
        [XmlIgnore] public string State { get; private set; }
        [XmlIgnore] public string Zip { get; private set; }
        [XmlIgnore] public DateTime Ready { get; private set; }
        [XmlIgnore] public DateTime Due { get; private set; }
        [XmlIgnore] public string OppositeLocationName { get; private set; }
        [XmlIgnore] public string ContractorId { get; private set; }
        [XmlIgnore] public DateTime StartWaiting { get; private set; }
        public string ErrorMessage { get; set; }
        [XmlIgnore] public string BusinessType { get; private set; }
        [XmlIgnore] public decimal Latitude { get; private set; }
        [XmlIgnore] public decimal Longitude { get; private set; }
        [XmlIgnore] public bool RequirePodOnDelivery { get; private set; }
        [XmlIgnore] public bool RequireSignatureOnDelivery { get; private set; }
        /// <summary>
        /// A stop counts as waiting only when StartWaiting falls after the year 1900, so both the
        /// year-1900 placeholder and the default DateTime read as not waiting.
        /// </summary>
        public bool IsWaiting { get { return StartWaiting.Year > 1900; } }
        public bool NextStop { get; set; }
        public string ManifestStatus { get { return StatusDescription; } }

        public OrderStop()
        {
            // Dates start at a year-1900 placeholder that year checks read as unset; with Due left
            // there, IsLate is true. Strings start empty so the formatting properties can call
            // Trim and Length.
            DateTime noDate = new DateTime(1900, 1, 1);
            Sequence = 0;
            Type = "";
            OrderNumber = "";
            ArrivalTime = noDate;
            StatusDescription = "";
            LocationName = "";
            LocationId = "";
            Address1 = "";
            Address2 = "";
            City = "";
            State = "";
            Zip = "";
            Ready = noDate;
            Due = noDate;
            OppositeLocationName = "";
            ContractorId = "";
            // The order-based constructor does not set this window, so stops built that way keep 0
            // and become almost due only once Due has passed.
            AlmostDueMinutes = 10;
            BusinessType = "";
        }
        /// <summary>
        /// Copies identity and sequence from the stop record, and status, contractor and proof
        /// requirements from the order. The address, name and coordinates then come from one side
        /// of the order.
        /// </summary>
        public OrderStop(OrderStopData stop, OrderData order)
        {
            Pkey = stop.Pkey;
            Sequence = stop.Sequence;
            ArrivalTime = stop.ArrivalTime;
            OrderNumber = stop.OrderNumber;
            Type = stop.Type;
            Id = stop.Id;
            StatusDescription = order.StatusDescription;
            ContractorId = order.ContractorId;
            RequirePodOnDelivery = order.RequirePodOnDelivery;
            RequireSignatureOnDelivery = order.RequireSignatureOnDelivery;
            // Only type "P" takes the origin side; "D" and any other type fall to the destination
            // branch, though IsDrop is true only for "D".
            if (Type.Equals("P"))
            {
                Address1 = order.OriginAddr1;
                Address2 = order.OriginAddr2;
                City = order.OriginCity;
                State = order.OriginState;
                Zip = order.OriginZip;
                LocationName = order.OriginName;
                LocationId = order.OriginId;
                BusinessType = order.OriginBusinessType;
                // This replaces the stop record's ArrivalTime copied above with the order's
                // scheduled time for this side, so ToOrderStopData later writes that scheduled
                // time back.
                ArrivalTime = order.OriginScheduledTime;
                // Ready and Due are the same in both branches: the window opens at the origin's
                // scheduled time and closes at the destination's.
                Ready = order.OriginScheduledTime;
                Due = order.DestScheduledTime;
                OppositeLocationName = order.DestName;
                Latitude = order.OriginLatitude;
                Longitude = order.OriginLongitude;
            }
            else
            {
                Address1 = order.DestAddr1;
                Address2 = order.DestAddr2;
                City = order.DestCity;
                State = order.DestState;
                Zip = order.DestZip;
                LocationName = order.DestName;
                LocationId = order.DestId;
                BusinessType = order.DestBusinessType;
                ArrivalTime = order.DestScheduledTime;
                Ready = order.OriginScheduledTime;
                Due = order.DestScheduledTime;
                OppositeLocationName = order.OriginName;
                Latitude = order.DestLatitude;
                Longitude = order.DestLongitude;
            }
        }

        public string ManifestLocationName {
            get {
                // Names over ten characters are cut to ten and given "..", so a 14-character name
                // shows as 12 characters.
                if (LocationName.Length > 10)
                    return LocationName.Substring(0,10) + "..";
                else
                    return LocationName;
            }
        }

        public string ManifestLine1
        {
            get
            {
                return LocationName.Trim();
            }
        }
        public string ManifestLine2
        {
            get
            {
                // TimeOfDay.ToString() starts with hh:mm, so the first five characters give hours
                // and minutes; a Ready at 14:30:15 shows as "Rdy: 14:30".
                return OrderNumber + " " + this.StatusDescription 
                    + " Rdy: " + this.Ready.TimeOfDay.ToString().Substring(0,5)  
                    + " Due: " + this.Due.TimeOfDay.ToString().Substring(0,5);
            }
        }

        public string ManifestLine3
        {
            get
            {
                return (IsPick ? "Pick at: " : "Del to: ") + LocationName.Trim() + "-" + City.Trim();
            }
        }
        public string KeyValue { get { return OrderNumber; } }
        public string KeyValue2 { get { return this.MasterOrderNumber; } }

        public string ShowIfSecondary(string primaryId, string showText)
        {
            // Both ids are trimmed and compared without case, so a match yields an empty string
            // and any other contractor yields showText.
            if (ContractorId.Trim().Equals(primaryId.Trim(), StringComparison.CurrentCultureIgnoreCase))
                return "";
            else
                return showText;
        }

        public bool IsPick
        {
            get
            {
                return Type == "P" ? true : false;
            }
        }
        public bool IsDrop
        {
            get
            {
                return Type == "D" ? true : false;
            }
        }


        public AppColors Color { get {
                
                // The checks run in priority order: an OPN status wins over timing, and IsLate
                // must come before IsAlmostDue because a past Due gives a negative minute
                // difference that also passes the almost-due test.
                if (this.StatusDescription.Equals("OPN"))
                    return AppColors.ManifestNotification;
                else if (IsLate)
                    return AppColors.ManifestLateDelivery;
                else if (IsAlmostDue)
                    return AppColors.ManifestAlmostDue;
                else
                    return AppColors.ManifestNormal;
            }
        }

        public bool IsTextMessage { get { return false; } }

        public bool IsLate
        {
            get
            {
                return Due < DateTime.Now;
            }
        }

        public bool IsAlmostDue
        {
            get
            {
                // A Due 8 minutes from now gives 8, which is within the default 10-minute window.
                return (Due - DateTime.Now).TotalMinutes <= AlmostDueMinutes;
            }
        }
        public int AlmostDueMinutes { get; set; }

        public decimal DistanceToDriver { get; set; }

        public DateTime ManifestStopTime
        {
            get { return ArrivalTime; }
        }

        public override bool Equals(object obj)
        {
            OrderStop other = obj as OrderStop;
            // Stops match on order number and type alone, ignoring Pkey, Id and sequence.
            return other != null && (other.OrderNumber.Equals(this.OrderNumber) && other.Type.Equals(this.Type));
        }
        public override int GetHashCode()
        {
            return (OrderNumber + Type).GetHashCode();
        }

        public IModelWithLineItems ConvertToModelWithLineItems { get { return null; } }

        /// <summary>
        /// Writes back only the six stored stop fields; the order-derived details come back through
        /// the order-based constructor.
        /// </summary>
        public OrderStopData ToOrderStopData()
        {
            return new OrderStopData()
            {
                Pkey = this.Pkey,
                Sequence = this.Sequence,
                Type = this.Type,
                OrderNumber = this.OrderNumber,
                ArrivalTime = this.ArrivalTime,
                Id = this.Id,
            };
        }
    }
}
