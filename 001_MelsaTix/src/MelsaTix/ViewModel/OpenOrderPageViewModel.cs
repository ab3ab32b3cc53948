/*
 * Drives the driver's open-orders screen by loading a manifest through the order service and
 * filtering it into a bindable list, with text notifications placed ahead of manifest items.
 * GetManifest builds that list from the stored search text, stop filter, driver filter, sort and
 * manifest type, and UpdateOrderList copies its result into OrdersList. The sort, filter and tab
 * methods each change one of those fields and then rebuild the list through the same pair of
 * calls. Barcode scans from the camera or a Bluetooth scanner go through ProcessScan, which looks
 * for a match in the local SQLite tables and opens the matching order. Incoming notifications
 * insert messages or orders into OrdersList directly, or strike through the names on removed
 * orders, without going back to GetManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using DraviLin.Model;
using DraviLin.Services;
using Rg.Plugins.Popup.Extensions;
using MelsaTix.ViewPages;
using MelsaTix.ViewPages.OrderPages;
using DraviLin.DataStore;

using System.Collections.ObjectModel;
using Acr.UserDialogs;
using MelsaTix.ViewPages.Order_Pages;
using Xamarin.Essentials;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using System.Threading.Tasks;
using Plugin.Media;

namespace MelsaTix.ViewModel
{
    public class OpenOrderPageViewModel : BaseViewModel, IScannerViewModel
    {
        OrderService orderService = OrderService.Instance;
        /// <summary>
        /// Chooses which manifest view GetManifest asks for; the Orders, Stops and Locations tab
        /// methods set it, and every later refresh, search or sort reuses that choice.
        /// </summary>
        ManifestType manifestType = ManifestType.Order;
        /// <summary>
        /// Starts empty so that GetManifest can lower-case it without a null check; empty or
        /// whitespace text turns the search filter off.
        /// </summary>
        string searchFilter = "";
        IManifest manifest;
        ViewDriver viewDriver = ViewDriver.Both;
        /// <summary>
        /// Left at the enum's default value until FilterManifestStopFilter sets it; GetManifest
        /// skips stop filtering only when it equals ManifestViewStop.All.
        /// </summary>
        ManifestViewStop manifestViewStop;
        /// <summary>
        /// Passed to the manifest's GetManifestList to order items; ChangeSort is the only method
        /// that changes it.
        /// </summary>
        ManifestSort manifestSort;

        public IManifestItem NextStop { get; set; }

        public ViewDriver ViewDriver
        {
            get { return this.viewDriver; }
            set
            {
                this.viewDriver = value;
            }
        }
		
		private ObservableCollection<IManifestItem> ordersList;
		
       
		/// <summary>
		/// Bound to the list view; replacing the whole collection raises a change notification,
		/// while Clear, Add, Insert and Remove are reported by the collection itself.
		/// </summary>
		public ObservableCollection<IManifestItem> OrdersList
		{
			get
			{
				return this.ordersList;
			}
			set
			{
				if(value != this.ordersList)
				{
					this.ordersList = value;
					OnPropertyChanged("OrdersList");
				}
			}
		}

        /// <summary>
        /// Holds only pick or drop items copied out of OrdersList by SetDragandDropList.
        /// </summary>
        public ObservableCollection<IManifestItem> RearrangeList { get; set; }

		private int _OrdersCount;
		/// <summary>
		/// Also raises a change for OrderTabLabel, because that label is computed from this count
		/// and has no setter to raise it.
		/// </summary>
		public int OrdersCount
		{
			get
			{
				return this._OrdersCount;
			}
			set
			{
				if (value != this._OrdersCount)
				{
					this._OrdersCount = value;
					OnPropertyChanged("OrdersCount");
					OnPropertyChanged("OrderTabLabel");
				}
			}
		}

		public string OrderTabLabel
		{
			get
			{
				// For example, a count of 5 gives "Orders (5)"; the count includes text messages
				// as well as manifest items.
				return $"Orders ({OrdersCount})";
			}
		}

        private string bluetoothStatus = "";
        public string BluetoothStatus
        {
            get 
            {
                return bluetoothStatus;
            }
            set
            {
                if (bluetoothStatus != value)
                {
                    bluetoothStatus = value;
                    OnPropertyChanged("BluetoothStatus");
                    
                 }
            }
        }

        Color bluetoothColor = Color.Black;
        /// <summary>
        /// Set to blue on a CONNECTED scanner message and red on DISCONNECTED or UNABLE_TO_CONNECT;
        /// unlike most setters here it raises a change even when the value is unchanged.
        /// </summary>
        public Color BluetoothColor
        {
            get
            {
                return bluetoothColor;
            }
            set
            {
                bluetoothColor = value;
                OnPropertyChanged("BluetoothColor");
            }
        }

        string sortLabel = "Sort By: Stop Number";
        /// <summary>
        /// Holds either a "Sort By: ..." text from ChangeSort or a "Viewing: ..." text from
        /// setFilterSortLabel while a filter is active.
        /// </summary>
        public string SortLabel
        {
            get 
            {
                return sortLabel;
            }
            set
            {
                if (sortLabel != value)
                {
                    sortLabel = value;
                    OnPropertyChanged("SortLabel");
                }
            }
        }

        string lastRefreshed { get; set; }
        /// <summary>
        /// Holds the manifest's refresh time as "HH:mm", set by every GetManifest call that
        /// completes.
        /// </summary>
        public string LastRefreshed
        {
            get 
            {
                
                return lastRefreshed;

            }
            set
            {
                if (lastRefreshed != value)
                {
                    lastRefreshed = value;
                    OnPropertyChanged("LastRefreshed");

                }

            }
        }

        bool isRefreshLabelVisible = true;
        /// <summary>
        /// Turned off by setFilterSortLabel whenever a stop or driver filter is active, and back on
        /// when both are cleared.
        /// </summary>
        public bool IsRefreshLabelVisible
        {
            get
            {
                return isRefreshLabelVisible;

            }
            set
            {
                if (isRefreshLabelVisible != value)
                {
                    isRefreshLabelVisible = value;
                    OnPropertyChanged("IsRefreshLabelVisible");

                }

            }
        }

        bool newNotification = false;
        /// <summary>
        /// Set by SubscribeHandleNewOrder for every incoming notification; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool NewNotification
        {
            get
            {
                return newNotification;
            }
            set
            {
                newNotification = value;
                OnPropertyChanged("NewNotification");
                
            }
        }

        Command _ListItemClickCommand;
        /// <summary>
        /// Created once on first read; the async lambda awaits ListItemClickFunction, and that
        /// method catches its own exceptions.
        /// </summary>
        public Command ListItemClickCommand
        {
            get
            {
                if (_ListItemClickCommand == null)
                {
                    _ListItemClickCommand = new Command(async (obj) => { await ListItemClickFunction(obj); });

                }

                return _ListItemClickCommand;
            }
        }

        public ICommand GoHomePageCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public ICommand BarCodeCommand { get; set; }
        public ICommand AcceptAllCommand { get; set;}


		public MelsaTix.DependencyService.IBluetoothProvider BluetoothProvider { get; set; }

		/// <summary>
		/// Starts with empty collections so bindings have a list before the first load, and shows
		/// the configured Bluetooth scanner name cut to six characters, so "Scanner01" is shown as
		/// "Scanne".
		/// </summary>
		public OpenOrderPageViewModel()
        {
			OrdersList = new ObservableCollection<IManifestItem>();
            RearrangeList = new ObservableCollection<IManifestItem>();
			GoHomePageCommand = new Command(GoHomePageFunction);
            RefreshCommand = new Command(RefreshFunction);
            BarCodeCommand = new Command(BarCodeFunction);

            String settingName = LoginService.Instance.Settings.BluetoothScanner; 
            if (!string.IsNullOrEmpty(settingName))
            {
                this.BluetoothStatus = $"{((settingName.Length > 6) ? settingName.Substring(0,6) : settingName)}";
            }
            else
            {
                this.BluetoothStatus = "";
            }
        }

        /// <summary>
        /// PopToRootAsync is not awaited, so the loading indicator is hidden as soon as navigation
        /// starts rather than when it finishes.
        /// </summary>
        public void GoHomePageFunction()
        {
            try
            {
                UserDialogs.Instance.ShowLoading();
                Navigation.PopToRootAsync();

                UserDialogs.Instance.HideLoading();

            }
            catch (Exception exc)
            {
                UserDialogs.Instance.Alert(exc.Message, "OpenOrderPageViewModel.GoHomePage Exception", "Ok");
            }

        }

        /// <summary>
        /// Dispatches a tapped row by its runtime type: orders and order stops are reloaded through
        /// OrderService and opened in OrderDetailPage, location items open their own page, and
        /// notification messages show an action sheet. A null or unrecognised item does nothing
        /// except hide the loading indicator.
        /// </summary>
        public async Task ListItemClickFunction(object obj)
        {
            try
            {
                if (obj != null)
                {
                    // The as-cast gives null for a non-manifest object, and every type test below
                    // then fails, so such an object is ignored.
                    IManifestItem item = obj as IManifestItem;
                    if (item is Order || item is OrderStop)
                    {
                        UserDialogs.Instance.ShowLoading();
                        // The order is fetched again by KeyValue instead of using the tapped row,
                        // and the detail page opens only when that lookup returns an order.
                        Order order = await OrderService.Instance.GetOrder(item.KeyValue);
                        if(order != null)
                            await Navigation.PushAsync(new OrderDetailPage(order));

                    }
                    else if (item is LocationManifestItem)
                    {
                        LocationManifestItem lmi = item as LocationManifestItem;
                        await Navigation.PushAsync(new LocationManifestItemPage(lmi));
                    }
                    else if(item is DraviLin.Model.NotificationMessage)
                    {
                        string option = "";
                        // The first test is case-sensitive while the compliance test lower-cases
                        // the text first, so the two checks match text differently.
                        if(item.ManifestLine1.Contains("Zenmetia"))
                            option = await Application.Current.MainPage.DisplayActionSheet("Do you want to: ", "Close", "", "Delete", "Respond", "Go To Zenmetia");
                        else if(item.ManifestLine1.ToLower().Contains("compliance"))
                            option = await Application.Current.MainPage.DisplayActionSheet("Do you want to: ", "Close", "", "Delete", "Attach Document");
                        else
                            option = await Application.Current.MainPage.DisplayActionSheet("Do you want to: ", "Close", "", "Delete", "Respond");
                        

                        // Choosing "Close" returns that text, which matches none of the option
                        // branches below, so nothing happens.
                        if(option != null)
                        {
                            if (option.Contains("Respond"))
                            {
                                // Need to clean up the 'UIViewController' with a delay... otherwise it throws an exception.
                                // This happens when the user selects an OPTION from a dialog pop-up.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Navigation.PushAsync(new SendMessageToDispatchPage());
                                });
                            }
                            else if (option.Contains("Delete"))
                            {
                                // Need to clean up the 'UIViewController' with a delay... otherwise it throws an exception.
                                // This happens when the user selects an OPTION from a dialog pop-up.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    // On a nonzero delete result the manifest is read again
                                    // without downloading, so the deleted message drops out of the
                                    // rebuilt list.
                                    if (await MessageService.Instance.DeleteNotificationAsync(((DraviLin.Model.NotificationMessage)item).ToNotificationMessageData()) != 0)
                                    {
                                        var items = await GetManifest(ManifestDownLoadTask.DonwnloadNone);
                                        UpdateOrderList(items);
                                    }
                                });
                            }
                            else if (option.Contains("Zenmetia"))
                            {
                                // Pops back to the root page before pushing the new page, so that
                                // page sits directly above the root.
                                await Navigation.PopToRootAsync();
                                await Navigation.PushAsync(new ZenmeTiaViewPage());
                            }
                            else if (option.Contains("Attach Document"))
                            {
                                await AttachDocument((NotificationMessage)item);
                            }
                        }




                    }
                }
                UserDialogs.Instance.HideLoading();

            }
            catch (Exception exc)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exc.Message, "OpenOrderPageViewModel.ListItemClick Exception", "Ok");
            }

        }

        /// <summary>
        /// Produces the filtered list for OrdersList without changing OrdersList itself. It takes
        /// the manifest from one of three places: a fresh call to OrderService when no task is
        /// passed, the result of a task already finished, or an awaited task still running. Stored
        /// text messages are added first with no filtering, then manifest items in the current sort
        /// order that pass the search, stop and driver filters. The count it sets includes the
        /// messages; for example, 2 messages and 10 manifest items of which 4 match the search give
        /// 6.
        /// </summary>
        public async Task<List<IManifestItem>> GetManifest(ManifestDownLoadTask manifestDownload, Task<IManifest> downloadManifest = null)
        {
            // Add a message so that drag and drop is disabled on the IOS side -- until the ordering is finished.
            MessagingCenter.Send<string>("Notify", "DisableDragAndDrop");
            
            List<IManifestItem> items = new List<IManifestItem>();

            // Counts loading the manifest as user activity by stamping the login service's
            // last-action time.
            LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
            IManifest localmanifest = null;

            if (downloadManifest == null)
            {
                try
                {
                    Log("Manifest", "OpenOrderPageViewModel calling GetManifest");
                    localmanifest = await orderService.GetManifest(manifestType, manifestDownload);
                }
                catch (System.Exception exc)
                {
                    // A failed service call leaves an empty Manifest, so the code below still runs
                    // and the list shows only text messages.
                    localmanifest = new Manifest();
                    await UserDialogs.Instance.AlertAsync(exc.ToString(), "Exception", "OK");
                }
                finally
                {
                    // Show any messages that were logged along the way
                    while (orderService.LogMessages.Count > 0)
                    {
                        Log("Manifest", orderService.LogMessages.Dequeue());
                    }
                }
            }
            else if (downloadManifest.IsCompleted)
            {
                localmanifest = downloadManifest.Result;

            }
            else
            {
                localmanifest = await downloadManifest;
            }

            LastRefreshed = localmanifest.LastRefreshed.ToString("HH:mm");

            // Lower-cased once here so each item's three lines can be compared with it
            // case-insensitively in the loop.
            string searchFilterLower = searchFilter.ToLower();
           
            // Messages are added before any manifest item and skip all filters, so they stay at
            // the top whatever the search, stop, driver or sort setting.
            foreach (NotificationMessage message in await MessageService.Instance.GetTextMessages())
            {
                items.Add(message);
            }

            foreach (IManifestItem item in localmanifest.GetManifestList(manifestSort))
            {
                if (!string.IsNullOrWhiteSpace(searchFilter))
                {
                    // An item is kept if any one of its three manifest lines contains the search
                    // text; the empty if-branch means a match simply falls through to the next
                    // filter.
                    if ((item.ManifestLine1.ToLower().Contains(searchFilterLower) ||
                     item.ManifestLine2.ToLower().Contains(searchFilterLower) ||
                     item.ManifestLine3.ToLower().Contains(searchFilterLower)))
                     {
                    }
                    else
                    {
                        System.Console.WriteLine(".. not adding in " + item.KeyValue);
                        continue;
                    }
                    
                }


                if ((manifestViewStop != ManifestViewStop.All))
                {
                    // Unaccepted keeps only items with status "OPN", Picks keeps only pick items
                    // and Drops keeps only drop items; each test applies only when its own mode is
                    // selected.
                    if (((item.ManifestStatus != "OPN" && manifestViewStop == ManifestViewStop.Unaccepted) || (!item.IsPick && manifestViewStop == ManifestViewStop.Picks) || (!item.IsDrop && manifestViewStop == ManifestViewStop.Drops)))
                    {
                        continue;
                    }
                }


                if (viewDriver != ViewDriver.Both)
                {
                    ContractorData user = LoginService.Instance.CurrentUser;
                    // Primary keeps items whose contractor id equals the user's Id, and Secondary
                    // keeps those that equal the user's SecondaryId; this comparison is exact,
                    // with no trimming or case folding.
                    if( ((item.ContractorId != user.Id && viewDriver == ViewDriver.Primary) || (item.ContractorId != user.SecondaryId && viewDriver == ViewDriver.Secondary)))
                    {
                        continue;
                    }
                }

                System.Console.WriteLine("..  adding in " + item.KeyValue);

                items.Add(item);
            }

            OrdersCount = items.Count;

            // Keeps the last loaded manifest on the view model, including the empty one made after
            // a failed service call.
            manifest = localmanifest;
            return items;
        }

        /// <summary>
        /// Replaces the list's contents in place instead of assigning a new collection, so the
        /// bound view keeps the same collection and receives one notification for the Clear and one
        /// for each Add.
        /// </summary>
        public void UpdateOrderList(List<IManifestItem> items)
        {

            if (OrdersList == null)
            {
                OrdersList = new ObservableCollection<IManifestItem>();
            }

            // Locks on the collection object, the same lock taken by the notification handlers
            // before they insert into or remove from OrdersList.
            lock (OrdersList)
            {
                OrdersList.Clear();
                foreach (IManifestItem item in items)
                {
                    OrdersList.Add(item);
                    System.Console.WriteLine("... added " + item.KeyValue);
                }
            }
        }


        [Obsolete]
        public async void AcceptAllFunction()
        {
            UserDialogs.Instance.ShowLoading("Accepting All Orders...");

            try
            {
                await GetManifest(ManifestDownLoadTask.DownloadAcceptAll);

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exc.Message, "Accept All Exception", "Ok");
            }
        }

        /// <summary>
        /// Reconnects the Bluetooth scanner if it has dropped, then downloads a fresh manifest and
        /// rebuilds the list on the main thread. The StartRefresh and EndRefresh messages bracket
        /// the download, and EndRefresh is sent on failure as well, so the view's refresh indicator
        /// is always stopped.
        /// </summary>
        public async void RefreshFunction()
        {
            if(!App.BluetoothProvider.IsConnected)
			{
				// A null delegate is passed here, so this call only restores the connection; scan
				// handling is attached by ScannerSetup.
				MelsaTix.DependencyService.BluetoothExtensions.StaticScannerSetup(
				App.BluetoothProvider, null);
			}
            
            MessagingCenter.Send(this, "StartRefresh");
            try
            {
                var list = await GetManifest(ManifestDownLoadTask.DownloadRefresh);
                Device.BeginInvokeOnMainThread(() =>
                {
					UpdateOrderList(list);
                });
                MessagingCenter.Send(this, "EndRefresh");
            }
            catch (Exception exc)
            {
                MessagingCenter.Send(this, "EndRefresh");
                UserDialogs.Instance.Alert(exc.Message, "Accept All Exception", "Ok");
            }

        }

        /// <summary>
        /// Opens the camera barcode scanner once camera permission is granted, limited to Code 128
        /// and Code 39 barcodes. The continuation runs after the permission task, not on the UI
        /// thread, so page work is sent to the main thread. A denied permission does nothing.
        /// </summary>
        public void BarCodeFunction()
        {
            
            CheckRequestCameraPermission().ContinueWith((t) =>
            {
                if (t.Result == PermissionStatus.Granted)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var options = new MobileBarcodeScanningOptions
                        {
                            TryHarder = true,
                            AutoRotate = true,
                            UseCode39ExtendedMode = true,
                            PossibleFormats = new List<ZXing.BarcodeFormat>
                            { 
                                ZXing.BarcodeFormat.CODE_128,
                                ZXing.BarcodeFormat.CODE_39
                            }
                        };

                        var scanPage = new ZXingScannerPage(options);
                        await Navigation.PushAsync(scanPage);
                        // The result handler is attached after the page is pushed; it turns
                        // scanning off first so that one barcode yields one result before the page
                        // is popped.
                        scanPage.OnScanResult += (result) =>
                        {
                            // Stop scanning
                            scanPage.IsScanning = false;

                            // Pop the page and show the result
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Navigation.PopAsync();

                                // Only NavigateTo is checked here, so any result without an order,
                                // whether not found or an error, shows the not-found alert with
                                // the scanned text.
                                ProcessScanResult processed = await ProcessScan(result.Text);

                                if(processed.NavigateTo != null)
                                {
                                    await Navigation.PushAsync(new OrderDetailPage(processed.NavigateTo));
                                }
                                else
                                {
                                    await Application.Current.MainPage.DisplayAlert($"Scanned Barcode {result.Text} Not Found", result.Text, "OK");
                                }

                            });
                        };
                    });
                }
            });

        }


        [Obsolete]
        public async void OptimizeStopsFunction()
        {
            UserDialogs.Instance.ShowLoading("Optimizing Orders...");

            try
            {
                await GetManifest(ManifestDownLoadTask.DownloadOptimize);
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exc.Message, "Accept All Exception", "Ok");
            }
        }

        /// <summary>
        /// Switches the manifest type to orders and rebuilds the list from the stored manifest; the
        /// list is updated on the main thread because this can be awaited from any thread.
        /// </summary>
        public async Task OrdersFunction()
        {
            try
            {
                manifestType = ManifestType.Order;
                var orders = await GetManifest(ManifestDownLoadTask.DonwnloadNone);
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateOrderList(orders);
                });
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.Alert(exc.Message, "OpenOrderPageViewModel.OrdersFunction Exception", "Ok");
            }

        }

        public async Task StopsFunction()
        {
            try
            {
                // Stays in effect for every later refresh, search or sort until another tab method
                // changes it.
                manifestType = ManifestType.Stops;
                var stops = await GetManifest(ManifestDownLoadTask.DonwnloadNone);
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateOrderList(stops);
                });
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.Alert(exc.ToString(), "OpenOrderPageViewModel.StopsFunction Exception", "Ok");
            }
        }

        public async Task LocationsFunction()
        {
            try
            {
                // Location rows are LocationManifestItem objects, which ListItemClickFunction
                // opens in their own page.
                manifestType = ManifestType.Location;
                var locations = await GetManifest(ManifestDownLoadTask.DonwnloadNone);

                Device.BeginInvokeOnMainThread(() =>
                {
					UpdateOrderList(locations);
                });


            }
            catch (Exception exc)
            {
                UserDialogs.Instance.Alert(exc.Message, "OpenOrdersPageViewModel.Locations Exception", "Ok");
            }

		}
		public void MapFunction()
		{
		}





        /// <summary>
        /// Resolves a scanned value against the local database in this order: a line-item barcode,
        /// then an order number, then a master order number. A line-item match records one unit
        /// received on a pick order or one unit delivered on any other order, writes the line item
        /// back and returns the order to open. Failures come back as ErrorMessage instead of an
        /// exception, and a value matching nothing sets NotFound.
        /// </summary>
        public async Task<ProcessScanResult> ProcessScan(string scannerInput)
        {
            ProcessScanResult result = new ProcessScanResult();
            try
            {
                SQLite.SQLiteAsyncConnection database = MelsaTixDatabase.Instance.Database;
                // Find a line item match  DEPRECATED 
                LineItemData lineitem = await database.Table<LineItemData>().Where(x => x.Barcode.Equals(scannerInput)).FirstOrDefaultAsync();
                if (lineitem != null)
                {
                    LineItem realLineItem = new LineItem(lineitem);
                    // Uses the order number from the line item to find its order; if no such order
                    // row exists the scan is reported as an error and the line item is not written
                    // back.
                    OrderData orderData = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(realLineItem.OrderNumber)).FirstOrDefaultAsync();
                    if (orderData != null)
                    {
                        Order order = new Order(orderData);
                        // On an order still marked "OPN" no unit is counted, but the line item is
                        // still written back and the order is still loaded below, so NavigateTo is
                        // set next to the error message.
                        if (order.StatusDescription == "OPN")
                        {
                            result.ErrorMessage = "Cannot process a scan on an order that has not been Accepted";
                        }
                        else
                        {
                            if (order.IsPick)
                            {
                                realLineItem.Recieve(1);
                            }
                            else
                            {
                                realLineItem.Deliver(1);
                            }
                        }
                        await database.UpdateAsync(realLineItem.ToLineItemData());

                        // Loads the order through OrderService for navigation rather than building
                        // it from the row already read.
                        result.NavigateTo = await orderService.GetOrder(realLineItem.OrderNumber);
                    }
                    else
                    {
                        result.ErrorMessage = "Order not found for matching barcode";
                    }
                }
                else
                {
                    // Find an order number / master order number match - Look for Order number first
                    OrderData bigOrder = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(scannerInput)).FirstOrDefaultAsync();
                    if( bigOrder != null)
                    {
                        result.NavigateTo = await orderService.GetOrder(bigOrder.OrderNumber);
                    }
                    else
                    {
                        bigOrder = await database.Table<OrderData>().Where(x=>x.MasterOrderNumber.Equals(scannerInput)).FirstOrDefaultAsync();
                        if( bigOrder != null )
                        {
                            // Among orders sharing the master order number, the first row the
                            // query returns is the one opened.
                            result.NavigateTo = await orderService.GetOrder(bigOrder.OrderNumber);
                        }
                        else
                        {
                            result.NotFound = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                result.ErrorMessage = exc.Message;
            }

            return result;
        } // end ProcessScan 




        /// <summary>
        /// Connects the Bluetooth scanner with BluetoothScannerDelegate as the input handler;
        /// ScannerRelease should receive the same method so it can detach it.
        /// </summary>
        public void ScannerSetup()
        {
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerSetup(
            App.BluetoothProvider,
            new MelsaTix.DependencyService.BluetoothTalkScannerDelegate(this.BluetoothScannerDelegate));
        }

        public void ScannerRelease()
        {
            // Passes a new delegate for the same method on the same instance, which .NET delegate
            // equality treats as equal to the one given to ScannerSetup.
            MelsaTix.DependencyService.BluetoothExtensions.StaticScannerRelease(
            App.BluetoothProvider,
            new MelsaTix.DependencyService.BluetoothTalkScannerDelegate(this.BluetoothScannerDelegate));
        }



		/// <summary>
		/// Disconnects only when a provider exists and reports itself connected, so calling it with
		/// no provider or an idle one does nothing.
		/// </summary>
		public void ScannerDisconnect()
		{
			if (App.BluetoothProvider != null && App.BluetoothProvider.IsConnected)
			{
                App.BluetoothProvider.Disconnect();
			}
		}

		/// <summary>
		/// Receives both connection status words and scanned codes from the Bluetooth scanner as
		/// plain strings. Status words only change BluetoothColor; any other text is sent through
		/// ProcessScan and the outcome is shown on the main thread. Null or empty input is ignored.
		/// </summary>
		public async void BluetoothScannerDelegate(string scannerInput)
        {
            if (string.IsNullOrEmpty(scannerInput))
                return;

            // The "<CR>" marker records in the log whether the scanner sent a line break with the
            // code, since the break itself is not visible in the log text.
            Log("Scan", string.Format("BluetoothScan {0}{1}", scannerInput, (scannerInput.Contains(Environment.NewLine)) ? "<CR>" : ""));

            if (scannerInput == "CONNECTED")
            {
                BluetoothColor = Color.Blue;
            }
            else if (scannerInput == "DISCONNECTED" || scannerInput == "UNABLE_TO_CONNECT")
            {
                BluetoothColor = Color.Red;
            }
            else
            {
                ProcessScanResult result = await ProcessScan(scannerInput);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Checks ErrorMessage first, so a scan on an order still marked "OPN" shows
                    // the error and does not open the order, even though ProcessScan set
                    // NavigateTo.
                    if (!string.IsNullOrEmpty(result.ErrorMessage))
                    {
                        await UserDialogs.Instance.AlertAsync(result.ErrorMessage, "Error", "OK");
                    }
                    else if (result.NotFound)
                    {
                        await UserDialogs.Instance.AlertAsync(scannerInput, "Not Found", "OK");
                    }
                    else if (result.NavigateTo != null)
                    {
                        await Navigation.PushAsync(new OrderDetailPage(result.NavigateTo));
                    }

                });

            }


        } // end BluetoothScannerDelegate

       
        /// <summary>
        /// Stores the text before reloading because GetManifest reads the filter from the field; it
        /// stays active for every later reload until replaced.
        /// </summary>
        public async Task SearchFilter(string filterText)
        {
            System.Console.WriteLine("..called SearchFilter with " + filterText);
            this.searchFilter = filterText;
            List<IManifestItem> orders = await GetManifest(ManifestDownLoadTask.DonwnloadNone);
            UpdateOrderList(orders);

        }

        /// <summary>
        /// The label is updated after the reload, so it reflects the filter once the list has been
        /// rebuilt.
        /// </summary>
        public async Task DriverFilter(ViewDriver filter)
        {
            viewDriver = filter;
            UpdateOrderList(await GetManifest(ManifestDownLoadTask.DonwnloadNone));
            setFilterSortLabel();

        }

        public async Task FilterManifestStopFilter(ManifestViewStop viewStop)
        {
            this.manifestViewStop = viewStop;

            UpdateOrderList(await GetManifest(ManifestDownLoadTask.DonwnloadNone));
            setFilterSortLabel();
        }

        /// <summary>
        /// Picks the heading from the active filters: with Drops and Secondary the label reads
        /// "Viewing: Drops/Secondary Driver", with only Picks it reads "Viewing: Picks", and with
        /// no filter the refresh label comes back and the sort heading is restored through
        /// ChangeSort. Any stop filter other than Picks or Drops is shown as "Unaccepted".
        /// </summary>
        private void setFilterSortLabel()
        {
            if (manifestViewStop != ManifestViewStop.All && viewDriver != ViewDriver.Both)
            {
                IsRefreshLabelVisible = false;
                SortLabel = $"Viewing: {(manifestViewStop == ManifestViewStop.Picks ? "Picks" : (manifestViewStop == ManifestViewStop.Drops) ? "Drops" : "Unaccepted")}/{(viewDriver == ViewDriver.Primary ? "Primary Driver" : "Secondary Driver")}";

            }
            else if (manifestViewStop != ManifestViewStop.All)
            {
                IsRefreshLabelVisible = false;
                SortLabel = $"Viewing: {(manifestViewStop == ManifestViewStop.Picks ? "Picks" : (manifestViewStop == ManifestViewStop.Drops) ? "Drops" : "Unaccepted")}";

            }
            else if (viewDriver != ViewDriver.Both)
            {
                IsRefreshLabelVisible = false;
                SortLabel = $"Viewing: {(viewDriver == ViewDriver.Primary ? "Primary Driver" : "Secondary Driver")}";

            }
            else
            {
                IsRefreshLabelVisible = true;
                // ChangeSort also rebuilds the list, so clearing both filters causes a second
                // reload after the one done by the caller.
                ChangeSort(manifestSort);
            }
        }

        /// <summary>
        /// Records the sort and builds its label, then rebuilds the list, since the sort order is
        /// applied only inside GetManifest. A sort value not listed below leaves the label as just
        /// "Sort By: ".
        /// </summary>
        public async Task ChangeSort(ManifestSort sort)
        {
            manifestSort = sort;

            SortLabel = "Sort By: ";
            if (sort == ManifestSort.StopAsc)
            {
                SortLabel += "Stop Number";
            }
            else if (sort == ManifestSort.StopDesc)
            {
                SortLabel += "Stop Descend";
            }
            else if (sort == ManifestSort.Distance)
            {
                SortLabel += "Distance From Driver";
            }
            else if (sort == ManifestSort.Driver)
            {
                SortLabel += "Driver";
            }
            else if (sort == ManifestSort.Due)
            {
                SortLabel += "Due Time";
            }

            UpdateOrderList(await GetManifest(ManifestDownLoadTask.DonwnloadNone));


        }

        /// <summary>
        /// Copies from the currently shown list, so the rearrange list keeps the active search and
        /// filters and leaves out text messages and any other rows that are neither picks nor
        /// drops.
        /// </summary>
        public void SetDragandDropList()
        {
            RearrangeList.Clear();
            foreach (IManifestItem item in OrdersList)
            {
                if (item.IsPick || item.IsDrop)
                {
                    RearrangeList.Add(item);
                }
            }
        }

        /// <summary>
        /// Skips a message whose text already matches a text-message row's KeyValue2, so the same
        /// notification is not listed twice; new ones go to the top on the main thread.
        /// </summary>
        public void SubscribeHandleNewTextMessage(DraviLin.Model.NotificationMessage msg)
        {
            var item = OrdersList.Where(x => x.IsTextMessage && x.KeyValue2.Equals(msg.Message)).FirstOrDefault();
            if (item == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
					lock (OrdersList)
					{
						OrdersList.Insert(0, msg);
					}
                });
                Log("Manifest", "...Inserting message into List");
            }
        }

        /// <summary>
        /// Handles a pushed notification whose text starts with "New Order:" by downloading that
        /// order and showing it only if its contractor id matches the user's primary or secondary
        /// id, compared trimmed and case-insensitively. An order not yet listed is inserted at the
        /// top; one already listed is replaced only when its status differs. Other notifications
        /// only set NewNotification, and any failure while loading the order is caught and ignored.
        /// </summary>
        public async Task SubscribeHandleNewOrder(DraviLin.Model.NotificationMessage msg)
        {
            NewNotification = true;
            Log("Manifest", string.Format("New notification: " + msg.Message));
            if (msg.Message.StartsWith("New Order:"))
            {
                try
                {
                    string orderNumber = msg.OrderNumber;
                    Log("Manifest", "...downloading new order");
                    var order = await OrderService.Instance.GetOrder(orderNumber);

                    if (order != null &&
                        (order.ContractorId.Trim().Equals(LoginService.Instance.CurrentUser.Id.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                         order.ContractorId.Trim().Equals(LoginService.Instance.CurrentUser.SecondaryId?.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                    {
                        Log("Manifest", "...downloaded");


                        // Only pick or drop orders are listed from notifications, in line with the
                        // rows SetDragandDropList treats as stops.
                        if (order.IsPick || order.IsDrop)
                        {
                            // Remove the existing run before adding the new one
                            var item = OrdersList.Where(x => x.KeyValue.Equals(orderNumber)).FirstOrDefault();
                            if (item == null)
                            {
                                Log("Manifest", "...adding to manifest");
                                Device.BeginInvokeOnMainThread(() =>
                                {
									lock (OrdersList)
									{
										OrdersList.Insert(0, order);
									}
                                });
                            }
                            else
                            {
                                // Test that run fields are different so we don't have any strike-thru problems
                                // when redisplaying index.
                                if (item.ManifestStatus != order.ManifestStatus)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
										lock (OrdersList)
										{
											OrdersList.Remove(item);
											// The replacement is appended through the backing
											// field, so an updated order moves to the end of the
											// list instead of staying in its old position.
											ordersList.Add(order);
										}
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Handles a "Removed Order:" notification in two steps: the message is inserted at the top
        /// unless the same text is already listed, and a listed Order with that number has its
        /// origin and destination names struck through. Only Order rows are changed; other row
        /// types with that key are left as they are. Messages with any other text are ignored.
        /// </summary>
        public void SubscribeHandleRemovedOrder(DraviLin.Model.NotificationMessage msg)
        {
            // Remove line through existing runs if found
            if (msg.Message.StartsWith("Removed Order:"))
            {
                // Is the txt message already on the list
                var item = OrdersList.Where(x => x.IsTextMessage && x.KeyValue2.Equals(msg.Message)).FirstOrDefault();
                if (item == null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
						lock (OrdersList)
						{
							OrdersList.Insert(0, msg);
						}
                    });
                    Log("Manifest", "...Inserting message into List");
                }

                // Is the orders on the list
                var origItem = OrdersList.Where(x => x.KeyValue.Equals(msg.OrderNumber)).FirstOrDefault();
                if (origItem != null)
                {
                    Log("Manifest", "...striking out existing run");
                    // Add strike through 
                    if (origItem is Order)
                    {
                        Order removedOrder = origItem as Order;



                        // Each character is followed by the Unicode combining long stroke overlay
                        // so the name shows as crossed out, for example "Ab" becomes "REMOVED
                        // (A̶b̶)".
                        string name = "REMOVED (";
                        foreach (var character in removedOrder.Origin.Name)
                            name += $"{character}\u0336";
                        removedOrder.Origin.Name = name + ")";

                        name = "REMOVED (";
                        foreach (var character in removedOrder.Dest.Name)
                            name += $"{character}\u0336";
                        removedOrder.Dest.Name = name + ")";
                    }
                }


            }
        }

        /// <summary>
        /// Downloads only if the order service decides it is needed; the result is not passed to
        /// UpdateOrderList, so only the order count and refresh time change here.
        /// </summary>
        public async Task SubscribeHandleHandsFreeRefresh()
        {
            await GetManifest(ManifestDownLoadTask.DownloadIfNeeded);
        }

        /// <summary>
        /// Takes a camera photo for a compliance notification, uploads it with the user id and the
        /// message's first line, and deletes the notification when the upload succeeds. The user
        /// sees a message when no camera is available, and a cancelled photo ends the method
        /// quietly. A response containing "NOK" or an exception is reported as an error, and the
        /// notification is kept so the upload can be tried again.
        /// </summary>
        public async Task AttachDocument(NotificationMessage message)
        {

            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                return;
            }
            DateTime date = DateTime.Now;
            // The file name joins the user id with the month, day, hour, minute and second written
            // without zero padding, so different times can give the same name.
            string name = $"{LoginService.Instance.CurrentUser.Id}_compliance_{date.Month}{date.Day}{date.Hour}{date.Minute}{date.Second}";
            var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions { PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium, Directory = "Sample", Name = name });

            if (file == null)
                return;

            UserDialogs.Instance.ShowLoading();
            // Copies the whole photo into memory because the photo object is given a byte array,
            // not a stream.
            MemoryStream ms = new MemoryStream();
            file.GetStream().CopyTo(ms);
            CompliancePhoto photo = new CompliancePhoto() { UserId = LoginService.Instance.CurrentUser.Id, FileName = file.Path, MessageText = message.ManifestLine1 };
            photo.SetPhotoBytes(ms.ToArray());

            try
            {
                var result = await MessageService.Instance.WSContractorSendCompliancePhoto(photo);
                var resultString = await result.ReadAsStringAsync();
                UserDialogs.Instance.HideLoading();
                if (resultString.Contains("NOK"))
                {
                    await UserDialogs.Instance.PromptAsync("Error posting your file.   Please try again or contact IT@fleetsupport.example", "Error", "OK", null);
                }
                else
                { 
                    await UserDialogs.Instance.PromptAsync("Your file has been successfully saved to the server.", "File Sent", "OK", null);

                    // After a nonzero delete result the list is rebuilt without a download so the
                    // answered notification disappears.
                    if (await MessageService.Instance.DeleteNotificationAsync(message.ToNotificationMessageData()) != 0)
                    {
                        var items = await GetManifest(ManifestDownLoadTask.DonwnloadNone);
                        UpdateOrderList(items);
                    }
                }
            }
            catch(Exception exc)
            {
                UserDialogs.Instance.HideLoading();
                await UserDialogs.Instance.PromptAsync("Error posting your file.   Please try again or contact IT@fleetsupport.example." + Environment.NewLine + Environment.NewLine + exc.Message, "Error", "OK", null);
            }
        }



    }
}
