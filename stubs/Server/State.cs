// Stands in for the MelsaTix dispatch web service: the seed file format and the live state it answers from.
//
// Seed file (JSON, names as below, case-insensitive; anything left out gets a default; see seed.json):
// {
//   "Settings": { ...LoginResponse.Settings members, e.g. "Title", "Version", "WebServiceUrl", "CacheTimeout",
//                 "RequireInspections", "HandsFree" (enum name), "AttachmentMarkup"... }   defaults for every contractor;
//                 an empty or missing "Version" echoes the device's appversion (no update prompt)
//   "MainMenuOptions": [ { "OptionText", "OptionNavigation", "ImageName" } ],
//   "Contractors": [ { "Id", "Password", "FirstName", "LastName", "Email", "Status": ACTIVE|INVALID|LOCKOUT|TERMINATED,
//                      "HubId", "AssignedDeviceId", "WarehouseWorker", "AvailableForDispatch", "CanEditOrder", "OnDuty",
//                      "Twin" (default true: login also answers {Id}CS with the same password),
//                      "Settings": {..overrides..}, "MainMenuOptions": [..],
//                      "Orders": [ Order ], "Inspections": [ Inspection ], "Notifications": [ "New Order: 100000002", .. ] } ],
//   "Orders": [ Order with "ContractorId" ]        (same as nesting them under the contractor)
//   "DeliveryExceptions": [ { "SystemPkey", "Description", "Category", "DropAllowed", "CopyToPod", "RequirePhoto",
//                             "RequireNotes", "CustomerIds": [..] } ],
//   "InspectionForm": Inspection (VehicleId, VINLast6, MakeModel, Odometer, "InspectionDetailItems": [ { "InspectionDetailId",
//                     "InspectionItemId", "ItemName", "Passed" } ]),
//   "CannedMessages": [ { "Code", "Message" } ],
//   "LoadBoard": { "Loads": [ OrderBid members + "PickupLatitude", "PickupLongitude" ], "Bids": [ { "OrderKey",
//                  "ContractorId", "Status": PENDING|DENIED|AWARDED, "Timestamp" } ], "VehicleTypeDescriptions": [..] },
//   "ClockToleranceMinutes": 15                   (0: no INACCURATE DEVICE CLOCK check on the notification poll)
// }
// Order: the app's Order members (OrderNumber, StatusDescription OPN|ACC|ONB|SAH.., CustomerName, CustomerId, Origin and
// Dest Locations with Latitude/Longitude, LineItems [ { Barcode, Description, PartNumber, Quantity, Notes, .. } ], flags..)
// plus "Stops": [ { "Type": "P"|"D", "Sequence", "Pkey" } ] (made when missing: P and D in seed order) and
// "Attachments": [ { "Id", "Description", "FileName", "Action" (MIME), "Blob" (base64) } ].
// Defaults: Pkey, line item Id/LoadKey, stop Pkey/Sequence unique; MasterOrderNumber = OrderNumber; Original_*/Ultimate_*
// from Origin/Dest; missing times: pickup now+1h, delivery now+3h, inspection TimeStamp now; null strings become "".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaTixServer.Data
{
    /// <summary>
    /// Everything the stand-in knows. Loaded from the seed file (see README / seed.json); posts change it.
    /// Lock <see cref="Sync"/> while reading or changing it from another thread.
    /// </summary>
    public class State
    {
        [JsonIgnore]
        public object Sync { get; } = new object();

        // ---- seed ----
        public JObject Settings { get; set; }
        public List<MainMenuOption> MainMenuOptions { get; set; }
        public List<Contractor> Contractors { get; set; } = new List<Contractor>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DeliveryException> DeliveryExceptions { get; set; } = new List<DeliveryException>();
        public Inspection InspectionForm { get; set; }
        public List<Inspection> Inspections { get; set; } = new List<Inspection>();
        public List<CannedDispatchMessage> CannedMessages { get; set; } = new List<CannedDispatchMessage>();
        public LoadBoard LoadBoard { get; set; }
        public List<Notification> Notifications { get; set; } = new List<Notification>();
        public int ClockToleranceMinutes { get; set; } = 15;

        // ---- recorded from posts ----
        public List<PhotoRecord> Photos { get; set; } = new List<PhotoRecord>();
        public List<DispatchMessage> DispatchMessages { get; set; } = new List<DispatchMessage>();
        public List<CompliancePhoto> CompliancePhotos { get; set; } = new List<CompliancePhoto>();
        public List<GeoLocation> Locations { get; set; } = new List<GeoLocation>();
        public List<LogItem> LogItems { get; set; } = new List<LogItem>();
        public List<Registration> Registrations { get; set; } = new List<Registration>();

        private int nextOrderPkey = 1;
        private int nextStopPkey = 1;
        private int nextLineItemId = 1;
        private int nextLoadKey = 1;
        private int nextAttachmentId = 1;
        private int nextInspectionId = 1;

        public static State Load(string seedPath)
        {
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            var state = JsonConvert.DeserializeObject<State>(File.ReadAllText(seedPath), settings) ?? new State();
            state.Prepare();
            return state;
        }

        public Contractor FindContractor(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            return Contractors.FirstOrDefault(c => SameId(c.Id, id));
        }

        public Order FindOrder(string orderNumber)
        {
            if (string.IsNullOrWhiteSpace(orderNumber))
            {
                return null;
            }
            return Orders.FirstOrDefault(o => o.OrderNumber.Trim() == orderNumber.Trim());
        }

        public Notification QueueNotification(string contractorId, string message)
        {
            lock (Sync)
            {
                var n = new Notification { ContractorId = contractorId, Message = message, QueuedAt = DateTime.Now };
                Notifications.Add(n);
                return n;
            }
        }

        public static bool SameId(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public int NewInspectionId() => nextInspectionId++;
        public int NewLineItemId() => nextLineItemId++;
        public int NewLoadKey() => nextLoadKey++;
        public int NewAttachmentId() => nextAttachmentId++;

        /// <summary>Fills defaults the app needs (no null strings, P and D stops, unique ids) after loading the seed.</summary>
        private void Prepare()
        {
            Settings ??= new JObject();
            MainMenuOptions ??= new List<MainMenuOption>();
            Contractors ??= new List<Contractor>();
            Orders ??= new List<Order>();
            DeliveryExceptions ??= new List<DeliveryException>();
            Inspections ??= new List<Inspection>();
            CannedMessages ??= new List<CannedDispatchMessage>();
            Notifications ??= new List<Notification>();
            LoadBoard ??= new LoadBoard();
            InspectionForm ??= new Inspection();

            var loadTime = DateTime.Now;
            foreach (var c in Contractors)
            {
                FillStrings(c);
                c.Status = string.IsNullOrWhiteSpace(c.Status) ? "ACTIVE" : c.Status.Trim().ToUpperInvariant();
                foreach (var o in c.Orders ?? new List<Order>())
                {
                    if (string.IsNullOrWhiteSpace(o.ContractorId))
                    {
                        o.ContractorId = c.Id;
                    }
                    Orders.Add(o);
                }
                foreach (var i in c.Inspections ?? new List<Inspection>())
                {
                    if (string.IsNullOrWhiteSpace(i.ContractorId))
                    {
                        i.ContractorId = c.Id;
                    }
                    Inspections.Add(i);
                }
                foreach (var m in c.Notifications ?? new List<string>())
                {
                    Notifications.Add(new Notification { ContractorId = c.Id, Message = m, QueuedAt = loadTime });
                }
                c.Orders = null;
                c.Inspections = null;
                c.Notifications = null;
            }

            nextLineItemId = 1 + Orders.SelectMany(o => o.LineItems ?? new List<LineItem>()).Select(i => i.Id).DefaultIfEmpty(0).Max();
            nextLoadKey = 1 + Orders.SelectMany(o => o.LineItems ?? new List<LineItem>()).Select(i => i.LoadKey).DefaultIfEmpty(0).Max();
            nextOrderPkey = 1 + Orders.Select(o => o.Pkey).DefaultIfEmpty(0).Max();
            nextStopPkey = 1 + Orders.SelectMany(o => o.Stops ?? new List<OrderStop>()).Select(s => s.Pkey).DefaultIfEmpty(0).Max();
            nextAttachmentId = 1 + Orders.SelectMany(o => o.Attachments ?? new List<Attachment>()).Select(a => a.Id).DefaultIfEmpty(0).Max();
            nextInspectionId = 1 + Inspections.Select(i => Math.Max(i.InspectionId, i.ExternalId)).DefaultIfEmpty(0).Max();

            var usedItemIds = new HashSet<int>();
            var usedLoadKeys = new HashSet<int>();
            var sequenceByContractor = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Orders)
            {
                PrepareOrder(o, loadTime, usedItemIds, usedLoadKeys, sequenceByContractor);
            }

            foreach (var e in DeliveryExceptions)
            {
                FillStrings(e);
                e.CustomerIds ??= new List<string>();
            }
            foreach (var i in Inspections.Concat(new[] { InspectionForm }))
            {
                FillStrings(i);
                i.InspectionDetailItems ??= new List<InspectionDetailItem>();
                i.InspectionDetailItems.ForEach(FillStrings);
                if (i.TimeStamp == default)
                {
                    i.TimeStamp = loadTime;
                }
                if (string.IsNullOrEmpty(i.InspectionType))
                {
                    i.InspectionType = "PreTrip";
                }
            }
            foreach (var i in Inspections)
            {
                if (i.InspectionId <= 0)
                {
                    i.InspectionId = i.ExternalId > 0 ? i.ExternalId : nextInspectionId++;
                }
                if (i.ExternalId <= 0)
                {
                    i.ExternalId = i.InspectionId;
                }
            }
            CannedMessages.ForEach(FillStrings);
            MainMenuOptions.ForEach(FillStrings);
            foreach (var n in Notifications)
            {
                n.QueuedAt = n.QueuedAt == default ? loadTime : n.QueuedAt;
            }

            LoadBoard.Loads ??= new List<Load>();
            LoadBoard.Bids ??= new List<Bid>();
            FillStrings(LoadBoard);
            foreach (var l in LoadBoard.Loads)
            {
                FillStrings(l);
                l.BidResponses = new List<string>();
                l.Ready = l.Ready == default ? loadTime.AddHours(1) : l.Ready;
                l.Due = l.Due == default ? loadTime.AddHours(3) : l.Due;
            }
            foreach (var b in LoadBoard.Bids)
            {
                FillStrings(b);
                b.Status = string.IsNullOrEmpty(b.Status) ? "PENDING" : b.Status;
                b.Timestamp = b.Timestamp == default ? loadTime : b.Timestamp;
            }
        }

        private void PrepareOrder(Order o, DateTime loadTime, HashSet<int> usedItemIds, HashSet<int> usedLoadKeys, Dictionary<string, int> sequenceByContractor)
        {
            FillStrings(o);
            o.Origin ??= new Location();
            o.Dest ??= new Location();
            FillStrings(o.Origin);
            FillStrings(o.Dest);
            o.StatusDescription = string.IsNullOrEmpty(o.StatusDescription) ? "OPN" : o.StatusDescription.Trim().ToUpperInvariant();
            if (o.Pkey == 0)
            {
                o.Pkey = nextOrderPkey++;
            }
            if (string.IsNullOrEmpty(o.MasterOrderNumber))
            {
                o.MasterOrderNumber = o.OrderNumber;
            }
            if (string.IsNullOrEmpty(o.Original_PickupId))
            {
                o.Original_PickupId = o.Origin.Id;
            }
            if (string.IsNullOrEmpty(o.Original_PickupName))
            {
                o.Original_PickupName = o.Origin.Name;
            }
            if (string.IsNullOrEmpty(o.Ultimate_DestId))
            {
                o.Ultimate_DestId = o.Dest.Id;
            }
            if (string.IsNullOrEmpty(o.Ultimate_DestName))
            {
                o.Ultimate_DestName = o.Dest.Name;
            }
            if (o.Origin.ScheduledTime == default)
            {
                o.Origin.ScheduledTime = loadTime.AddHours(1);
            }
            if (o.Dest.ScheduledTime == default)
            {
                o.Dest.ScheduledTime = loadTime.AddHours(3);
            }
            o.LineItems ??= new List<LineItem>();
            o.AvailableRouteList ??= new List<string>();
            o.Attachments ??= new List<Attachment>();
            foreach (var item in o.LineItems)
            {
                FillStrings(item);
                item.OrderNumber = o.OrderNumber;
                item.CurrencyContents ??= new List<LineItemContent>();
                item.CurrencyContents.ForEach(FillStrings);
                if (item.Id == 0 || !usedItemIds.Add(item.Id))
                {
                    item.Id = nextLineItemId++;
                    usedItemIds.Add(item.Id);
                }
                if (item.LoadKey == 0 || !usedLoadKeys.Add(item.LoadKey))
                {
                    item.LoadKey = nextLoadKey++;
                    usedLoadKeys.Add(item.LoadKey);
                }
            }
            foreach (var a in o.Attachments)
            {
                FillStrings(a);
                a.OrderNumber = o.OrderNumber;
                a.Blob ??= Array.Empty<byte>();
                if (a.Id == 0)
                {
                    a.Id = nextAttachmentId++;
                }
            }
            if (o.Attachments.Count > 0)
            {
                o.HasAttachments = true;
            }

            o.Stops ??= new List<OrderStop>();
            var key = o.ContractorId.Trim();
            sequenceByContractor.TryGetValue(key, out var seq);
            seq = Math.Max(seq, o.Stops.Select(s => s.Sequence).DefaultIfEmpty(0).Max());
            foreach (var type in new[] { "P", "D" })
            {
                var stop = o.Stops.FirstOrDefault(s => s.Type == type);
                if (stop == null)
                {
                    stop = new OrderStop { Type = type };
                    o.Stops.Add(stop);
                }
                FillStrings(stop);
                stop.OrderNumber = o.OrderNumber;
                if (stop.Pkey == 0)
                {
                    stop.Pkey = nextStopPkey++;
                }
                if (stop.Sequence == 0)
                {
                    stop.Sequence = ++seq;
                }
                if (stop.ArrivalTime == default)
                {
                    stop.ArrivalTime = type == "P" ? o.Origin.ScheduledTime : o.Dest.ScheduledTime;
                }
            }
            sequenceByContractor[key] = seq;
        }

        /// <summary>Replaces null strings by "" on one object: the app calls Trim() on them.</summary>
        public static void FillStrings(object target)
        {
            if (target == null)
            {
                return;
            }
            foreach (var p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.PropertyType == typeof(string) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetValue(target) == null)
                {
                    p.SetValue(target, "");
                }
            }
        }
    }

    public class Contractor
    {
        public string Id { get; set; } = "";
        public string Password { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>ACTIVE, INVALID, LOCKOUT or TERMINATED.</summary>
        public string Status { get; set; } = "ACTIVE";
        public string AssignedDeviceId { get; set; } = "";
        public string HubId { get; set; } = "";
        public bool WarehouseWorker { get; set; }
        public bool AvailableForDispatch { get; set; }
        public bool CanEditOrder { get; set; }
        public bool OnDuty { get; set; }
        /// <summary>When no contractor {Id}CS exists, the login answer carries a second entry {Id}CS with the same password.</summary>
        public bool Twin { get; set; } = true;
        public JObject Settings { get; set; }
        public List<MainMenuOption> MainMenuOptions { get; set; }
        /// <summary>Seed only: moved to State.Orders / State.Inspections / State.Notifications at load.</summary>
        public List<Order> Orders { get; set; }
        public List<Inspection> Inspections { get; set; }
        public List<string> Notifications { get; set; }

        // recorded
        public string NextStop { get; set; } = "";
        public DateTime LastLogin { get; set; }
        public DateTime LastDutyChange { get; set; }
    }

    public class MainMenuOption
    {
        public string OptionText { get; set; } = "";
        public string OptionNavigation { get; set; } = "";
        public string ImageName { get; set; } = "";
    }

    public class Location
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Addr1 { get; set; } = "";
        public string Addr2 { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string Zip { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string ContactPhone { get; set; } = "";
        public string Comments { get; set; } = "";
        public DateTime ScheduledTime { get; set; }
        public DateTime ActualTime { get; set; } = new DateTime(1900, 1, 1);
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string BusinessType { get; set; } = "";
    }

    public class LineItemContent
    {
        public int LineItemId { get; set; }
        public string PartNumber { get; set; } = "";
        public int CurrencyPosition { get; set; }
        public string CurrencyId { get; set; } = "";
        public int BagPosition { get; set; }
        public string BagId { get; set; } = "";
        public int DenPosition { get; set; }
        public string Denotes { get; set; } = "";
        public int Quantity { get; set; }
        public decimal CurrencyAmount { get; set; }
        public bool Editable { get; set; }
        public bool CoinEntry { get; set; }
    }

    public class LineItem
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; } = "";
        public int LoadKey { get; set; }
        public int Quantity { get; set; } = 1;
        public string Barcode { get; set; } = "";
        public string Description { get; set; } = "";
        public string PartNumber { get; set; } = "";
        public int QuantityScannedAtPick { get; set; }
        public DateTime TimeScannedAtPick { get; set; } = new DateTime(1900, 1, 1);
        public int QuantityScannedAtDrop { get; set; }
        public DateTime TimeScannedAtDrop { get; set; } = new DateTime(1900, 1, 1);
        public string Commodity { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool HandEntered { get; set; }
        public bool IsCurrencyCoins { get; set; }
        public bool ScanInProgressAtDrop { get; set; }
        public List<LineItemContent> CurrencyContents { get; set; } = new List<LineItemContent>();
    }

    /// <summary>An OrderStop as the app reads it (only these members have public setters there).</summary>
    public class OrderStop
    {
        public int Pkey { get; set; }
        public int Sequence { get; set; }
        public string Type { get; set; } = "";
        public string OrderNumber { get; set; } = "";
        public DateTime ArrivalTime { get; set; }
        public int Id { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool NextStop { get; set; }
    }

    public class Attachment
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; } = "";
        public string Description { get; set; } = "";
        public string FileName { get; set; } = "";
        public byte[] Blob { get; set; }
        public string Action { get; set; } = "";
        public int OriginalFileSize { get; set; }
        public bool MarkedUp { get; set; }
        public bool InUse { get; set; }
        public string WebServiceError { get; set; } = "";
    }

    /// <summary>An order as the app's Order reads it, plus what the stand-in keeps about it.</summary>
    public class Order
    {
        public int Pkey { get; set; }
        public string OrderNumber { get; set; } = "";
        public string MasterOrderNumber { get; set; } = "";
        public string StatusDescription { get; set; } = "OPN";
        public string Reference { get; set; } = "";
        public string PriorityDescription { get; set; } = "";
        public string VehTypeDescription { get; set; } = "";
        public string BoxTypeDescription { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public int Pieces { get; set; }
        public int Weight { get; set; }
        public int WaitTime { get; set; }
        public decimal TotalAmountForSettlement { get; set; }
        public decimal DriverSettlement { get; set; }
        public string ContractorId { get; set; } = "";
        public string EtaToPick { get; set; } = "";
        public string EtaToDrop { get; set; } = "";
        public bool CollectCod { get; set; }
        public decimal CodAmount { get; set; }
        public string Original_PickupId { get; set; } = "";
        public string Original_PickupName { get; set; } = "";
        public string Ultimate_DestId { get; set; } = "";
        public string Ultimate_DestName { get; set; } = "";
        public string RouteId { get; set; } = "";
        public Location Origin { get; set; } = new Location();
        public Location Dest { get; set; } = new Location();
        public int AddOnScanRules { get; set; }
        public string InstructionsForAccept { get; set; } = "";
        public string InstructionsForPickup { get; set; } = "";
        public string InstructionsForDelivery { get; set; } = "";
        public bool BolRequiredOnDelivery { get; set; }
        public bool BolRequiredOnPickup { get; set; }
        public string BolDeliveryLabel { get; set; } = "";
        public string BolPickupLabel { get; set; } = "";
        public bool ExceptionRequiredOnDelivery { get; set; }
        public int Sequence { get; set; }
        public bool PendingVaultOutTransfer { get; set; }
        public string CustomerDriverInstructions { get; set; } = "";
        public List<LineItem> LineItems { get; set; } = new List<LineItem>();
        public List<string> AvailableRouteList { get; set; } = new List<string>();
        public bool NeedsAcceptConfirmation { get; set; }
        public bool RequirePodOnDelivery { get; set; }
        public bool RequireSignatureOnDelivery { get; set; }
        public double HourlyRate { get; set; }
        public DateTime StartWaitingAtPick { get; set; } = new DateTime(1900, 1, 1);
        public DateTime StartWaitingAtDrop { get; set; } = new DateTime(1900, 1, 1);
        public string ErrorMessage { get; set; } = "";
        public bool HasAttachments { get; set; }

        /// <summary>Seedable, not sent with the order: stops go in ManifestDownload.OrderStops, attachments through attachments.json.</summary>
        public List<OrderStop> Stops { get; set; }
        public List<Attachment> Attachments { get; set; }
        public bool ShouldSerializeStops() => false;
        public bool ShouldSerializeAttachments() => false;

        // recorded from posts, never sent
        [JsonIgnore] public string AcceptedBy { get; set; }
        [JsonIgnore] public DateTime? AcceptedAt { get; set; }
        [JsonIgnore] public DateTime? PickedUpAt { get; set; }
        [JsonIgnore] public string PickupPod { get; set; }
        [JsonIgnore] public DateTime? DeliveredAt { get; set; }
        [JsonIgnore] public string DeliveryPod { get; set; }
        [JsonIgnore] public int DeliveryExceptionPkey { get; set; }
        [JsonIgnore] public int NoDeliveryReasonPkey { get; set; }
        [JsonIgnore] public string NoDeliveryNotes { get; set; }
        [JsonIgnore] public string RejectedBy { get; set; }

        public static bool IsPickStatus(string s) => s == "OPN" || s == "ACC" || s == "ATP" || s == "OHD";
        public static bool IsDropStatus(string s) => s == "ONB" || s == "ATD" || s == "PUD" || s == "DAL";

        public OrderStop Stop(string type) => Stops.FirstOrDefault(s => s.Type == type);
    }

    public class DeliveryException
    {
        public int SystemPkey { get; set; }
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public bool DropAllowed { get; set; }
        public bool CopyToPod { get; set; }
        public bool RequirePhoto { get; set; }
        public bool RequireNotes { get; set; }
        public List<string> CustomerIds { get; set; } = new List<string>();
    }

    public class InspectionDetailItem
    {
        public int Id { get; set; }
        public int InspectionDetailId { get; set; }
        public int InspectionId { get; set; }
        public int InspectionItemId { get; set; }
        public string ItemName { get; set; } = "";
        public bool Passed { get; set; }
    }

    /// <summary>The inspection form (State.InspectionForm) and stored inspections; InspectionType is the enum name.</summary>
    public class Inspection
    {
        public List<InspectionDetailItem> InspectionDetailItems { get; set; } = new List<InspectionDetailItem>();
        public int Id { get; set; }
        public int InspectionId { get; set; }
        public string ContractorId { get; set; } = "";
        public string VehicleId { get; set; } = "";
        public string VINLast6 { get; set; } = "";
        public string MakeModel { get; set; } = "";
        public DateTime TimeStamp { get; set; }
        public string InspectionType { get; set; } = "PreTrip";
        public string SignatureVerification { get; set; } = "";
        public byte[] Signature { get; set; }
        public string Odometer { get; set; } = "";
        public bool Downloaded { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool LastPostTripRepairsVerified { get; set; }
        public byte[] LastPostTripReviewedSignature { get; set; }
        public int ExternalId { get; set; }
        public int InspectionLinkId { get; set; }
    }

    public class CannedDispatchMessage
    {
        public int Code { get; set; }
        public string Message { get; set; } = "";
        public bool Selected { get; set; }
    }

    public class Notification
    {
        public string ContractorId { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime QueuedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
    }

    /// <summary>The load board ("Zenmetia"): loads offered for bidding and the bids made on them.</summary>
    public class LoadBoard
    {
        /// <summary>Empty: the distinct VehicleType of the loads.</summary>
        public List<string> VehicleTypeDescriptions { get; set; }
        public int OrderToView { get; set; }
        public string VehichleTypeToView { get; set; } = "";
        public string SortOrder { get; set; } = "";
        public bool AutoRefresh { get; set; }
        public List<Load> Loads { get; set; } = new List<Load>();
        public List<Bid> Bids { get; set; } = new List<Bid>();
    }

    /// <summary>An OrderBid as the app reads it.</summary>
    public class OrderBid
    {
        public int OrderKey { get; set; }
        public string OrderNumber { get; set; } = "";
        public string PickupAddress1 { get; set; } = "";
        public string PickupCity { get; set; } = "";
        public string DestAddress1 { get; set; } = "";
        public string DestCity { get; set; } = "";
        public DateTime Ready { get; set; }
        public DateTime Due { get; set; }
        public string Comments { get; set; } = "";
        public decimal Payon { get; set; }
        public string VehicleType { get; set; } = "";
        public string BoxType { get; set; } = "";
        public int Pieces { get; set; }
        public int Weight { get; set; }
        public bool LocationFromZip { get; set; }
        public decimal DistanceToDriver { get; set; }
        public List<string> BidResponses { get; set; } = new List<string>();
    }

    /// <summary>A load on the board; its pickup point gives DistanceToDriver.</summary>
    public class Load : OrderBid
    {
        public decimal PickupLatitude { get; set; }
        public decimal PickupLongitude { get; set; }

        public OrderBid ForDriver(decimal distance, List<string> responses)
        {
            return new OrderBid
            {
                OrderKey = OrderKey, OrderNumber = OrderNumber, PickupAddress1 = PickupAddress1, PickupCity = PickupCity,
                DestAddress1 = DestAddress1, DestCity = DestCity, Ready = Ready, Due = Due, Comments = Comments, Payon = Payon,
                VehicleType = VehicleType, BoxType = BoxType, Pieces = Pieces, Weight = Weight,
                LocationFromZip = LocationFromZip, DistanceToDriver = distance, BidResponses = responses
            };
        }
    }

    /// <summary>A bid; Status PENDING when made, DENIED/AWARDED set by the seed or a test.</summary>
    public class Bid
    {
        public int OrderKey { get; set; }
        public string ContractorId { get; set; } = "";
        public string Status { get; set; } = "PENDING";
        public DateTime Timestamp { get; set; }
    }

    public class Registration
    {
        public int Id { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string VehicleType { get; set; } = "";
        public string Email { get; set; } = "";
        public string MobileNumber { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>The one-time code "sent" to the applicant (printed to the console).</summary>
        public string VerificationCode { get; set; } = "";
        public bool Verified { get; set; }
        public string ContractorId { get; set; } = "";
    }

    public class PhotoRecord
    {
        public string Source { get; set; } = "";
        public string OrderNumber { get; set; } = "";
        /// <summary>P, D or N (the app sends the char as its number).</summary>
        public string StopType { get; set; } = "";
        public string ImageType { get; set; } = "";
        public int Counter { get; set; }
        public string FileName { get; set; } = "";
        public byte[] Photo { get; set; }
    }

    public class DispatchMessage
    {
        public string Message { get; set; } = "";
        public string ContractorId { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public bool isPublic { get; set; }
        public string OrderNumber { get; set; } = "";
    }

    public class CompliancePhoto
    {
        public string UserId { get; set; } = "";
        public byte[] Photo { get; set; }
        public string MessageText { get; set; } = "";
        public string FileName { get; set; } = "";
    }

    public class GeoLocation
    {
        public string ContractorId { get; set; } = "";
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal Velocity { get; set; }
        public decimal Heading { get; set; }
        public decimal Accuracy { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class LogItem
    {
        public string ContractorId { get; set; } = "";
        public DateTime TimeStamp { get; set; }
        public string Text { get; set; } = "";
    }

    // ---- XML answers, read by the app's XmlSerializer ----

    public class Eta
    {
        public int Hours { get; set; }
        public int Minutes { get; set; }
    }

    public class OrderAccept
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public string UserId { get; set; } = "";
        public Eta DriverEtaToPick { get; set; } = new Eta();
        public bool SpecialInstructionsConfirmed { get; set; }
        public bool SettlementConfirmed { get; set; }
        public bool ConfirmationsRequired { get; set; }
        public decimal DriverSettlement { get; set; }
        public string SpecialInstructions { get; set; } = "";
        public double HourlyRate { get; set; }
        public bool IsHourlyOrder { get; set; }
        public bool HourlyRateConfirmed { get; set; }
        public string WebServiceError { get; set; } = "";
    }

    public class NewContractorRegistration
    {
        public int UserRegistrationId { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string VehicleType { get; set; } = "";
        public string Email { get; set; } = "";
        public string MobileNumber { get; set; } = "";
        public string ContractorPassword { get; set; } = "";
        public bool IsVerified { get; set; }
        public string ContractorId { get; set; } = "";
    }

    /// <summary>Also the JSON answer of the verification-status GET.</summary>
    public class NewContractorVerification
    {
        public int RegistrationId { get; set; }
        public string ContractorId { get; set; } = "";
        public string VerificationCode { get; set; } = "";
        public bool Verified { get; set; }
    }
}
