/*
 * Runs the screen for one manifest stop: it shows location and order text, takes barcodes from the
 * camera, from manual entry or from a Bluetooth scanner, and submits a pickup. Every scan source
 * feeds ProcessPickupScan, but only when the item is a pickup. ProcessPickupScan hands the code to
 * the LocationManifestItem, saves the matched line item to the local SQLite database and refreshes
 * LineItemText. TryPickup drops unscanned orders, checks the request against the login settings
 * and, when the check fails, asks the user how to proceed. PickupAction then sends the request and
 * returns to the manifest. ScannerSetup and ScannerRelease attach and detach BluetoothScanDelegate
 * on the app's Bluetooth provider.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Newtonsoft.Json;
using MelsaTix.DependencyService;
using MelsaTix.ViewPages;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace MelsaTix.ViewModel
{
    public class LocationManifestItemViewModel : BaseViewModel
    {

        public string LocationName { get; }
        public string LocationAddress { get; }
        public bool ScanningOptionsAvailable { get; }
        public bool IsPickup { get; }
        string orderInfoConcat = "";
        public string OrderInfoConcat
        {
            get
            {
                return orderInfoConcat;
            }
            set
            {
                if (value != orderInfoConcat)
                {
                    orderInfoConcat = value;
                    OnPropertyChanged("OrderInfoConcat");
                }
            }
        }
        string lineItemText = "";

        public string LineItemText
        {
            get
            {
                return lineItemText;
            }
            set
            {
                if (value != lineItemText)
                {
                    lineItemText = value;
                    OnPropertyChanged("LineItemText");
                }
            }
        }
        string manualBarcode = "";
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

        public ICommand ScanItemCommand { get; set; }

        public ICommand ManualBarcodeCommand { get; set; }

        public ICommand UndoLastScanCommand { get; set; }

        public ICommand PickupCommand { get; set; }

        private LocationManifestItem locationItem;

        public LocationManifestItemViewModel(LocationManifestItem item)
        {
            locationItem = item;
            // Pickup items get their request created up front. TryPickup and PickupAction later
            // read locationItem.PickupRequest.
            if (locationItem.IsPick)
            {
                locationItem.CreatePickupRequest(null);
            }

            LocationName = item.LocationName;
            // Example: "12 Main St  " and "Springfield" become "12 Main St Springfield"; only the
            // first line is trimmed.
            LocationAddress = item.LocationAddr1.Trim() + " " + item.LocationCity;
            IsPickup = item.IsPick;

            OrderInfoConcat = item.OrderInfoConcat;

            // Scanning options appear when at least one line item's Barcode differs from "".
            // Otherwise the flag keeps its default of false.
            if (item.LineItems.Count(x => x.Barcode != "") > 0)
            {
                ScanningOptionsAvailable = true;
            }
            LineItemText = item.LineItemText;

            // Every command ignores its parameter.
            ScanItemCommand = new Command((obj) => ScanItemFunction());
            ManualBarcodeCommand = new Command((obj) => ManualBarcodeFunction());
            UndoLastScanCommand = new Command((obj) => UndoLastScanFunction());
            PickupCommand = new Command((obj) => TryPickup());


        }
        public async void ScanItemFunction()
        {
            try
            {
                ZXingScannerPage scanPage;
                // Check permissions
                var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Camera);
                // CheckPermissionStatusAsync only reads the current status. Without an existing
                // grant the method returns without prompting or showing any message.
                if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    return;
                }
                // Restricts decoding to Code 128 and Code 39, with Code 39 extended mode, and
                // enables rotation and slower, more thorough decoding.
                var opts = new ZXing.Mobile.MobileBarcodeScanningOptions
                {
                    PossibleFormats = new System.Collections.Generic.List<ZXing.BarcodeFormat>
                        {
                        ZXing.BarcodeFormat.CODE_128,
                        ZXing.BarcodeFormat.CODE_39
                        },
                    TryHarder = true,
                    AutoRotate = true,
                    UseCode39ExtendedMode = true
                };

                // setup the scan page to pass back the result of the scan
                scanPage = new ZXingScannerPage(opts);
                // Scanning stops on the first result so no more codes are read. Navigation and
                // processing are moved onto the main thread.
                scanPage.OnScanResult += (result) =>
                {
                    // Stop analysis until we navigate away so we don't keep reading barcodes
                    scanPage.IsScanning = false;
                    // Pop the page and show the result
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The scanner is popped first, so the refreshed LineItemText shows on this
                        // page.
                        await Navigation.PopAsync();
                        var scantext = result.Text;
                        // do something with the scan codes
                        if (!string.IsNullOrEmpty(scantext) && locationItem.IsPick)
                        {
                            await ProcessPickupScan(scantext);
                        }

                    });
                };

                // Navigate to the scanner page
                await Navigation.PushAsync(scanPage);
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "CaneraScanItem", "OK");
            }
        }

        public async void ManualBarcodeFunction()
        {
            // Only non-empty entries are processed, and only for pickups. The field is cleared
            // either way.
            if (!string.IsNullOrEmpty(ManualBarcode) && locationItem.IsPick)
            {
                await ProcessPickupScan(ManualBarcode);
            }
            ManualBarcode = "";
        }

        public async void UndoLastScanFunction()
        {
            if (locationItem.IsPick)
            {
                // The undo affects only pickups, but the text refresh and the save of every line
                // item happen in all cases.
                locationItem.UndoLastBarcodeReceived();
            }
            LineItemText = locationItem.LineItemText;
            foreach (LineItem li in locationItem.LineItems)
                await MelsaTixDatabase.Instance.Database.UpdateAsync(li.ToLineItemData());
        }


        public async Task ProcessPickupScan(string scantext)
        {
            SQLite.SQLiteAsyncConnection db = MelsaTixDatabase.Instance.Database;

            LineItem li;

            // Each scan counts as a quantity of 1. li is null when no line item matched, and then
            // nothing is saved, though the text is still refreshed.
            locationItem.ReceiveBarcode(scantext, 1, out li);

            if (li != null)
            {
                await db.UpdateAsync(li.ToLineItemData());
            }
            LineItemText = locationItem.LineItemText;
        }

        public async void BluetoothScanDelegate(string scantext)
        {
            // connection status messages are not barcodes
            if (scantext == "CONNECTED" || scantext == "DISCONNECTED" || scantext == "UNABLE_TO_CONNECT")
            {
                return;
            }
            // do something with the scan codes
            if (locationItem.IsPick)
            {
                await ProcessPickupScan(scantext);
            }
        }

        public void ScannerSetup()
        {
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerSetup(App.BluetoothProvider, BluetoothScanDelegate);
        }

        public void ScannerRelease()
        {
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerRelease(App.BluetoothProvider, BluetoothScanDelegate);
        }

        public async void TryPickup()
        {
            // Unscanned orders are removed first, so the count below covers only scanned orders.
            locationItem.RemoveOrdersNotScannedIn();
            string error;
            var directions = "";
            if (locationItem.PickupRequest.OrderNumbersToPickup.Count == 0)
            {
                await UserDialogs.Instance.AlertAsync("Nothing has been scanned.  You need to scan out at least one job to continue"
                    , "Nothing to Pickup", "OK");
                return;
            }

            SettingsData s = LoginService.Instance.Settings;

            // The error text picks the dialog, case-insensitively. "SCAN" offers Short or Back,
            // and "OTHER ORDERS" offers Continue or Back. Both checks run, and choosing Back does
            // nothing further.
            if (!locationItem.PickupIsValid(s, out error))
            {
                if (error.ToUpper().Contains("SCAN"))
                {
                    directions = error + Environment.NewLine + "Press Back to go back and scan others" + Environment.NewLine + "Or Press Short to short the Partial Orders";
                    if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Not all Orders Scanned Completely", directions, "Short", "Back"))
                    {
                        // ShortException is set only when the user picks Short, before the request
                        // is sent.
                        locationItem.PickupRequest.ShortException = true;
                        await PickupAction();
                    }
                }
                if (error.ToUpper().Contains("OTHER ORDERS"))
                {
                    directions = error + Environment.NewLine + "Press Back to scan the others" + Environment.NewLine + "Or Press Continue to Pickup Anyway";
                    if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("There are remaining orders",
                            directions, "Continue", "Back"))
                    {
                        await PickupAction();
                    }
                }

            }
            else
            {
                await PickupAction();
            }
        }

        public async Task PickupAction()
        {
            // Example: LocationId "LOC7 " with first order "1001" gives "LOC7_1001". TryPickup has
            // already ensured at least one order.
            locationItem.PickupRequest.TransactionKey = locationItem.LocationId.Trim()
                + "_" + locationItem.PickupRequest.OrderNumbersToPickup.First();
            try
            {
                // The loading indicator is hidden on both success and failure. On failure the
                // error message is shown and the user stays on this page.
                UserDialogs.Instance.ShowLoading("Marking Orders as Picked Up...");
                await OrderService.Instance.PickupLocation(locationItem);
                await HomePage.HomePageViewModel.PopToManifest();
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                await UserDialogs.Instance.AlertAsync(e.Message, "Error", "OK");
            }
            finally
            {
                // Runs whatever the outcome: it empties the service's log queue, writing each
                // message to the console.
                OrderService service = OrderService.Instance;
                while (service.LogMessages.Count > 0)
                {
                    Console.WriteLine(service.LogMessages.Dequeue());
                }
            }
        }
    }
}
