/*
 * Order holds one courier job as a driver sees it. The constructor fills its fields from an
 * OrderData record, and ToOrderData copies them back. Most properties build display text, manifest
 * lines, colours and speech from StatusDescription, Origin and Dest, and the status code decides
 * which side is the current stop. The Create methods build the accept, pickup, delivery,
 * no-delivery and staging requests from the order's current state. The barcode methods update line
 * items through ModelWithLineItemFunctions. PickupIsValid and DeliveryIsValid then check those
 * requests against SettingsData, so the matching Create method has to run before them.
 */
using DraviLin.Services;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using DraviLin.DataStore;
using DraviLin;


namespace DraviLin.Model
{
    public class Order : IManifestItem, IModelWithLineItems, IDisposable
    {
        #region Properties
        /// <summary>
        /// Local record key, copied to and from OrderData unchanged.
        /// </summary>
        public int Pkey { get; set; }
        public string OrderNumber { get; set; }
        public string MasterOrderNumber { get; set; }
        /// <summary>
        /// Every status test in this class compares against fixed codes with string.Equals, so a
        /// null status throws on the first such call; the default constructor leaves this unset.
        /// </summary>
        public string StatusDescription { get; set; }    // OPN, ACC, ONB, SAH
        public string Reference { get; set; }
        public string PriorityDescription { get; set; }
        public string VehTypeDescription { get; set; }
        public string BoxTypeDescription { get; set; }
        public string CustomerName { get; set; }
        public string CustomerId { get; set; }
        /// <summary>
        /// Expected piece count from the order data; CreatePickupRequest uses it only when no scans
        /// have been made.
        /// </summary>
        public int Pieces { get; set; }
        public int Weight { get; set; }
        public int WaitTime { get; set; }
        public decimal TotalAmountForSettlement { get; set; }
        public decimal DriverSettlement { get; set; } 
        public string ContractorId { get; set; }
        public string EtaToPick { get; set; }
        public string EtaToDrop { get; set; }
        public bool CollectCod { get; set; }
        public decimal CodAmount { get; set; }
        public string Original_PickupId { get; set; }
        public string Original_PickupName { get; set; }
        public string Ultimate_DestId { get; set; }
        public string Ultimate_DestName { get; set; }
        public string RouteId { get; set; }
        public Location Origin { get; set; }
        public Location Dest { get; set; }
        /// <summary>
        /// Any value above zero turns on ExpectAddOnScan; zero or negative turns it off.
        /// </summary>
        public int AddOnScanRules { get; set; }
        public string InstructionsForAccept { get; set; }
        public string InstructionsForPickup { get; set; }
        public string InstructionsForDelivery { get; set; }
        public bool BolRequiredOnDelivery { get; set; }
        public bool BolRequiredOnPickup { get; set; }
        public string BolDeliveryLabel { get; set; }
        public string BolPickupLabel { get; set; }
        public bool ExceptionRequiredOnDelivery { get; set; }
        public int Sequence { get; set; }
        public bool PendingVaultOutTransfer { get; set; }
        public string CustomerDriverInstructions { get; set; }




        /// <summary>
        /// Line items carry the per-item scan counts that the pickup and delivery requests, the
        /// validity checks and the manifest text all read.
        /// </summary>
        public List<LineItem> LineItems { get; set; }
        public List<string> AvailableRouteList { get; set; }
        public List<Attachment> Attachments { get; set; }
        public bool NeedsAcceptConfirmation { get; set; }
        public bool RequirePodOnDelivery { get; set; }
        public bool RequireSignatureOnDelivery { get; set; }
        /// <summary>
        /// A positive rate with a zero DriverSettlement makes the order hourly, both in
        /// DriverSettlementString and in CreateAcceptRequest.
        /// </summary>
        public double HourlyRate { get; set; }
        /// <summary>
        /// A default DateTime, year 1, means no wait has started; WaitingAtPick tests the year
        /// against 1900.
        /// </summary>
        public DateTime StartWaitingAtPick { get; set; }
        public DateTime StartWaitingAtDrop { get; set; }

        /// <summary>
        /// The request objects below are null until their Create method runs, and Dispose sets them
        /// back to null.
        /// </summary>
        public OrderNoDelivery NoDelivery { get; set; }
        public StageRouteRequest StageRouteRequest { get; set; }
        public OrderAccept AcceptRequest { get; set; }
        public OrderPickup PickupRequest { get; set; }
        public OrderDelivery DeliveryRequest { get; set; }
        /// <summary>
        /// Set only by CreateAcceptRequest when assigning the timestamp throws.
        /// </summary>
        public string ErrorMessage { get; set; }
        public bool HasAttachments { get; set; }

        // Do not serialize
        [XmlIgnore]
        [JsonIgnore]
        public int AlmostDueMinutes { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public string ScannerName { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public List<CustomerDeliveryExceptionData> Exceptions { get; set; } // Used to convert a CustomerId into more exception codes
        /// <summary>
        /// Derived order parameters
        /// </summary>
        public bool ExpectAddOnScan { get { return AddOnScanRules > 0; } }
        /// <summary>
        /// Are we waiting for a customer at pick
        /// </summary>
        /// <returns>True, if we are waiting at a customer</returns>
        public bool WaitingAtPick
        {
            // Any date after year 1900 counts as waiting, so a default DateTime, year 1, reads as
            // not waiting.
            get { return StartWaitingAtPick.Year > 1900; }
        }
        public int WaitingTimeAtPick
        {
            // Whole minutes since the wait began, truncated toward zero by the int cast; if no
            // wait was set the start is year 1 and the result is huge, so callers test
            // WaitingAtPick first.
            get { return (int)(DateTime.Now - StartWaitingAtPick).TotalMinutes; }
        }
        /// <summary>
        /// Are we waiting for a customer at drop
        /// </summary>
        /// <returns>True, if we are waiting at a customer</returns>
        public bool WaitingAtDrop
        {
            // Same year 1900 test as WaitingAtPick, applied to the drop wait start.
            get { return StartWaitingAtDrop.Year > 1900; }
        }
        public int WaitingTimeAtDrop
        {
            // Truncated minutes since StartWaitingAtDrop, meaningful only while WaitingAtDrop is
            // true.
            get { return (int)(DateTime.Now - StartWaitingAtDrop).TotalMinutes; }
        }
        /// <summary>
        /// Title booth sides of the manifest item
        /// </summary>
        public string MainLocationString
        {
            get
            {
                // Starts from the current stop's text and appends a line naming the first or final
                // location when the order is a leg of a longer route.
                string showAddress = MainLocation.ToString();
                // OrderAction decides the side, so the Original Pickup note only shows for pickup
                // legs and the Ultimate Dest note for delivery legs.
                if (OrderAction.Equals("Pickup"))
                {
                    // The location Id is trimmed before comparing, but Original_PickupId is
                    // compared as stored, so trailing spaces on the stored id make the note
                    // appear.
                    if (!MainLocation.Id.Trim().Equals(Original_PickupId))
                    {
                        showAddress += Environment.NewLine + Environment.NewLine +
                            $"Original Pickup: {Original_PickupName}";
                    }
                }
                else
                {
                    // Example: Dest.Id "HUB1 " trims to "HUB1"; with Ultimate_DestId "STORE9" they
                    // differ, so a blank line and "Ultimate Dest: " plus the name are added.
                    if (!MainLocation.Id.Trim().Equals(Ultimate_DestId))
                    {
                        showAddress += Environment.NewLine + Environment.NewLine +
                            $"Ultimate Dest: {Ultimate_DestName}";
                    }
                }
                return showAddress;
            }
        }
        public Location MainLocation
        {
            // Only OPN, ACC and ATP map to Pickup through OrderAction; every other status,
            // including OHD, takes Dest as the main stop.
            get { return OrderAction == "Pickup" ? Origin : Dest; }
        }
        public string OppositeLocationString
        {
            get
            {
                // Mirror of MainLocationString for the other end of the job, built from
                // OppositeLocation and OppositeAction.
                string showAddress = OppositeLocation.ToString();
                if (OppositeAction.Equals("Pickup"))
                {
                    // The same trimmed-id comparison as above, so a pickup shown as the opposite
                    // side gets its Original Pickup note by the same rule.
                    if (!OppositeLocation.Id.Trim().Equals(Original_PickupId))
                    {
                        showAddress += Environment.NewLine + Environment.NewLine +
                            $"Original Pickup: {Original_PickupName}";
                    }
                }
                else
                {
                    if (!OppositeLocation.Id.Trim().Equals(Ultimate_DestId))
                    {
                        showAddress += Environment.NewLine + Environment.NewLine +
                            $"Ultimate Dest: {Ultimate_DestName}";
                    }
                }
                return showAddress;
            }
        }
        public Location OppositeLocation
        {
            // Always the side that MainLocation does not return.
            get { return OrderAction == "Pickup" ? Dest : Origin; }
        }
        /// <summary>
        /// OrderPage derived colums
        /// </summary>
        public string OrderAction   // Used by ManifestItemDetailsPage
        {
            // Statuses OPN, ACC and ATP read as Pickup, and any other status reads as Deliver.
            // IsPick also accepts OHD, so an OHD order has IsPick true while this returns Deliver.
            get { return StatusDescription.Equals("OPN") || 
                         StatusDescription.Equals("ACC") || 
                         StatusDescription.Equals("ATP") 
                         ? "Pickup" : "Deliver"; }
        }
        public string OppositeAction
        {
            get { return OrderAction == "Pickup" ? "Deliver" : "Pickup"; }
        }
        public string OrderInfo1
        {
            // Order number, status code and priority joined by single spaces into one header line.
            get { return string.Format("{0} {1} {2}", OrderNumber, StatusDescription, PriorityDescription); }
        }
        public string OrderInfo2
        {
            // Throws if CustomerName is null, because Trim is called directly on it.
            get { return CustomerName.Trim(); }
        }
        public string OrderInfo3
        {
            get
            {
                // SAH orders show the outgoing contractor and route; all other statuses show the
                // settlement total as currency in the current culture.
                if (InWarehouse)
                    return string.Format("Outgoing Driver: {0} [{1}]", ContractorId, RouteId);
                else
                    return string.Format("Total Order Pay-On: {0}", TotalAmountForSettlement.ToString("C"));
            }
        }

        public string OrderInfo
        {
            // Three lines joined with Environment.NewLine and no trailing newline.
            get { return OrderInfo1 + Environment.NewLine + 
                         OrderInfo2 + Environment.NewLine + 
                         OrderInfo3; }
        }
        public string OrderTime
        {
            get
            {
                // The UND check comes first, so a cancelled order never shows a due time.
                if (OrderCancelled)
                    return "This order was Removed/Undispatched";

                string timeString = "";
                // Always uses the destination's scheduled time, even for pickup statuses,
                // formatted as a short time.
                timeString = "Due at " + Dest.ScheduledTime.ToString("t");
                // The branches run in this order, so ACC with a pickup wait matches before plain
                // ACC. It keeps only a leading space before the due text, as in " Due at 3:15 PM".
                // Statuses not listed keep the bare "Due at" text.
                if (StatusDescription.Equals("OPN"))
                    timeString = "Please Accept Job - " + timeString;
                else if (StatusDescription.Equals("ACC") && WaitingAtPick)
                    timeString = " " + timeString;
                else if (StatusDescription.Equals("ACC"))
                    timeString = "Picking Up - " + timeString;
                else if (StatusDescription.Equals("ONB") && WaitingAtDrop)
                    timeString = "Waiting At Drop: " + WaitingTimeAtDrop.ToString() + " Minutes";
                else if (StatusDescription.Equals("ONB"))
                    timeString = "Delivering - " + timeString;
                return timeString;
            }
        }
        public string PickupString
        {
            get
            {
                // When the pickup name differs from Original_PickupName, every occurrence of the
                // name in the location text gets the original name added in brackets, e.g. "Depot
                // A" becomes "Depot A [Warehouse 3]".
                string pickupText = Origin.ToString();
                if (!Origin.Name.Equals(Original_PickupName))
                    pickupText = pickupText.Replace(Origin.Name, Origin.Name + " [" + Original_PickupName + "]");
                return pickupText;
            }
        }
        public string DeliveryString
        {
            get
            {
                // Same bracket rule as PickupString, using Dest.Name and Ultimate_DestName.
                string deliveryText = Dest.ToString();
                if (!Dest.Name.Equals(Ultimate_DestName))
                    deliveryText = deliveryText.Replace(Dest.Name, Dest.Name + " [" + Ultimate_DestName + "]");
                return deliveryText;
            }
        }
        public string OtherInfo
        {
            get
            {
                // Each of the four lines ends with a newline, so the text always ends with one.
                // Reference and VehTypeDescription are trimmed, so they must not be null.
                string info = "Reference: " + Reference.Trim() + Environment.NewLine;
                // An empty or null box type falls back to the word "Pieces", e.g. "4 Pieces" or "4
                // Cartons".
                info += Pieces.ToString().Trim() + " " +
                    (string.IsNullOrEmpty(BoxTypeDescription) ? "Pieces" : BoxTypeDescription) + Environment.NewLine;
                // Only a weight of exactly 1 uses the singular "Pound"; 0 and every other value
                // read "Pounds".
                info += Weight.ToString().Trim() + (Weight == 1 ? " Pound" : " Pounds") + Environment.NewLine;
                info += "Vehicle Type: " + VehTypeDescription.Trim() + Environment.NewLine;
                return info;
            }
        }
        public bool OrderValid
        {
            get
            {
                // Valid means the status is one of the pick codes, drop codes or the warehouse
                // code SAH. Any other status, UND included, is invalid.
                if (IsPick || IsDrop || InWarehouse)
                    return true;
                else
                    return false;
            }
        }
        public bool OrderCancelled
        {
            // Plain == here, unlike the Equals calls elsewhere, so a null status gives false
            // instead of throwing.
            get { return StatusDescription == "UND"; }
        }
        public string SpecialInstructions
        {
            get
            {
                string instructions = "";
                // The COD line comes first when collection is on. Driver instructions are always
                // added, even when empty.
                if (CollectCod)
                {
                    instructions += "COLLECT COD: " + CodAmount.ToString("C") + Environment.NewLine;
                }
                instructions += "Driver Instructions: " + CustomerDriverInstructions;
                // Pickup and delivery comments are added only when not null or empty. Each is set
                // off by a blank line.
                if (!string.IsNullOrEmpty(Origin.Comments))
                {
                    instructions += Environment.NewLine + Environment.NewLine + "Pickup Instructions: " + Origin.Comments;
                }
                if (!string.IsNullOrEmpty(Dest.Comments))
                {
                    instructions += Environment.NewLine + Environment.NewLine + "Delivery Instructions: " + Dest.Comments;
                }
                return instructions;
            }
        }
        public string PickupComments { get { return Origin.Comments; } }
        /// <summary>
        /// The Has flags use IsNullOrWhiteSpace, so comments made only of spaces count as absent
        /// here but are still printed by SpecialInstructions, which tests IsNullOrEmpty.
        /// </summary>
        public bool HasPickupComments { get { return !string.IsNullOrWhiteSpace(Origin.Comments); } }
        public string DeliveryComments { get { return Dest.Comments; } }
        public bool HasDeliveryComments { get { return !string.IsNullOrWhiteSpace(Dest.Comments); } }
        public bool HasCustomerDriverInstructions { get { return !string.IsNullOrWhiteSpace(CustomerDriverInstructions); } }
        #endregion

        // Serialize not required
        [XmlIgnore]
        [JsonIgnore]
        public IList<LineItem> LineItemsInterface { get { return LineItems; } }
        /// <summary>
        /// These interface views return the same request objects, not copies, so changes through
        /// them reach this order.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IModelWithLineItems_PickupRequest PickupRequestInterface { get { return PickupRequest; } }
        [XmlIgnore]
        [JsonIgnore]
        public IModelWithLineItems_DeliveryRequest DeliveryRequestInterface { get { return DeliveryRequest; } }
        #region derived property from IModelWith Line Items
        /// <summary>
        /// True when any line item still has LoadKey 0; an empty list gives false.
        /// </summary>
        public bool HasPendingLineItems { get { return LineItems.Where(x => x.LoadKey == 0).FirstOrDefault() != null; } }

        public string DriverSettlementString
        {
            get
            {
                // Hourly wording only when a rate is set and the flat settlement is zero. Example:
                // rate 25, settlement 0 gives "Payon is $25.00/hour + Fuel" in a US culture.
                // Otherwise the amount is printed unformatted.
                if ((HourlyRate > 0) && (DriverSettlement == 0))
                    return $"Payon is {HourlyRate.ToString("C")}/hour + Fuel";
                else
                    return $"Contractor Job Payment Amount : {DriverSettlement}";
            }

        }
        public List<string> CoinTypesUsed
        {
            get
            {
                // Collects the distinct Denotes values from the contents of coin line items,
                // keeping first-seen order. Non-coin items are skipped.
                var list = new List<string>();
                foreach (var currencyItem in LineItems)
                {
                    if (currencyItem.IsCurrencyCoins)
                    {
                        foreach (var content in currencyItem.CurrencyContents)
                        {
                            if (!list.Contains(content.Denotes))
                                list.Add(content.Denotes);
                        }
                    }
                }
                return list;
            }
        }
        public string CoinTypesUsedStr
        {
            get
            {
                // Joins the coin types with commas, replaces each "$" with "[d]" and wraps the
                // result in a List tag. Example: "$1" and "25c" give "<List>[d]1,25c</List>"; no
                // coins give "<List></List>".
                return "<List>" + string.Join(",",CoinTypesUsed).Replace("$", "[d]") + "</List>";
            }
        }
        public bool ContainsMandatoryScanItemsNotScanned
        {
            get
            {
                //If this is a pick, check if any mandatory barcodes have not been scanned
                if (IsPick)
                {
                    // Only items with a pick scan count of exactly zero count as missed, so an
                    // item scanned once out of five passes this check.
                    if (LineItems.Where(x => x.QuantityScannedAtPick == 0 && x.ScanMandatory).FirstOrDefault() != null)
                    {
                        return true;
                    }
                }

                //If this is a drop, check if any mandatory barcodes have not been scanned
                if (IsDrop)
                {
                    // The drop check is separate, not an else, but a status can't be both a pick
                    // and a drop code, so at most one branch applies.
                    if (LineItems.Where(x => x.QuantityScannedAtDrop == 0 && x.ScanMandatory).FirstOrDefault() != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        public bool ShortsNeedValidating
        {
            get
            {
                //If this is a pick, check if any unscanned items need notes to validate the short
                if (IsPick)
                {
                    // A short needs notes only when some ValidateShort item has no pick scans at
                    // all and the pickup request has no notes. This reads PickupRequest without a
                    // null test, so CreatePickupRequest must have run first.
                    if (LineItems.Where(x => x.QuantityScannedAtPick == 0 && x.ValidateShort).FirstOrDefault() != null)
                    {
                        if (string.IsNullOrEmpty(PickupRequest.Notes))
                            return true;
                    }
                }

                //If this is a drop, check if any unscanned items need notes to validate the short
                if (IsDrop)
                {
                    // Same rule for the drop side, using DeliveryRequest.Notes, so
                    // CreateDeliveryRequest must have run before this is read during a drop.
                    if (LineItems.Where(x => x.QuantityScannedAtDrop == 0 && x.ValidateShort).FirstOrDefault() != null)
                    {
                        if (string.IsNullOrEmpty(DeliveryRequest.Notes))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The order, as a model with line items
        /// </summary>
        public IModelWithLineItems ConvertToModelWithLineItems
        {
            get
            {
                // Returns this same instance typed as the interface; nothing is copied.
                return this;
            }
        }
        public void CreatePickupRequest(OrderPickup orderPickup)
        {
            // A null argument starts a fresh request: no wait, the order's own weight and pieces,
            // empty notes and photos, and the wait starting now. A previous request passes its
            // values on, and its wait start is kept so the wait time keeps growing.
            PickupRequest = new OrderPickup {
                OrderNumber = OrderNumber,
                WaitTime = orderPickup == null? 0 : (decimal)(DateTime.Now - orderPickup.StartWaiting).TotalMinutes,
                WaitTimeCalculated = orderPickup == null? 0 : orderPickup.WaitTimeCalculated,
                Weight = orderPickup == null ? Weight : orderPickup.Weight,
                Pieces = orderPickup == null? Pieces : orderPickup.Pieces,
                Timestamp = DateTime.Now,
                UserId = ContractorId,
                Notes = orderPickup == null ? "" : orderPickup.Notes,
                Signature = orderPickup == null? null : orderPickup.Signature,
                CrewSignature = orderPickup == null ? null : orderPickup.CrewSignature,
                DriverEtaToDrop = new Eta(),
                ScannedItems =  new List<ItemScanned>(),
                ItemsToAdd = new List<LineItem>(),
                ScanCountExpected = LineItems.Where(x => !string.IsNullOrEmpty(x.Barcode)).Sum(x => x.Quantity),
                Photos = orderPickup == null ? new List<OrderPhoto>() : orderPickup.Photos,
                StartWaiting = orderPickup == null ? DateTime.Now : orderPickup.StartWaiting,
                Waiting = orderPickup == null ? false : orderPickup.Waiting,
                RouteId = RouteId
            };
            // Rebuilds ScannedItems from line items already scanned at pick, so recreating the
            // request after scanning keeps those scans.
            foreach (LineItem item in LineItems)
            {
                if (item.QuantityScannedAtPick > 0)
                {
                    // Items with a load key are kept unique by load key. Items without one are
                    // kept unique by barcode, so a second line item with the same barcode adds no
                    // entry.
                    if (item.LoadKey > 0)
                    {
                        if (PickupRequest.ScannedItems.Where(x => x.LoadKey.Equals(item.LoadKey)).Count() == 0)
                            PickupRequest.ScannedItems.Add(new ItemScanned
                            {
                                LoadKey = item.LoadKey,
                                QuantityScanned = item.QuantityScannedAtPick,
                                Barcode = item.Barcode,
                                ScanTime = item.TimeScannedAtPick
                            });
                    }
                    else
                    {
                        // Barcode.Equals is called on each scanned entry, so an entry with a null
                        // barcode would throw here.
                        if (PickupRequest.ScannedItems.Where(x => x.Barcode.Equals(item.Barcode)).Count() == 0)
                            PickupRequest.ScannedItems.Add(new ItemScanned
                            {
                                LoadKey = item.LoadKey,
                                QuantityScanned = item.QuantityScannedAtPick,
                                Barcode = item.Barcode,
                                ScanTime = item.TimeScannedAtPick
                            });
                    }
                }
            }
            // When anything has been scanned, the scanned total replaces the piece count. Example:
            // Pieces 4 with pick scans 3 and 2 becomes 5. With no scans the earlier piece count
            // stays.
            var TotalScanned = LineItems.Sum(x => x.QuantityScannedAtPick);
            if ((TotalScanned > 0) &&
                (TotalScanned != PickupRequest.Pieces))
                PickupRequest.Pieces = TotalScanned;
        }
        public void CreateDeliveryRequest(OrderDeliveryData orderDel)
        {
            // The delivery request expects as many scans as were picked up, not as the order
            // quantity, and always starts with no photos and Waiting set to true.
            // ExceptionSystemPkey is -1 when no earlier data is given.
            DeliveryRequest = new OrderDelivery
            {
                OrderNumber = OrderNumber,
                Timestamp = DateTime.Now,
                Pod = orderDel == null ? "" : orderDel.Pod,
                Notes = orderDel == null ? "" : orderDel.Notes,
                UserId = ContractorId,
                Signature = orderDel == null ? null : orderDel.Signature,
                ScannedItems = new List<ItemScanned>(),
                ScanCountExpected = LineItems.Where(x => !string.IsNullOrEmpty(x.Barcode.Trim())).Sum(x => x.QuantityScannedAtPick),
                Photos = new List<OrderPhoto>(),
                StartWaiting = orderDel == null ? DateTime.Now : orderDel.StartWaiting,
                Waiting = true,
                RouteId = RouteId,
                ExceptionSystemPkey = orderDel == null ? -1 : orderDel.ExceptionSystemPkey
            };
            foreach (LineItem item in LineItems)
            {
                // Drop scans are kept unique by the pair of load key and barcode, so two line
                // items differ if either one differs.
                if ((item.QuantityScannedAtDrop > 0) &&
                    (DeliveryRequest.ScannedItems.Where(x => x.LoadKey.Equals(item.LoadKey) && x.Barcode.Equals(item.Barcode)).Count() == 0))
                {
                    DeliveryRequest.ScannedItems.Add(new ItemScanned
                    {
                        LoadKey = item.LoadKey,
                        QuantityScanned = item.QuantityScannedAtDrop,
                        Barcode = item.Barcode,
                        ScanTime = item.TimeScannedAtDrop
                    });
                }
            }
            // Copies the request's wait start onto the order, so WaitingAtDrop turns true once
            // this runs.
            StartWaitingAtDrop = DeliveryRequest.StartWaiting;
            // Arrival coordinates come from the last position the location service holds. With no
            // position the latitude and longitude stay unset.
            GeoLocation where = LocationService.Instance.LastLocation;
            if (where != null)
            {
                DeliveryRequest.ArriveLatitude = where.Latitude;
                DeliveryRequest.ArriveLongitude = where.Longitude;
            }
        }
        public void CreateNoDeliveryRequest(OrderNoDelivery orderNoDel)
        {
            // Only the order number is set for a fresh request. Earlier data adds its key, notes
            // and photos.
            NoDelivery = new OrderNoDelivery
            {
                OrderNumber = OrderNumber
            };
            if (orderNoDel != null)
            {
                NoDelivery.SystemPkey = orderNoDel.SystemPkey;
                NoDelivery.DriverNotes = orderNoDel.DriverNotes;
                // Photos are added one by one to the new object's own list rather than sharing the
                // old list.
                foreach (OrderPhoto photo in orderNoDel.Photos)
                {
                    NoDelivery.Photos.Add(photo);
                }
            }
        }
        public void CreateAcceptRequest()
        {
            // Builds the accept request from the order's pay fields. IsHourlyOrder uses the same
            // hourly rule as DriverSettlementString.
            AcceptRequest = new OrderAccept();
            AcceptRequest.OrderNumber = OrderNumber;
            AcceptRequest.UserId = ContractorId;
            AcceptRequest.DriverSettlement = DriverSettlement;
            AcceptRequest.HourlyRate = HourlyRate;
            AcceptRequest.IsHourlyOrder = (DriverSettlement == 0) && (HourlyRate > 0);
            // A failure while setting the timestamp is not rethrown. Its message goes to
            // ErrorMessage and the ETA is still set after it.
            try
            {
                AcceptRequest.Timestamp = DateTime.Now;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            AcceptRequest.DriverEtaToPick = new Eta();
        }

        public int ReceiveBarcode(string barcode, int quantity, out LineItem itemScanned)
        {
            // A positive return means the scan was accepted. Only then is the pickup piece count
            // recounted.
            int ret = ModelWithLineItemFunctions.ModelReceiveBarcode(this, barcode, quantity, out itemScanned);
            if (ret > 0)
            {
                // Keep the scanned quantities on the PickupRequest updated as we scan
                if (IsPick && (PickupRequest != null))
                    PickupRequest.Pieces = LineItems.Sum(x => x.QuantityScannedAtPick);
            }
            return ret;
        }
        public void UndoLastBarcodeReceived()
        {
            // The quantity the helper returns is taken off the pickup piece count. If it returns
            // 0, Pieces stays as it was.
            int undoneBarcodeQuantity = ModelWithLineItemFunctions.ModelUndoLastBarcodeReceived(this);
            if (IsPick && (PickupRequest != null))
                PickupRequest.Pieces -= undoneBarcodeQuantity;
        }
        public int DeliverBarcode(string barcode, int quantity, out LineItem itemScanned)
        {
            // Unlike ReceiveBarcode, a delivery scan does not touch any piece count on the
            // delivery request.
            return ModelWithLineItemFunctions.ModelDeliverBarcode(this, barcode, quantity, out itemScanned);
        }
        public void UndoLastBarcodeDelivered()
        {
            ModelWithLineItemFunctions.ModelUndoLastBarcodeDelivered(this);
        }
        public void ReceiveLineItem(LineItem item, int quantity)
        {
        }
        public bool PickupIsValid(SettingsData settings, out string message)
        {
            bool ret = false;
            message="";
            // Currency jobs only need the crew signature. All other pickups go through the scan,
            // wait and BOL checks below.
            if (settings.RequireCurrencyEntry)
            {
                if (PickupRequest.CrewSignature == null)
                    message = "Crew master needs to sign.  Tap signature button to collect signature";
            }
            else
            {
                // Sets ret when any attached photo is a pickup BOL photo; it is used only by the
                // BOL check.
                foreach (OrderPhoto item in PickupRequest.Photos)
                {
                    if (item.ImageType == ImageType.PickupBolPhoto) 
                    {
                        ret = true;
                        break;
                    }
                }
                message = "";
                // Checks run in order and only the first failure sets the message. Example: 5
                // expected and 3 scanned gives "There are more items to scan", even if notes or
                // the BOL are also missing.
                if (PickupRequest.ScanCountExpected > PickupRequest.ScannedItems.Sum(x => x.QuantityScanned))
                    message = "There are more items to scan";
                else if ((PickupRequest.WaitTime > settings.WaitThresholdMinutes) &&
                         (string.IsNullOrEmpty(PickupRequest.Notes)))
                    message = "You need to enter notes to explain waiting time";
                else if (BolRequiredOnPickup && !ret)
                    message = "You need to collect and attach picture of BOL";
            }
              // Valid exactly when no check left a message.
              return (string.IsNullOrEmpty(message));
        }
        public bool DeliveryIsValid(SettingsData settings, GeoLocation location, DeliveryException deliveryCode, out string message)
        {
            message = "";
           // The null request is caught first with its own message, before any other field of it
           // is read.
           if (DeliveryRequest == null)
            {
                message = "No Delivery Request object";
                return false;
            }
             
            if (deliveryCode == null)
            {
                // A missing delivery code becomes a default DeliveryException, so its
                // RequirePhoto, RequireNotes and Description checks below read default values.
                deliveryCode = new DeliveryException();
            }
            // Undispatched orders fail before any photo or signature checks.
            if (OrderCancelled)
            {
                message = "Order has been undispatched.  Please refresh your orders";
                return (false);
            }
            bool codAttached = false;
            bool bolAttached = false;
            bool deliveryAttached = false;
            // One pass over the photos notes which of the COD, BOL and delivery kinds are
            // attached.
            foreach (OrderPhoto item in DeliveryRequest.Photos)
            {
                if (item.ImageType == ImageType.DeliveryCodPhoto)
                    codAttached = true;
                if (item.ImageType == ImageType.DeliveryBolPhoto)
                    bolAttached = true;
                if (item.ImageType == ImageType.DeliveryPhoto)
                    deliveryAttached = true;

            }
            // Currency deliveries check only POD, customer signature and crew signature. Note that
            // the crew signature is required only when RequireSignatureOnDelivery is set.
            if (settings.RequireCurrencyEntry)
            {
                if (RequirePodOnDelivery && string.IsNullOrEmpty(DeliveryRequest.Pod))
                    message = "Pod is required";
                else if (RequireSignatureOnDelivery && DeliveryRequest.Signature==null)
                    message = "Signature is required";
                else if (RequireSignatureOnDelivery && DeliveryRequest.CrewSignature == null)
                    message = "Crew master signature is required";
            }
            else // Non currency delivery
            {
                // Non-currency checks run in this order and stop at the first failure. The
                // delivery code, POD and signature come before the wait, COD, scan, BOL, photo,
                // notes and POD-format checks.
                if (ExceptionRequiredOnDelivery && (DeliveryRequest.ExceptionSystemPkey == 0))
                    message = "You need to select a Delivery Code";
                else if (RequirePodOnDelivery && string.IsNullOrEmpty(DeliveryRequest.Pod))
                    message = "Pod is required";
                else if (RequireSignatureOnDelivery && DeliveryRequest.Signature == null)
                    message = "Signature is required";
                else if ((DeliveryRequest != null) && DeliveryRequest.Waiting &&
                     ((DateTime.Now - DeliveryRequest.StartWaiting).TotalMinutes >= settings.WaitThresholdMinutes) &&
                      string.IsNullOrEmpty(DeliveryRequest.Notes))
                        message = "You need to enter notes to explain waiting time";
                else if (CollectCod && !codAttached)
                    message = "You need to collect and attach picture of the COD photo";
                else if (DeliveryRequest.ScanCountExpected > DeliveryRequest.ScannedItems.Sum(x => x.QuantityScanned))
                    message = "There are more items to scan";
                else if (BolRequiredOnDelivery && !bolAttached)
                    message = "You need to collect and attach picture of the " + BolDeliveryLabel;
                else if (deliveryCode.RequirePhoto && !deliveryAttached)
                    message = "You need to collect a photo of the delivered items, using the camera button at the bottom";
                else if (deliveryCode.RequireNotes && string.IsNullOrWhiteSpace(DeliveryRequest.Notes))
                    message = $"You need to enter notes explaining the delivery exception";
                else if (deliveryCode.Description.Contains("First, Last Initial"))
                {
                    // Example: "Jo S" has a space, but "Jo" is two characters long, so it fails
                    // the length test below. "John S" passes.
                    if (!DeliveryRequest.Pod.Trim().Contains(" "))
                        message = $"POD Needs to have a space between the first name and last initial. ";
                    else
                    {
                        var names = DeliveryRequest.Pod.Split(' ');
                        if (names.Length < 2)
                            message = $"POD Needs to be of Format 'First Name, Last Initial'";
                        if ((names.Length > 1) &&
                            (names[0].Trim().Length <= 2))
                            message = $"The first name of the POD needs to be longer than 1 character";
                    }
                }
                else if ((Attachments.Count != Attachments.Where(x => x.MarkedUp == true).Count()) &&
                    (!string.IsNullOrEmpty(settings.AttachmentMarkup)))
                {
                    if (settings.AttachmentMarkup.Contains($"[{CustomerId.Trim()}]") ||
                        settings.AttachmentMarkup == "ALL")
                    {
                        message = $"You need to Tap on the Attachment and Make Changes Required";
                    }
                }
            }



            // Valid exactly when no branch set a message.
            return string.IsNullOrEmpty(message);
        }
        public void CreateStageRouteRequest()
        {
            // Reuses an existing staging request and only overwrites its fields. The user id is
            // always cleared to an empty string.
            if (StageRouteRequest == null)
                StageRouteRequest = new StageRouteRequest();

            StageRouteRequest.OrderNumber = OrderNumber;
            StageRouteRequest.Timestamp = DateTime.Now;
            StageRouteRequest.UserId = "";
            StageRouteRequest.ExistRouteId = RouteId;
        }
        #endregion


        #region IManifestItem
        public string ManifestLine1
        {
            get
            {
                var showing = "";
                // The manifest heading is the pickup name for pick statuses. For all others it is
                // the destination name.
                if (IsPick)
                    showing += $"{Origin.Name.Trim()}";
                else
                    showing += $"{Dest.Name.Trim()}";
                return showing;
            }
        }
        public string ManifestLine2
        {
            get
            {
                var showing = "";
                // Pick statuses show both cities. Other statuses show only the destination, and
                // both show the destination's short scheduled time.
                if (IsPick)
                    showing = $"{OrderNumber} Fr: {Origin.ManifestCity} To: {Dest.ManifestCity} {Dest.ScheduledTime.ToShortTimeString()}";
                else
                    showing = $"{OrderNumber} To: {Dest.ManifestCity} {Dest.ScheduledTime.ToShortTimeString()}";
                return showing;
            }
        }
        public string ManifestLine3
        {
            get
            {
                string showing = "";
                // Both branches produce the same customer and priority text. Either way
                // CustomerName and PriorityDescription must not be null.
                if (IsPick)
                    showing = $"{CustomerName.Trim()} - {PriorityDescription.Trim()}";
                else
                    showing = $"{CustomerName.Trim()} - {PriorityDescription.Trim()}";
                return showing;
            }
        }
        public string KeyValue { get { return OrderNumber; } }
        public string KeyValue2 { get { return MasterOrderNumber; } }
        public string ShowIfSecondary(string primaryId, string showText)
        {
            // Compares the trimmed ids without case using the current culture. Example: contractor
            // "drv01 " against primary "DRV01" matches, so the text is hidden and an empty string
            // is returned.
            return !ContractorId.Trim().Equals(primaryId.Trim(), StringComparison.CurrentCultureIgnoreCase) ? showText : "";
        }
        public bool IsPick
        {
            get
            {
                // OHD counts as a pick here, though OrderAction does not include it.
                if (StatusDescription.Equals("OPN") || 
                    StatusDescription.Equals("ACC") || 
                    StatusDescription.Equals("ATP") || 
                    StatusDescription.Equals("OHD"))
                    return true;
                else
                    return false;
            }
        }
        public bool IsDrop
        {
            get
            {
                // The four drop codes; statuses in neither list, such as SAH or UND, are neither
                // pick nor drop.
                if (StatusDescription.Equals("ONB") || StatusDescription.Equals("ATD") ||
                    StatusDescription.Equals("PUD") || StatusDescription.Equals("DAL"))
                    return true;
                else
                    return false;
            }
        }
        public decimal Latitude
        {
            // The map position follows IsPick, while MainLocation follows OrderAction, so the two
            // can point to different ends for an OHD order.
            get { return IsPick ? Origin.Latitude : Dest.Latitude; }
        }
        public decimal Longitude
        {
            get { return IsPick ? Origin.Longitude : Dest.Longitude; }
        }
        public bool InWarehouse
        {
            // SAH is the only status treated as in the warehouse, and OrderInfo3 and OrderValid
            // both rely on it.
            get { return StatusDescription.Equals("SAH"); }
        }
        public string LineItemText
        {
            get
            {
                var items = new StringBuilder();
                // Items with fewer drop scans sort first, then by Id. Only OPN, ACC and ONB add
                // text, so any other status gives an empty string.
                foreach (var item in LineItems.OrderBy(x => x.QuantityScannedAtDrop).ThenBy(x => x.Id))
                {
                    if (StatusDescription.Equals("OPN"))
                    {
                        items.Append(item.OnBoard + Environment.NewLine);
                    }

                    if (StatusDescription.Equals("ACC"))
                    {
                        // Adds a newline only when the scan text has none of its own, so items
                        // that span several lines are not followed by a blank one.
                        items.Append(item.PickupScan + (item.PickupScan.Contains(Environment.NewLine) ? "" : Environment.NewLine));
                    }

                    if (StatusDescription.Equals("ONB"))
                    {
                        items.Append(item.DeliveryScan + (item.DeliveryScan.Contains(Environment.NewLine) ? "" : Environment.NewLine));
                    }
                }

                return items.ToString();
            }
        }
        public string LineItemTextWithCurrencyContents
        {
            get
            {
                var items = new StringBuilder();
                // Always uses the delivery scan text whatever the status. Each item is followed by
                // a newline and its currency contents text.
                foreach (var item in LineItems.OrderBy(x => x.QuantityScannedAtDrop).ThenBy(x => x.Id))
                {
                    items.Append(item.DeliveryScan + Environment.NewLine + 
                                 item.CurrencyContentString);
                }
                return items.ToString();
            }
        }
        public string SpeechAnnouncement_Short
        {
            get
            {
                // Sentences are split with a period and two spaces. Customer, priority and vehicle
                // text are trimmed and capitalised, so none of them may be null.
                var words = "New job.  " +
                    $"{CustomerName.Trim().CapFirst()}.  " +
                    $"{PriorityDescription.Trim().CapFirst()}.  " +
                    $"{VehTypeDescription.Trim().CapFirst()}.  " +
                    $"Do you want more details?";
                return words;
            }
        }
        public string SpeechAnnouncement_Long
        {
            get
            {
                // Reads out both ends by name and city, then the priority, vehicle, and settlement
                // total in plain decimal form without a currency format.
                var words = "From " + Origin.Name.Trim().CapFirst() + " " + Origin.City.Trim().CapFirst() + ".  " +
                            "To " + Dest.Name.Trim().CapFirst() + " " + Dest.City.Trim().CapFirst() + ".  " +
                    $"{PriorityDescription.Trim().CapFirst()}.  " +
                    $"{VehTypeDescription.Trim().CapFirst()}.  " +
                    $"Payon " + TotalAmountForSettlement.ToString() + ".  " +
                    $"Do you want to accept?";
                return words;
            }
        }
        public AppColors Color
        {
            get
            {
                // Precedence is OPN first, then late, then almost due. Since IsAlmostDue is also
                // true once the time has passed, the late check has to come before it.
                if (StatusDescription.Equals("OPN"))   // New order
                    return AppColors.ManifestNotification;
                else
                    if (IsLate)
                    return AppColors.ManifestLateDelivery;
                else if (IsAlmostDue)
                    return AppColors.ManifestAlmostDue;
                else
                    return (AppColors.ManifestNormal);
            }
        }
        public string ColorText
        {
            get
            {
                string colorText = "";
                if (StatusDescription.Equals("OPN"))   // New order
                    colorText = "Needs to be Accepted";
                else
                {
                    // Deadline text always uses the destination time, even during pickup. A job
                    // past its time says "Over Due" and skips the almost-due test.
                    if (DateTime.Now > Dest.ScheduledTime)
                        colorText = "Over Due";
                    else
                    {
                        // Example: with AlmostDueMinutes 10 and 8 minutes left, the text is
                        // "Almost Due"; with 12 minutes left it stays empty.
                        var minsToDue = (Dest.ScheduledTime - DateTime.Now).TotalMinutes;
                        if (minsToDue <= AlmostDueMinutes)
                            colorText = "Almost Due";
                    }
                }
                // Wait text is added after any deadline text, for pickup or destination, but never
                // both, since a status is not both a pick and a drop.
                if (IsPick && WaitingAtPick)
                    colorText += $" At Pickup: Waiting {WaitingTimeAtPick} Minutes";
                else
                    if (IsDrop && WaitingAtDrop)
                        colorText += $" At Destination: Waiting {WaitingTimeAtDrop} Minutes";
                return colorText;
            }
        }
        public bool IsWaiting
        {
            get
            {
                return ((IsPick && WaitingAtPick) ||
                        (IsDrop && WaitingAtDrop));
            }
        }
        public bool IsLate
        {
            get
            {
                // Compares against the destination's scheduled time for pickups too.
                return DateTime.Now > Dest.ScheduledTime;
            }
        }
        public bool IsAlmostDue
        {
            get
            {
                // The result is negative once the due time has passed, so this stays true for late
                // orders as well.
                var minsToDue = (Dest.ScheduledTime - DateTime.Now).TotalMinutes;
                return (minsToDue <= AlmostDueMinutes);
            }
        }
        public bool IsTextMessage { get { return false; } }
        public DateTime ManifestStopTime
        {
            get
            {
                // The stop time and City follow OrderAction through MainLocation. Due always uses
                // the destination.
                return MainLocation.ScheduledTime;
            }
        }
        public string ManifestStatus
        {
            get
            {
                return StatusDescription;
            }
        }
        public string City
        {
            get
            {
                return MainLocation.City;
            }
        }

        /// <summary>
        /// Not set by either constructor or by ToOrderData, so it holds whatever a caller last
        /// assigned.
        /// </summary>
        public decimal DistanceToDriver { get; set; }

        public DateTime Due { get { return Dest.ScheduledTime; } }
        public bool NextStop { get; set; } = false;
        #endregion

        #region Constructors and methods
        public Order()
        {
            // Gives the display strings, lists and both locations non-null starting values.
            // CustomerName, StatusDescription and ContractorId stay null until assigned.
            Pkey = 0;
            OrderNumber = "";
            Reference = "";
            PriorityDescription = "";
            VehTypeDescription = "";
            BoxTypeDescription = "";
            Pieces = 0;
            Weight = 0;
            Origin = new Location();
            Dest = new Location();
            LineItems = new List<LineItem>();
            Attachments = new List<Attachment>();
            AvailableRouteList = new List<string>();
            // A 10-minute almost-due window applies only to orders built here. The OrderData
            // constructor does not set it, so it keeps int's default of 0 there.
            AlmostDueMinutes = 10;
            InstructionsForAccept = "";
            InstructionsForPickup = "";
            InstructionsForDelivery = "";
            RouteId = "";
            BolPickupLabel = "";
            BolDeliveryLabel = "";
            Exceptions = new List<CustomerDeliveryExceptionData>();
        }
        public Order(OrderData data)
        {
            Pkey = data.Pkey;
            OrderNumber = data.OrderNumber;
            MasterOrderNumber = data.MasterOrderNumber;
            StatusDescription = data.StatusDescription;
            Reference = data.Reference;
            PriorityDescription = data.PriorityDescription;
            VehTypeDescription = data.VehTypeDescription;
            BoxTypeDescription = data.BoxTypeDescription;
            CustomerId = data.CustomerId;
            CustomerName = data.CustomerName;
            Pieces = data.Pieces;
            Weight = data.Weight;
            WaitTime = data.WaitTime;
            TotalAmountForSettlement = data.TotalAmountForSettlement;
            DriverSettlement = data.DriverSettlement;
            ContractorId = data.ContractorId;
            EtaToPick = data.EtaToPick;
            EtaToDrop = data.EtaToDrop;
            CollectCod = data.CollectCod;
            CodAmount = data.CodAmount;
            Original_PickupId = data.Original_PickupId;
            Original_PickupName = data.Original_PickupName;
            Ultimate_DestId = data.Ultimate_DestId;
            Ultimate_DestName = data.Ultimate_DestName;
            AddOnScanRules = data.AddOnScanRules;
            InstructionsForAccept = data.InstructionsForAccept;
            InstructionsForPickup = data.InstructionsForPickup;
            InstructionsForDelivery = data.InstructionsForDelivery;
            BolRequiredOnDelivery = data.BolRequiredOnDelivery;
            // Null BOL labels from the data become empty strings, so label text built later never
            // holds null.
            BolDeliveryLabel = data.BolDeliveryLabel ?? "";
            BolRequiredOnPickup = data.BolRequiredOnPickup;
            BolPickupLabel = data.BolPickupLabel ?? "";
            Sequence = data.Sequence;
            PendingVaultOutTransfer = data.PendingVaultOutTransfer;
            CustomerDriverInstructions = data.CustomerDriverInstructions;

            // The flat origin and destination columns of OrderData are rebuilt into two Location
            // objects. ToOrderData flattens them back.
            Origin = new Location { 
                Id = data.OriginId,
                Name = data.OriginName,
                Addr1 = data.OriginAddr1,
                Addr2 = data.OriginAddr2,
                City = data.OriginCity,
                State = data.OriginState,
                Zip = data.OriginZip,
                ContactName = data.OriginContactName,
                ContactPhone = data.OriginContactPhone,
                Comments = data.OriginComments,
                BusinessType = data.OriginBusinessType,
                ScheduledTime = data.OriginScheduledTime,
                ActualTime = data.OriginActualTime,
                Latitude = data.OriginLatitude,
                Longitude = data.OriginLongitude
            };

            Dest = new Location   {
                Id = data.DestId,
                Name = data.DestName,
                Addr1 = data.DestAddr1,
                Addr2 = data.DestAddr2,
                City = data.DestCity,
                State = data.DestState,
                Zip = data.DestZip,
                ContactName = data.DestContactName,
                ContactPhone = data.DestContactPhone,
                Comments = data.DestComments,
                BusinessType = data.DestBusinessType,
                ScheduledTime = data.DestScheduledTime,
                ActualTime = data.DestActualTime,
                Latitude = data.DestLatitude,
                Longitude = data.DestLongitude
            };

            // Wait starts come from the stored data, so an order reloaded mid-wait still reports
            // WaitingAtPick or WaitingAtDrop.
            StartWaitingAtPick = data.StartWaitingAtPick;
            StartWaitingAtDrop = data.StartWaitingAtDrop;
            // Line items, attachments and routes start empty here and are not filled from the data
            // record.
            LineItems = new List<LineItem>();
            Attachments = new List<Attachment>();
            AvailableRouteList = new List<string>();
            HasAttachments = data.HasAttachments;
            NeedsAcceptConfirmation = data.NeedsAcceptConfirmation;
            RequirePodOnDelivery = data.RequirePodOnDelivery;
            RequireSignatureOnDelivery = data.RequireSignatureOnDelivery;
            ExceptionRequiredOnDelivery = data.ExceptionRequiredOnDelivery;
            HourlyRate = data.HourlyRate;
            Exceptions = new List<CustomerDeliveryExceptionData>();
        }
        public OrderData ToOrderData()
        {
            OrderData data = new OrderData();
            data.Pkey = Pkey;
            data.OrderNumber = OrderNumber;
            data.MasterOrderNumber = MasterOrderNumber;
            data.StatusDescription = StatusDescription;
            data.Reference = Reference;
            data.PriorityDescription = PriorityDescription;
            data.VehTypeDescription = VehTypeDescription;
            data.BoxTypeDescription = BoxTypeDescription;
            data.CustomerId = CustomerId;
            data.CustomerName = CustomerName;
            data.Pieces = Pieces;
            data.Weight = Weight;
            data.WaitTime = WaitTime;
            data.TotalAmountForSettlement = TotalAmountForSettlement;
            data.DriverSettlement = DriverSettlement;
            data.ContractorId = ContractorId;
            data.EtaToDrop = EtaToDrop;
            data.EtaToPick = EtaToPick;
            data.CodAmount = CodAmount;
            data.CollectCod = CollectCod;
            data.Original_PickupId = Original_PickupId;
            data.Original_PickupName = Original_PickupName;
            data.Ultimate_DestId = Ultimate_DestId;
            data.Ultimate_DestName = Ultimate_DestName;
            data.AddOnScanRules = AddOnScanRules;
            data.InstructionsForAccept = InstructionsForAccept;
            data.InstructionsForDelivery = InstructionsForDelivery;
            data.InstructionsForPickup = InstructionsForPickup;
            data.CustomerDriverInstructions = CustomerDriverInstructions;
            data.BolRequiredOnDelivery = BolRequiredOnDelivery;
            data.BolRequiredOnPickup = BolRequiredOnPickup;
            data.BolDeliveryLabel = BolDeliveryLabel;
            data.BolPickupLabel = BolPickupLabel;
            data.Sequence = Sequence;
            data.PendingVaultOutTransfer = PendingVaultOutTransfer;

            data.OriginId = Origin.Id;
            data.OriginName = Origin.Name;
            data.OriginAddr1 = Origin.Addr1;
            data.OriginAddr2 = Origin.Addr2;
            data.OriginCity = Origin.City;
            data.OriginState = Origin.State;
            data.OriginZip = Origin.Zip;
            data.OriginActualTime = Origin.ActualTime;
            data.OriginBusinessType = Origin.BusinessType;
            data.OriginComments = Origin.Comments;
            data.OriginContactName = Origin.ContactName;
            data.OriginContactPhone = Origin.ContactPhone;
            data.OriginLatitude = Origin.Latitude;
            data.OriginLongitude = Origin.Longitude;
            data.OriginScheduledTime = Origin.ScheduledTime;

            data.DestId = Dest.Id;
            data.DestName = Dest.Name;
            data.DestAddr1 = Dest.Addr1;
            data.DestAddr2 = Dest.Addr2;
            data.DestCity = Dest.City;
            data.DestState = Dest.State;
            data.DestZip = Dest.Zip;
            data.DestActualTime = Dest.ActualTime;
            data.DestBusinessType = Dest.BusinessType;
            data.DestComments = Dest.Comments;
            data.DestContactName = Dest.ContactName;
            data.DestContactPhone = Dest.ContactPhone;
            data.DestLatitude = Dest.Latitude;
            data.DestLongitude = Dest.Longitude;
            data.DestScheduledTime = Dest.ScheduledTime;
            data.HasAttachments = HasAttachments;
            data.NeedsAcceptConfirmation = NeedsAcceptConfirmation;
            data.RequirePodOnDelivery = RequirePodOnDelivery;
            data.RequireSignatureOnDelivery = RequireSignatureOnDelivery;
            data.ExceptionRequiredOnDelivery = ExceptionRequiredOnDelivery;
            data.HourlyRate = HourlyRate;

            // Before copying, the order's own wait starts are taken from any live requests.
            // Calling this therefore also changes StartWaitingAtPick and StartWaitingAtDrop on
            // this order.
            if (PickupRequest != null)
                StartWaitingAtPick = PickupRequest.StartWaiting;
            if (DeliveryRequest != null)
                StartWaitingAtDrop = DeliveryRequest.StartWaiting;
            data.StartWaitingAtPick = StartWaitingAtPick;
            data.StartWaitingAtDrop = StartWaitingAtDrop;
            return data;
        }
        ~Order()
        {
            // The finalizer runs the same release steps as an explicit Dispose call.
            Dispose();
        }
        // Prevent the SQlite from crashing where inner classes are referenced within the model
        public void Dispose()
        {
            // Clears references in a set order: locations, then each line item's currency
            // contents, then the lists, then the request objects.
            Origin = null;
            Dest = null;
            // The null tests let Dispose run more than once, for example once directly and again
            // from the finalizer, without failing on the already-cleared lists.
            if (LineItems != null)
            {
                foreach (var item in LineItems)
                {
                    // Each item's currency contents are cut loose before the list is cleared.
                    item.CurrencyContents = null;
                }
                LineItems.Clear();
                LineItems.TrimExcess();
                LineItems = null;
            }

            if (AvailableRouteList != null)
            {
                AvailableRouteList.Clear();
                AvailableRouteList.TrimExcess();
                AvailableRouteList = null;
            }
            AcceptRequest = null;
            PickupRequest = null;
            DeliveryRequest = null;
            NoDelivery = null;
            StageRouteRequest = null;
        }
        #endregion
    }
}
