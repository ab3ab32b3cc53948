/*
 * Drives the drop-off screen on which a driver completes delivery of one order. The constructor
 * takes an Order and copies its delivery request into bindable properties. It also builds the
 * exception picker from the order's exceptions for that customer, wires the commands, and starts
 * two timers that count and let the driver override the wait time. Camera commands add photos to
 * the delivery request, and barcode scans update line items and save them to the local database.
 * On completion, storeToModel writes notes, POD, wait time and signature back into the request;
 * the order validates it, and CompleteDeliveryAction sends it with the attachments before
 * returning to the manifest.
 */
using MelsaTix.DependencyService;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Signature_Pages;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Xamarin.Forms;
using ZXing.Mobile;
using Xamarin.Essentials;

namespace MelsaTix.ViewModel
{
    /// <summary>
    /// Holds a single Order in orderData for its whole lifetime. Nearly every property and command
    /// reads or writes orderData or its DeliveryRequest without a null check.
    /// </summary>
    public class OrderAtDestinationViewModel : BaseViewModel, IAttachmentViewModel
    {
        /// <summary>
        /// Shared order service instance, used to send the delivery and to drain the log messages
        /// it queues.
        /// </summary>
        DraviLin.Services.OrderService orderService = DraviLin.Services.OrderService.Instance;

        /// <summary>
        /// waitTimer refreshes WaitMinutes every 5 seconds. waitResetTimer fires once, 2 seconds
        /// after the driver types a wait override, applies the override and restarts waitTimer.
        /// </summary>
        private Timer waitTimer, waitResetTimer;
        
        /// <summary>
        /// Filled by the constructor with only this customer's exceptions that are allowed at drop,
        /// sorted by description; SelectedExceptionString looks entries up by description.
        /// </summary>
        private List<CustomerDeliveryExceptionData> customerExceptions = new List<CustomerDeliveryExceptionData>();
        /// <summary>
        /// Set to a blank CustomerDeliveryExceptionData instead of null whenever nothing matches,
        /// so TryCompleteDelivery can always call ToDeliveryException on it.
        /// </summary>
        private CustomerDeliveryExceptionData selectedException = null;

        public string _OrderNumberAtPickupOrder;
        private Order orderData;

        /// <summary>
        /// Each public property here pairs with an underscore member and raises a change only when
        /// the value differs; writing the underscore member directly skips the notification.
        /// </summary>
        public Color _StackColor { get; set; }
        public Color StackColor { get { return _StackColor; } set { if (value != _StackColor) { _StackColor = value; OnPropertyChanged("StackColor"); } } }

        public string OrderNumber { get; set; }

        public string _OrderPickupTime { get; set; }
        public string OrderPickupTime { get { return _OrderPickupTime; } set { if (value != _OrderPickupTime) { _OrderPickupTime = value; OnPropertyChanged("OrderPickupTime"); } } }
        public string _OrderInformationText { get; set; }
        public string OrderInformationText { get { return _OrderInformationText; } set { if (value != _OrderInformationText) { _OrderInformationText = value; OnPropertyChanged("OrderInformationText"); } } }
        public bool _OrderInformationTextVisible { get; set; }
        public bool OrderInformationTextVisible { get { return _OrderInformationTextVisible; } set { if (value != _OrderInformationTextVisible) { _OrderInformationTextVisible = value; OnPropertyChanged("OrderInformationTextVisible"); } } }
        public bool _TimeImage { get; set; }
        public bool TimeImage { get { return _TimeImage; } set { if (value != _TimeImage) { _TimeImage = value; OnPropertyChanged("TimeImage"); } } }
        public string _OrderInformation { get; set; }
        public string OrderInformation { get { return _OrderInformation; } set { if (value != _OrderInformation) { _OrderInformation = value; OnPropertyChanged("OrderInformation"); } } }
        public string _ClickedImageSource { get; set; }
        public string ClickedImageSource { get { return _ClickedImageSource; } set { if (value != _ClickedImageSource) { _ClickedImageSource = value; OnPropertyChanged("ClickedImageSource"); } } }
        public string _ClickedImageSourceBOL { get; set; }
        public string ClickedImageSourceBOL { get { return _ClickedImageSourceBOL; } set { if (value != _ClickedImageSourceBOL) { _ClickedImageSourceBOL = value; OnPropertyChanged("ClickedImageSourceBOL"); } } }
        public string _ClickedImageSourceCOD { get; set; }
        public string ClickedImageSourceCOD { get { return _ClickedImageSourceCOD; } set { if (value != _ClickedImageSourceCOD) { _ClickedImageSourceCOD = value; OnPropertyChanged("ClickedImageSourceCOD"); } } }
        private string _POD = "";
        public string POD { get { return _POD; } set { if (value != _POD) { _POD = value; OnPropertyChanged("POD"); } } }
        private Stream _SignatureStream = null;
        public Stream SignatureStream { get { return _SignatureStream; } set { if (value != _SignatureStream) { _SignatureStream = value; OnPropertyChanged("SignatureStream"); } } }
        private string _DriverNotes = "";
        public string DriverNotes { get { return _DriverNotes; } set { if (value != _DriverNotes) { _DriverNotes = value; OnPropertyChanged("DriverNotes"); } } }
        private double waitMinutes = 0;
        /// <summary>
        /// Also raises WaitMinutesString so the label text refreshes together with the number.
        /// </summary>
        public double WaitMinutes { get { return waitMinutes; } set { if (waitMinutes != value) { waitMinutes = value; OnPropertyChanged("WaitMinutes"); OnPropertyChanged("WaitMinutesString"); } } }
        /// <summary>
        /// Formats with one decimal, for example 12.34 minutes gives "Waiting at Drop: 12.3
        /// Minutes".
        /// </summary>
        public string WaitMinutesString { get { return string.Format("Waiting at Drop: {0} Minutes", WaitMinutes.ToString("F1")); } }
        /// <summary>
        /// Starts as whitespace, which the setter and the reset timer both treat as "no override";
        /// the reset timer puts it back to this value after applying an override.
        /// </summary>
        private string waitMinutesReset = "  ";
        public string WaitMinutesReset
        {
            get { return waitMinutesReset; }
            set
            {
                waitMinutesReset = value;
                OnPropertyChanged("WaitMinutesReset");
                // Any non-blank entry pauses the live wait count and arms the one-shot reset
                // timer, which parses the entry 2 seconds later.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    waitTimer.Stop();
                    waitResetTimer.Start();
                }
            }
        }

        private string _lineItemText;
        public string LineItemText
        {
            get { return _lineItemText; }
            set { if (_lineItemText != value) { _lineItemText = value; OnPropertyChanged("LineItemText"); } }
        }

        /// <summary>
        /// True when the order has line items to scan or expects an add-on scan, even with no line
        /// items.
        /// </summary>
        public bool ScanningOptionsAvailable
        {
            get
            {
                return orderData.LineItems.Count > 0 ||orderData.ExpectAddOnScan;
            }
        }

        private string manualBarcode = "";
        public string ManualBarcode
        {
            get { return manualBarcode; }
            set { if (value != manualBarcode) { manualBarcode = value; OnPropertyChanged("ManualBarcode"); } }
        }

        /// <summary>
        /// Bound to the enabled state of the complete button; TryCompleteDelivery clears it while a
        /// delivery attempt is in progress.
        /// </summary>
        private bool notClicked = true;
        public bool NotClicked
        {
            get { return notClicked; }
            set { if (value != notClicked) { notClicked = value; OnPropertyChanged("NotClicked"); } }
        }

        public ObservableCollection<string> CustomerExceptionStringList { get; set; }
        /// <summary>
        /// Inserted at index 0 of the picker list; choosing it stores an empty selection.
        /// </summary>
        private readonly string NONE_STRING = "(None)";
        private string selectedExceptionString = string.Empty;
        public string SelectedExceptionString
        {
            get { return selectedExceptionString; }

            set
            {

                // A value matching a description in customerExceptions stores that exception's
                // SystemPkey on the delivery request and, when CopyToPod is set, overwrites POD
                // with the description. Any other value resets the key to 0 and uses a blank
                // exception.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    selectedExceptionString = value;
                    if (selectedExceptionString.Equals(NONE_STRING))
                    {
                        selectedExceptionString = string.Empty;
                    }

                    OnPropertyChanged(nameof(SelectedExceptionString));
                    // With duplicate descriptions the first one in the sorted list wins.
                    selectedException = customerExceptions.Where(x => x.Description.Equals(selectedExceptionString)).FirstOrDefault();
                    if (selectedException != null)
                    {
                        orderData.DeliveryRequest.ExceptionSystemPkey = selectedException.SystemPkey;
                        if (selectedException.CopyToPod)
                        {
                            POD = selectedException.Description;
                        }
                    }
                    else
                    {
                        selectedException = new CustomerDeliveryExceptionData();
                        orderData.DeliveryRequest.ExceptionSystemPkey = 0;
                    }
                }
                else
                {
                    // A null or blank value clears the selection without raising a property
                    // change.
                    selectedExceptionString = string.Empty;
                    selectedException = new CustomerDeliveryExceptionData();
                    orderData.DeliveryRequest.ExceptionSystemPkey = 0;
                }
            }
        }
        /// <summary>
        /// Counts only the filtered exceptions, so the "(None)" picker entry does not make this
        /// true.
        /// </summary>
        public bool HasCustomerExceptions
        {
            get { return customerExceptions.Count > 0; }
        }
        /// <summary>
        /// Plain auto-property with no change notification; SetOrder and HandleNotification set it.
        /// </summary>
        public bool OrderValid { get; set; }

        /// <summary>
        /// Read straight from the order and never re-raised, so the view sees the value present at
        /// binding time.
        /// </summary>
        public bool IsVisibleBOLPhotoRequired
        {
            get
            {
                return orderData.BolRequiredOnDelivery;
            }
        }

        public bool IsVisibleCODPhotoRequired
        {
            get
            {
                return orderData.CollectCod; 
            }
        }

        /// <summary>
        /// False while a required BOL or COD photo is still missing; the constructor and the BOL
        /// and COD camera commands maintain it.
        /// </summary>
        private bool isVisibleGenDeliveryPhotoRequired = false;
        public bool IsVisibleGenDeliveryPhotoRequired
        {
            get
            {
                return isVisibleGenDeliveryPhotoRequired;
            }
            set
            {
                if (value != isVisibleGenDeliveryPhotoRequired)
                {
                    isVisibleGenDeliveryPhotoRequired = value;
                    OnPropertyChanged("IsVisibleGenDeliveryPhotoRequired");
                }
            }
        }

        private string bolPhotoLabel = "BOL Photo Required";
        public string BolPhotoLabel
        {
            get
            {
                return bolPhotoLabel;
            }
            set
            {
                if (value != bolPhotoLabel)
                {
                    bolPhotoLabel = value;
                    OnPropertyChanged("BolPhotoLabel");
                }
            }
        }

        private string signatureLabel = "";
        public string SignatureLabel
        {
            get
            {
                return signatureLabel;
            }
            set
            {
                if (value != signatureLabel)
                {
                    signatureLabel = value;
                    OnPropertyChanged("SignatureLabel");
                }
            }
        }

        public ICommand BackCommand { get; set; }
        public ICommand CompleteDeliveryCommand { get; set; }
        public ICommand CameraCommand { get; set; }
        public ICommand CameraCommandBOL { get; set; }
        public ICommand CameraCommandCOD { get; set; }
        public ICommand SignatureCommand { get; set; }
        public ICommand ScanItemCommand { get; set; }
        public ICommand ManualBarcodeCommand { get; set; }
        public ICommand UndoLastScanCommand { get; set; }
        public ICommand ViewDocumentCommand { get; set; }

        /// <summary>
        /// Raises a change on every set, even when the same image is assigned again.
        /// </summary>
        private ImageSource signatureImage = null;
        public ImageSource SignatureImage
        {
            get
            {
                return signatureImage;
            }
            set
            {
                signatureImage = value;
                OnPropertyChanged(nameof(SignatureImage));
            }
        }

        /// <summary>
        /// Exposes the order's own list, so SetAttachments and the delivery call both see the same
        /// items.
        /// </summary>
        public IList<Attachment> Attachments
        {
            get
            {
                return orderData.Attachments;
            }
        }

        public bool HasAttachments
        {
            get
            {
                return Attachments.Count > 0;
            }
        }

        public bool ViewingDocument { get; set; }
        /// <summary>
        /// Switched to the "(Modified)" text by the constructor when the first attachment is marked
        /// up.
        /// </summary>
        private string documentButtonText = "View Document";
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
                    OnPropertyChanged(nameof(DocumentButtonText));
                }
            }
        }

        /// <summary>
        /// Any failure during setup is shown in an alert instead of being thrown, which leaves the
        /// view model partly initialised.
        /// </summary>
        public OrderAtDestinationViewModel(Order thisorder)
        {
            // Records user activity on the login service as soon as the screen is opened.
            LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
            try
            {
                // selected exception is global because its value is changed in the popup and we need to capture that
                selectedException = new CustomerDeliveryExceptionData();
                CustomerExceptionStringList = new ObservableCollection<string>();
                SetOrder(thisorder);
                // Keeps only exceptions for this order's customer that allow a drop, sorted so the
                // picker is alphabetical.
                customerExceptions = orderData.Exceptions.Where(x => x.CustomerId.Equals(thisorder.CustomerId) && x.DropAllowed)
                    .OrderBy(x => x.Description).ToList();
                CustomerExceptionStringList.Clear();
                foreach (var exception in customerExceptions)
                {
                    CustomerExceptionStringList.Add(exception.Description);
                }
                // default None goes first in the list
                CustomerExceptionStringList.Insert(0, NONE_STRING);
                // HasCustomerExceptions has no setter, so its change is raised here once the list
                // is built.
                OnPropertyChanged(nameof(HasCustomerExceptions));

                BackCommand = new Command(async () => await GoBackMethod());
                CompleteDeliveryCommand = new Command(TryCompleteDelivery);

                CameraCommand = new Command(CameraMethod);
                CameraCommandBOL = new Command(CameraMethodBOL);
                CameraCommandCOD = new Command(CameraMethodCOD);

                SignatureCommand = new Command(async () => { await GetSignature(); });
                ScanItemCommand = new Command(CameraScanItem);
                ManualBarcodeCommand = new Command(ProcessManualScan);
                UndoLastScanCommand = new Command(UndoLastScan);
                ViewDocumentCommand = new Command(ViewAttachmentMethod);

                // Starts visible, and each required photo that is missing hides it. For example,
                // with BOL required and present but COD required and missing, the COD check sets
                // this to false.
                IsVisibleGenDeliveryPhotoRequired = true;
                // picture has to be taken for visible BOL
                if (orderData.BolRequiredOnDelivery)
                {
                    if (orderData.DeliveryRequest.BolPhoto == null)
                    {
                        IsVisibleGenDeliveryPhotoRequired = false;
                    }
                    //If a file has already been uploaded , set the file name in 'ClickedImageSourceBOL' for the label set in the view to show on the UI
                    else
                    {
                        ClickedImageSourceBOL = orderData.DeliveryRequest.BolPhoto.FileName;
                    }
                    if (!string.IsNullOrWhiteSpace(orderData.BolDeliveryLabel))
                    {
                        // For example, a label of "Packing List" becomes "Packing List Photo
                        // Required"; an empty label keeps the default text.
                        BolPhotoLabel = orderData.BolDeliveryLabel + " Photo Required";
                    }
                }
                // picture has to be taken for visible COD
                if (orderData.CollectCod)
                {
                    if (orderData.DeliveryRequest.CodPhoto == null)
                    {
                        IsVisibleGenDeliveryPhotoRequired = false;
                    }
                    //If a file has already been uploaded , set the file name in 'ClickedImageSourceCOD' for the label set in the view to show on the UI
                    else
                    {
                        ClickedImageSourceCOD = orderData.DeliveryRequest.CodPhoto.FileName;
                    }
                }

                // Only the first attachment's MarkedUp flag decides the button text.
                if (HasAttachments && Attachments.Count > 0 && Attachments.First().MarkedUp)
                {
                    DocumentButtonText = "View Document (Modified)";
                }

                if (orderData.RequireSignatureOnDelivery)
                {
                    SignatureLabel = "Signature Required";
                }

                // Elapsed runs on a thread-pool thread. WaitMinutes is always recomputed from
                // StartWaiting, so it replaces the stored WaitTime that SetOrder loaded.
                waitTimer = new Timer(5000);
                waitTimer.Elapsed += (o, e) =>
                {
                    WaitMinutes = (DateTime.Now - orderData.DeliveryRequest.StartWaiting).TotalMinutes;
                    OnPropertyChanged(WaitMinutesString);
                };
                waitTimer.Start(); // start timer initially.

                // so that the minutes don't have to wait for next timer run to show
                WaitMinutes = (DateTime.Now - orderData.DeliveryRequest.StartWaiting).TotalMinutes;
                OnPropertyChanged(WaitMinutesString);

                // The timer stops itself so it fires only once per entry. An override applies only
                // when it parses as a whole number below the current wait. For example, with
                // WaitMinutes at 25.4 and an entry of "10", StartWaiting moves to now minus 10
                // minutes, WaitMinutes becomes 10 and the entry is blanked. An entry of "30" or
                // "abc" is ignored, and waitTimer restarts in every case.
                waitResetTimer = new Timer(2000);
                waitResetTimer.Elapsed += (o1, e1) =>
                {
                    (o1 as Timer).Stop();
                    if (!string.IsNullOrWhiteSpace(WaitMinutesReset))
                    {
                        int minuteswaiting;
                        if (int.TryParse(WaitMinutesReset, out minuteswaiting) && minuteswaiting < WaitMinutes)
                        {
                            orderData.DeliveryRequest.StartWaiting = DateTime.Now.AddMinutes(minuteswaiting * -1);
                            WaitMinutes = Convert.ToDouble(minuteswaiting);
                            // Setting whitespace goes through the setter but does not re-arm the
                            // timers, because the setter only does that for non-blank text.
                            WaitMinutesReset = "  ";
                        }
                    }
                    waitTimer.Start();
                };
            }
            catch (Exception ex)
            {
                // nothing we can do, so just show this here
                UserDialogs.Instance.Alert(ex.Message, "OrderAtDestinationViewModel.Constructor Exception", "Ok");
            }
        }

        /// <summary>
        /// Declared async void as a command handler, so all failures are caught here and shown in
        /// an alert.
        /// </summary>
        public async void TryCompleteDelivery()
        {
            try
            {
                // prevent additional clicks while processing delivery
                NotClicked = false;
                // Copies the bound fields into the delivery request first, so validation sees the
                // current notes, POD, wait time and signature.
                storeToModel();
                var settings = LoginService.Instance.Settings;
                var thisLocation = LocationService.Instance.LastLocation;

                string status = "";
                // DeliveryIsValid checks the request against the settings, the last known location
                // and the chosen exception, and returns its reason in status.
                if (!orderData.DeliveryIsValid(settings, thisLocation, selectedException.ToDeliveryException(),out status))
                {
                    // Any reason containing "SCAN", in any case, is handled as a missing-scan
                    // problem; other reasons get a generic alert.
                    if (status.ToUpper().Contains("SCAN"))
                    {
                        var missingScansMessage = status + Environment.NewLine + "Press Back to go back and scan the missing items.";
                        // When no mandatory items are missing, the driver may short the delivery.
                        // If shorts need validating, notes must be entered first.
                        if (!orderData.ContainsMandatoryScanItemsNotScanned)
                        {
                            bool canShort = true;
                            if (orderData.ShortsNeedValidating && string.IsNullOrEmpty(orderData.DeliveryRequest.Notes))
                            {
                                canShort = false;
                                missingScansMessage += Environment.NewLine + "Or go back and enter a reason why the other items are not scanned in the Notes";
                            }
                            else
                            {
                                missingScansMessage += "Or Press Short to Mark Delivered with Short Exception";
                                // Shows the expected count against the sum of QuantityScanned, for
                                // example "Expected: 10  Actual: 8".
                                missingScansMessage += Environment.NewLine + Environment.NewLine + string.Format("Expected: {0}  Actual: {1}", orderData.DeliveryRequest.ScanCountExpected, orderData.DeliveryRequest.ScannedItems.Sum(x => x.QuantityScanned));
                            }

                            if (canShort)
                            {
                                // DisplayAlert returns true for the accept button, here "Short",
                                // which flags the request before completing.
                                if (await Application.Current.MainPage.DisplayAlert("Missing Scans", missingScansMessage, "Short", "Back"))
                                {
                                    orderData.DeliveryRequest.ShortException = true;
                                    await CompleteDelivery();
                                }
                                else { NotClicked = true; }
                            }
                            else
                            {
                                NotClicked = true;
                                await Application.Current.MainPage.DisplayAlert("Missing Scans", missingScansMessage, "Back");
                            }
                        }
                        else
                        {
                            // Mandatory items are still unscanned, so the driver gets no option to
                            // short.
                            status += Environment.NewLine + "Press back and scan the missing items";
                            NotClicked = true;
                            await Application.Current.MainPage.DisplayAlert("Missing Scans", status, "Back");
                        }
                    }
                    else
                    {
                        NotClicked = true;
                        await UserDialogs.Instance.AlertAsync(status, "Invalid");
                    }
                }
                else
                {
                    await CompleteDelivery();
                }
            }
            catch (Exception ex)
            {
                NotClicked = true;
                UserDialogs.Instance.Alert(ex.Message, "Try Delivery Exception", "OK");
            }
        }

        /// <summary>
        /// When the order carries delivery instructions, the driver must accept them; choosing Back
        /// returns without delivering.
        /// </summary>
        public async Task CompleteDelivery()
        {
            if (!string.IsNullOrEmpty(orderData.InstructionsForDelivery))
            {
                if (await CompleteDeliveryPrompt())
                    await CompleteDeliveryAction();
            }
            else
            {
                await CompleteDeliveryAction();
            }
        }

        /// <summary>
        /// Stamps the request, sends it with the order's attachments, then pops back to the
        /// manifest.
        /// </summary>
        public async Task CompleteDeliveryAction()
        {

            try
            {
                UserDialogs.Instance.ShowLoading();
                orderData.DeliveryRequest.Timestamp = DateTime.Now;
                await orderService.DeliverOrder(orderData.DeliveryRequest, orderData.Attachments);
                await HomePage.HomePageViewModel.PopToManifest();
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(ex.Message, "Delivery Exception", "OK");
            }
            finally
            {
                // Runs after both success and failure, moving every message the order service
                // queued during delivery into this view model's log.
                while (orderService.LogMessages.Count > 0)
                {
                    Log("Deliver", orderService.LogMessages.Dequeue());
                }
            }
        }

        /// <summary>
        /// ConfirmAsync returns true only for the "I Accept These Instructions" button.
        /// </summary>
        public async Task<bool> CompleteDeliveryPrompt()
        {
            return await UserDialogs.Instance.ConfirmAsync(orderData.InstructionsForDelivery,
                "Instructions", "I Accept These Instructions", "Back");
        }
        /// <summary>
        /// Saves the delivery request and the order row locally before leaving, so partial work
        /// survives returning to this order.
        /// </summary>
        public async Task GoBackMethod()
        {
            await OrderService.Instance.SaveDeliveryRequest(orderData.DeliveryRequest);
            await MelsaTixDatabase.Instance.Database.UpdateAsync(orderData.ToOrderData());
            await Navigation.PopAsync();
        }

        /// <summary>
        /// The permission check finishes on a continuation thread, so the camera work is posted to
        /// the main thread. A non-empty photo path sends a "NewImageAdded" message.
        /// </summary>
        public void CameraMethod()
        {
            CheckRequestCameraStoragePermission().ContinueWith(t =>
            {
                if (t.Result == PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            ClickedImageSource = await cameraMethod(ImageType.DeliveryPhoto).ConfigureAwait(true);
                            if (!string.IsNullOrEmpty(ClickedImageSource))
                            {
                                MessagingCenter.Send("Notify", "NewImageAdded");
                            }
                        }
                        catch (Exception ex)
                        {
                            // nothing we can do, so just show this here
                            UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// After the photo, the general photo is shown if COD is not required or a COD photo
        /// already exists.
        /// </summary>
        public void CameraMethodBOL()
        {
            CheckRequestCameraStoragePermission().ContinueWith(t =>
            {
                if (t.Result == PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            ClickedImageSourceBOL = await cameraMethod(ImageType.DeliveryBolPhoto);
                            if (orderData.CollectCod)
                            {
                                if (orderData.DeliveryRequest.CodPhoto != null)
                                    IsVisibleGenDeliveryPhotoRequired = true;
                            }
                            else
                                IsVisibleGenDeliveryPhotoRequired = true;
                        }
                        catch (Exception ex)
                        {
                            // nothing we can do, so just show this here
                            UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Mirrors the BOL command: after the photo, the general photo is shown if BOL is not
        /// required or a BOL photo already exists.
        /// </summary>
        public void CameraMethodCOD()
        {
            CheckRequestCameraStoragePermission().ContinueWith(t =>
            {
                if (t.Result == PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            ClickedImageSourceCOD = await cameraMethod(ImageType.DeliveryCodPhoto);
                            if (orderData.BolRequiredOnDelivery)
                            {
                                if (orderData.DeliveryRequest.BolPhoto != null)
                                    IsVisibleGenDeliveryPhotoRequired = true;
                            }
                            else
                                IsVisibleGenDeliveryPhotoRequired = true;
                        }
                        catch (Exception ex)
                        {
                            // nothing we can do, so just show this here
                            UserDialogs.Instance.Alert(ex.Message, "Camera Exception", "Ok");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Opens a modal signature page labelled with the piece count, for example "Signing For: 3
        /// Pieces". The saved handler stores the bytes on the request and rebuilds the preview; any
        /// error in the handler is ignored.
        /// </summary>
        public async Task GetSignature()
        {
            var sp = new SignaturePage();
            sp.SetSignatureLabel($"Signing For: {orderData.Pieces} Pieces");
            sp.SignatureSaved += (o, e) =>
            {
                try
                {
                    orderData.DeliveryRequest.Signature = e.Signature;
                    // The factory creates a new MemoryStream over the bytes each time the image
                    // source is loaded.
                    SignatureImage = ImageSource.FromStream(() => new MemoryStream(e.Signature));
                }
                catch (Exception)
                {
                }
            };
            await Navigation.PushModalAsync(sp);
        }
        /// <summary>
        /// Copies order and request values into the bound properties; a null order leaves them all
        /// at their defaults.
        /// </summary>
        private void SetOrder(Order thisorder)
        {
            orderData = thisorder;
            if (orderData != null)
            {
                OrderInformation = orderData.OrderInfo;
                LineItemText = orderData.LineItemText;
                WaitMinutes = (double)orderData.DeliveryRequest.WaitTime;
                DriverNotes = orderData.DeliveryRequest.Notes;
                POD = orderData.DeliveryRequest.Pod;
                if (orderData.DeliveryRequest.Signature != null)
                {
                    SignatureImage = ImageSource.FromStream(() => new MemoryStream(orderData.DeliveryRequest.Signature));
                }

                StackColor = AppColor.GetAppColor(orderData.Color);

                // A waiting order shows the time image instead of a letter. Otherwise the first
                // matching flag picks the letter in the order P, D, W; an order flagged both pick
                // and drop shows "P".
                if (orderData.IsWaiting)
                {
                    TimeImage = true;
                }
                else
                {
                    if (orderData.IsPick)
                    {
                        OrderInformationText = "P";
                        OrderInformationTextVisible = true;

                    }
                    else if (orderData.IsDrop)
                    {
                        OrderInformationText = "D";
                        OrderInformationTextVisible = true;

                    }
                    else if (orderData.InWarehouse)
                    {
                        OrderInformationText = "W";
                        OrderInformationTextVisible = true;
                    }
                    else
                    {
                        OrderInformationTextVisible = false;
                    }
                }
                OrderValid = orderData.OrderValid;
            }
        }


        /// <summary>
        /// Reads 16 KB chunks from the stream's current position until Read returns 0, so callers
        /// must rewind the stream first.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Needs only camera permission, unlike the photo commands. Scanning is limited to Code 128
        /// and Code 39, with Code 39 extended mode.
        /// </summary>
        public void CameraScanItem()
        {
            CheckRequestCameraPermission().ContinueWith(t =>
            {
                if (t.Result == PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            MobileBarcodeScanningOptions scanningOptions = new MobileBarcodeScanningOptions();
                            scanningOptions.TryHarder = true;
                            scanningOptions.AutoRotate = true;
                            scanningOptions.UseCode39ExtendedMode = true;
                            scanningOptions.PossibleFormats = new List<ZXing.BarcodeFormat>
                        {
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.CODE_39
                        };

                            var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(scanningOptions);

                            // Scanning stops on the first result so that no further results
                            // arrive. The scanner page is popped before the code is processed,
                            // both on the main thread.
                            scanPage.OnScanResult += (result) =>
                            {
                                // Stop scanning
                                scanPage.IsScanning = false;

                                // Pop the page and show the result
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Navigation.PopAsync();
                                    await ProcessDeliveryScan(result.Text);
                                });
                            };

                            await Navigation.PushAsync(scanPage);
                        }
                        catch (Exception ex)
                        {
                            // Scanner errors are shown with a prompt dialog holding the exception
                            // message.
                            await UserDialogs.Instance.PromptAsync(ex.Message);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The log marks an embedded newline as "&lt;CR&gt;". The code is processed only for drop
        /// orders, and any non-empty entry is cleared afterwards.
        /// </summary>
        public async void ProcessManualScan()
        {
            Log("Scan", string.Format("ManualScan {0}{1}", ManualBarcode, (ManualBarcode.Contains(Environment.NewLine) ? "<CR>" : "")));
            if (!string.IsNullOrEmpty(ManualBarcode))
            {
                if (orderData.IsDrop)
                {
                    await ProcessDeliveryScan(ManualBarcode);
                }
                ManualBarcode = "";   // to allow all scan sequence process properly                   
            }
        }

        /// <summary>
        /// Pick orders undo the last received barcode, and all other orders undo the last delivered
        /// one. Every line item is then rewritten to the local database.
        /// </summary>
        public async void UndoLastScan()
        {
            if (orderData.IsPick)
            {
                orderData.UndoLastBarcodeReceived();
            }
            else
            {
                orderData.UndoLastBarcodeDelivered();
            }
            LineItemText = orderData.LineItemText;
            foreach (LineItem item in orderData.LineItems)
                await MelsaTixDatabase.Instance.Database.UpdateAsync(item.ToLineItemData());
        }

        /// <summary>
        /// Matches the first line item whose barcode equals the scan, ignoring case, and delivers
        /// it with that item's full Quantity. Unknown barcodes only refresh the line item text.
        /// </summary>
        public async Task ProcessDeliveryScan(string scantext)
        {
            LineItem deliveredItem = orderData.LineItems.Where(x => x.Barcode.Equals(scantext, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
            if (deliveredItem != null)
            {
                // DeliverBarcode replaces deliveredItem through its out parameter, and that
                // returned item is the one saved.
                orderData.DeliverBarcode(scantext, deliveredItem.Quantity, out deliveredItem);
                await MelsaTixDatabase.Instance.Database.UpdateAsync(deliveredItem.ToLineItemData());
            }
            LineItemText = orderData.LineItemText;
        }

        public async void BluetoothScanDelegate(string scantext)
        {
            // Connection status strings from the scanner are logged but not treated as barcodes.
            Log("Scan", string.Format("BluetoothScan {0}{1}", scantext, (scantext.Contains(Environment.NewLine) ? "<CR>" : "")));
            if (scantext == "CONNECTED" ||
                scantext == "DISCONNECTED" ||
                scantext == "UNABLE_TO_CONNECT")
                return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await ProcessDeliveryScan(scantext);
            });
        }

        /// <summary>
        /// The same method group is passed to setup and release.
        /// </summary>
        public void ScannerSetup()
        {
            App.BluetoothProvider.StaticScannerSetup(BluetoothScanDelegate);
        }
        public void ScannerRelease()
        {
            App.BluetoothProvider.StaticScannerRelease(BluetoothScanDelegate);
        }


        /// <summary>
        /// Pushes the bound fields into the delivery request before saving it.
        /// </summary>
        public async Task SaveDeliveryRequest()
        {
            storeToModel();
            await OrderService.Instance.SaveDeliveryRequest(orderData.DeliveryRequest);
        }


        private void storeToModel()
        {
            var del = orderData.DeliveryRequest;
            del.Notes = DriverNotes;
            del.Pod = POD;
            // Recomputed from StartWaiting, so StartWaiting 14 minutes 30 seconds ago gives 14.5.
            del.WaitTime = (decimal)(DateTime.Now - orderData.DeliveryRequest.StartWaiting).TotalMinutes;
            // The stream is rewound because ReadFully reads from the current position. With no
            // stream, any signature already set by the signature page stays.
            if (SignatureStream != null)
            {
                SignatureStream.Position = 0;
                orderData.DeliveryRequest.Signature = OrderAtDestinationViewModel.ReadFully(SignatureStream);
            }

        }


        /// <summary>
        /// Only a message for this order whose text starts with "REMOVED", compared in upper case,
        /// marks the order undispatched and updates the info text.
        /// </summary>
        public void HandleNotification(NotificationMessageData msg)
        {
            if ((orderData != null) && (msg.OrderNumber.Equals(orderData.OrderNumber)) && msg.Message.ToUpper().StartsWith("REMOVED"))
            {
                orderData.StatusDescription = "UND";
                OrderValid = true;
                OrderInformation = "Order has been Undispatched";
            }
        }

        /// <summary>
        /// Returns an empty string when no camera is available or the photo is cancelled. Otherwise
        /// it stores the photo on the delivery request with stop type 'D' and returns the file path
        /// that callers show.
        /// </summary>
        private async Task<string> cameraMethod(ImageType imagetype)
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable ||
                !CrossMedia.Current.IsTakePhotoSupported)
            {
                await Application.Current.MainPage.DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                return "";
            }
            // Minute and second are not zero-padded; order 1234 at 10:05:07 gives "123457.jpg".
            var id = orderData.OrderNumber + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".jpg";
            PhotoSize size = PhotoSize.Small;
            // BOL photos use medium size and all other types use small.
            if (imagetype == ImageType.DeliveryBolPhoto || imagetype == ImageType.PickupBolPhoto)
            {
                size = PhotoSize.Medium;
            }
            var mediaOptions = new StoreCameraMediaOptions
            {
                PhotoSize = size,
                Directory = "Sample",
                Name = id
            };
            var imageFile = await CrossMedia.Current.TakePhotoAsync(mediaOptions);

            if (imageFile == null)
                return "";

            //Convert Stream to Byte[]
            MemoryStream ms = new MemoryStream();
            // The whole captured image is copied into memory so SetPhotoBytes gets a byte array.
            imageFile.GetStream().CopyTo(ms);

            var orderPhoto = new OrderPhoto()
            {
                OrderNumber = orderData.OrderNumber,
                StopType = 'D',
                ImageType = imagetype,
                FileName = imageFile.Path
            };
            orderPhoto.SetPhotoBytes(ms.ToArray());
            //This will add the newly created photo to the 'orderData.DeliveryRequest.Photos' list 
            orderData.DeliveryRequest.Photos.Add(orderPhoto);

            return imageFile.Path;
        }

        /// <summary>
        /// Async void wrapper so the command can start the document viewer.
        /// </summary>
        public async void ViewAttachmentMethod()
        {
            await this.ViewDocument();
        }

        /// <summary>
        /// Appends to the order's existing attachments without clearing them.
        /// </summary>
        public void SetAttachments(List<Attachment> attachments)
        {
            foreach (Attachment atch in attachments)
            {
                orderData.Attachments.Add(atch);
            }
        }
    }
}
