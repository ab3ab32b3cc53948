/*
 * Backs the order detail screen. SetOrder copies one Order into bindable properties and picks
 * which action buttons show. Commands wired in the constructor then move that order through accept
 * or reject, arrival at pickup or destination, non-delivery and barcode scanning. Scans come from
 * the camera page, the manual entry field or the Bluetooth scanner callback, and each is routed by
 * order.IsPick to the receive or delivery path. That path marks the matching line item and writes
 * it to the local database. The order field is shared by nearly every member, so SetOrder has to
 * run before any command or attachment property is used.
 */
using DraviLin.Services;
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using MelsaTix.ViewPages.OrderPages;
using DraviLin.Model;
using DraviLin.DataStore;
using Acr.UserDialogs;
using MelsaTix.ViewPages;
using Xamarin.Essentials;
using ZXing;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;
using MelsaTix.DependencyService;
using System.Net.Http;
using SQLite;

namespace MelsaTix.ViewModel
{
    /// <summary>
    /// The attachment members below read straight through to the current order's Attachments list,
    /// so they need a non-null order.
    /// </summary>
    public class OrderDetailPageViewModel : BaseViewModel, IAttachmentViewModel
    {
        #region mvvm properties

        private Color _StackColor = Color.Green;
        /// <summary>
        /// Like most properties here, the setter raises PropertyChanged only when the value
        /// differs, so assigning the same value again triggers no rebinding. The green default is
        /// replaced in SetOrder by the colour mapped from order.Color.
        /// </summary>
        public Color StackColor
        {
            get { return _StackColor; }
            set
            {
                if (value != _StackColor)
                {
                    _StackColor = value;
                    OnPropertyChanged("StackColor");
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; it is set once from the order in
        /// SetOrder.
        /// </summary>
        public string OrderNumber { get; set; }

        private string _orderPickupTime = "";
        /// <summary>
        /// Normally holds order.OrderTime, but it is overwritten with a removal message when a
        /// removal notice for this order arrives.
        /// </summary>
        public string OrderPickupTime
        {
            get { return _orderPickupTime; }
            set
            {
                if (value != _orderPickupTime)
                {
                    _orderPickupTime = value;
                    OnPropertyChanged("OrderPickupTime");
                }
            }
        }

        private string _originHeader = "";
        public string OriginHeader
        {
            get { return _originHeader; }
            set
            {
                if (value != _originHeader)
                {
                    _originHeader = value;
                    OnPropertyChanged("OriginHeader");
                }
            }
        }

        private string _destinationHeader = "";
        public string DestinationHeader
        {
            get { return _destinationHeader; }
            set
            {
                if (value != _destinationHeader)
                {
                    _destinationHeader = value;
                    OnPropertyChanged("DestinationHeader");
                }
            }
        }

        private string _orderInformationText = "";
        /// <summary>
        /// Holds a one-letter badge ("P", "D" or "W") chosen in SetOrder, and only when the order
        /// is not waiting.
        /// </summary>
        public string OrderInformationText
        {
            get { return _orderInformationText; }
            set
            {
                if (value != _orderInformationText)
                {
                    _orderInformationText = value;
                    OnPropertyChanged("OrderInformationText");
                }
            }
        }

        private bool _orderInformationTextVisible = false;
        public bool OrderInformationTextVisible
        {
            get { return _orderInformationTextVisible; }
            set
            {
                if (value != _orderInformationTextVisible)
                {
                    _orderInformationTextVisible = value;
                    OnPropertyChanged("OrderInformationTextVisible");
                }
            }
        }

        private bool _timeImage = false;
        /// <summary>
        /// True when the order is waiting; in that case SetOrder skips the letter badge entirely.
        /// </summary>
        public bool TimeImage
        {
            get { return _timeImage; }
            set
            {
                if (value != _timeImage)
                {
                    _timeImage = value;
                    OnPropertyChanged("TimeImage");
                }
            }
        }

        private bool _collapseStatus = false;
        /// <summary>
        /// Starts true with "[-]" in the constructor; CollapseFunction flips it and keeps
        /// CollapseText in step.
        /// </summary>
        public bool CollapseStatus
        {
            get { return _collapseStatus; }
            set
            {
                if (value != _collapseStatus)
                {
                    _collapseStatus = value;
                    OnPropertyChanged("CollapseStatus");
                }
            }
        }

        private string _CollapseText = "";
        public string CollapseText
        {
            get { return _CollapseText; }
            set
            {
                if (value != _CollapseText)
                {
                    _CollapseText = value;
                    OnPropertyChanged("CollapseText");
                }
            }
        }

        private string _OrderInformation = "";
        public string OrderInformation
        {
            get { return _OrderInformation; }
            set
            {
                if (value != _OrderInformation)
                {
                    _OrderInformation = value;
                    OnPropertyChanged("OrderInformation");
                }
            }
        }

        private string _Amount = "";
        /// <summary>
        /// Filled from TotalAmountForSettlement.ToString(), so its format follows the default
        /// ToString of that value.
        /// </summary>
        public string Amount
        {
            get { return _Amount; }
            set
            {
                if (value != _Amount)
                {
                    _Amount = value;
                    OnPropertyChanged("Amount");
                }
            }
        }

        private string _SpecialInstructions = "";
        public string SpecialInstructions
        {
            get { return _SpecialInstructions; }
            set
            {
                if (value != _SpecialInstructions)
                {
                    _SpecialInstructions = value;
                    OnPropertyChanged("SpecialInstructions");
                }
            }
        }

        private Color _specialInstructionsTextColor = Color.Black;
        public Color SpecialInstructionsTextColor
        {
            get
            {
                return _specialInstructionsTextColor;
            }
            set
            {
                if (value != _specialInstructionsTextColor)
                {
                    _specialInstructionsTextColor = value;
                    OnPropertyChanged("SpecialInstructionsTextColor");
                }
            }
        }

        private Color _orderPickupBackColor = Color.White;
        /// <summary>
        /// Both stop colours reset to white in SetOrder, and only the stop that comes next gets the
        /// OrderNextStopBackColor highlight.
        /// </summary>
        public Color OrderPickupBackColor
        {
            get
            {
                return _orderPickupBackColor;
            }
            set
            {
                if (_orderPickupBackColor != value)
                {
                    _orderPickupBackColor = value;
                    OnPropertyChanged("OrderPickupBackColor");
                }
            }
        }

        private Color _orderDropBackColor = Color.White;
        public Color OrderDropBackColor
        {
            get
            {
                return _orderDropBackColor;
            }
            set
            {
                if (_orderDropBackColor != value)
                {
                    _orderDropBackColor = value;
                    OnPropertyChanged("OrderDropBackColor");
                }
            }
        }

        private string _PickUpText = "";
        public string PickUpText
        {
            get { return _PickUpText; }
            set
            {
                if (value != _PickUpText)
                {
                    _PickUpText = value;
                    OnPropertyChanged("PickUpText");
                }
            }
        }

        private string _DeliveryText = "";
        public string DeliveryText
        {
            get { return _DeliveryText; }
            set
            {
                if (value != _DeliveryText)
                {
                    _DeliveryText = value;
                    OnPropertyChanged("DeliveryText");
                }
            }
        }

        private string _OtherInfoText = "";
        public string OtherInfoText
        {
            get { return _OtherInfoText; }
            set
            {
                if (value != _OtherInfoText)
                {
                    _OtherInfoText = value;
                    OnPropertyChanged("OtherInfoText");
                }
            }
        }

        private bool _AcceptBtnVisible = false;
        /// <summary>
        /// The four button flags below are set together in SetOrder from the order's status. An
        /// order matching none of those branches keeps them all false.
        /// </summary>
        public bool AcceptBtnVisible
        {
            get { return _AcceptBtnVisible; }
            set
            {
                if (value != _AcceptBtnVisible)
                {
                    _AcceptBtnVisible = value;
                    OnPropertyChanged("AcceptBtnVisible");
                }
            }
        }

        private bool _PickupBtnVisible = false;
        public bool PickupBtnVisible
        {
            get { return _PickupBtnVisible; }
            set
            {
                if (value != _PickupBtnVisible)
                {
                    _PickupBtnVisible = value;
                    OnPropertyChanged("PickupBtnVisible");
                }
            }
        }

        private bool _RejectBtnVisible = false;
        public bool RejectBtnVisible
        {
            get
            {
                return _RejectBtnVisible;
            }
            set
            {
                if (value != _RejectBtnVisible)
                {
                    _RejectBtnVisible = value;
                    OnPropertyChanged("RejectBtnVisible");
                }
            }
        }

        /// <summary>
        /// Backing store is a private auto-property rather than a field; the public wrapper still
        /// notifies only on change.
        /// </summary>
        private bool _AtDestinationBtnVisible { get; set; } = false;
        public bool AtDestinationBtnVisible
        {
            get
            {
                return _AtDestinationBtnVisible;
            }
            set
            {
                if (value != _AtDestinationBtnVisible)
                {
                    _AtDestinationBtnVisible = value;
                    OnPropertyChanged("AtDestinationBtnVisible");
                }
            }
        }

        private string _lineItemText = "";
        /// <summary>
        /// Refreshed from order.LineItemText after every scan and undo, because the order's own
        /// text is not observed.
        /// </summary>
        public string LineItemText
        {
            get
            {
                return _lineItemText;
            }
            set
            {
                if (_lineItemText != value)
                {
                    _lineItemText = value;
                    OnPropertyChanged("LineItemText");
                }
            }
        }

        /// <summary>
        /// Computed on read with no stored value. It is true when the order has line items and its
        /// status is not "OPN", or when the order expects add-on scans. For example, three items
        /// with status "OPN" and ExpectAddOnScan false gives false. A missing order also gives
        /// false.
        /// </summary>
        public bool ScanningOptionsAvailable
        {
            get
            {
                if (order == null)
                {
                    return false;
                }
                return (order.LineItems.Count > 0 && order.StatusDescription != "OPN") || order.ExpectAddOnScan;
            }
        }

        private bool orderValid = false;
        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public bool OrderValid
        {
            get { return orderValid; }
            set {
                orderValid = value;
                OnPropertyChanged("OrderValid");
            }
        }

        private bool orderRemoved = false;
        /// <summary>
        /// Starts from order.OrderCancelled and is set to true by either removal handler.
        /// </summary>
        public bool OrderRemoved
        {
            get
            {
                return orderRemoved;
            }
            set
            {
                if (value != orderRemoved)
                {
                    orderRemoved = value;
                    OnPropertyChanged("OrderRemoved");
                }
            }
        }

        private string manualBarcode = "";
        /// <summary>
        /// Bound to the manual entry field; ProcessManualScan clears it after handling a non-empty
        /// value.
        /// </summary>
        public string ManualBarcode
        {
            get
            {
                return manualBarcode;
            }
            set
            {
                if (value != manualBarcode)
                {
                    manualBarcode = value;
                    OnPropertyChanged("ManualBarcode");
                }
            }
        }

        #endregion

        #region action properties
        public ICommand CollapseCommand { get; set; }
        public ICommand AcceptCommand { get; set; }
        public ICommand RejectCommand { get; set; }
        public ICommand PickupCommand { get; set; }
        public ICommand AtDestinationCommand { get; set; }
        public ICommand PickupMapCommand { get; set; }
        public ICommand DeliveryMapCommand { get; set; }
        public ICommand ScanItemCommand { get; set; }
        public ICommand ManualBarcodeCommand { get; set; }
        public ICommand UndoLastScanCommand { get; set; }
        public ICommand NoDeliveryCommand { get; set; }
        public ICommand ViewDocumentCommand { get; set; }
        #endregion


        #region private variables
        /// <summary>
        /// Service singleton used to create accept, pickup, delivery and non-delivery requests and
        /// to collect log messages.
        /// </summary>
        private OrderService orderService = OrderService.Instance;
        /// <summary>
        /// The order on show. SetOrder assigns it, and the scan and undo methods change its line
        /// items in place.
        /// </summary>
        private Order order;
        /// <summary>
        /// Switched to the "(Modified)" label in the constructor when the first attachment is
        /// marked up.
        /// </summary>
        private string documentButtonText = "View Document";
        #endregion

        #region attachment methods

        public ICommand BackCommand { get; set; }

        public IList<Attachment> Attachments
        {
            get
            {
                return order.Attachments;
            }
        }

        public bool HasAttachments
        {
            get
            {
                return order.HasAttachments;
            }
        }

        public bool ViewingDocument { get; set; } = false;

        public string DocumentButtonText
        {
            get
            {
                return documentButtonText;
            }
            set
            {
                if (documentButtonText != value)
                {
                    documentButtonText = value;
                    OnPropertyChanged("DocumentButtonText");
                }
            }
        }

        /// <summary>
        /// async void adapter so ViewDocumentCommand can start the awaitable ViewDocument from a
        /// parameterless action.
        /// </summary>
        public async void ViewDocumentMethod()
        {
            await this.ViewDocument();
        }

        #endregion

        /// <summary>
        /// Stamps the current time as the last user action, then loads the order and wires every
        /// command. Any exception during setup is shown as an alert rather than thrown, so the page
        /// still opens, but commands after the failing step remain unassigned.
        /// </summary>
        public OrderDetailPageViewModel (Order thisOrder)
		{
            LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
            try
            {
                // Must come first: the attachment check and the DELORDER handler below both
                // dereference order.
                SetOrder(thisOrder);
                CollapseStatus = true;
                CollapseText = "[-]";
                CollapseCommand = new Command(CollapseFunction);
                AcceptCommand = new Command(AcceptOrder);
                RejectCommand = new Command(RejectOrder);
                // These async lambdas let the Command await each task; the Command itself does not
                // wait for them to finish.
                PickupCommand = new Command(async () => await AtPickup());
                AtDestinationCommand = new Command(async () => await AtDestination());
                PickupMapCommand = new Command(PickupMapMethod);
                DeliveryMapCommand = new Command(DeliveryMapMethod);
                ScanItemCommand = new Command(CameraScanItem);
                ManualBarcodeCommand = new Command(ProcessManualScan);
                UndoLastScanCommand = new Command(UndoLastScan);
                NoDeliveryCommand = new Command(async () => await NoDelivery());
                ViewDocumentCommand = new Command(ViewDocumentMethod);
                BackCommand = new Command(async () => await Navigation.PopAsync());

                // Only the first attachment's MarkedUp flag decides the label; the Count check
                // keeps First() from running on an empty list.
                if (HasAttachments && Attachments.Count > 0 && Attachments.First().MarkedUp)
                {
                    DocumentButtonText = "View Document (Modified)";
                }

                // Listens for removal broadcasts. The text is upper-cased before the prefix test,
                // so "Removed order 42" matches. The message's OrderNumber must equal this order's
                // number, so notices for other orders leave the page alone.
                MessagingCenter.Subscribe<NotificationMessage>(this, "DELORDER", msg => {
                    if (msg.Message.ToUpper().StartsWith("REMOVED ORDER") && msg.OrderNumber.Equals(this.order.OrderNumber))
                    {
                        this.OrderValid = false;
                        this.OrderRemoved = true;
                        this.OrderPickupTime = "Order Has Been Removed";
                    }
                });


            }
            catch (Exception e)
            {
                UserDialogs.Instance.Alert(e.Message, "OrderDetailPageViewModel.Constructor Exception", "OK");
            }
        }



        #region action methods

		/// <summary>
		/// Flips the section state: true shows "[-]" and false shows "[+]".
		/// </summary>
		public void CollapseFunction()
		{
			try 
			{
			CollapseStatus = !CollapseStatus;
			CollapseText = CollapseStatus ? "[-]" : "[+]";
		}catch (Exception e)
			{
				UserDialogs.Instance.Alert(e.Message, "OrderDetailPageViewModel.CollapseFunction", "Ok");
			}
		}

		/// <summary>
		/// Orders that need confirmation go to a separate accept page with the same order. All
		/// other orders are accepted here, via the instruction prompt if it applies.
		/// </summary>
		public void AcceptOrder()
		{
            if (order.NeedsAcceptConfirmation)
            {
                GoToOrderAcceptPage();
            }
            else
            {
                ExecuteAcceptOrder();
            }
		}

        public async void GoToOrderAcceptPage()
        {
            await Navigation.PushAsync(new OrderAcceptPage(order));
        }

        /// <summary>
        /// The prompt appears when the order has accept instructions, or when FlashInstructions is
        /// on and the pickup stop has comments. Choosing "Back" in the prompt leaves the order
        /// unaccepted, with no request sent.
        /// </summary>
        public async void ExecuteAcceptOrder()
		{
            SettingsData settings = LoginService.Instance.Settings;

            if (!string.IsNullOrEmpty(order.InstructionsForAccept) || (settings.FlashInstructions && !string.IsNullOrEmpty(order.Origin.Comments)))
            {
                var reply = await AcceptPrompt();
                if (reply)
                {
                    await AcceptAction();
                }
            }
            else{
                await AcceptAction();

            }

        }

        /// <summary>
        /// Sends the accept request, then returns to the manifest. The loading overlay is hidden on
        /// both success and failure. The service's log queue is drained in finally so its messages
        /// are recorded either way.
        /// </summary>
        public async Task AcceptAction()
        {
            UserDialogs.Instance.ShowLoading();

            try
            {
                // The request is created and timestamped only once. A second attempt after a
                // failure reuses it, so the original timestamp is kept.
                if (order.AcceptRequest == null)
                {
                    order.CreateAcceptRequest();
                    order.AcceptRequest.Timestamp = System.DateTime.Now;
                }

                await orderService.AcceptOrder(order.AcceptRequest);

                await HomePage.HomePageViewModel.PopToManifest();

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(e.Message, "Accept Exception", "Ok");
            }
            finally
            {
                // Dequeues until empty, so each service message is logged exactly once under
                // "Accept".
                while (orderService.LogMessages.Count > 0)
                {
                    Log("Accept", orderService.LogMessages.Dequeue());
                }
            }
        }

        /// <summary>
        /// Builds a dialog from up to two sections. With both customer instructions and pickup
        /// comments, the instructions always appear and the comments only appear when
        /// FlashInstructions is on. With only instructions, only that section appears. With only
        /// comments, they appear when FlashInstructions is on. Returns true for "I Accept These
        /// Instructions" and false for "Back".
        /// </summary>
        public async Task<bool> AcceptPrompt()
        {
            SettingsData settings = LoginService.Instance.Settings;
            string instructionhead = "";
            string pickupcommentshead = "";
            string instructions = "";
            string pickupcomments = "";

            if (!string.IsNullOrEmpty(order.InstructionsForAccept) && !string.IsNullOrEmpty(order.Origin.Comments))
            {
                instructionhead = "Customer Instructions: ";
                instructions = order.InstructionsForAccept;

                if (settings.FlashInstructions)
                {
                    pickupcommentshead = "Pickup Instructions For This Stop:";
                    pickupcomments = order.Origin.Comments;
                }
            }
            else if (!string.IsNullOrEmpty(order.InstructionsForAccept))
            {

                instructionhead = "Customer Instructions: ";
                instructions = order.InstructionsForAccept;
            }

            else if (!string.IsNullOrEmpty(order.Origin.Comments) && settings.FlashInstructions)
            {
                pickupcommentshead = "Pickup Instructions For This Stop:";
                pickupcomments = order.Origin.Comments;
            }

            // Headings are upper-cased and the blank-line separators are always added. With
            // instructions "Ring bell" and no comments, the result is "CUSTOMER INSTRUCTIONS: ",
            // two newlines, "Ring bell", then four newlines around an empty second section.
            string message = instructionhead.ToUpper() + Environment.NewLine + Environment.NewLine + instructions + Environment.NewLine + Environment.NewLine + pickupcommentshead.ToUpper() + Environment.NewLine + Environment.NewLine + pickupcomments;
            return await UserDialogs.Instance.ConfirmAsync(message, "Instructions", "I Accept These Instructions", "Back");
        }

        /// <summary>
        /// Rejects through the service, copies its log items into the local log under "Reject",
        /// then pops back to the root page.
        /// </summary>
        public async void RejectOrder()
		{
            await OrderService.Instance.RejectOrder(order);

            var logs = OrderService.Instance.GetLogItems();
            foreach (var s in logs)
            {
                Log("Reject", s);
            }

            NavigateOpenOrders();
		}

        /// <summary>
        /// The pickup request is set on the order before the page is pushed, so PickUpOrderPage
        /// receives the order with its request already in place.
        /// </summary>
        public async Task AtPickup()
        {
             await orderService.SetPickupRequest(order);

            await Navigation.PushAsync(new PickUpOrderPage(order));

        }

        /// <summary>
        /// Same pattern for the drop: the delivery request is attached first, then the arrival page
        /// gets the same order object.
        /// </summary>
        async Task AtDestination()
        {
             await orderService.SetDeliveryRequest(order);

             await Navigation.PushAsync(new OrderAtDestinationPage(order));
        }

        /// <summary>
        /// Attaches a non-delivery request before opening the non-delivery page for this order.
        /// </summary>
        public async Task NoDelivery()
        {
            await orderService.SetNoDeliveryRequest(order); 

            await Navigation.PushAsync(new ViewPages.Order_Pages.OrderNonDeliverPage(order));
        }

        /// <summary>
        /// Opens the pickup address in the device's map app. The query is "Addr1, City State",
        /// escaped with Uri.EscapeDataString: "12 Main St", "Springfield", "IL" becomes
        /// "12%20Main%20St%2C%20Springfield%20IL". A null address part throws on Trim and ends in
        /// the alert.
        /// </summary>
        void PickupMapMethod(object obj = null)
        {
			try
			{
				string geoUri = string.Format("{0},{1}", order.Origin.Latitude, order.Origin.Longitude);
				string android_address = Uri.EscapeDataString(order.Origin.Addr1.Trim() + ", " + order.Origin.City.Trim() + " " + order.Origin.State.Trim());
				string map_uri="";
                map_uri = string.Format("geo:?q={0}",Uri.EscapeDataString(order.Origin.Addr1.Trim() + ", " + order.Origin.City.Trim() + " " + order.Origin.State.Trim()));

				// The platform name is upper-cased before comparing, so "iOS" matches. There the
				// geo: URI is replaced with an Apple Maps query over the same escaped address.
				if (Device.RuntimePlatform.ToUpper() == "IOS")
				{
					map_uri = string.Format("http://maps.apple.com/maps?q={0}", android_address);
				}
				Device.OpenUri(new System.Uri(map_uri));
			}	
			catch (Exception e)
			{
				UserDialogs.Instance.Alert(e.Message, "Map Exception", "Ok");
			}
        }

        /// <summary>
        /// Same map launch as PickupMapMethod, but built from the destination stop's address.
        /// </summary>
        void DeliveryMapMethod(object obj = null)
        {
			try
			{
				string geoUri = string.Format("{0},{1}", order.Dest.Latitude, order.Dest.Longitude);
				string android_address = Uri.EscapeDataString(order.Dest.Addr1.Trim() + ", " + order.Dest.City.Trim() + " " + order.Dest.State.Trim());
				string map_uri="";
				map_uri = string.Format("geo:?q={0}", Uri.EscapeDataString(order.Dest.Addr1.Trim() + ", " + order.Dest.City.Trim() + " " + order.Dest.State.Trim()));

				if (Device.RuntimePlatform.ToUpper() == "IOS")
				{
					map_uri = string.Format("http://maps.apple.com/maps?q={0}", android_address);
                }
				Device.OpenUri(new System.Uri(map_uri));
			}
			catch (Exception e)
			{
				UserDialogs.Instance.Alert(e.Message, "Map Exception", "Ok");
			}
        }

        /// <summary>
        /// Runs after the camera permission check completes, then moves to the main thread because
        /// pages must be pushed and popped on the UI thread.
        /// </summary>
        public void CameraScanItem()
        {
            CheckRequestCameraPermission().ContinueWith((t) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // The scanner looks only for Code 39 (extended mode) and Codabar, with
                        // TryHarder and AutoRotate on, so other symbologies are not decoded.
                        MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
                        {
                            TryHarder = true,
							AutoRotate = true,
                            UseCode39ExtendedMode = true,
							PossibleFormats = new List<ZXing.BarcodeFormat>
							{
								ZXing.BarcodeFormat.CODE_39, ZXing.BarcodeFormat.CODABAR
							}
						};
                        var scanPage = new ZXingScannerPage(options);
                        scanPage.OnScanResult += (result) =>
                        {
                            // Scanning stops before the page is popped, so the scanner does not
                            // keep decoding while it closes; each opening of the page handles one
                            // barcode.
                            scanPage.IsScanning = false;

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Navigation.PopAsync();
                                string scantext = result.Text;
                                // Pick orders record received items; every other order is treated
                                // as a delivery scan.
                                if (order.IsPick)
                                {
                                    await ProcessReceiveScan(scantext);
                                }
                                else
                                {
                                    await ProcessDeliveryScan(scantext);
                                }

                            });


                        };
                        await Navigation.PushAsync(scanPage);

                    }
                    catch (Exception e)
                    {
                        UserDialogs.Instance.Alert(e.Message, "CaneraScanItem", "OK");
                    }
                });
            });
        }

        /// <summary>
        /// Logs the raw entry and appends "&lt;CR&gt;" when it contains a newline, so invisible
        /// line ends show up in the log. An empty entry is only logged. A non-empty one makes sure
        /// the right request exists, goes through the same receive or delivery path as camera
        /// scans, and is then cleared from the field.
        /// </summary>
        public async void ProcessManualScan()
        {
            Log("Scan", $"ManualScan {ManualBarcode}{(ManualBarcode.Contains(Environment.NewLine) ? "<CR>" : "")}");

            if (!String.IsNullOrEmpty(ManualBarcode))
            {
                if (order.IsPick)
                {
                    if (order.PickupRequest == null)
                    {
                        await orderService.SetPickupRequest(order);
                    }
                    await ProcessReceiveScan(ManualBarcode);
                } else
                {
                    if (order.DeliveryRequest == null)
                    {
                        await orderService.SetDeliveryRequest(order);
                    }
                    await ProcessDeliveryScan(ManualBarcode);
                }
                ManualBarcode = "";

            }
        }

        /// <summary>
        /// Reverses the last receive or delivery on the order, then writes every line item back to
        /// the database, because the undo call does not report which item changed.
        /// </summary>
        public async void UndoLastScan()
        {
            if (order.IsPick)
            {
                order.UndoLastBarcodeReceived();
            }
            else
            {
                order.UndoLastBarcodeDelivered();
            }
            LineItemText = order.LineItemText;
            foreach (LineItem item in order.LineItems)
                await MelsaTixDatabase.Instance.Database.UpdateAsync(item.ToLineItemData());
        }

        /// <summary>
        /// Matches the scan against the order's barcodes case-insensitively (current culture) and
        /// takes the first hit. A hit marks the item received with its full quantity and saves it.
        /// A miss checks whether the barcode belongs to a different stored order and blocks it if
        /// so. Otherwise the order's AddOnScanRules decide: None reports "not found", Prompt asks
        /// before adding, and NoPrompt adds without asking.
        /// </summary>
        async Task ProcessReceiveScan(string scantext)
        {
            if(order.PickupRequest == null)
            { 
                await orderService.SetPickupRequest(order);
            }

            var item = order.LineItems
                .Where(x => x.Barcode.Equals(scantext, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();

            if (item != null) 
            {
                // The out parameter replaces item with the instance ReceiveBarcode returns, and
                // that instance is what gets saved.
                order.ReceiveBarcode(scantext, item.Quantity, out item);
               
				await MelsaTixDatabase.Instance.Database.UpdateAsync(item.ToLineItemData());

            }
            else
            {
                var findOtherOrderItemData = await OrderService.Instance.GetLineItemByBarcode(scantext);
                // A stored match on this same order does not block; it falls through to the add-on
                // rules below.
                if (findOtherOrderItemData != null && findOtherOrderItemData.OrderNumber != order.OrderNumber)
                {
                    await UserDialogs.Instance.AlertAsync("This barcode is on another job on your device and cannot be scanned on this job.", "Barcode on a different job", "OK");
                }
                else if (order.AddOnScanRules == AddOnScanRules.None)
                {
					await UserDialogs.Instance.AlertAsync("Barcode not found", scantext, "OK");
				}
                else if (order.AddOnScanRules == AddOnScanRules.Prompt)
				{
                    string message = "Barcode not found, would you like to add this barcode to the order?" + Environment.NewLine + "YES to add to order, NO to re-scan barcode";
                    bool answer = await App.Current.MainPage.DisplayAlert("Add new barcode?", message, "Yes", "No");
                    if (answer)
                    {
                        // Each added barcode also raises the pickup request's piece count by one,
                        // so the count covers the new piece.
                        var newItem = ModelWithLineItemFunctions.ModelAddBarCode(order, scantext, order.OrderNumber, false);
						order.PickupRequest.Pieces++;

						var newRow = newItem.ToLineItemData();
						await MelsaTixDatabase.Instance.Database.InsertAsync(newRow);
						// Copies the new row's Id back to the item after the insert, so later
						// UpdateAsync calls for this item can find its row.
						newItem.Id = newRow.Id;

                        
					}
				}
				else if (order.AddOnScanRules == AddOnScanRules.NoPrompt)
				{
					var newItem = ModelWithLineItemFunctions.ModelAddBarCode(order, scantext, order.OrderNumber, false);
                    order.PickupRequest.Pieces++;

					var newRow = newItem.ToLineItemData();
					await MelsaTixDatabase.Instance.Database.InsertAsync(newRow);
					newItem.Id = newRow.Id;
				}
            }
            LineItemText = order.LineItemText;
        }

        /// <summary>
        /// Delivery scans only mark existing items. A barcode not on the order changes nothing and
        /// shows no message, but LineItemText is still refreshed.
        /// </summary>
        async Task ProcessDeliveryScan(string scantext)
        {
            if (order.DeliveryRequest == null)
            {
                await orderService.SetDeliveryRequest(order);
            }

            var item = order.LineItems
                .Where(x => x.Barcode.Equals(scantext, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();

            if (item != null)
            {
                order.DeliverBarcode(scantext, item.Quantity, out item);
                await MelsaTixDatabase.Instance.Database.UpdateAsync(item.ToLineItemData());
            }
            LineItemText = order.LineItemText;
        }

		#endregion

		/// <summary>
		/// Callback handed to the Bluetooth provider. It logs each string and ignores the three
		/// connection-status strings, which are not barcodes. Real scans are handled on the main
		/// thread because they show dialogs and update bound properties.
		/// </summary>
		public void BluetoothScannerDelegate(String scantext)
        {
            Log("Scan", $"BluetoothScan {scantext}{(scantext.Contains(Environment.NewLine) ? "<CR>" : "")}");

            if (scantext != "CONNECTED" && scantext != "DISCONNECTED" && scantext != "UNABLE_TO_CONNECT")
            {
                Device.BeginInvokeOnMainThread(async () => {
                    if (order.IsPick)
                    {
                        await ProcessReceiveScan(scantext);
                    }
                    else
                    {
                        await ProcessDeliveryScan(scantext);
                    }
                });
            }
        }

        /// <summary>
        /// A null order leaves every property at its default. Button layout is chosen by priority:
        /// status "OPN" shows Accept and Reject, then IsPick shows Pickup, then IsDrop shows At
        /// Destination. The badge shows the clock for waiting orders; otherwise it shows P, D or W
        /// in that priority, or is hidden.
        /// </summary>
        void SetOrder(Order thisOrder)
        {
			order = thisOrder;
			if (order != null)
			{
                OrderNumber = order.OrderNumber;

                OrderValid = order.OrderValid;
                OrderRemoved = order.OrderCancelled;

                DeliveryText = order.DeliveryString;
                OtherInfoText = order.OtherInfo;
                PickUpText = order.PickupString;

                SpecialInstructions = order.SpecialInstructions;
                SpecialInstructionsTextColor = AppColor.GetAppColor(AppColors.OrderSpecialInstructionsColor);

                Amount = order.TotalAmountForSettlement.ToString();
                OriginHeader = order.Origin.ScheduledHeader;
				DestinationHeader = order.Dest.ScheduledHeader;

                OrderPickupTime = order.OrderTime;
				OrderInformation = order.OrderInfo;
                LineItemText = order.LineItemText;

                OrderPickupBackColor = Color.White;
                OrderDropBackColor = Color.White;

                // For example, an order with status "OPN" that is also a pick takes only this
                // first branch, so Pickup stays hidden until the status changes and SetOrder runs
                // again.
                if (order.StatusDescription == "OPN")
				{
					AcceptBtnVisible = true;
					RejectBtnVisible = true;
					PickupBtnVisible = false;
					AtDestinationBtnVisible = false;
					OrderPickupBackColor = AppColor.GetAppColor(AppColors.OrderNextStopBackColor);

				}
				else if (order.IsPick)
				{
					AcceptBtnVisible = false;
					RejectBtnVisible = false;
					AtDestinationBtnVisible = false;
					PickupBtnVisible = true;
					OrderPickupBackColor = AppColor.GetAppColor(AppColors.OrderNextStopBackColor);
				}
				else if (order.IsDrop)
				{
					AcceptBtnVisible = false;
					RejectBtnVisible = false;
					PickupBtnVisible = false;
					AtDestinationBtnVisible = true;
					OrderDropBackColor = AppColor.GetAppColor(AppColors.OrderNextStopBackColor);
				}

				StackColor = AppColor.GetAppColor(order.Color);

				if (order.IsWaiting)
				{
					TimeImage = true;
				}
				else
				{					
					if (order.IsPick)
					{
						OrderInformationText = "P";
						OrderInformationTextVisible = true;
					}
					else if (order.IsDrop)
					{
						OrderInformationText = "D";
						OrderInformationTextVisible = true;
					}
					else if (order.InWarehouse)
					{
						OrderInformationText = "W";
						OrderInformationTextVisible = true;
					}
					else
					{
						OrderInformationTextVisible = false;
					}
				}
			}
		}

        /// <summary>
        /// Returns to the root page; callers continue without waiting for the pop to finish.
        /// </summary>
        public void NavigateOpenOrders()
        {
            Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Registers BluetoothScannerDelegate with the app-wide provider. ScannerRelease passes the
        /// same method to the release call, so the two are meant to be called as a pair.
        /// </summary>
        public void ScannerSetup() 
        {
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerSetup(MelsaTix.App.BluetoothProvider, BluetoothScannerDelegate);
        }

        public void ScannerRelease()
        {
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerRelease(MelsaTix.App.BluetoothProvider, BluetoothScannerDelegate);
        }

        /// <summary>
        /// Ignores a null notice and any notice with a blank or different order number. Unlike the
        /// DELORDER handler, the "REMOVED" prefix test here is case-sensitive, and it sets a
        /// different message text.
        /// </summary>
        public void HandleNotification(NotificationMessageData notification)
        {
			if (notification != null && !string.IsNullOrWhiteSpace(notification.OrderNumber) && notification.OrderNumber.Equals(order.OrderNumber))
			{
				if (notification.Message.StartsWith("REMOVED"))
				{
                    this.OrderValid = false;
                    this.OrderRemoved = true;
                    OrderPickupTime = "Order Has Been Undispatched";
				}
			}
        }

        /// <summary>
        /// Appends to the order's existing list rather than replacing it; repeated attachments are
        /// not filtered out.
        /// </summary>
        public void SetAttachments(List<Attachment> attachments)
        {
            foreach (var attachment in attachments)
            {
                order.Attachments.Add(attachment);
            }
        }
    }
}
