/*
 * Model classes for a driver's order workflow: accepting, bidding on, picking up and delivering
 * orders, recording failed deliveries and photos, and building the driver's manifest. Several
 * classes convert to and from a storage record from DraviLin.DataStore. A constructor takes the
 * record and copies its scalar fields, and a matching To…Data method copies them back. Photo, scan
 * and added-item lists do not travel through those conversions. Other members are read-only
 * properties that format fields into display text or derive a status. OrderManifest merges
 * dispatch messages and orders into one list in the chosen sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DraviLin.DataStore;
using Newtonsoft.Json;

namespace DraviLin.Model
{
    /// <summary>
    /// Holds a driver's acceptance of an order. The ETA is kept as an Eta object here and as a
    /// string in OrderAcceptData.
    /// </summary>
    public class OrderAccept
    {
        public int Id { get; set; }   // key
        public string OrderNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public string UserId { get; set; }
        public Eta DriverEtaToPick { get; set; }
        public bool SpecialInstructionsConfirmed { get; set; }
        public bool SettlementConfirmed { get; set; }
        public bool ConfirmationsRequired { get; set; }
        public decimal DriverSettlement { get; set; }
        public string SpecialInstructions { get; set; }           
        public double HourlyRate { get; set; }
        public bool IsHourlyOrder { get; set; }
        public bool HourlyRateConfirmed { get; set; }
        public string WebServiceError { get; set; }

        /// <summary>
        /// DriverEtaToPick is rebuilt as a new Eta from the stored value, which ToOrderAcceptData
        /// writes out with Eta.ToString. Only the fields assigned below are taken from the record;
        /// every other property keeps its type default.
        /// </summary>
        public OrderAccept(OrderAcceptData data)
        {
            this.Id = data.Id;
            this.OrderNumber = data.OrderNumber;
            this.Timestamp = data.Timestamp;
            this.UserId = data.UserId;
            this.DriverEtaToPick = new Eta(data.DriverEtaToPick);
            this.WebServiceError = data.WebServiceError;
            this.SpecialInstructionsConfirmed = data.SpecialInstructionsConfirmed;
            this.SettlementConfirmed = data.SettlementConfirmed;
            this.ConfirmationsRequired = data.ConfirmationsRequired;
            this.DriverSettlement = data.DriverSettlement;
            this.SpecialInstructions = data.SpecialInstructions;
        }
        /// <summary>
        /// Calls ToString on DriverEtaToPick, so that property must not be null. Both constructors
        /// set it to a new Eta.
        /// </summary>
        public OrderAcceptData ToOrderAcceptData()
        {
            return new OrderAcceptData()
            {
                Id = this.Id,
                OrderNumber = this.OrderNumber,
                Timestamp = this.Timestamp,
                UserId = this.UserId,
                DriverEtaToPick = this.DriverEtaToPick.ToString(),
                WebServiceError = this.WebServiceError,
                SpecialInstructionsConfirmed = this.SpecialInstructionsConfirmed,
                SettlementConfirmed = this.SettlementConfirmed,
                ConfirmationsRequired = this.ConfirmationsRequired,
                DriverSettlement = this.DriverSettlement,
                SpecialInstructions = this.SpecialInstructions
            };
        }
        /// <summary>
        /// Strings start empty rather than null, and Timestamp is the local time at which the
        /// object is built.
        /// </summary>
        public OrderAccept()
        {
            this.OrderNumber = "";
            this.Timestamp = DateTime.Now;
            this.UserId = "";
            this.DriverEtaToPick = new Eta();
            this.WebServiceError = "";
            this.SpecialInstructionsConfirmed = false;
            this.SettlementConfirmed = false;
            this.ConfirmationsRequired = false;
            this.SpecialInstructions = string.Empty;
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Records that a user reached the delivery point of an order at a given time.
    /// </summary>
    public class OrderAtDelivery
    {
        public string OrderNumber { get; set; }
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
        public OrderAtDelivery()
        {
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Records that a user reached the pickup point of an order at a given time.
    /// </summary>
    public class OrderAtPickup
    {
        public string OrderNumber { get; set; }
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
        public OrderAtPickup()
        {
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// An order offered to drivers for bidding. Its computed properties turn the stored fields into
    /// display text, and they take the bid status from the newest entry in BidResponses.
    /// </summary>
    public class OrderBid
    {
        public int OrderKey { get; set; }
        public string OrderNumber { get; set; }
        public string PickupAddress1 { get; set; }
        public string PickupCity { get; set; }
        public string DestAddress1 { get; set; }
        public string DestCity { get; set; }
        public DateTime Ready { get; set; }
        public DateTime Due { get; set; }
        public string Comments { get; set; }
        public decimal Payon { get; set; }
        public string VehicleType { get; set; }
        public string BoxType { get; set; }
        public int Pieces { get; set; }
        public int Weight { get; set; }
        public bool LocationFromZip { get; set; }
        public decimal DistanceToDriver { get; set; }
        public List<string> BidResponses { get; set; }

        /// <summary>
        /// The empty-string defaults let ManifestLine1, PickupInfo and DropInfo call Trim without a
        /// null check. Details guards VehicleType and BoxType separately with the null-coalescing
        /// operator.
        /// </summary>
        public OrderBid()
        {
            this.OrderNumber = "";
            this.PickupAddress1 = "";
            this.PickupCity = "";
            this.DestAddress1 = "";
            this.DestCity = "";
            this.Comments = "";
            this.VehicleType = "";
            this.BoxType = "";
            this.BidResponses = new List<string>();
        }

        public string BidResponseString  // for easy binding
        {
            get
            {
                // A newline goes in only once r is non-empty, so ["Bid sent", "Pending"] yields
                // "Bid sent", a newline, then "Pending". An empty list yields "".
                string r = "";
                foreach (string response in this.BidResponses)
                {
                    r += (string.IsNullOrEmpty(r) ? "" : Environment.NewLine) + response;
                }
                return r;
            }
        }

        public string ManifestLine1
        {
            get
            {
                return this.PickupCity.Trim() + " - " + this.DestCity.Trim();
            }
        }

        public string ManifestLine2
        {
            get
            {
                // ToShortTimeString uses the current culture's short time pattern, so only the
                // time of day shows, never the date.
                return "Ready: " + Ready.ToShortTimeString() + " Due: " + Due.ToShortTimeString();
            }
        }

        public string PickupInfo
        {
            get
            {
                // The "g" format is the current culture's general date with short time.
                return PickupAddress1.Trim() + Environment.NewLine + PickupCity.Trim() + " Ready: " + Ready.ToString("g");
            }
        }

        public string DropInfo
        {
            get
            {
                return DestAddress1.Trim() + Environment.NewLine + DestCity.Trim() + " Due: " + Due.ToString("g");
            }
        }

        public string Details
        {
            get
            {
                // The "c" format renders Payon as currency in the current culture.
                return "Payon: " + Payon.ToString("c") + Environment.NewLine +
                       "Vehicle: " + (VehicleType ?? "").Trim() + Environment.NewLine +
                       "Box Type: " + (BoxType ?? "").Trim() + Environment.NewLine +
                       "Pieces: " + Pieces.ToString() + Environment.NewLine +
                       "Weight: " + Weight.ToString();
            }
        }

        public string DistanceString
        {
            get
            {
                // The custom "###.##" pattern rounds to at most two decimals and prints no leading
                // zero, so 12.345 gives "12.35" and 0.5 gives ".5". The zip-code note is added
                // only when LocationFromZip is true.
                return "Approximate Distance From Your Position: " + this.DistanceToDriver.ToString("###.##").Trim() + " miles." +
                       (LocationFromZip ? " (Distance calculated using zip code)" : "");
            }
        }

        public bool IsDenied
        {
            get
            {
                // Only the newest response counts, and it is matched case-insensitively as a
                // substring. With ["pending review", "Bid Denied"], IsDenied is true and IsPending
                // is false.
                if (this.BidResponses.Count > 0 && this.BidResponses.Last().ToUpper().Contains("DENIED"))
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsPending
        {
            get
            {
                // The same rule as IsDenied applies, so a later response of any other kind ends
                // the pending state even if an earlier entry said pending.
                if (this.BidResponses.Count > 0 && this.BidResponses.Last().ToUpper().Contains("PENDING"))
                {
                    return true;
                }
                return false;
            }
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Identifies an order and the contractor placing a bid on it.
    /// </summary>
    public class OrderBidRequest
    {
        public int OrderKey { get; set; }
        public string ContractorId { get; set; }
        public OrderBidRequest()
        {
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Captures what a driver records when delivering an order: signatures, wait time, GPS
    /// positions, exception flags, photos and scanned items. It converts to and from
    /// OrderDeliveryData for storage.
    /// </summary>
    public class OrderDelivery : IModelWithLineItems_DeliveryRequest
    {
        public string OrderNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public string Pod { get; set; }
        public decimal WaitTime { get; set; }
        public int WaitTimeCalculated { get; set; }
        public string Notes { get; set; }
        public string UserId { get; set; }
        public byte[] Signature { get; set; }
        public byte[] Signature2 { get; set; }
        public byte[] CrewSignature { get; set; }
        public int ScanCountExpected { get; set; }
        public bool ShortException { get; set; }
        public decimal ArriveLatitude { get; set; }
        public decimal ArriveLongitude { get; set; }
        public decimal DeliveryLatitude { get; set; }
        public decimal DeliveryLongitude { get; set; }
        public bool MileageWarning { get; set; }
        public bool VerifyCoinDelivery { get; set; }
        public int ExceptionSystemPkey { get; set; }
        public string WebServiceError { get; set; }
        public List<ItemScanned> ScannedItems { get; set; }
        public List<OrderPhoto> Photos { get; set; }
        /// <summary>
        /// Exposes ScannedItems as IList for the line-item interface. The serializer attributes
        /// keep it out of XML and JSON, so the list is written only once, through ScannedItems.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IList<ItemScanned> ScannedItemsInterface
        {
            get { return this.ScannedItems; }
        }
        public OrderPhoto CodPhoto  // Single COD photo per delivery order
        {
            get
            {
                // Returns the first photo tagged as a delivery COD image, or null if there is
                // none. Photos must be non-null, which both constructors ensure.
                return this.Photos.Where(x => x.ImageType == ImageType.DeliveryCodPhoto).FirstOrDefault();
            }
        }

        public OrderPhoto BolPhoto  // Single BOL photo per delivery order
        {
            get
            {
                return this.Photos.Where(x => x.ImageType == ImageType.DeliveryBolPhoto).FirstOrDefault();
            }
        }
        public string RouteId { get; set; }

        public DateTime StartWaiting { get; set; }

        public string WaitingTimeString 
        {
            get
            {
                // When not waiting, shows the stored WaitTime. When waiting, shows the whole
                // minutes elapsed since StartWaiting, truncated by the int cast, so a start 7.9
                // minutes ago shows 7.
                if (!this.Waiting)
                {
                    return "Waiting Time: " + this.WaitTime.ToString().Trim();
                }

                return "Waiting at Destination " + ((int)(DateTime.Now - this.StartWaiting).TotalMinutes).ToString().Trim() + " Minutes!";
            } 
        }
        /// <summary>
        /// The prefix and suffix give the fixed text on either side of the minute count for the
        /// current Waiting state.
        /// </summary>
        public string WaitingTimeStringPrefix
        {
            get
            {
                if (!this.Waiting)
                {
                    return "Waiting Time: ";
                }

                return "Waiting At Destination ";
            }
        }

        public string WaitingTimeStringSuffix
        {
            get
            {
                if (!this.Waiting)
                {
                    return "";
                }

                return " Minutes!";
            }
        }
        public bool Waiting { get; set; }

        /// <summary>
        /// ExceptionSystemPkey starts at -1 rather than 0. StartWaiting and Waiting keep their type
        /// defaults.
        /// </summary>
        public OrderDelivery()
        {
            this.OrderNumber = "";
            this.Timestamp = DateTime.Now;
            this.Pod = "";
            this.Notes = "";
            this.UserId = "";
            this.Photos = new List<OrderPhoto>();
            this.ScannedItems = new List<ItemScanned>();
            this.RouteId = "";
            this.ExceptionSystemPkey = -1;
        }

        /// <summary>
        /// Copies every scalar field from the record. The signature arrays are assigned by
        /// reference, so the model and the record share the same byte arrays.
        /// </summary>
        public OrderDelivery(OrderDeliveryData data)
        {
            this.OrderNumber = data.OrderNumber;
            this.Timestamp = data.Timestamp;
            this.Pod = data.Pod;
            this.WaitTime = data.WaitTime;
            this.WaitTimeCalculated = data.WaitTimeCalculated;
            this.Notes = data.Notes;
            this.UserId = data.UserId;
            this.Signature = data.Signature;
            this.Signature2 = data.Signature2;
            this.CrewSignature = data.CrewSignature;
            this.ScanCountExpected = data.ScanCountExpected;
            this.ShortException = data.ShortException;
            this.ArriveLatitude = data.ArriveLatitude;
            this.ArriveLongitude = data.ArriveLongitude;
            this.DeliveryLatitude = data.DeliveryLatitude;
            this.DeliveryLongitude = data.DeliveryLongitude;
            this.MileageWarning = data.MileageWarning;
            this.VerifyCoinDelivery = data.VerifyCoinDelivery;
            this.ExceptionSystemPkey = data.ExceptionSystemPkey;
            this.RouteId = data.RouteId;
            this.StartWaiting = data.StartWaiting;
            this.Waiting = data.Waiting;
            this.WebServiceError = data.WebServiceError;
            // DataLayer doesn't store child objects so need to populate instance objects here
            this.Photos = new List<OrderPhoto>();
            this.ScannedItems = new List<ItemScanned>();
        }

        /// <summary>
        /// Photos and ScannedItems are not written into the record. Callers must handle those lists
        /// separately to keep them.
        /// </summary>
        public OrderDeliveryData ToOrderDeliveryData()
        {
            return new OrderDeliveryData()
            {
                OrderNumber = this.OrderNumber,
                Timestamp = this.Timestamp,
                Pod = this.Pod,
                WaitTime = this.WaitTime,
                WaitTimeCalculated = this.WaitTimeCalculated,
                Notes = this.Notes,
                UserId = this.UserId,
                Signature = this.Signature,
                Signature2 = this.Signature2,
                CrewSignature = this.CrewSignature,
                ScanCountExpected = this.ScanCountExpected,
                ShortException = this.ShortException,
                ArriveLatitude = this.ArriveLatitude,
                ArriveLongitude = this.ArriveLongitude,
                DeliveryLatitude = this.DeliveryLatitude,
                DeliveryLongitude = this.DeliveryLongitude,
                MileageWarning = this.MileageWarning,
                VerifyCoinDelivery = this.VerifyCoinDelivery,
                ExceptionSystemPkey = this.ExceptionSystemPkey,
                RouteId = this.RouteId,
                StartWaiting = this.StartWaiting,
                Waiting = this.Waiting,
                WebServiceError = this.WebServiceError
            };
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// The driver's manifest of orders and dispatch messages. It implements IManifest and hands
    /// stop optimization to the shared ManifestOptimizeStops extension.
    /// </summary>
    public class OrderManifest : IManifest
    {
        /// <summary>
        /// CurrentPosition starts null, which turns off the distance refresh in GetManifestList
        /// until a position is assigned.
        /// </summary>
        public OrderManifest()
        {
            this.ViewCommand = "";
            this.OrderList = new List<Order>();
            this.TextMessages = new List<NotificationMessage>();
            this.ServiceData = new ServiceData();
            this.ViewPicks = true;
            this.ViewDrops = true;
        }

        public GeoLocation CurrentPosition { get; set; }  // not populated by API, used internally to calculate Orders distance from driver

        /// <summary>
        /// Returns a sorted list of IManifestItems 
        /// </summary>
        /// <returns></returns>
        public List<IManifestItem> GetManifestList(ManifestSort sort)
        {
            List<IManifestItem> manifestItemsList = new List<IManifestItem>();

            // Messages are added first, so they come before the orders in every sort order.
            foreach (var item in this.TextMessages)
            {
                manifestItemsList.Add(item);
            }

            // If sorting by distance and have Order with Latitude/Longitude
            if (sort == ManifestSort.Distance && this.CurrentPosition != null)
            {
                // Distances are written onto each Order object and remain there after the call.
                // Without a position, the Distance sort uses whatever DistanceToDriver already
                // holds.
                foreach (var item in this.OrderList)
                {
                    item.DistanceToDriver = this.CurrentPosition.DistanceTo(item.Latitude, item.Longitude, "Miles");
                }
            }

            // A sort value that matches none of the branches below leaves this list empty, so only
            // the messages are returned.
            List<Order> sortedList = new List<Order>();
            if (sort == ManifestSort.StopAsc)
            {
                sortedList = this.OrderList.OrderBy(x => x.Sequence).ThenBy(x => x.ManifestStopTime).ToList();
            }
            else if (sort == ManifestSort.StopDesc)
            {
                // Only Sequence is reversed; ties still run by ascending ManifestStopTime.
                // Sequences 1, 2, 2 come out as 2 (earlier time), 2 (later time), then 1.
                sortedList = this.OrderList.OrderByDescending(x => x.Sequence).ThenBy(x => x.ManifestStopTime).ToList();
            }
            else if (sort == ManifestSort.Driver)
            {
                // LINQ OrderBy is a stable sort, so orders with equal keys keep their relative
                // order from OrderList.
                sortedList = this.OrderList.OrderBy(x => x.ContractorId).ToList();
            }
            else if (sort == ManifestSort.Due)
            {
                sortedList = this.OrderList.OrderBy(x => x.Due).ToList();
            }
            else if (sort == ManifestSort.City)
            {
                sortedList = this.OrderList.OrderBy(x => x.City).ToList();
            }
            else if (sort == ManifestSort.Distance)
            {
                sortedList = this.OrderList.OrderBy(x => x.DistanceToDriver).ToList();
            }
            foreach (var item in sortedList)
            {
                manifestItemsList.Add(item);
            }
            return manifestItemsList;
        }

        public List<Order> OrderList { get; set; }               // orders ready to pickup
        public List<NotificationMessage> TextMessages { get; set; }  // messages from dispatch
        public DateTime LastRefreshed { get; set; }
        public long UpdateQueueLength { get; set; }
        public DateTime LastGPSRefresh { get; set; }
        public ServiceData ServiceData { get; set; }

        /// <summary>
        /// Fixed controller names that this manifest reports through IManifest for itself and for
        /// its items.
        /// </summary>
        public string ManifestController { get { return "OrderManifest"; } }
        public string ItemController { get { return "Order"; } }

        public string ViewCommand { get; set; }
        public string ViewHeader { get; set; }
        public string ErrorMessage { get; set; }

        public bool ViewPicks { get; set; }
        public bool ViewDrops { get; set; }

        public Order NewOrder { get; set; }
        public bool DrivingManifest { get; set; }
        public int LastNotificationId { get; set; }  // ignore if less than or equal to this id.  Persist this value when receiving messages because manifest does not persist it's list and may reload old messages
        public string BluetoothScanner { get; set; }
        public string SearchString { get; set; }
        public bool UseAlternateFilters { get; set; }

        /// <summary>
        /// Passes the route API address and the driver's current coordinates through unchanged.
        /// </summary>
        public void OptimizeStops(string routeApiUri, decimal currentLat, decimal currentLon)
        {
            this.ManifestOptimizeStops(routeApiUri, currentLat, currentLon);  // Using an extension method which will handle the IManifest methods
        }
        /// <summary>
        /// Always reports that stop optimization is available for this manifest.
        /// </summary>
        public bool CanOptimizeStops()
        {
            return true;
        }

        /// <summary>
        /// Always returns null, so a scan never resolves to a manifest item here.
        /// </summary>
        public IManifestItem ScanSearch(string scanData) { return null; }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// A request to mark an order as the contractor's next stop. Sent is kept in memory only and
    /// never comes from storage.
    /// </summary>
    public class OrderNextStop
    {
        public string OrderNumber { get; set; }
        public string ContractorId { get; set; }
        public string WebServiceError { get; set; }
        // Not saved state
        public bool Sent { get; set; }
        public OrderNextStop()
        {
            this.OrderNumber = "";
            this.ContractorId = "";
            this.WebServiceError = "";
        }

        /// <summary>
        /// Sent is not read from the record, so a restored request starts with Sent false.
        /// </summary>
        public OrderNextStop(OrderNextStopData data)
        {
            this.OrderNumber = data.OrderNumber;
            this.ContractorId = data.ContractorId;
            this.WebServiceError = data.WebServiceError;
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Records a failed delivery attempt with the driver's notes and any photos.
    /// </summary>
    public class OrderNoDelivery
    {
        public int SystemPkey { get; set; }   // key
        public string OrderNumber { get; set; }
        public string UserId { get; set; }
        public DateTime NoDeliveryTime { get; set; }
        public string WebServiceError { get; set; }
        public string DriverNotes { get; set; }
        public List<OrderPhoto> Photos { get; set; }

        /// <summary>
        /// SystemPkey starts at -1 until a stored record supplies a key.
        /// </summary>
        public OrderNoDelivery()
        {
            this.OrderNumber = "";
            this.SystemPkey = -1;
            this.UserId = "";
            this.NoDeliveryTime = DateTime.Now;
            this.WebServiceError = "";
            this.DriverNotes = "";
            this.Photos = new List<OrderPhoto>();
        }

        /// <summary>
        /// After this constructor, Photos is null, so callers must assign a list before reading or
        /// adding to it.
        /// </summary>
        public OrderNoDelivery(OrderNoDeliveryData data)
        {
            this.OrderNumber = data.OrderNumber;
            this.SystemPkey = data.SystemPkey;
            this.UserId = data.UserId;
            this.NoDeliveryTime = data.NoDeliveryTime;
            this.WebServiceError = data.WebServiceError;
            this.DriverNotes = data.DriverNotes;
            // NOTE: The Photos array won't be restored from the disk layer
        }

        /// <summary>
        /// Photos is not written into the record; only the scalar fields are stored.
        /// </summary>
        public OrderNoDeliveryData ToOrderNoDeliveryData()
        {
            return new OrderNoDeliveryData()
            {
                OrderNumber = this.OrderNumber,
                SystemPkey = this.SystemPkey,
                UserId = this.UserId,
                NoDeliveryTime = this.NoDeliveryTime,
                WebServiceError = this.WebServiceError,
                DriverNotes = this.DriverNotes
            };
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// A photo attached to an order. It keeps the raw bytes in a private field and a Base64 copy in
    /// Photo, and SetPhotoBytes is the one member that updates both together.
    /// </summary>
    public class OrderPhoto
    {
        private byte[] photoBytes;

        public int Id { get; set; }
        public string OrderNumber { get; set; }
        public string Photo { get; set; }
        public int Counter { get; set; }
        public char StopType { get; set; }	// P=pickup, D=delivery, detail line photo types TBD
        public ImageType ImageType { get; set; }
        public string FileName { get; set; }
        public string WebServiceError { get; set; }

        /// <summary>
        /// Returns null until SetPhotoBytes has run, because the default constructor leaves the
        /// field unset.
        /// </summary>
        public byte[] GetPhotoBytes()
        {
            return this.photoBytes;
        }

        /// <summary>
        /// Convert.ToBase64String throws on null, so bytes must be non-null. Assigning Photo
        /// directly does not change the private bytes.
        /// </summary>
        public void SetPhotoBytes(byte[] bytes)
        {
            this.photoBytes = bytes;
            this.Photo = Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// StopType defaults to 'D', and Photo starts as an empty Base64 string with no raw bytes.
        /// </summary>
        public OrderPhoto()
        {
            OrderNumber = "";
            StopType = 'D';
            Photo = "";
            WebServiceError = "";
        }

        public OrderPhoto(OrderPhotoData data)
        {
            this.Id = data.Id;
            this.OrderNumber = data.OrderNumber;
            // The stored int is cast back to the enum. A number with no named ImageType member is
            // kept as that number.
            this.ImageType = (ImageType)data.ImageType;
            this.Counter = data.Counter;

            // Keeps only the first character, so a stored "Delivery" becomes 'D'. A null or empty
            // StopType throws here.
            this.StopType = System.Convert.ToChar(data.StopType.Substring(0, 1));
            this.WebServiceError = data.WebServiceError;

            SetPhotoBytes(data.Photo);  // some APIs just take byte arrays (rather than Base64)

            this.FileName = data.FileName;
        }

        /// <summary>
        /// Stores the raw bytes rather than the Base64 Photo string, and writes StopType back as a
        /// one-character string.
        /// </summary>
        public OrderPhotoData ToOrderPhotoData()
        {
            return new OrderPhotoData()
            {
                Id = this.Id,
                OrderNumber = this.OrderNumber,
                ImageType = (int)this.ImageType,
                Counter = this.Counter,
                StopType = this.StopType.ToString(),
                Photo = this.photoBytes,
                FileName = this.FileName,
                WebServiceError = this.WebServiceError
            };
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Captures what a driver records at pickup: counts, signatures, wait time, position, an ETA to
    /// the drop, photos, scanned items and line items to add. It converts to and from
    /// OrderPickupData for storage.
    /// </summary>
    public class OrderPickup : IModelWithLineItems_PickupRequest
    {
        public string OrderNumber { get; set; }
        public DateTime Timestamp { get; set; }

        public decimal WaitTime { get; set; }
        public int WaitTimeCalculated { get; set; }
        public int Weight { get; set; }
        public int NewWeight { get; set; }
        public int Pieces { get; set; }
        public int NewPieces { get; set; }
        public string Notes { get; set; }
        public string UserId { get; set; }
        public byte[] CrewSignature { get; set; }
        public byte[] Signature { get; set; }
        public string Pod { get; set; }
        public Eta DriverEtaToDrop { get; set; }
        public int ScanCountExpected { get; set; }
        public bool ShortException { get; set; }
        public List<OrderPhoto> Photos { get; set; }
        public List<ItemScanned> ScannedItems { get; set; }
        /// <summary>
        /// Line items the driver adds at pickup. Like the other lists, they are not carried into
        /// OrderPickupData.
        /// </summary>
        public List<LineItem> ItemsToAdd { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public IList<ItemScanned> ScannedItemsInterface { get { return ScannedItems; } }
        /// <summary>
        /// IList view of ItemsToAdd for the pickup interface, kept out of XML and JSON so the list
        /// is serialized only once.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public IList<LineItem> ItemsToAddInterface { get { return ItemsToAdd; } }
        public string RouteId { get; set; }

        public DateTime StartWaiting { get; set; }

        public string WaitingTimeString
        {
            get
            {
                if (!this.Waiting)
                {
                    return "Waiting Time: " + this.WaitTime.ToString().Trim();
                }

                // Elapsed whole minutes since StartWaiting, truncated, so 12.4 minutes shows
                // "Waiting 12 Minutes!".
                return "Waiting " + ((int)(DateTime.Now - this.StartWaiting).TotalMinutes).ToString().Trim() + " Minutes!";
            }
        }
        public string WaitingTimeStringPrefix
        {
            get
            {
                if (!this.Waiting)
                {
                    return "Waiting Time: ";
                }

                return "Waiting ";
            }
        }

        public string WaitingTimeStringSuffix
        {
            get
            {
                if (!this.Waiting)
                {
                    return "";
                }

                return " Minutes!";
            }
        }
        public bool Waiting { get; set; }

        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string WebServiceError { get; set; }
        public string NewDeliveryAddress { get; set; }
        /// <summary>
        /// Returns the first photo tagged as a pickup BOL image, or null if there is none.
        /// </summary>
        public OrderPhoto BolPhoto  // Single BOL photo per pickup order
        {
            get
            {
                return this.Photos.Where(x => x.ImageType == ImageType.PickupBolPhoto).FirstOrDefault();
            }
        }

        /// <summary>
        /// StartWaiting is set to 1 January 1900 rather than the type default. DriverEtaToDrop
        /// starts as a new Eta so ToOrderPickupData can call ToString on it.
        /// </summary>
        public OrderPickup()
        {
            OrderNumber = "";
            Timestamp = DateTime.Now;
            Notes = "";
            UserId = "";
            Photos = new List<OrderPhoto>();
            Pod = "";
            DriverEtaToDrop = new Eta();
            ScannedItems = new List<ItemScanned>();
            ItemsToAdd = new List<LineItem>();
            RouteId = "";
            StartWaiting = new DateTime(1900, 1, 1);
            WebServiceError = "";
            NewDeliveryAddress = "";
        }

        /// <summary>
        /// Copies the scalar fields and rebuilds DriverEtaToDrop from its stored form. NewWeight
        /// and NewPieces are not in this list, so they start at 0.
        /// </summary>
        public OrderPickup(OrderPickupData data)
        {
            this.OrderNumber = data.OrderNumber;
            this.Timestamp = data.Timestamp;
            this.WaitTime = data.WaitTime;
            this.WaitTimeCalculated = data.WaitTimeCalculated;
            this.Pieces = data.Pieces;
            this.Weight = data.Weight;
            this.Notes = data.Notes;
            this.UserId = data.UserId;
            this.CrewSignature = data.CrewSignature;
            this.Signature = data.Signature;
            this.Pod = data.Pod;
            this.DriverEtaToDrop = new Eta(data.DriverEtaToDrop);
            this.ScanCountExpected = data.ScanCountExpected;
            this.ShortException = data.ShortException;
            this.RouteId = data.RouteId;
            this.StartWaiting = data.StartWaiting;
            this.Waiting = data.Waiting;

            this.Latitude = data.Latitude;
            this.Longitude = data.Longitude;
            this.WebServiceError = data.WebServiceError;
            this.NewDeliveryAddress = data.NewDeliveryAddress;
            // DataLayer doesn't store child objects so need to populate instance objects here
            this.Photos = new List<OrderPhoto>();
            this.ScannedItems = new List<ItemScanned>();
            this.ItemsToAdd = new List<LineItem>();

        }

        /// <summary>
        /// Writes DriverEtaToDrop through Eta.ToString. Photos, ScannedItems and ItemsToAdd are
        /// left out of the record.
        /// </summary>
        public OrderPickupData ToOrderPickupData()
        {
            return new OrderPickupData()
            {
                OrderNumber = this.OrderNumber,
                Timestamp = this.Timestamp,
                WaitTime = this.WaitTime,
                WaitTimeCalculated = this.WaitTimeCalculated,
                Pieces = this.Pieces,
                Weight = this.Weight,
                Notes = this.Notes,
                UserId = this.UserId,
                CrewSignature = this.CrewSignature,
                Signature = this.Signature,
                Pod = this.Pod,
                DriverEtaToDrop = this.DriverEtaToDrop.ToString(),
                ScanCountExpected = this.ScanCountExpected,
                ShortException = this.ShortException,
                RouteId = this.RouteId,
                StartWaiting = this.StartWaiting,
                Waiting = this.Waiting,
                Latitude = this.Latitude,
                Longitude = this.Longitude,
                WebServiceError = this.WebServiceError,
                NewDeliveryAddress = this.NewDeliveryAddress
            };
        }

        /// <summary>
        /// Produces text such as "OrderNumber: A1 TimeStamp: 3/4/2021 2:05 PM WaitTime: 5 Pod: "
        /// using the current culture's short date and time.
        /// </summary>
        public override string ToString()
        {
            return string.Format("OrderNumber: {0} TimeStamp: {1} WaitTime: {2} Pod: {3}", this.OrderNumber, this.Timestamp.ToShortDateString() + " " + this.Timestamp.ToShortTimeString(), this.WaitTime, this.Pod);
        }
    }
}

namespace DraviLin.Model
{
    /// <summary>
    /// Holds only the order number that a signature belongs to.
    /// </summary>
    public class OrderSignature
    {
        public string OrderNumber { get; set; }
        public OrderSignature()
        {
        }
    }
}
