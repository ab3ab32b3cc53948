/*
 * Represents one physical location on a manifest and tracks pickup and delivery scanning for it.
 * It gathers every order stop at that place together with their line items. The item is built from
 * the first OrderStop, and later stops at the same location are merged through AddStop, which
 * keeps OrderNumbers, OrderInfo and LineItems in step. CreatePickupRequest or
 * CreateDeliveryRequest must run before the matching validation, pruning or partial-scan checks,
 * because those read PickupRequest or DeliveryRequest directly. Display properties build order and
 * scan-progress text from each line item's pick and drop quantities.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DraviLin.DataStore;
using DraviLin.Helpers;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Linq;

namespace DraviLin.Model
{
    /// <summary>
    /// Implements IModelWithLineItems so the shared barcode helpers can work on this stop through
    /// LineItemsInterface, PickupRequestInterface and DeliveryRequestInterface.
    /// </summary>
    public class LocationManifestItem : IManifestItem, IModelWithLineItems
    {
        public int Sequence { get; set; }
        public DateTime StopTime { get; set; }
        public string LocationId { get; set; }
        public string LocationName { get; set; }

        public string LocationAddr1 { get; set; }

        public string LocationAddr2 { get; set; }

        public string LocationCity { get; set; }

        public string LocationState { get; set; }

        public string LocationZip { get; set; }

        public string LocationBusinessType { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        public string ContractorId { get; set; }

        public List<string> OrderNumbers { get; set; }

        public List<LineItem> LineItems { get; set; }

        public bool IsHub { get; set; }
        public bool IsBank { get; set; }

        public string ManifestStatus { get; set; }

        public bool RequirePodOnDelivery { get; set; }
        public bool RequireSignatureOnDelivery { get; set; }

        /// <summary>
        /// Kept out of XML and JSON. It maps each order number to display text of the form "number
        /// - opposite location name", and OrderInfoConcat looks up every entry of OrderNumbers in
        /// it.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IDictionary<string, string> OrderInfo { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public IList<LineItem> LineItemsInterface
        {
            get { return LineItems; }
        }

        /// <summary>
        /// Only used in iPhone to indicate that we are expecting the Add On Scan User Interface. This will be set back to false after we parse the response from the scan
        /// and determine that it is valid
        /// This is so we don't create duplicate singles scan dialog windows
        /// </summary>
        public bool ExpectAddOnScan { get; set; }

        public string KeyValue { get; set; }

        /// <summary>
        /// True as soon as any line item is flagged as currency coins. LineItems must not be null.
        /// </summary>
        public bool HasCoins
        {
            get
            {
                if (LineItems.Count(x => x.IsCurrencyCoins) > 0)
                    return true;
                return false;
            }
        }

        public string KeyValue2 {
            get { return ""; }
        }

        /// <summary>
        /// City returns LocationCity, so this reads as "name - city". Both values must be non-null,
        /// or Trim throws.
        /// </summary>
        public string ManifestLine1 {
            get { return "" + LocationName.Trim() + " - " + City.Trim(); }
        }

        public string ManifestLine2
        {
            get { return LocationAddr1.Trim() + " " + LocationCity.Trim(); }
        }

        public string ManifestLine3
        {
            get { return string.Empty; }
        }

        public string ShowIfSecondary(string primaryId, string showText)
        {
            return "";
        }

        /// <summary>
        /// These flags are set only by the OrderStop constructor. An item made with the
        /// parameterless constructor reports neither pick nor drop, and one item can be both.
        /// </summary>
        private bool isPick = false;
        private bool isDrop = false;

        public bool IsPick { get { return isPick; } }
        public bool IsDrop { get { return isDrop; } }
        public string City
        {
            get { return LocationCity; }
        }

        /// <summary>
        /// Due and ManifestStopTime both report StopTime, which drives IsLate and IsAlmostDue.
        /// </summary>
        public DateTime Due { get { return StopTime; } }
        public decimal DistanceToDriver { get; set; }
        public bool NextStop { get; set; }

        /// <summary>
        /// The parameterless constructor gives every string an empty value and every collection an
        /// empty instance, so Trim and Sum calls elsewhere do not hit null. PickupRequest and
        /// DeliveryRequest stay null.
        /// </summary>
        public LocationManifestItem()
        {
            LocationId = "";
            LocationName = "";
            LocationAddr1 = "";
            LocationAddr2 = "";
            LocationCity = "";
            LocationState = "";
            LocationZip = "";
            ContractorId = "";
            OrderNumbers = new List<string>();
            OrderInfo = new Dictionary<string, string>();
            LineItems = new List<LineItem>();
            LocationBusinessType = "";
            ManifestStatus = "";
        }

        /// <summary>
        /// Seeds the location from its first order stop. The stop's BusinessType and
        /// OppositeLocationName must be non-null, because ToUpper and Trim are called on them. The
        /// line items are copied into a new list, so later AddStop calls do not change the caller's
        /// list.
        /// </summary>
        public LocationManifestItem(OrderStop s, List<LineItem> lineItems)
        {
            Sequence = s.Sequence;
            StopTime = s.ArrivalTime;
            LocationId = s.LocationId;
            LocationName = s.LocationName;
            LocationAddr1 = s.Address1;
            LocationAddr2 = s.Address2;
            LocationCity = s.City;
            LocationState = s.State;
            LocationZip = s.Zip;
            ContractorId = s.ContractorId;
            OrderNumbers = new List<string>();
            OrderNumbers.Add(s.OrderNumber);
            OrderInfo = new Dictionary<string, string>();
            OrderInfo.Add(s.OrderNumber, s.OrderNumber + " - " + s.OppositeLocationName.Trim());
            // KeyValue is the trimmed location id, while LocationId keeps the untrimmed value.
            KeyValue = s.LocationId.Trim();
            LineItems = new List<LineItem>();
            foreach (var i in lineItems)
            {
                LineItems.Add(i);
            }
            // Pick and drop come only from this first stop. AddStop does not update them.
            if (s.IsPick)
                isPick = true;
            if (s.IsDrop)
                isDrop = true;
            LocationBusinessType = s.BusinessType;
            Latitude = s.Latitude;
            Longitude = s.Longitude;
            // The match is case-insensitive on a substring, so a business type such as "Regional
            // Hub" sets IsHub and "Bank Branch" sets IsBank.
            IsHub = s.BusinessType.ToUpper().Contains("HUB");
            IsBank = s.BusinessType.ToUpper().Contains("BANK");
            // ManifestStatus is unset at this point in this constructor, so either branch ends
            // with ManifestStatus equal to the stop's status.
            if (s.ManifestStatus == "OPN")
                ManifestStatus = "OPN";
            else if (ManifestStatus != "OPN")
                ManifestStatus = s.ManifestStatus;
            // The proof-of-delivery and signature requirements are copied only for drop stops. For
            // pick-only stops they stay false, which DeliveryIsValid relies on.
            if (IsDrop)
            {
                RequirePodOnDelivery = s.RequirePodOnDelivery;
                RequireSignatureOnDelivery = s.RequireSignatureOnDelivery;
            }
        }

        /// <summary>
        /// Merges another order stop at the same location. The order number must be new to this
        /// item, because Dictionary.Add throws on a duplicate key. Pick and drop flags, status and
        /// coordinates keep their values from the first stop.
        /// </summary>
        public void AddStop(OrderStop s, List<LineItem> lineItems)
        {
            OrderNumbers.Add(s.OrderNumber);
            OrderInfo.Add(s.OrderNumber, s.OrderNumber + " - " + s.OppositeLocationName.Trim());
            foreach (var i in lineItems)
            {
                LineItems.Add(i);
            }
        }

        public string LocationCityStateZip
        {
            // For example, city "Springfield", state "IL" and zip "62701" give "Springfield, IL
            // 62701".
            get {return LocationCity.Trim() + ", " + LocationState.Trim() + " " + LocationZip.Trim();}
        }

        public string LocationInfo
        {
            get { return LocationName.Trim() + Environment.NewLine + LocationAddr1.Trim() + Environment.NewLine; }
        }

        /// <summary>
        /// Adds a separator only before the last entry, so ["A1", "B2", "C3"] gives "A1, B2, C3"
        /// and an empty list gives "".
        /// </summary>
        public string OrderNumberConcat
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < OrderNumbers.Count; i++)
                {
                    string s = OrderNumbers[i];
                    if (i < OrderNumbers.Count - 1)
                        s += ", ";
                    sb.Append(s);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Produces one line per order. Each line holds the OrderInfo text plus a progress tag,
        /// worked out from the total quantity of that order's line items compared with the pick or
        /// drop scan total.
        /// </summary>
        public string OrderInfoConcat
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (string orderNumber in OrderNumbers)
                {
                    int itemCount = LineItems.Where(x => x.OrderNumber == orderNumber).Sum(x => x.Quantity);
                    int scannedCount = 0;
                    // When the stop is both pick and drop, the drop count overwrites the pick
                    // count, so drop progress is shown.
                    if (IsPick)
                        scannedCount = LineItems.Where(x => x.OrderNumber == orderNumber).Sum(x => x.QuantityScannedAtPick);
                    if (IsDrop)
                        scannedCount = LineItems.Where(x => x.OrderNumber == orderNumber).Sum(x => x.QuantityScannedAtDrop);
                    string info = OrderInfo[orderNumber];
                    if (itemCount > 0)
                    {
                        // With quantity 3: a scanned count of 1 adds " (Scanning)". A scanned
                        // count of 3 first adds " (Scanning)", then strips it and appends "
                        // (Scanned)". Orders with no quantity get no tag.
                        if (scannedCount > 0)
                        {
                            info = info + " (Scanning)";
                        }
                        if (scannedCount == itemCount)
                        {
                            info = info.Replace("(Scanning)", "") + " (Scanned)";
                        }
                    }
                    sb.AppendLine(info);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// NumberOfPieces sums ordered quantity. The next two properties sum pick and drop scan
        /// counts over every line item, regardless of order.
        /// </summary>
        public int NumberOfPieces
        {
            get
            {
                return LineItems.Sum(x => x.Quantity);
            }
        }

        public int NumberOfPiecesScannedIn
        {
            get
            {
                return LineItems.Sum(x => x.QuantityScannedAtPick);
            }
        }

        public int NumberOfPiecesScannedOut
        {
            get
            {
                return LineItems.Sum(x => x.QuantityScannedAtDrop);
            }
        }

        public string PieceInfo
        {
            get
            {
                // Reports only the pick-side scan count, even on drop stops.
                string s = "Total Items: " + NumberOfPieces.ToString();
                s = s + Environment.NewLine + "Scanned In: " + NumberOfPiecesScannedIn.ToString();
                return s;
            }
        }

        /// <summary>
        /// Lists one scan line per item, with unscanned items first because the sort is ascending
        /// on scanned quantity, then by Id. A stop that is both pick and drop is sorted by pick
        /// counts but prints both scan texts for each item. A stop that is neither returns "".
        /// </summary>
        public string LineItemText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                List<LineItem> items = new List<LineItem>();
                if (IsPick)
                    items = LineItems.OrderBy(x => x.QuantityScannedAtPick).ThenBy(x => x.Id).ToList();
                else if (IsDrop)
                    items = LineItems.OrderBy(x => x.QuantityScannedAtDrop).ThenBy(x => x.Id).ToList();
                foreach (LineItem item in items)
                {
                    if (IsPick)
                        sb.Append(item.PickupScan + Environment.NewLine);
                    if (IsDrop)
                        sb.Append(item.DeliveryScan + Environment.NewLine);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The four barcode operations pass straight to the Model helpers for IModelWithLineItems,
        /// which act on this item's line items.
        /// </summary>
        public void UndoLastBarcodeDelivered()
        {
            this.ModelUndoLastBarcodeDelivered();
        }

        public int DeliverBarcode(string barcode, int quantity, out LineItem item)
        {
            return this.ModelDeliverBarcode(barcode, quantity, out item);
        }

        public int ReceiveBarcode(string barcode, int quantity, out LineItem item)
        {
            return this.ModelReceiveBarcode(barcode, quantity, out item);
        }

        public void UndoLastBarcodeReceived()
        {
            this.ModelUndoLastBarcodeReceived();
        }

        public LocationPickup PickupRequest { get; set; }

        [XmlIgnore]
        public IModelWithLineItems_PickupRequest PickupRequestInterface
        {
            get { return PickupRequest; }
        }

        public LocationDelivery DeliveryRequest { get; set; }

        [XmlIgnore]
        public IModelWithLineItems_DeliveryRequest DeliveryRequestInterface
        {
            get { return DeliveryRequest; }
        }

        /// <summary>
        /// Replaces any earlier pickup request. Only Pod is carried over from the supplied request,
        /// and a null argument gives an empty Pod. TransactionKey starts at "0".
        /// </summary>
        public void CreatePickupRequest(LocationPickup loc)
        {
            PickupRequest = new LocationPickup();
            PickupRequest.TransactionKey = "0";
            PickupRequest.LocationId = LocationId;
            PickupRequest.Pod = (loc == null) ? "" : loc.Pod;
            PickupRequest.Timestamp = DateTime.Now;
            PickupRequest.ScannedItems = new List<ItemScanned>();
            PickupRequest.ItemsToAdd = new List<LineItem>();
            PickupRequest.OrderNumbersToPickup = new List<string>();
            // The expected scan count is the ordered quantity of barcoded items only. For example,
            // bags of quantity 2 and 1 plus a coin item with no barcode give 3.
            PickupRequest.ScanCountExpected = LineItems.Where(x => !string.IsNullOrEmpty(x.Barcode)).Sum(x => x.Quantity);

            PickupRequest.UserId = ContractorId;

            foreach (string orderNumber in OrderNumbers)
            {
                PickupRequest.OrderNumbersToPickup.Add(orderNumber);
            }
            // Pre-loads scans already recorded on the items, so reopening a pickup keeps earlier
            // progress. An entry is keyed on LoadKey plus Barcode, and the first line item with
            // that pair supplies the quantity.
            foreach (var item in LineItems)
            {
                if (item.QuantityScannedAtPick > 0 && PickupRequest.ScannedItems.Count(x => x.LoadKey == item.LoadKey && x.Barcode == item.Barcode) == 0)
                {
                    ItemScanned itemScanned = new ItemScanned();
                    itemScanned.LoadKey = item.LoadKey;
                    itemScanned.QuantityScanned = item.QuantityScannedAtPick;
                    itemScanned.Barcode = item.Barcode;
                    PickupRequest.ScannedItems.Add(itemScanned);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier delivery request. Pod, the two customer signatures and the crew
        /// signature come from the supplied request, and a null argument leaves them empty or null.
        /// </summary>
        public void CreateDeliveryRequest(LocationDelivery locDel)
        {
            DeliveryRequest = new LocationDelivery();
            DeliveryRequest.TransactionKey = "0";
            DeliveryRequest.LocationId = LocationId;
            DeliveryRequest.UserId = ContractorId;
            DeliveryRequest.Pod = (locDel == null) ? "" : locDel.Pod;
            DeliveryRequest.Signature = (locDel == null) ? null : locDel.Signature;
            DeliveryRequest.CrewSignature = (locDel == null) ? null : locDel.CrewSignature;
            DeliveryRequest.Signature2 = (locDel == null) ? null : locDel.Signature2;
            DeliveryRequest.ScannedItems = new List<ItemScanned>();
            // Delivery expects what was scanned at pickup, not what was ordered. An order of 3
            // bags with 2 scanned in expects 2. Barcode must be non-null here because Trim is
            // called on it.
            DeliveryRequest.ScanCountExpected = LineItems.Where(x => !string.IsNullOrEmpty(x.Barcode.Trim())).Sum(x => x.QuantityScannedAtPick);
            foreach (string orderNumber in OrderNumbers)
            {
                DeliveryRequest.OrderNumbersToDeliver.Add(orderNumber);
            }
            // Pre-loads drop scans already recorded on the items, keyed on LoadKey plus Barcode
            // just as on the pickup side.
            foreach (var item in LineItems)
            {
                if (item.QuantityScannedAtDrop > 0 && DeliveryRequest.ScannedItems.Count(x => x.LoadKey == item.LoadKey && x.Barcode == item.Barcode) == 0)
                {
                    ItemScanned itemScanned = new ItemScanned();
                    itemScanned.LoadKey = item.LoadKey;
                    itemScanned.QuantityScanned = item.QuantityScannedAtDrop;
                    itemScanned.Barcode = item.Barcode;
                    DeliveryRequest.ScannedItems.Add(itemScanned);
                }
            }
        }

        public AppColors Color
        {
            get { return AppColors.ManifestNormal; }
        }

        public bool IsTextMessage
        {
            get { return false; }
        }
        public string ErrorMessage { get; set; }

        public bool IsWaiting
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Compares local time to StopTime, so a stop counts as late the moment its time passes.
        /// </summary>
        public bool IsLate
        {
            get
            {
                if (DateTime.Now > StopTime)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// True whenever StopTime is 10 minutes away or less, and this includes stops already late.
        /// For example, a stop due in 8 minutes, or one 5 minutes overdue with -5 minutes left,
        /// both count.
        /// </summary>
        public bool IsAlmostDue
        {
            get
            {
                if ((StopTime - DateTime.Now).TotalMinutes<=10)
                    return true;
                return false;
            }
        }

        public DateTime ManifestStopTime
        {
            get { return StopTime; }
        }

        /// <summary>
        /// Lists what still needs scanning for each order in OrderNumbersToDeliver, one entry per
        /// line. It returns true when the list is not empty. DeliveryRequest must already be
        /// created.
        /// </summary>
        public bool DeliveryRequestPartialScanOuts(out string bagsExpected)
        {
            StringBuilder sb = new StringBuilder();
            bagsExpected = "";
            //compare items expected against scan out requests
            foreach (string orderNumber in DeliveryRequest.OrderNumbersToDeliver)
            {
                List<LineItem> items = LineItems.Where(x => x.OrderNumber.Equals(orderNumber)).ToList();
                foreach (var item in items)
                {
                    //Coins do not have barcodes so they need to be handled differently
                    //unless this is a coin verify order since the coins are being delivered to bank
                    if (item.IsCurrencyCoins)
                    {
                        // Coins have no barcode, so they are listed by part number. When
                        // VerifyCoinDelivery is set they are skipped, and VerifyOrderWithCoins
                        // checks them instead.
                        if (!this.DeliveryRequest.VerifyCoinDelivery)
                            sb.AppendLine(item.PartNumber);
                        continue;
                    }
                    //item must exist in scan requests and scanned qty must match any scanned in qty
                    int scannedOutQuantity = 0;
                    // Takes the first scan entry with the same barcode. If 2 were scanned in and
                    // only 1 out, the barcode is listed. Items never scanned in, with a count of
                    // 0, are never listed.
                    ItemScanned scanItem = DeliveryRequest.ScannedItems.Where(x => x.Barcode.Equals(item.Barcode)).FirstOrDefault();
                    if (scanItem != null)
                        scannedOutQuantity = scanItem.QuantityScanned;
                    if (scannedOutQuantity < item.QuantityScannedAtPick)
                        sb.AppendLine(item.Barcode);
                }
            }
            bagsExpected = sb.ToString();
            if (sb.Length > 0)
                return true;
            return false;
        }

        /// <summary>
        /// True when something was expected but no scan entry exists at all. A partially scanned
        /// delivery returns false.
        /// </summary>
        public bool DeliveryRequestNothingScanned()
        {
            if (DeliveryRequest.ScanCountExpected > 0 && DeliveryRequest.ScannedItems.Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// If there is a location that has both coins and bags, then there must be at least one order where
        /// all the items for the order are scanned in as well as the coins for that location.
        /// This routine verifies this condition depending on whether we have coins and coins for scan requests
        /// </summary>
        /// <returns></returns>
        public bool VerifyOrderWithCoins()
        {
            foreach (LineItem item in LineItems)
            {
                //only need to verify for coins
                if (item.IsCurrencyCoins && item.QuantityScannedAtDrop > 0)
                {
                    //get the non coin items for the coins order
                    List<LineItem> orderItems = LineItems.Where(x => x.OrderNumber.Equals(item.OrderNumber) && !x.IsCurrencyCoins).ToList();

                    //all these order items must exist in the scan out request with the same quantity
                    foreach (LineItem orderItem in orderItems)
                    {
                        // Only the presence of a scan entry for each bag barcode is checked. The
                        // scanned quantity is not compared with the pickup quantity.
                        if (DeliveryRequest.ScannedItems.Where(x => x.Barcode.Equals(orderItem.Barcode)).FirstOrDefault() == null)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Collects every failed rule into one message, with each rule's text on its own line, and
        /// reports valid only when the message stays empty. DeliveryRequest must exist, and
        /// CreateDeliveryRequest is the usual way to build it.
        /// </summary>
        public bool DeliveryIsValid(SettingsData settings, out string message)
        {
            message = "";
            //for 5.2.5, we will bypass all the bag validations if the driver does not have the "enforce" flag set
            if (!settings.RequireCurrencyEntry)
            {
                // This relaxed path, used when currency entry is not enforced, checks only proof
                // of delivery, the signature and the total scan count.
                if (this.RequirePodOnDelivery && String.IsNullOrEmpty(this.DeliveryRequest.Pod))
                    message = "Pod is required";
                if (this.RequireSignatureOnDelivery && this.DeliveryRequest.Signature == null)
                    message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "Signature is required";
                if (this.DeliveryRequest.ScanCountExpected > this.DeliveryRequest.ScannedItems.Sum(x => x.QuantityScanned))
                    message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "There are more items to scan";
                return String.IsNullOrEmpty(message);
            }

            // On the enforced path, hubs are excused from the customer signature, banks also need
            // Signature2, and a crew signature is always required.
            if (this.RequirePodOnDelivery && String.IsNullOrEmpty(this.DeliveryRequest.Pod))
                message = "Pod is required";
            if (this.RequireSignatureOnDelivery && !this.IsHub && this.DeliveryRequest.Signature == null)
                message = message+(!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "Signature is required";
            if (this.IsBank && this.DeliveryRequest.Signature2 == null)
                message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "Second signature required for Bank deliveries";
            if (this.DeliveryRequest.CrewSignature == null)
                message = message + "Crew master signature is required";
            string partialScanOuts = "";
            // The partial-scan, nothing-scanned and coin checks reuse the helper methods above.
            // Their messages add to any earlier ones rather than replacing them.
            if (this.DeliveryRequestPartialScanOuts(out partialScanOuts))
                message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "There are partially scanned orders. Please Scan: " + Environment.NewLine + partialScanOuts;
            if (this.DeliveryRequestNothingScanned())
                message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "Nothing has been scanned.  At least one order needs to be completely scanned out.";
            // The coin-order rule applies only when the stop has coins, coin verification is on
            // and barcoded items are expected.
            if (this.HasCoins && this.DeliveryRequest.VerifyCoinDelivery && this.DeliveryRequest.ScanCountExpected>0 && !this.VerifyOrderWithCoins())
                message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "The order with coins also needs to be completely scanned out";
            if (this.DeliveryRequest.ScanCountExpected > this.DeliveryRequest.ScannedItems.Sum(x => x.QuantityScanned))
                message = message + (!String.IsNullOrEmpty(message)?Environment.NewLine:"") + "There are more items to scan";

            return String.IsNullOrEmpty(message);
        }

        public string ScannerName { get; set; }

        /// <summary>
        /// Trims the pickup to the orders that can really go, and rebuilds ScanCountExpected from
        /// zero to match them. Orders with no barcoded items are kept from the start, because they
        /// have nothing to scan.
        /// </summary>
        public void RemoveOrdersNotScannedIn()
        {
            List<string> pickOrderNumbers = new List<string>();
            PickupRequest.ScanCountExpected = 0;
            foreach (string orderNumber in PickupRequest.OrderNumbersToPickup)
            {
                if (LineItems.Where(x=>x.OrderNumber.Equals(orderNumber) && !string.IsNullOrEmpty(x.Barcode)).FirstOrDefault() == null)
                {
                    if (!pickOrderNumbers.Contains(orderNumber))
                        pickOrderNumbers.Add(orderNumber);

                }
            }
            // From here on, pickOrderNumbers and OrderNumbersToPickup are the same list, so both
            // branches below add to it.
            PickupRequest.OrderNumbersToPickup = pickOrderNumbers;

            foreach (var scanItem in PickupRequest.ScannedItems)
            {
                var item = LineItems.Where(x => x.Barcode.Equals(scanItem.Barcode)).FirstOrDefault();
                if (item != null)
                {
                    // A scan-mandatory order is added only once all of its barcoded quantity is
                    // scanned in. For example, with two bags of quantity 1 and one scanned, the
                    // order is left out. With both scanned it is added and ScanCountExpected grows
                    // by 2.
                    if (item.ScanMandatory)
                    {
                        var orderItems = LineItems.Where(x => x.OrderNumber.Equals(item.OrderNumber) && !string.IsNullOrEmpty(x.Barcode)).ToList();
                        if (orderItems != null)
                        {
                            int inCount = orderItems.Sum(x => x.QuantityScannedAtPick);
                            int expectedCount = orderItems.Sum(x => x.Quantity);
                            if (inCount >= expectedCount && !pickOrderNumbers.Contains(item.OrderNumber))
                            {
                                pickOrderNumbers.Add(item.OrderNumber);
                                //keep a running count of the scan count of all items from orders that were actually scanned
                                //so we don't get hung up in the scan request check for scan count that may not actually exist in the scan request
                                PickupRequest.ScanCountExpected = PickupRequest.ScanCountExpected + orderItems.Sum(x => x.Quantity);
                            }
                        }
                    }
                    else
                    {
                        // Orders whose items are not scan-mandatory are taken as soon as any of
                        // their barcodes was scanned. The expected count grows by that order's
                        // barcoded quantity.
                        if (!PickupRequest.OrderNumbersToPickup.Contains(item.OrderNumber))
                        {
                            PickupRequest.OrderNumbersToPickup.Add(item.OrderNumber);
                            PickupRequest.ScanCountExpected = PickupRequest.ScanCountExpected +
                                                              LineItems.Where(x => x.OrderNumber == item.OrderNumber && !string.IsNullOrEmpty(x.Barcode))
                                                                       .Sum(x => x.Quantity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the delivery order list from the scans alone, so only orders with at least one
        /// scanned barcode stay. Order is set by first scan.
        /// </summary>
        public void RemoveOrdersNotScannedOut()
        {
            DeliveryRequest.OrderNumbersToDeliver = new List<string>();
            foreach (var scanitem in DeliveryRequest.ScannedItems)
            {
                LineItem item = LineItems.Where(x => x.Barcode.Equals(scanitem.Barcode)).FirstOrDefault();
                if (item != null)
                {
                    if (!DeliveryRequest.OrderNumbersToDeliver.Contains(item.OrderNumber))
                        DeliveryRequest.OrderNumbersToDeliver.Add(item.OrderNumber);
                }
            }

        }

        /// <summary>
        /// First applies the pickup request's own checks, then fails if fewer orders remain to pick
        /// up than the stop holds, as happens after RemoveOrdersNotScannedIn drops some.
        /// </summary>
        public bool PickupIsValid(SettingsData settings, out string errorMessage)
        {
            errorMessage = "";
            if (!PickupRequest.IsValid(settings, out errorMessage))
                return false;
            if (OrderNumbers.Count > PickupRequest.OrderNumbersToPickup.Count)
            {
                errorMessage = "There are other orders to pickup";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies both scan counts onto the first line item with the same Id. It returns false when
        /// no item matches, and leaves every other field unchanged.
        /// </summary>
        public bool UpdateLineItem(LineItem item)
        {
            bool rc = false;
            foreach (var i in LineItems)
            {
                if (i.Id == item.Id)
                {
                    i.QuantityScannedAtPick = item.QuantityScannedAtPick;
                    i.QuantityScannedAtDrop = item.QuantityScannedAtDrop;
                    rc = true;
                    break;
                }
            }
            return rc;
        }

    }
}
