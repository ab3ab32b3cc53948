// Stands in for the MelsaTix dispatch web service: every endpoint the app calls, answered from the State.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaTixServer.Data;

namespace MelsaTixServer
{
    internal class Endpoints
    {
        private static readonly Regex Prefix = new Regex(@"^/melsatix\d+(/.*)$", RegexOptions.IgnoreCase);
        private static readonly Regex Rejection = new Regex(@"Order\s+(\S+)\s+is\s+REJECTED\s+by\s+(\S+)", RegexOptions.IgnoreCase);

        private readonly State state;
        private readonly ReceivedLog received;
        private readonly bool logRequests;

        public Endpoints(State state, ReceivedLog received, bool logRequests)
        {
            this.state = state;
            this.received = received;
            this.logRequests = logRequests;
        }

        private class Reply
        {
            public int Status;
            public string ContentType;
            public byte[] Body;
        }

        public async Task Handle(HttpContext ctx)
        {
            var method = ctx.Request.Method.ToUpperInvariant();
            var path = ctx.Request.Path.Value ?? "";
            var query = ctx.Request.QueryString.Value ?? "";
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }

            Reply reply;
            if (path.Equals("/_received", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                reply = Json(received.Snapshot());
            }
            else if (path.Equals("/_push", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                var push = JObject.Parse(Encoding.UTF8.GetString(body));
                reply = Json(state.QueueNotification((string)push["ContractorId"] ?? "", (string)push["Message"] ?? ""));
            }
            else
            {
                received.Add(new ReceivedRequest { Time = DateTime.Now, Method = method, Path = path, Query = query, Body = Text(body) });
                try
                {
                    var m = Prefix.Match(path);
                    lock (state.Sync)
                    {
                        reply = m.Success ? Dispatch(method, m.Groups[1].Value.ToLowerInvariant().TrimEnd('/'), ctx.Request.Query, body) : null;
                    }
                    reply ??= Plain(404, "not found");
                }
                catch (XmlException e)
                {
                    reply = Plain(400, "bad XML: " + e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"MelsaTix server stand-in: {method} {path}: {e}");
                    reply = Plain(500, e.Message);
                }
            }

            if (logRequests)
            {
                Console.WriteLine($"[server] {method} {path}{query} -> {reply.Status}");
            }
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength = reply.Body.Length;
            await ctx.Response.Body.WriteAsync(reply.Body);
        }

        private Reply Dispatch(string method, string route, IQueryCollection q, byte[] body)
        {
            if (method == "GET")
            {
                switch (route)
                {
                    case "/loginservice/login.json/get": return Login(q);
                    case "/orderservice/manifest.json/get": return Manifest(q, false);
                    case "/orderservice/manifest.json/optimizestops/get": return Manifest(q, true);
                    case "/messageservice/notificationrequest.json/get": return NotificationRequest(q);
                    case "/messageservice/dispatchmessage.json/cannedmessages/get": return Json(state.CannedMessages);
                    case "/contractorservice/inspections.json/getinspectionform": return InspectionForm(q);
                    case "/zenmetiaservice/zenmetia.json/get": return LoadBoard(q);
                    case "/loginservice/login.xml/contractorregistration/getcontractorverificationstatus": return VerificationStatus(q);
                }
                if (route.StartsWith("/orderservice/order.json/"))
                {
                    return Json(state.FindOrder(Last(route)));
                }
                if (route.StartsWith("/orderservice/attachments.json/"))
                {
                    return Json(state.FindOrder(Last(route))?.Attachments ?? new List<Attachment>());
                }
                return null;
            }
            if (method != "POST")
            {
                return null;
            }

            var x = ParseXml(body);
            switch (route)
            {
                case "/loginservice/login.xml/postondutyavailable": return Duty(x.Value, true, true);
                case "/loginservice/login.xml/postondutyunavailable": return Duty(x.Value, true, false);
                case "/loginservice/login.xml/postoffduty": return Duty(x.Value, false, null);
                case "/logservice/webservicelog.xml": return WebServiceLog(x);
                case "/orderservice/manifest.xml/resequence": return Resequence(x);
                case "/orderservice/order.xml/accept": Accept(ParseAccept(x)); return Ok();
                case "/orderservice/order.xml/acceptall": return AcceptAll(x);
                case "/orderservice/order.xml/pickup": return Pickup(x);
                case "/routeservice/routeservice.xml/pickup": return RoutePickup(x);
                case "/orderservice/order.xml/deliver": return Deliver(x);
                case "/orderservice/order.xml/nodelivery": return NoDelivery(x);
                case "/orderservice/order.xml/nextstop": return NextStop(x);
                case "/orderservice/order.xml/addphoto": RecordPhoto("addphoto", x); return Ok();
                case "/orderservice/order.xml/postattachment": return PostAttachment(x);
                case "/messageservice/dispatchmessage.xml": return DispatchMessages(x);
                case "/messageservice/compliancephoto.xml": return CompliancePhoto(x);
                case "/contractorservice/inspections.xml/add": return AddInspection(x);
                case "/locationservice/geolocation.xml": return GeoLocation(x);
                case "/zenmetiaservice/zenmetia.xml/makebid": return MakeBid(x);
                case "/loginservice/login.xml/contractorregistration": return Register(x);
                case "/loginservice/login.xml/contractorverification": return Verify(x);
            }
            return null;
        }

        // ---------------- login ----------------

        private Reply Login(IQueryCollection q)
        {
            string id1 = q["contractor1"], id2 = q["contractor2"];
            var c = state.FindContractor(id1);
            string error = null;
            if (c == null)
            {
                error = $"INVALID: Contractor number {id1} was not found";
            }
            else if (c.Status == "INVALID")
            {
                error = $"INVALID: Contractor number {c.Id} is not valid";
            }
            else if (c.Status == "LOCKOUT")
            {
                error = $"LOCKOUT: Contractor {c.Id} is locked out. Please call dispatch";
            }
            else if (c.Status == "TERMINATED")
            {
                error = $"TERMINATED: Contractor {c.Id} has been terminated";
            }
            else if (c.Status != "ACTIVE")
            {
                error = $"Contractor {c.Id} has status {c.Status}";
            }

            var settings = new JObject
            {
                ["Title"] = "MelsaTix", ["Version"] = "", ["WebServiceUrl"] = "", ["CacheTimeout"] = 60,
                ["RequireInspections"] = false, ["FlashInstructions"] = false, ["RequireCurrencyEntry"] = false,
                ["WaitThresholdMinutes"] = 15, ["AttachmentMarkup"] = "", ["BluetoothScanner"] = ""
            };
            settings.Merge(state.Settings);
            if (c?.Settings != null)
            {
                settings.Merge(c.Settings);
            }
            if (string.IsNullOrWhiteSpace((string)settings["Version"]))
            {
                // echo the device's version so that no update prompt comes up
                var version = ((string)q["appversion"] ?? "").Split('(')[0].Trim();
                settings["Version"] = version.Length > 0 ? version : "1.0";
            }

            if (error != null)
            {
                return Json(new
                {
                    Contractors = new object[0], Settings = settings, MainMenuOptions = new object[0], WebServiceError = error,
                    OnDuty = false, InspectionItems = new object[0], Labels = new object[0], FailureMessage = ""
                });
            }

            c.LastLogin = DateTime.Now;
            var contractors = new List<object> { WireContractor(c, c.Id, true) };
            var second = State.SameId(id2, c.Id) ? null : state.FindContractor(id2);
            if (second != null)
            {
                contractors.Add(WireContractor(second, second.Id, false));
            }
            else if (c.Twin && !string.IsNullOrWhiteSpace(id2) && !State.SameId(id2, c.Id))
            {
                contractors.Add(WireContractor(c, id2.Trim(), false));
            }
            return Json(new
            {
                Contractors = contractors,
                Settings = settings,
                MainMenuOptions = c.MainMenuOptions ?? state.MainMenuOptions,
                WebServiceError = "",
                OnDuty = c.OnDuty,
                InspectionItems = state.Inspections.Where(i => State.SameId(i.ContractorId, c.Id)).ToList(),
                Labels = new object[0],
                FailureMessage = ""
            });
        }

        private static object WireContractor(Contractor c, string id, bool main)
        {
            return new
            {
                Id = id, c.Password, c.FirstName, c.LastName, c.AssignedDeviceId, c.OnDuty, c.WarehouseWorker, c.HubId,
                c.AvailableForDispatch, MainUser = main, c.CanEditOrder
            };
        }

        private Reply Duty(string contractorId, bool onDuty, bool? available)
        {
            var c = state.FindContractor(contractorId);
            if (c != null)
            {
                c.OnDuty = onDuty;
                if (available.HasValue)
                {
                    c.AvailableForDispatch = available.Value;
                }
                c.LastDutyChange = DateTime.Now;
            }
            return Ok();
        }

        private Reply WebServiceLog(XElement x)
        {
            foreach (var item in x.Elements())
            {
                state.LogItems.Add(new LogItem { ContractorId = item.Str("ContractorId"), TimeStamp = item.Date("TimeStamp"), Text = item.Str("Text") });
            }
            return Ok();
        }

        // ---------------- manifest and orders ----------------

        private List<string> Ids(IQueryCollection q)
        {
            return new[] { (string)q["contractor1"], (string)q["contractor2"] }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }

        private Reply Manifest(IQueryCollection q, bool optimize)
        {
            var ids = Ids(q);
            var orders = state.Orders
                .Where(o => ids.Any(id => State.SameId(id, o.ContractorId)) && o.StatusDescription != "CLS" && o.StatusDescription != "UND")
                .ToList();
            if (optimize)
            {
                OptimizeStops(orders, Dec((string)q["startLat"]), Dec((string)q["startLon"]));
            }
            foreach (var o in orders)
            {
                o.Sequence = o.Stop(Order.IsDropStatus(o.StatusDescription) ? "D" : "P").Sequence;
            }
            return Json(new
            {
                OrderStops = orders.SelectMany(o => o.Stops).OrderBy(s => s.Sequence).ToList(),
                Orders = orders,
                RouteStops = new object[0],
                CustomerExceptions = state.DeliveryExceptions
            });
        }

        /// <summary>Nearest stop first from the start point (or from the first stop without a fix); a D stop only after its P.</summary>
        private static void OptimizeStops(List<Order> orders, decimal lat, decimal lon)
        {
            var open = new List<(Order Order, OrderStop Stop)>();
            foreach (var o in orders)
            {
                if (!Order.IsDropStatus(o.StatusDescription))
                {
                    open.Add((o, o.Stop("P")));
                }
                open.Add((o, o.Stop("D")));
            }
            bool haveFix = lat != 0 || lon != 0;
            int sequence = 1;
            while (open.Count > 0)
            {
                var ready = open.Where(s => s.Stop.Type == "P" || !open.Any(p => p.Order == s.Order && p.Stop.Type == "P")).ToList();
                var next = haveFix
                    ? ready.OrderBy(s => Miles(lat, lon, Point(s).Lat, Point(s).Lon)).ThenBy(s => s.Stop.Sequence).First()
                    : ready.OrderBy(s => s.Stop.Sequence).First();
                next.Stop.Sequence = sequence++;
                open.Remove(next);
                (lat, lon) = Point(next);
                haveFix = true;
            }
        }

        private static (decimal Lat, decimal Lon) Point((Order Order, OrderStop Stop) s)
        {
            var loc = s.Stop.Type == "P" ? s.Order.Origin : s.Order.Dest;
            return (loc.Latitude, loc.Longitude);
        }

        private static double Miles(decimal lat1, decimal lon1, decimal lat2, decimal lon2)
        {
            double rad(decimal d) => (double)d * Math.PI / 180;
            var dLat = rad(lat2 - lat1);
            var dLon = rad(lon2 - lon1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 3958.8 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        private Reply Resequence(XElement x)
        {
            foreach (var s in x.Items("Stops"))
            {
                int pkey = s.Int("Pkey");
                var stop = pkey != 0 ? state.Orders.SelectMany(o => o.Stops).FirstOrDefault(t => t.Pkey == pkey) : null;
                stop ??= state.FindOrder(s.Str("OrderNumber"))?.Stop(s.Str("Type").Trim());
                if (stop != null)
                {
                    stop.Sequence = s.Int("Sequence");
                }
            }
            return Ok();
        }

        private static OrderAccept ParseAccept(XElement x)
        {
            return new OrderAccept
            {
                Id = x.Int("Id"), OrderNumber = x.Str("OrderNumber"), Timestamp = x.Date("Timestamp"), UserId = x.Str("UserId"),
                DriverEtaToPick = new Eta { Hours = x.El("DriverEtaToPick").Int("Hours"), Minutes = x.El("DriverEtaToPick").Int("Minutes") },
                SpecialInstructionsConfirmed = x.Bool("SpecialInstructionsConfirmed"), SettlementConfirmed = x.Bool("SettlementConfirmed"),
                ConfirmationsRequired = x.Bool("ConfirmationsRequired"), DriverSettlement = x.Dec("DriverSettlement"),
                SpecialInstructions = x.Str("SpecialInstructions"), HourlyRate = (double)x.Dec("HourlyRate"),
                IsHourlyOrder = x.Bool("IsHourlyOrder"), HourlyRateConfirmed = x.Bool("HourlyRateConfirmed"), WebServiceError = ""
            };
        }

        private void Accept(OrderAccept a)
        {
            var o = state.FindOrder(a.OrderNumber);
            if (o != null && o.StatusDescription == "OPN")
            {
                o.StatusDescription = "ACC";
                o.AcceptedBy = a.UserId;
                o.AcceptedAt = DateTime.Now;
            }
        }

        private Reply AcceptAll(XElement x)
        {
            var accepts = x.Elements().Select(ParseAccept).ToList();
            accepts.ForEach(Accept);
            return Xml(accepts);
        }

        private Reply Pickup(XElement x)
        {
            var o = state.FindOrder(x.Str("OrderNumber"));
            if (o != null)
            {
                ApplyScans(new[] { o }, x.Items("ScannedItems"), true);
                AddItems(new[] { o }, x.Items("ItemsToAdd"));
                if (x.Int("NewPieces") > 0)
                {
                    o.Pieces = x.Int("NewPieces");
                }
                if (x.Int("NewWeight") > 0)
                {
                    o.Weight = x.Int("NewWeight");
                }
                PickedUp(o, x.Str("Pod"));
            }
            foreach (var p in x.Items("Photos"))
            {
                RecordPhoto("pickup", p);
            }
            return Ok();
        }

        private Reply RoutePickup(XElement x)
        {
            var orders = x.Items("OrderNumbersToPickup").Select(e => state.FindOrder(e.Value)).Where(o => o != null).ToList();
            ApplyScans(orders, x.Items("ScannedItems"), true);
            AddItems(orders, x.Items("ItemsToAdd"));
            foreach (var o in orders)
            {
                PickedUp(o, x.Str("Pod"));
            }
            return Ok();
        }

        private static void PickedUp(Order o, string pod)
        {
            if (Order.IsPickStatus(o.StatusDescription))
            {
                o.StatusDescription = "ONB";
                o.PickedUpAt = DateTime.Now;
                o.PickupPod = pod;
            }
        }

        private static void ApplyScans(IList<Order> orders, IEnumerable<XElement> scans, bool atPick)
        {
            foreach (var s in scans)
            {
                int loadKey = s.Int("LoadKey");
                string barcode = s.Str("Barcode").Trim();
                var items = orders.SelectMany(o => o.LineItems);
                var item = (loadKey != 0 ? items.FirstOrDefault(i => i.LoadKey == loadKey) : null)
                    ?? items.FirstOrDefault(i => barcode.Length > 0 && i.Barcode.Trim() == barcode);
                if (item == null)
                {
                    continue;
                }
                if (atPick)
                {
                    item.QuantityScannedAtPick = s.Int("QuantityScanned");
                    item.TimeScannedAtPick = s.Date("ScanTime");
                }
                else
                {
                    item.QuantityScannedAtDrop = s.Int("QuantityScanned");
                    item.TimeScannedAtDrop = s.Date("ScanTime");
                }
            }
        }

        /// <summary>Hand-entered or add-on items (LoadKey 0) become line items with their own Id and LoadKey.</summary>
        private void AddItems(IList<Order> orders, IEnumerable<XElement> items)
        {
            if (orders.Count == 0)
            {
                return;
            }
            foreach (var e in items)
            {
                var o = orders.FirstOrDefault(t => t.OrderNumber == e.Str("OrderNumber").Trim()) ?? orders[0];
                var barcode = e.Str("Barcode").Trim();
                if (o.LineItems.Any(i => i.Barcode.Trim() == barcode))
                {
                    continue;
                }
                o.LineItems.Add(new LineItem
                {
                    Id = state.NewLineItemId(), OrderNumber = o.OrderNumber, LoadKey = state.NewLoadKey(),
                    Quantity = Math.Max(1, e.Int("Quantity")), Barcode = barcode, Description = e.Str("Description"),
                    PartNumber = e.Str("PartNumber"), QuantityScannedAtPick = e.Int("QuantityScannedAtPick"),
                    TimeScannedAtPick = e.Date("TimeScannedAtPick"), Commodity = e.Str("Commodity"), Notes = e.Str("Notes"),
                    HandEntered = e.Bool("HandEntered"), IsCurrencyCoins = e.Bool("IsCurrencyCoins")
                });
            }
        }

        private Reply Deliver(XElement x)
        {
            var o = state.FindOrder(x.Str("OrderNumber"));
            if (o != null)
            {
                ApplyScans(new[] { o }, x.Items("ScannedItems"), false);
                if (o.StatusDescription != "CLS" && o.StatusDescription != "UND")
                {
                    o.StatusDescription = "CLS";
                    o.DeliveredAt = DateTime.Now;
                    o.DeliveryPod = x.Str("Pod");
                    o.DeliveryExceptionPkey = x.Int("ExceptionSystemPkey");
                }
            }
            foreach (var p in x.Items("Photos"))
            {
                RecordPhoto("deliver", p);
            }
            return Ok();
        }

        private Reply NoDelivery(XElement x)
        {
            var o = state.FindOrder(x.Str("OrderNumber"));
            if (o != null && o.StatusDescription != "CLS" && o.StatusDescription != "UND")
            {
                o.StatusDescription = "UND";
                o.NoDeliveryReasonPkey = x.Int("SystemPkey");
                o.NoDeliveryNotes = x.Str("DriverNotes");
            }
            foreach (var p in x.Items("Photos"))
            {
                RecordPhoto("nodelivery", p);
            }
            return Ok();
        }

        private Reply NextStop(XElement x)
        {
            var c = state.FindContractor(x.Str("ContractorId"));
            if (c != null)
            {
                c.NextStop = x.Str("OrderNumber");
            }
            return Ok();
        }

        /// <summary>Keeps one record per photo: the same photo comes inside pickup/deliver and again through addphoto or a retry.</summary>
        private void RecordPhoto(string source, XElement x)
        {
            var stopType = x.Str("StopType").Trim();
            if (int.TryParse(stopType, out var code))
            {
                stopType = ((char)code).ToString();
            }
            var photo = new PhotoRecord
            {
                Source = source, OrderNumber = x.Str("OrderNumber"), StopType = stopType, ImageType = x.Str("ImageType"),
                Counter = x.Int("Counter"), FileName = x.Str("FileName"), Photo = x.Bytes("Photo")
            };
            if (!state.Photos.Any(p => p.OrderNumber == photo.OrderNumber && p.StopType == photo.StopType && p.ImageType == photo.ImageType
                                       && p.Counter == photo.Counter && p.FileName == photo.FileName))
            {
                state.Photos.Add(photo);
            }
        }

        private Reply PostAttachment(XElement x)
        {
            var o = state.FindOrder(x.Str("OrderNumber"));
            if (o != null)
            {
                int id = x.Int("Id");
                var a = o.Attachments.FirstOrDefault(t => id != 0 && t.Id == id);
                if (a == null)
                {
                    a = new Attachment { Id = id != 0 && !state.Orders.Any(t => t.Attachments.Any(b => b.Id == id)) ? id : state.NewAttachmentId(), OrderNumber = o.OrderNumber };
                    o.Attachments.Add(a);
                    o.HasAttachments = true;
                }
                a.Description = x.Str("Description");
                a.FileName = x.Str("FileName");
                a.Blob = x.Bytes("Blob") ?? Array.Empty<byte>();
                a.Action = x.Str("Action");
                a.OriginalFileSize = x.Int("OriginalFileSize");
                a.MarkedUp = true;
            }
            return Ok();
        }

        // ---------------- messages ----------------

        private Reply NotificationRequest(IQueryCollection q)
        {
            var ids = Ids(q);
            var answer = new { Notifications = new List<string>(), WebServiceError = "" };
            var c = state.FindContractor(ids.FirstOrDefault());
            if (c != null && c.Status == "TERMINATED")
            {
                return Json(new { answer.Notifications, WebServiceError = "CONTRACTOR TERMINATED" });
            }
            if (state.ClockToleranceMinutes > 0 && TryMinutes(q["time"], out var deviceMinutes))
            {
                var now = DateTime.Now;
                var diff = Math.Abs(now.Hour * 60 + now.Minute - deviceMinutes);
                if (Math.Min(diff, 24 * 60 - diff) > state.ClockToleranceMinutes)
                {
                    return Json(new { answer.Notifications, WebServiceError = "INACCURATE DEVICE CLOCK" });
                }
            }
            foreach (var n in state.Notifications.Where(n => n.DeliveredAt == null && ids.Any(id => State.SameId(id, n.ContractorId))))
            {
                n.DeliveredAt = DateTime.Now;
                answer.Notifications.Add(n.Message);
            }
            return Json(answer);
        }

        private static bool TryMinutes(string hhmm, out int minutes)
        {
            minutes = 0;
            hhmm = (hhmm ?? "").Trim();
            if (hhmm.Length != 4 || !int.TryParse(hhmm, NumberStyles.None, CultureInfo.InvariantCulture, out var v))
            {
                return false;
            }
            minutes = v / 100 * 60 + v % 100;
            return true;
        }

        /// <summary>"Order n is REJECTED by D" gives the order back to dispatch: it leaves the driver's manifest.</summary>
        private Reply DispatchMessages(XElement x)
        {
            foreach (var e in x.Elements())
            {
                var msg = new DispatchMessage
                {
                    Message = e.Str("Message"), ContractorId = e.Str("ContractorId"), Timestamp = e.Date("Timestamp"),
                    isPublic = e.Bool("isPublic"), OrderNumber = e.Str("OrderNumber")
                };
                state.DispatchMessages.Add(msg);
                var m = Rejection.Match(msg.Message);
                var o = m.Success ? state.FindOrder(m.Groups[1].Value) : null;
                if (o != null && State.SameId(o.ContractorId, m.Groups[2].Value) && Order.IsPickStatus(o.StatusDescription))
                {
                    o.RejectedBy = o.ContractorId;
                    o.ContractorId = "";
                    o.StatusDescription = "OPN";
                }
            }
            return Ok();
        }

        private Reply CompliancePhoto(XElement x)
        {
            var photo = new CompliancePhoto { UserId = x.Str("UserId"), Photo = x.Bytes("Photo"), MessageText = x.Str("MessageText"), FileName = x.Str("FileName") };
            if (photo.Photo == null || photo.Photo.Length == 0)
            {
                return Plain(200, "NOK");
            }
            if (!state.CompliancePhotos.Any(p => p.UserId == photo.UserId && p.FileName == photo.FileName && p.MessageText == photo.MessageText))
            {
                state.CompliancePhotos.Add(photo);
            }
            return Plain(200, "OK");
        }

        // ---------------- inspections ----------------

        private Reply InspectionForm(IQueryCollection q)
        {
            var form = JsonConvert.DeserializeObject<Inspection>(JsonConvert.SerializeObject(state.InspectionForm));
            form.ContractorId = (string)q["contractorid"] ?? "";
            form.TimeStamp = DateTime.Now;
            form.InspectionType = (string)q["typeid"] == "2" ? "PostTrip" : "PreTrip";
            return Json(form);
        }

        private Reply AddInspection(XElement x)
        {
            var i = new Inspection
            {
                ContractorId = x.Str("ContractorId"), VehicleId = x.Str("VehicleId"), VINLast6 = x.Str("VINLast6"),
                MakeModel = x.Str("MakeModel"), TimeStamp = x.Date("TimeStamp"), InspectionType = x.Str("InspectionType"),
                SignatureVerification = x.Str("SignatureVerification"), Signature = x.Bytes("Signature"), Odometer = x.Str("Odometer"),
                LastPostTripRepairsVerified = x.Bool("LastPostTripRepairsVerified"),
                LastPostTripReviewedSignature = x.Bytes("LastPostTripReviewedSignature"), InspectionLinkId = x.Int("InspectionLinkId"),
                Downloaded = true
            };
            var same = state.Inspections.FirstOrDefault(s => State.SameId(s.ContractorId, i.ContractorId) && s.InspectionType == i.InspectionType
                                                             && s.TimeStamp.Ticks == i.TimeStamp.Ticks);
            if (same == null)
            {
                i.InspectionId = i.ExternalId = state.NewInspectionId();
                foreach (var d in x.Items("InspectionDetailItems"))
                {
                    i.InspectionDetailItems.Add(new InspectionDetailItem
                    {
                        Id = i.InspectionDetailItems.Count + 1, InspectionDetailId = d.Int("InspectionDetailId"), InspectionId = i.InspectionId,
                        InspectionItemId = d.Int("InspectionItemId"), ItemName = d.Str("ItemName"), Passed = d.Bool("Passed")
                    });
                }
                state.Inspections.Add(i);
                same = i;
            }
            return Xml(same.InspectionId);
        }

        // ---------------- location ----------------

        private Reply GeoLocation(XElement x)
        {
            state.Locations.Add(new GeoLocation
            {
                ContractorId = x.Str("ContractorId"), Latitude = x.Dec("Latitude"), Longitude = x.Dec("Longitude"), Velocity = x.Dec("Velocity"),
                Heading = x.Dec("Heading"), Accuracy = x.Dec("Accuracy"), TimeStamp = x.Date("TimeStamp")
            });
            return Ok();
        }

        // ---------------- load board ----------------

        private Reply LoadBoard(IQueryCollection q)
        {
            var ids = Ids(q);
            decimal lat = Dec((string)q["currentLat"]), lon = Dec((string)q["currentLon"]);
            var board = state.LoadBoard;
            var bids = board.Loads.Select(l =>
            {
                var distance = (lat != 0 || lon != 0) && (l.PickupLatitude != 0 || l.PickupLongitude != 0)
                    ? Math.Round((decimal)Miles(lat, lon, l.PickupLatitude, l.PickupLongitude), 2)
                    : 0m;
                var responses = board.Bids.Where(b => b.OrderKey == l.OrderKey && ids.Any(id => State.SameId(id, b.ContractorId)))
                    .OrderBy(b => b.Timestamp).Select(b => $"{b.Status} {b.Timestamp:MM/dd HH:mm}").ToList();
                return l.ForDriver(distance, responses);
            }).ToList();
            var types = board.VehicleTypeDescriptions != null && board.VehicleTypeDescriptions.Count > 0
                ? board.VehicleTypeDescriptions
                : board.Loads.Select(l => l.VehicleType).Where(t => t.Length > 0).Distinct().ToList();
            return Json(new
            {
                OrderBids = bids, VehicleTypeDescriptions = types, board.OrderToView, board.VehichleTypeToView, board.SortOrder, board.AutoRefresh
            });
        }

        private Reply MakeBid(XElement x)
        {
            int key = x.Int("OrderKey");
            var contractorId = x.Str("ContractorId");
            if (state.LoadBoard.Loads.Any(l => l.OrderKey == key)
                && !state.LoadBoard.Bids.Any(b => b.OrderKey == key && State.SameId(b.ContractorId, contractorId) && b.Status == "PENDING"))
            {
                state.LoadBoard.Bids.Add(new Bid { OrderKey = key, ContractorId = contractorId, Status = "PENDING", Timestamp = DateTime.Now });
            }
            return Ok();
        }

        // ---------------- sign-up ----------------

        private Reply Register(XElement x)
        {
            var email = x.Str("Email").Trim();
            var known = state.Registrations.FirstOrDefault(r => r.Verified && r.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            var contractor = state.Contractors.FirstOrDefault(c => c.Email.Length > 0 && c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (known != null || contractor != null)
            {
                return Xml(new NewContractorRegistration
                {
                    UserRegistrationId = known?.Id ?? 0, FirstName = x.Str("FirstName"), LastName = x.Str("LastName"),
                    VehicleType = x.Str("VehicleType"), Email = email, MobileNumber = x.Str("MobileNumber"),
                    ContractorPassword = x.Str("ContractorPassword"), IsVerified = true, ContractorId = known?.ContractorId ?? contractor.Id
                });
            }

            var reg = state.Registrations.FirstOrDefault(r => r.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (reg == null)
            {
                reg = new Registration { Id = state.Registrations.Count + 1, Email = email };
                state.Registrations.Add(reg);
            }
            reg.FirstName = x.Str("FirstName");
            reg.LastName = x.Str("LastName");
            reg.VehicleType = x.Str("VehicleType");
            reg.MobileNumber = x.Str("MobileNumber");
            reg.Password = x.Str("ContractorPassword");
            reg.VerificationCode = Random.Shared.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            Console.WriteLine($"MelsaTix server stand-in: verification code for registration {reg.Id} ({reg.Email}) is {reg.VerificationCode}");
            return Xml(new NewContractorRegistration
            {
                UserRegistrationId = reg.Id, FirstName = reg.FirstName, LastName = reg.LastName, VehicleType = reg.VehicleType,
                Email = reg.Email, MobileNumber = reg.MobileNumber, ContractorPassword = reg.Password, IsVerified = false, ContractorId = ""
            });
        }

        /// <summary>The right code verifies the registration and makes it an ACTIVE contractor that can log in.</summary>
        private Reply Verify(XElement x)
        {
            int id = x.Int("RegistrationId");
            var code = x.Str("VerificationCode").Trim();
            var reg = state.Registrations.FirstOrDefault(r => r.Id == id);
            if (reg != null && !reg.Verified && code.Length > 0 && code == reg.VerificationCode)
            {
                int n = 9000 + reg.Id;
                while (state.FindContractor("D" + n) != null)
                {
                    n++;
                }
                reg.Verified = true;
                reg.ContractorId = "D" + n;
                state.Contractors.Add(new Contractor
                {
                    Id = reg.ContractorId, Password = reg.Password, FirstName = reg.FirstName, LastName = reg.LastName,
                    Email = reg.Email, Status = "ACTIVE", AvailableForDispatch = true
                });
            }
            return Xml(new NewContractorVerification
            {
                RegistrationId = id, ContractorId = reg != null && reg.Verified ? reg.ContractorId : null, VerificationCode = code,
                Verified = reg != null && reg.Verified
            });
        }

        private Reply VerificationStatus(IQueryCollection q)
        {
            int.TryParse((string)q["id"], out var id);
            var reg = state.Registrations.FirstOrDefault(r => r.Id == id);
            return Json(new NewContractorVerification
            {
                RegistrationId = id, ContractorId = reg?.ContractorId ?? "", VerificationCode = "", Verified = reg != null && reg.Verified
            });
        }

        // ---------------- formats ----------------

        private static string Last(string route) => Uri.UnescapeDataString(route.Substring(route.LastIndexOf('/') + 1));

        private static Reply Ok() => Plain(200, "");

        private static Reply Plain(int status, string text)
        {
            return new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        private static Reply Json(object value)
        {
            return new Reply { Status = 200, ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
        }

        private static Reply Xml<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    new XmlSerializer(typeof(T)).Serialize(w, value);
                }
                return new Reply { Status = 200, ContentType = "application/xml; charset=utf-8", Body = ms.ToArray() };
            }
        }

        private static string Text(byte[] body)
        {
            var text = Encoding.UTF8.GetString(body);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        private static XElement ParseXml(byte[] body)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var ms = new MemoryStream(body))
            using (var reader = XmlReader.Create(ms, settings))
            {
                return XDocument.Load(reader).Root;
            }
        }

        /// <summary>Invariant decimal; a comma is taken as the decimal mark (device cultures such as de-DE).</summary>
        internal static decimal Dec(string s)
        {
            s = (s ?? "").Trim();
            if (s.Contains(',') && !s.Contains('.'))
            {
                s = s.Replace(',', '.');
            }
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }
    }

    /// <summary>Lenient reading of the app's XmlSerializer bodies: names match case-insensitively, unknown elements are ignored.</summary>
    internal static class XmlRead
    {
        public static XElement El(this XElement e, string name)
        {
            return e?.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<XElement> Items(this XElement e, string listName)
        {
            return e.El(listName)?.Elements() ?? Enumerable.Empty<XElement>();
        }

        public static string Str(this XElement e, string name) => e.El(name)?.Value ?? "";

        public static int Int(this XElement e, string name)
        {
            return int.TryParse(e.Str(name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        public static decimal Dec(this XElement e, string name) => Endpoints.Dec(e.Str(name));

        public static bool Bool(this XElement e, string name)
        {
            var s = e.Str(name).Trim();
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        public static DateTime Date(this XElement e, string name)
        {
            var s = e.Str(name).Trim();
            if (s.Length == 0)
            {
                return new DateTime(1900, 1, 1);
            }
            try
            {
                var d = XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
                return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
            }
            catch (FormatException)
            {
                return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : new DateTime(1900, 1, 1);
            }
        }

        public static byte[] Bytes(this XElement e, string name)
        {
            var s = e.Str(name).Trim();
            if (s.Length == 0)
            {
                return null;
            }
            try
            {
                return Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
