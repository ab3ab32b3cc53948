/*
 * Shows the driver's manifest of orders in a Xamarin.Forms page with four tab-like modes (orders,
 * stops, locations, map), lets the user switch between a normal list and a drag-and-drop list, and
 * writes a new stop order back to the local SQLite tables. The constructor registers
 * MessagingCenter handlers: GPS updates overwrite the shared `location` object, and the
 * "HANDSFREE" handler reads that object to decide whether to pass notifications to the nested
 * SpeechHandler; new-order, removed-order and text messages go straight to the view model.
 * OnAppearing loads the manifest once, then subscribes to refresh messages that OnDisappearing
 * removes again; Unsubscribe removes the constructor's handlers and detaches speech. Most refresh
 * paths fetch a list through viewModel.GetManifest, hand it to UpdateOrderList, and replot the map
 * pins when MapBoxView is visible. The search box uses keystroke timing to tell barcode-scanner
 * input from typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using MelsaTix.CustomControl;
using MelsaTix.DependencyService;
using MelsaTix.HandsFree;
using MelsaTix.ViewModel;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace MelsaTix.ViewPages.Order_Pages
{
    public partial class OpenOrderDragAndDropPage : ContentPage, OrderPages.IManifestPage
    {
        /// <summary>
        /// Created by SetupPage and used as the binding context. Nearly every handler below hands
        /// list loading, filtering, scanning and drag-and-drop work to it. A second call to
        /// SetupPage replaces it with a fresh instance.
        /// </summary>
        OpenOrderPageViewModel viewModel;
        bool OrdersTapped = true;
        bool StopsTapped = false;
        bool LocationsTapped = false;
        bool MapTapped = false;
        /// <summary>
        /// Stays null if its constructor threw in the page constructor. Unsubscribe also sets it
        /// back to null.
        /// </summary>
        SpeechHandler speechHandler;
        /// <summary>
        /// True while a burst of fast keystrokes is being collected. The one-second timer in
        /// SearchBox_TextChanged clears it and then processes the collected text.
        /// </summary>
        bool isScanner = false;
        bool scannerProcessTimerSet = false;
        /// <summary>
        /// Set only when the search box goes from empty to non-empty. The scanner test measures the
        /// next change against this moment.
        /// </summary>
        DateTime lastTextChanged;
        /// <summary>
        /// A copy of the login setting taken when the page is built. HandsFree_Clicked changes this
        /// copy and writes it back to the settings, and the HANDSFREE handler reads the copy.
        /// </summary>
        HandsFreeSetting handsFree = DraviLin.Services.LoginService.Instance.Settings.HandsFree;
        IMyLocation locationHandler = null;
        /// <summary>
        /// Copy of `location` taken just before each GPS message overwrites it.
        /// </summary>
        DraviLin.Model.GeoLocation prevlocation = null;
        /// <summary>
        /// Created on the first plot and kept afterwards. Later plots clear and re-add pins instead
        /// of building a new map.
        /// </summary>
        Map myMap;
        /// <summary>
        /// One instance that is changed field by field and never replaced. This keeps the object
        /// the HANDSFREE handler locks on the same across updates.
        /// </summary>
        DraviLin.Model.GeoLocation location = new DraviLin.Model.GeoLocation();

        /// <summary>
        /// The active tab gets the Enable trio and the inactive tabs get the Disable trio, which
        /// are the same two colors swapped between background and text/underline.
        /// </summary>
        Color EnableStackColor = Color.FromHex("#1a5280");
        Color EnableButtonTextColor = Color.FromHex("#ffffff");
        Color EnableBoxviewColor = Color.FromHex("#ffffff");
        Color DisableStackColor = Color.FromHex("#ffffff");
        Color DisableButtonTextColor = Color.FromHex("#1a5280");
        Color DisableBoxviewColor = Color.FromHex("#1a5280");


        /// <summary>
        /// The order of setup matters. The drag-and-drop messages are subscribed first, SetupPage
        /// then creates the view model, and only after that are the handlers subscribed that call
        /// viewModel and speechHandler. An exception in the outer try is only logged, so a failure
        /// partway leaves the later subscriptions unregistered.
        /// </summary>
        public OpenOrderDragAndDropPage()
        {
            try
            {
                InitializeComponent();
                SetListsInDefaultPostions();
                SetupPage();

                // Has its own try so the page still loads without hands-free speech if the speech
                // listener cannot be set up. The alert is started but not awaited.
                try
                {
                    speechHandler = new SpeechHandler();
                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.AlertAsync(ex.Message);
                }

                // Handles GeoLocation messages sent with an empty message name. It snapshots the
                // old values into prevlocation, then copies the new fix into the existing
                // `location` object.
                MessagingCenter.Subscribe<GeoLocation>(this, "", (loc) =>
                {
                    prevlocation = new GeoLocation
                    {
                        Latitude = location.Latitude,
                        Longitude = location.Longitude,
                        TimeStamp = location.TimeStamp,
                        Velocity = location.Velocity
                    };

                    location.TimeStamp = loc.TimeStamp;
                    location.Velocity = loc.Velocity;
                    location.Latitude = loc.Latitude;
                    location.Longitude = loc.Longitude;
                });
                // Chooses whether to speak the incoming notifications. AlwaysOn always speaks.
                // WhenDriving speaks only when the last fix is at most 60 seconds old and its
                // velocity is above 3; for example, a fix 30 s old at velocity 5 speaks, but a fix
                // 90 s old at velocity 10 does not. Off, or any other value, leaves speech false.
                MessagingCenter.Subscribe<List<NotificationMessage>>(this, "HANDSFREE", (list) =>
                {
                    try
                    {
                        var speech = false;
                        if (handsFree == HandsFreeSetting.AlwaysOn)
                        {
                            speech = true;
                        }
                        else if (handsFree == HandsFreeSetting.WhenDriving)
                        {
                            var velocity = 0M;
                            // These defaults make the driving test fail when nothing has been
                            // read. With MinValue, the elapsed time far exceeds 60 seconds.
                            var timestamp = DateTime.MinValue;
                            if (location != null)
                            {
                                lock (location)
                                {
                                    velocity = location.Velocity;
                                    timestamp = location.TimeStamp;
                                }
                            }
                            // Velocity and timestamp were read together under the lock, so both
                            // values come from the same fix.
                            if (location != null)
                            {
                                //Is it driving
                                if ((System.DateTime.Now - timestamp).TotalMilliseconds <= 60 * 1000
                                    && velocity > 3)
                                {
                                    speech = true;
                                }
                            }
                        }

                        if (speech)
                        {
                            // Posted to the main thread without waiting, so the subscription
                            // callback returns at once. ProcessQueue drops messages that were
                            // already handled before it speaks anything.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                await speechHandler.ProcessQueue(list);
                            });
                        }
                    }

                    catch (Exception ex)
                    {
                        Console.WriteLine($"HandsFree: {ex}");
                    }
                });

                // The next three subscriptions only forward new orders, removed orders and new
                // text messages to the view model, which updates the list.
                MessagingCenter.Subscribe<NotificationMessage>(this, "NEWORDER", async (msg) =>
                {
                    await viewModel.SubscribeHandleNewOrder(msg);
                });

                MessagingCenter.Subscribe<DraviLin.Model.NotificationMessage>(this, "DELORDER", (msg) =>
                {
                    viewModel.SubscribeHandleRemovedOrder(msg);
                });

                MessagingCenter.Subscribe<DraviLin.Model.NotificationMessage>(this, "NEWTEXT", (msg) =>
                {
                    viewModel.SubscribeHandleNewTextMessage(msg);
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Undoes the constructor's five subscriptions and detaches the speech-result handler. The
        /// drag-and-drop subscriptions and those added in OnAppearing are not removed here.
        /// </summary>
        public void Unsubscribe()
        {
            MessagingCenter.Unsubscribe<List<NotificationMessage>>(this, "HANDSFREE");
            MessagingCenter.Unsubscribe<DraviLin.Model.NotificationMessage>(this, "NEWORDER");
            MessagingCenter.Unsubscribe<DraviLin.Model.NotificationMessage>(this, "DELORDER");
            MessagingCenter.Unsubscribe<DraviLin.Model.NotificationMessage>(this, "NEWTEXT");
            MessagingCenter.Unsubscribe<GeoLocation>(this, "");
            // The handler may be null because its constructor failed, or because Unsubscribe
            // already ran once.
            if (speechHandler != null)
            {
                speechHandler.UnregisterListener();
                speechHandler = null;
            }
        }

        /// <summary>
        /// Creates a new view model and rebinds the page to it, so any state kept in the previous
        /// view model is lost. That is why ResetToDefault_Clicked saves and restores LastRefreshed
        /// around this call. It then resets the page to the default view with the Orders tab
        /// active.
        /// </summary>
        void SetupPage()
        {
            BindingContext = viewModel = new ViewModel.OpenOrderPageViewModel();

            // The search bar width follows the screen width minus a fixed 160.
            searchBar.WidthRequest = App.ScreenWidth - 160;
            OrderListview.IsVisible = true;
            MapLayout.IsVisible = false;
            AlternateView.IsVisible = false;
            DefaultView.IsVisible = true;
            MoreOptionPopup.IsVisible = false;

            OrdersStack.BackgroundColor = EnableStackColor;
            OrdersButton.TextColor = EnableButtonTextColor;
            OrdersBoxview.Color = EnableBoxviewColor;

            LocationsStack.BackgroundColor = MapStack.BackgroundColor = StopsStack.BackgroundColor = DisableStackColor;
            StopsButton.TextColor = LocationsButton.TextColor = MapButton.TextColor = DisableButtonTextColor;
            StopsBoxView.Color = LocationBoxView.BackgroundColor = MapBoxView.BackgroundColor = DisableBoxviewColor;

            // Only the three known settings change the label. Any other value leaves the text from
            // the XAML.
            if (handsFree == HandsFreeSetting.AlwaysOn)
            {
                LabelHandsFree.Text = "Set Hands Free (Currently Always On)";
            }
            else if (handsFree == HandsFreeSetting.WhenDriving)
            {
                LabelHandsFree.Text = "Set Hands Free (Currently Only When Driving)";
            }
            else if (handsFree == HandsFreeSetting.Off)
            {
                LabelHandsFree.Text = "Set Hands Free (Currently Off)";
            }
        }


        /// <summary>
        /// Only subscribes the two messages that switch between OrderListview and
        /// DragAndDropOrderListview. Nothing here unsubscribes them.
        /// </summary>
        void SetListsInDefaultPostions()
        {
            MessagingCenter.Subscribe<string>(this, "EnableDragAndDrop", (sender) =>
            {
                try
                {
                    // Because of this guard, a repeated enable message while the drag-and-drop
                    // list is already showing does nothing.
                    if (!DragAndDropOrderListview.IsVisible)
                    {
                        UserDialogs.Instance.ShowLoading();
                        OrderListview.IsVisible = false;
                        DragAndDropOrderListview.IsVisible = true;

                        // SetDragandDropList runs on a background task that is not awaited.
                        // HideLoading below therefore runs as soon as the task has started, not
                        // when the list is filled.
                        Task.Run(() =>
                        {
                            viewModel.SetDragandDropList();
                        });

                        UserDialogs.Instance.HideLoading();
                    }
                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.Alert(ex.ToString(), "EnableDragAndDrop", "OK");
                }

            });

            // Only flips visibility back. The rearranged list is not saved or cleared;
            // SaveChanges_Handle_Clicked does the saving.
            MessagingCenter.Subscribe<string>(this, "DisableDragAndDrop", (sender) =>
            {
                try
                {
                    if (DragAndDropOrderListview.IsVisible)
                    {
                        DragAndDropOrderListview.IsVisible = false;
                        OrderListview.IsVisible = true;
                    }
                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.Alert(ex.ToString(), "DisableDragAndDrop", "OK");
                }

            });

        }

        /// <summary>
        /// Plots one pin per order that has coordinates and zooms around the current position. It
        /// builds the map on its first call, clears old pins, and picks the centre from the last
        /// known location or a fixed fallback. The radius is one and a half times the distance to
        /// the farthest pinned order, with a floor of 7 miles.
        /// </summary>
        async Task mapPlotAllPoints()
        {
            double baseLat = 45.030269;
            double baseLng = -93.187507;

            // map exists?
            try
            {
                // The map is added to MapLayout only once, so repeated plots do not stack maps in
                // the layout.
                if (myMap == null)
                {
                    myMap = new Map { MapType = MapType.Street };

                    // This only checks whether location permission is already granted and never
                    // requests it. Without permission the map simply does not show the user.
                    if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location) == PermissionStatus.Granted)
                    {
                        myMap.IsShowingUser = true;
                    }

                    MapLayout.Children.Add(myMap);
                }
                myMap.Pins.Clear();
            }
            catch (Exception e)
            {
                // If the map cannot be created or cleared, an alert is shown and nothing is
                // plotted.
                await UserDialogs.Instance.AlertAsync("Error loading map: " + e.Message, "Error loading map");
                return;
            }

            // When the location service has no last fix, the map centres on the fixed
            // baseLat/baseLng pair declared above.
            var currentLocation = DraviLin.Services.LocationService.Instance.LastLocation;
            Position myPos;
            if (currentLocation != null)
            {
                myPos = new Position((double)currentLocation.Latitude, (double)currentLocation.Longitude);
            }
            else
            {
                myPos = new Position(baseLat, baseLng);
            }

            // Wraps the centre as a GeoLocation so DistanceTo can measure each order from it in
            // miles.
            var myPoint = new DraviLin.Model.GeoLocation()
            {
                Latitude = (decimal)myPos.Latitude,
                Longitude = (decimal)myPos.Longitude,
                ContractorId = string.Empty
            };

            // center map on us, expand as we add pois
            var boundingPos = myPos;
            var plotted = 0;
            var maxDist = 0M;

            foreach (var item in viewModel.OrdersList)
            {
                // A latitude of exactly 0 is treated as having no coordinates. Such orders get no
                // pin and do not affect the zoom radius.
                if (item.Latitude != 0)
                {
                    var distToMe = myPoint.DistanceTo(item.Latitude, item.Longitude, "Miles");
                    if (distToMe > maxDist) maxDist = distToMe;
                    plotted += 1;

                    var stopPos = new Position((double)item.Latitude, (double)item.Longitude);
                    if (boundingPos.Latitude > stopPos.Latitude || boundingPos.Longitude < stopPos.Longitude)
                    {
                        boundingPos = stopPos;
                    }

                    // Address holds the order's KeyValue, and Pin_Clicked reads it back as the
                    // order number. The label combines sequence, first manifest line and time.
                    var pin = new Pin
                    {
                        Position = stopPos,
                        Type = PinType.Place,
                        Label = $"{item.Sequence} {item.ManifestLine1} {item.ManifestTimeDisplay()}",
                        Address = item.KeyValue
                    };
                    // Each new pin gets a Clicked handler. The earlier pins were removed by
                    // Pins.Clear.
                    pin.Clicked += Pin_Clicked;
                    myMap.Pins.Add(pin);
                }
            }

            // Worked example: if the farthest stop is 4 miles away, maxDist becomes 7 and the
            // radius is 10.5 miles; if it is 12 miles away, the radius is 18 miles. The centre
            // stays at myPos, not at the middle of the stops.
            maxDist = maxDist < 7 ? 7 : maxDist;
            double miles = Convert.ToDouble(maxDist * 1.5M);
            myMap.MoveToRegion(MapSpan.FromCenterAndRadius(myPos, Distance.FromMiles(miles)));
        }

        /// <summary>
        /// Downloads the manifest only if needed and posts the list update to the main thread. It
        /// replots when MapBoxView is visible and then sets the scanner up again.
        /// </summary>
        public async Task RefreshManifest()
        {
            var orderList = await this.viewModel.GetManifest(
                ManifestDownLoadTask.DownloadIfNeeded
                );

            // Posted, not awaited, so the map plot and ScannerSetup below continue right away.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                this.viewModel.UpdateOrderList(orderList);
            });
            if (MapBoxView.IsVisible)
            {
                await mapPlotAllPoints(); // refresh map pois
            }
            this.viewModel.ScannerSetup();
        }

        /// <summary>
        /// Same as RefreshManifest, but reloads without downloading and does not call ScannerSetup.
        /// The map replot is posted to the main thread instead of being awaited.
        /// </summary>
        public async Task RefreshManifestStatusChange()
        {
            var orderList = await this.viewModel.GetManifest(
                ManifestDownLoadTask.DonwnloadNone
                );

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                this.viewModel.UpdateOrderList(orderList);
            });
            if (MapBoxView.IsVisible)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await mapPlotAllPoints(); // refresh map pois
                });
            }
        }

        /// <summary>
        /// Occurs when [back button pressed]. Indicates that the user is trying to navigate backwards.
        /// </summary>
        /// <returns><c>true</c> if there is back navigation functionality, otherwise <c>false</c>.</returns>
        protected override bool OnBackButtonPressed()
        {
            // Only the hands-free subscription is removed on back; the others stay until
            // Unsubscribe runs.
            MessagingCenter.Unsubscribe<List<NotificationMessage>>(this, "HANDSFREE");
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// The event that occurs when the page is no longer the main page and it disappears
        /// </summary>
        protected override void OnDisappearing()
        {
            // Matches what OnAppearing sets up each time: the scanner is released and the three
            // subscriptions added there are removed.
            this.viewModel.ScannerRelease();
            MessagingCenter.Unsubscribe<SpeechCommand>(this, "REFRESH");
            MessagingCenter.Unsubscribe<OpenOrderPageViewModel>(this, "StartRefresh");
            MessagingCenter.Unsubscribe<OpenOrderPageViewModel>(this, "EndRefresh");
        }

        /// <summary>
        /// Set to true only after a GetManifest call that does not throw. If the download fails, it
        /// stays false and the next appearance tries the load again.
        /// </summary>
        bool initialLoad = false;

        /// <summary>
        /// The event that occurs whenever the page returns to being the main page
        /// </summary>
        protected override async void OnAppearing()
        {
            if (!initialLoad)
            {
                try
                {
                    try
                    {
                        List<IManifestItem> items = null;

                        // On the first appearance the page can reuse a download task the home page
                        // already started. The finally block clears it so any retry starts a fresh
                        // download.
                        if (HomePage.HomePageViewModel.OrderDownloadTask != null)
                        {
                            items = await this.viewModel.GetManifest(
                             ManifestDownLoadTask.DownloadIfNeeded,
                             HomePage.HomePageViewModel.OrderDownloadTask);
                        }
                        else
                        {
                            items = await this.viewModel.GetManifest(
                                ManifestDownLoadTask.DownloadIfNeeded);
                        }

                        // A null result leaves the list as it is, but the load still counts as
                        // done.
                        if (items != null)
                        {
                            System.Console.WriteLine($"GetManifest returned: {items.Count} items");
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                this.viewModel.UpdateOrderList(items);
                            });
                        }

                        initialLoad=true;
                    }
                    catch (AggregateException ae)
                    {
                        // Collects each inner exception's message on its own line and shows them
                        // in one alert.
                        var sb = new StringBuilder();
                        foreach (Exception ex in ae.InnerExceptions)
                        {
                            sb.AppendLine(ex.Message);
                        }
                        await UserDialogs.Instance.AlertAsync(sb.ToString(), "Task Download Exception");
                    }
                    catch (Exception ex)
                    {
                        await UserDialogs.Instance.AlertAsync(ex.Message, "Task Download Exception");
                    }
                }
                finally
                {
                    //we've used our download task once, so if we come back and aren't initialized, we want to go to the default on first download
                    HomePage.HomePageViewModel.OrderDownloadTask = null;
                }
            }

            // Runs on every appearance, not only the first. It is matched by ScannerRelease in
            // OnDisappearing.
            this.viewModel.ScannerSetup();

            MessagingCenter.Subscribe<SpeechCommand>(this, "REFRESH", async (speech) =>
            {
            });

            // The view model sends StartRefresh and EndRefresh to drive the list's pull-to-refresh
            // spinner.
            MessagingCenter.Subscribe<OpenOrderPageViewModel>(this, "StartRefresh", (o) =>
            {
                this.OrderListview.IsRefreshing = true;

            });

            // When a view-model refresh ends, the map pins are redrawn as well if the map
            // underline is visible.
            MessagingCenter.Subscribe<OpenOrderPageViewModel>(this, "EndRefresh", (o) =>
            {
                this.OrderListview.IsRefreshing = false;
                if (MapBoxView.IsVisible)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await mapPlotAllPoints(); // refresh map pois
                    });
                }
            });
        }

        //OrdersButton click event
        async void OrdersButton_Clicked(object sender, EventArgs e)
        {
            // The Orders, Stops and Locations tabs all show the same OrderListview, hide the
            // drag-and-drop list and the map, and recolour the tabs. Each then asks the view model
            // to rebuild the list in its own grouping. The view changes before the await, so it
            // switches even if the view-model call throws.
            try
            {
                OrderListview.IsVisible = true;
                DragAndDropOrderListview.IsVisible = false;
                MapLayout.IsVisible = false;

                OrdersStack.BackgroundColor = EnableStackColor;
                OrdersButton.TextColor = EnableButtonTextColor;
                OrdersBoxview.Color = EnableBoxviewColor;

                StopsStack.BackgroundColor = MapStack.BackgroundColor = LocationsStack.BackgroundColor = DisableStackColor;
                StopsButton.TextColor = MapButton.TextColor = LocationsButton.TextColor = DisableButtonTextColor;
                StopsBoxView.Color = MapBoxView.Color = LocationBoxView.Color = DisableBoxviewColor;

                await viewModel.OrdersFunction();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "OrdersClicked", "OK");
            }
        }

        //StopsButton click event
        async void StopsButton_Clicked(object sender, EventArgs e)
        {
            // Same pattern as the Orders tab, ending with the view model's stops grouping.
            try
            {
                OrderListview.IsVisible = true;
                DragAndDropOrderListview.IsVisible = false;
                MapLayout.IsVisible = false;

                StopsStack.BackgroundColor = EnableStackColor;
                StopsButton.TextColor = EnableButtonTextColor;
                StopsBoxView.Color = EnableBoxviewColor;

                OrdersStack.BackgroundColor = MapStack.BackgroundColor = LocationsStack.BackgroundColor = DisableStackColor;
                OrdersButton.TextColor = MapButton.TextColor = LocationsButton.TextColor = DisableButtonTextColor;
                OrdersBoxview.Color = MapBoxView.Color = LocationBoxView.Color = DisableBoxviewColor;

                await viewModel.StopsFunction();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "StopsClicked", "OK");
            }
        }

        /// <summary>
        /// Saves the order the user dragged into. It walks RearrangeList from top to bottom and
        /// numbers the pick and drop items 1, 2, 3 and so on. The numbers are written to the
        /// matching OrderData row and OrderStopData rows, and the list is then reloaded with
        /// DownloadResequence. Example: [pick A, item with empty KeyValue, drop B] gives A sequence
        /// 1 and B sequence 2.
        /// </summary>
        async void SaveChanges_Handle_Clicked(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading();
            try
            {
                var melsaTixDatabase = MelsaTixDatabase.Instance;
                var sqliteConnection = melsaTixDatabase.Database;
                int sequence = 0;

                for (int a = 0; a < viewModel.RearrangeList.Count; a++)
                {
                    var manitem = viewModel.RearrangeList[a];
                    // Items without a key are skipped and use up no number.
                    if (!string.IsNullOrEmpty(manitem.KeyValue))
                    {
                        // The counter rises only for pick or drop items, so other rows never leave
                        // gaps in the numbering.
                        if (manitem.IsPick || manitem.IsDrop)
                        {
                            sequence++;
                            manitem.Sequence = sequence;
                            // A missing order row is skipped, but the stop rows below are still
                            // updated.
                            var parent = await sqliteConnection
                                    .Table<OrderData>()
                                    .Where(x => x.OrderNumber == manitem.KeyValue)
                                    .FirstOrDefaultAsync();

                            if (parent != null)
                            {
                                parent.Sequence = sequence;
                                await sqliteConnection.UpdateAsync(parent);
                            }

                            var items = await  sqliteConnection
                                    .Table<OrderStopData>()
                                    .Where(x => x.OrderNumber == manitem.KeyValue)
                                    .ToListAsync();

                            // For a pick item, both branches give every stop row of the order the
                            // new number. For a drop item, only rows of type "D" get it. Every row
                            // is written back either way.
                            foreach (var item in items)
                            {
                                if (manitem.IsPick)
                                {
                                    if (item.Type == "P")
                                    {
                                        item.Sequence = sequence;
                                    }
                                    else
                                    {
                                        item.Sequence = sequence;
                                    }

                                }
                                else if (manitem.IsDrop)
                                {
                                    if (item.Type == "D")
                                    {
                                        item.Sequence = sequence;
                                    }
                                }
                                await sqliteConnection.UpdateAsync(item);
                            }
                        }

                    }
                }

                // now that we have updated the data, call  if we retrieve a new manifest
                // it will overwrite the sequences :(
            viewModel.UpdateOrderList(await viewModel.GetManifest(ManifestDownLoadTask.DownloadResequence));
            }
            catch (Exception ex)
            {
                // Shows the full exception text. The lines after the catch still restore the
                // normal list and hide the loading indicator whether or not saving worked.
                UserDialogs.Instance.Alert(ex.ToString(), "Error", "OK");
            }

            OrderListview.IsVisible = true;
            DragAndDropOrderListview.IsVisible = false;
            UserDialogs.Instance.HideLoading();

        }

        //LocationsButton click event
        async void LocationsButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                OrderListview.IsVisible = true;
                DragAndDropOrderListview.IsVisible = false;
                MapLayout.IsVisible = false;

                LocationsStack.BackgroundColor = EnableStackColor;
                LocationsButton.TextColor = EnableButtonTextColor;
                LocationBoxView.Color = EnableBoxviewColor;

                OrdersStack.BackgroundColor = MapStack.BackgroundColor = StopsStack.BackgroundColor = DisableStackColor;
                OrdersButton.TextColor = MapButton.TextColor = StopsButton.TextColor = DisableButtonTextColor;
                OrdersBoxview.Color = MapBoxView.Color = StopsBoxView.Color = DisableBoxviewColor;

                await viewModel.LocationsFunction();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "LocationsClicked", "OK");
            }
        }

        //MapButton click event
        async void MapButton_Clicked(object sender, EventArgs e)
        {
            // Moves to a pool thread and at once returns to the main thread through
            // InvokeOnMainThreadAsync. The handler waits for all of that main-thread work to
            // finish.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            try
                            {
                                //This is crashes if we call this here unless we use the Device call
                                System.Console.WriteLine("ListDragAndDrop calling GetManifest to display Maps");
                                // The result is not used; the plot below reads
                                // viewModel.OrdersList.
                                await OrderService.Instance.GetManifest(ManifestType.Order, ManifestDownLoadTask.DonwnloadNone);

                                // The map replaces both lists, and the Map tab becomes the active
                                // colour.
                                OrderListview.IsVisible = false;
                                DragAndDropOrderListview.IsVisible = false;
                                MapLayout.IsVisible = true;

                                MapStack.BackgroundColor = EnableStackColor;
                                MapButton.TextColor = EnableButtonTextColor;
                                MapBoxView.Color = EnableBoxviewColor;

                                OrdersStack.BackgroundColor = LocationsStack.BackgroundColor = StopsStack.BackgroundColor = DisableStackColor;
                                OrdersButton.TextColor = LocationsButton.TextColor = StopsButton.TextColor = DisableButtonTextColor;
                                OrdersBoxview.Color = LocationBoxView.Color = StopsBoxView.Color = DisableBoxviewColor;

                                await mapPlotAllPoints();
                            }
                            catch (Exception ex)
                            {
                                UserDialogs.Instance.Alert(ex.Message, "Map", "OK");
                            }
                        });
            });

        }

        async void Pin_Clicked(object sender, EventArgs e)
        {
            // Order number comes from the pin's Address, which mapPlotAllPoints filled from the
            // item's KeyValue.
            Pin pin = sender as Pin;
            string orderNumber = pin.Address;
            var order = await OrderService.Instance.GetOrder(orderNumber);

            // If no order is found for that number, the tap does nothing.
            if (order != null)
            {
                // The body lists the order number with the scheduled time in 24-hour HH:mm, then
                // the location name, the trimmed address lines and the city.
                var message = $"{order.OrderNumber} {order.MainLocation.ScheduledTime.ToString("HH:mm")}{Environment.NewLine}" +
                    $"{order.MainLocation.Name}{Environment.NewLine}" +
                    $"{ order.MainLocation.Addr1.Trim()} { order.MainLocation.Addr2.Trim()} {Environment.NewLine}" +
                    $"{order.MainLocation.City.Trim()}";

                // DisplayAlert returns true for the accept button, "Open Order". The continuation
                // is not tied to the main thread, so the navigation is posted back to it.
                await DisplayAlert("Order: " + orderNumber, message, "Open Order", "Close").ContinueWith((task) =>
            {
                if (task.Result == true)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await this.Navigation.PushAsync(new MelsaTix.ViewPages.OrderPages.OrderDetailPage(order));
                    });
                }

            });
            }
        }

        #region AlternateView

        //Buttons on the Default View click event
        void SearchImageDefault_Tapped(object sender, EventArgs e)
        {
            // Replaces the default toolbar with the alternate view holding the stop-filter picker.
            AlternateView.IsVisible = true;
            DefaultView.IsVisible = false;
        }

        void SortImageDefault_Tapped(object sender, EventArgs e)
        {
            // A new popup is built on every tap, and its SortChanged handler passes the chosen
            // order to the view model.
            var popUp = new OrderPages.SortPopupPage();
            popUp.SortChanged += (o, os) =>
            {
                this.viewModel.ChangeSort(os.SortOrder);
            };
            PopupNavigation.Instance.PushAsync(popUp);
        }

        void MoreImageDefault_Tapped(object sender, EventArgs e)
        {
            //if control is already visible
            if (MoreOptionPopup.IsVisible)
            {
                MoreOptionPopup.IsVisible = false;
                return;
            }
            else
            {
                MoreOptionPopup.IsVisible = true;
            }
        }


        //Buttons on the Alternate View click event
        async void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Converts the picker's text to a stop filter. "Unaccepted", "Picks" and "Drops" keep
            // the alternate view open. Any other text returns to the default view and shows all
            // stops.
            string selectedItem = ((sender as Picker).SelectedItem).ToString();

            switch (selectedItem)
            {
                case "Unaccepted":
                    await viewModel.FilterManifestStopFilter(ManifestViewStop.Unaccepted);
                    break;
                case "Picks":
                    await viewModel.FilterManifestStopFilter(ManifestViewStop.Picks);
                    break;
                case "Drops":
                    await viewModel.FilterManifestStopFilter(ManifestViewStop.Drops);
                    break;
                default:
                    AlternateView.IsVisible = false;
                    DefaultView.IsVisible = true;
                    await viewModel.FilterManifestStopFilter(ManifestViewStop.All);
                    break;
            }

            // Only logs whether the handler finished on the main thread.
            if (MainThread.IsMainThread)
            {
                Console.WriteLine("Main Thread");
            }
        }

        void MoreImageAlternate_Tapped(object sender, EventArgs e)
        {
            //if control is already visible
            if (MoreOptionPopup.IsVisible)
            {
                MoreOptionPopup.IsVisible = false;
                return;
            }
            else
            {
                MoreOptionPopup.IsVisible = true;
            }
        }
        #endregion

        #region SearchBar
        //Search Bar
        async void AcceptAll_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The options popup is hidden even if showing the prompt throws.
                await PopupNavigation.Instance.PushAsync(new OrderPages.OrderAcceptAllPromptPage());
            }
            finally
            {
                MoreOptionPopup.IsVisible = false;
            }
        }

        /// <summary>
        /// Separates scanner bursts from typing. Going from empty to non-empty only records the
        /// time, so the first character starts no search. On the next change, if fewer than 100 ms
        /// have passed since that first character, scanner mode starts. Otherwise the text is
        /// searched. Going from non-empty to empty searches with the empty text to clear the
        /// filter.
        /// </summary>
        async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Console.WriteLine("***" + e.NewTextValue);

                if (String.IsNullOrEmpty(e.OldTextValue) && !String.IsNullOrEmpty(e.NewTextValue))
                {
                    lastTextChanged = DateTime.Now;
                    //Do not process the search box if empty and they are backspacing or scanning
                    return;
                }

                if (!String.IsNullOrEmpty(e.OldTextValue) && !String.IsNullOrEmpty(e.NewTextValue))
                {
                    // While scanner mode is active, later keystrokes in the burst are ignored
                    // until the timer fires.
                    if (!isScanner)
                    {
                        //is scanner?
                        if ((DateTime.Now - lastTextChanged).TotalMilliseconds < 100)
                        {
                            // Example: a scanner types "1" and then "12" 20 ms later, so scanner
                            // mode starts. A person typing the second character 300 ms later gets
                            // SearchFilter("12") instead.
                            Console.WriteLine("*** IS SCANNER");
                            isScanner = true;
                            // After one second the whole scanned text is taken and the box is
                            // cleared. Clearing fires TextChanged from non-empty to empty, which
                            // runs SearchFilter with the empty text. The scan is processed in the
                            // background and opens the order's detail page if a match is returned.
                            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                            {
                                isScanner = false;
                                var process = searchBar.Text;
                                searchBar.Text = "";
                                Console.WriteLine("*** Process: " + process);

                                Task.Run(async () =>
                                {
                                   var result = await viewModel.ProcessScan(process);
                                   if (result.NavigateTo != null)
                                   {
                                       Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                       {
                                           Console.WriteLine("*** Launching Order Details");
                                           await this.Navigation.PushAsync(new MelsaTix.ViewPages.OrderPages.OrderDetailPage(result.NavigateTo));
                                       });
                                   }
                                });
                                
                                // Returning false makes the timer fire only once per burst.
                                return false;
                            });
                        }

                        // Checked again because the branch above may have just turned scanner mode
                        // on.
                        if (!isScanner)
                        {
                            await viewModel.SearchFilter(e.NewTextValue);
                        }
                    }
                }
                else if (String.IsNullOrEmpty(e.NewTextValue) && !String.IsNullOrEmpty(e.OldTextValue))
                {
                    await viewModel.SearchFilter(e.NewTextValue);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"***{ex.ToString()}");
            }
        }

        //More Popup
        async void OptimizeOrder_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Asks for an optimised manifest and shows the list spinner until it arrives. The
                // spinner is also reset if an error occurs.
                MoreOptionPopup.IsVisible = false;

                OrderListview.IsRefreshing = true;
                var orderList = await this.viewModel.GetManifest(ManifestDownLoadTask.DownloadOptimize);
                this.viewModel.UpdateOrderList(orderList);
                OrderListview.IsRefreshing = false;
            }
            catch (Exception ex)
            {
                OrderListview.IsRefreshing = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Unhandled Exception");
            }
        }

        // More Popup
        async void ResetToDefault_Clicked(object sender, EventArgs e)
        {
            // Restores the default view by rebuilding the page state and view model. LastRefreshed
            // is carried over from the old view model, and the manifest is reloaded without
            // downloading.
            try
            {
                UserDialogs.Instance.ShowLoading();

                var lastRefreshed = viewModel.LastRefreshed;
                SetupPage();
                viewModel.LastRefreshed = lastRefreshed;

                // if last refreshed was empty (because db isn't populated)
                // then we need to download the manifest now
                var orderList = await this.viewModel.GetManifest(
                ManifestDownLoadTask.DonwnloadNone
                );

                this.viewModel.UpdateOrderList(orderList);
                MoreOptionPopup.IsVisible = false;
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                MoreOptionPopup.IsVisible = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Unhandled Exception");
            }
        }

        async void HandsFree_Clicked(object sender, EventArgs e)
        {
            // A dismissed sheet returns null, which is treated as "Cancel". Cancel matches no
            // branch but still writes the unchanged setting back and closes the popup.
            var result = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Set Hands Free To: ", "Cancel", "", "Always On", "When Driving", "Off", "Test") ?? "Cancel";
            if (result.Equals("Always On"))
            {
                handsFree = HandsFreeSetting.AlwaysOn;
                LabelHandsFree.Text = "Set HandsFree (Currently Always On)";
            }
            else if (result.Equals("When Driving"))
            {
                handsFree = HandsFreeSetting.WhenDriving;
                LabelHandsFree.Text = "Set HandsFree (Currently When Driving)";
            }
            else if (result.Equals("Off"))
            {
                handsFree = HandsFreeSetting.Off;
                LabelHandsFree.Text = "Set HandsFree (Currently Off)";
            }
            else if (result.Equals("Test"))
            {
                // A test is refused while a spoken batch is in progress, and also when recognition
                // is unavailable.
                if (this.speechHandler.InProgress)
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync("Cannot test while hands free is in progress", "No Testing", "OK");
                    return;
                }

                if (!this.speechHandler.IsSpeechRecognitionSupported)
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync("Speech Recognition is Not Supported or Permissions was Denied", "No Speech", "OK");
                    return;
                }

                // otherwise start
                speechHandler.StartSpeechTest();
            }

            // Stores the choice in the shared settings. The HANDSFREE handler uses the page field,
            // so the change applies to the next batch at once.
            DraviLin.Services.LoginService.Instance.Settings.HandsFree = handsFree;
            MoreOptionPopup.IsVisible = false;
        }

        void Close_Clicked(object sender, EventArgs e)
        {
            MoreOptionPopup.IsVisible = false;
        }

        void Button_Clicked_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Driver filter event
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        async void FilterDriver_Clicked(object sender, EventArgs e)
        {
            // Closes the popup and returns to the default view before asking. "Cancel" leaves the
            // driver filter unchanged.
            MoreOptionPopup.IsVisible = false;
            AlternateView.IsVisible = false;
            DefaultView.IsVisible = true;

            var result = await DisplayActionSheet("Filter Driver To Display: ", "Cancel", "", "Primary Only", "Secondary Only", "Both") ?? "Cancel";
            if (result.Equals("Primary Only"))
            {
                await viewModel.DriverFilter(ViewDriver.Primary);
            }
            else if (result.Equals("Secondary Only"))
            {
                await viewModel.DriverFilter(ViewDriver.Secondary);
            }

            else if (result.Equals("Both"))
            {
                await viewModel.DriverFilter(ViewDriver.Both);
            }
        }

        async void LabelFilterStops_Clicked(object sender, EventArgs e)
        {
            // Closes the popup and returns to the default view before asking. "Cancel" leaves the
            // stop filter unchanged.
            MoreOptionPopup.IsVisible = false;
            AlternateView.IsVisible = false;
            DefaultView.IsVisible = true;

            var result = await DisplayActionSheet("View Only: ", "Cancel", "", "All Stops", "Unaccepted", "Picks", "Drops") ?? "Cancel";
            if (result.Equals("All Stops"))
            {
                await viewModel.FilterManifestStopFilter(ManifestViewStop.All);
            }
            else if (result.Equals("Unaccepted"))
            {
                await viewModel.FilterManifestStopFilter(ManifestViewStop.Unaccepted);
            }

            else if (result.Equals("Picks"))
            {
                await viewModel.FilterManifestStopFilter(ManifestViewStop.Picks);
            }

            else if (result.Equals("Drops"))
            {
                await viewModel.FilterManifestStopFilter(ManifestViewStop.Drops);
            }
        }

        async void OrderListview_Refreshing(object sender, EventArgs e)
        {
            try
            {
                // Reloads only while the normal list is showing, using a refresh download. On
                // error the spinner is stopped and the message is shown.
                if (OrderListview.IsVisible)
                {
                    OrderListview.IsRefreshing = true;
                    var orderList = await this.viewModel.GetManifest(ManifestDownLoadTask.DownloadRefresh);
                    this.viewModel.UpdateOrderList(orderList);
                    OrderListview.IsRefreshing = false;
                }
            }
            catch (Exception ex)
            {
                OrderListview.IsRefreshing = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Refresh Error");
            }
        }
        #endregion

        /// <summary>
        /// Speaks batches of hands-free notifications and acts on the voice replies. Messages
        /// already handled are kept so they are not spoken twice. A SpeechCommand speaks one batch
        /// at a time: each recognised reply is passed to it, and afterwards the handler listens
        /// again, speaks the next message, or ends the batch by clearing commandHandler.
        /// </summary>
        class SpeechHandler
        {
            /// <summary>
            /// Platform speech listener fetched from DependencyService as the global instance.
            /// </summary>
            MelsaTix.DependencyService.ISpeechListener speechListener;

            /// <summary>
            /// While true, the next recognition result is shown in an alert instead of being
            /// treated as a command. An incoming batch clears it.
            /// </summary>
            bool conductingSpeechTest = false;
            public DateTime queueStarted;
            Queue<NotificationMessage> processQueue = new Queue<NotificationMessage>();
            /// <summary>
            /// Messages already acted on. Incoming messages are matched against it by Message text,
            /// ignoring case. Entries are only added, never removed.
            /// </summary>
            List<NotificationMessage> processList = new List<NotificationMessage>();
            /// <summary>
            /// Not null while a batch is being spoken and listened to. InProgress and the branches
            /// in ProcessQueue depend on it.
            /// </summary>
            SpeechCommand commandHandler = null;

            /// <summary>
            /// HandsFree_Clicked uses this to refuse a speech test while a batch is running.
            /// </summary>
            public bool InProgress => commandHandler != null;

            public bool IsSpeechRecognitionSupported => speechListener.IsSpeechRecognitionSupported;

            public SpeechHandler()
            {
                // The result handler is attached right after the lookup.
                speechListener = Xamarin.Forms.DependencyService.Get<MelsaTix.DependencyService.ISpeechListener>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);
                RegisterListener();
            }

            /// <summary>
            /// First removes from the caller's list every message already in processList; for
            /// example, "Order 5 Ready" is dropped if "order 5 ready" was handled before. If no
            /// batch is running, all remaining messages start a new batch: the first is spoken and
            /// listening begins. If a batch is running, only messages that are not new-order
            /// notifications are added to it.
            /// </summary>
            public async Task ProcessQueue(List<NotificationMessage> notifications)
            {
                try
                {
                    // Any incoming batch cancels a speech test that is still waiting for its
                    // result.
                    conductingSpeechTest = false;

                    //if item has already been processed, remove from queue

                    foreach (var n in notifications.ToList())
                    {
                        // The loop runs over a copy, so removing entries from notifications inside
                        // it is allowed.
                        if (processList.Any(x => x.Message.Equals(n.Message, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            notifications.Remove(n);
                        }
                    }

                    if (notifications.Count > 0)
                    {
                        //Create if we aren't already processing a queue
                        if (commandHandler == null)
                        {
                            // The batch is told whether recognition is supported when it is built.
                            commandHandler = new SpeechCommand(notifications, speechListener.IsSpeechRecognitionSupported); //This processes a list of messages

                            // Listening starts only after the first message has been spoken.
                            await commandHandler.SayFirstMessage();  //Say first message
                                                                     // Start Speech Recognition

                            speechListener.StartListening();
                        }
                        else //we are processing so just add new items to queue to be processed
                        {
                            // New-order notifications that arrive during a running batch are not
                            // queued.
                            commandHandler.TryEnqueue(notifications.Where(x => x.IsNewOrderNotification == false).ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"handleHandsFree: {ex.ToString()}");
                    //Don't do anything.
                }
            }

            /// <summary>
            /// Marks the next recognition result as a test, so handsFreeResultAsync shows it in an
            /// alert.
            /// </summary>
            public void StartSpeechTest()
            {
                conductingSpeechTest = true;
                speechListener.StartListening();
            }

            public void RegisterListener()
            {
                // The result handler is attached only when recognition is supported. Otherwise
                // only a log line is written and replies never arrive.
                if (speechListener != null && speechListener.IsSpeechRecognitionSupported)
                {
                    speechListener.GotResults += handsFreeResult;
                }
                else
                {
                    Console.WriteLine($"SpeechListener: callback not set.   speechListender null? {speechListener == null} SpeechSupported? {speechListener.IsSpeechRecognitionSupported }");
                }
            }

            public void UnregisterListener()
            {
                speechListener.GotResults -= handsFreeResult;
            }

            /// <summary>
            /// Returns to the listener right away and does the work on a pool thread. That is why
            /// later StartListening calls are posted back to the main thread.
            /// </summary>
            private void handsFreeResult(object sender, string results)
            {
                Task.Run(async () =>
                {
                    await handsFreeResultAsync(results);
                });
            }

            private async Task handsFreeResultAsync(string results)
            {
                Console.WriteLine($"SpeechListener handsFreeResult: {(results ?? ("null"))}");

                try
                {
                    // Lowercased before it is handed on, while a null result stays null.
                    results = results?.ToLower();
                    if (conductingSpeechTest)
                    {
                        conductingSpeechTest = false;
                        await UserDialogs.Instance.AlertAsync(results, "Speech Test");
                    }
                    else
                    {
                        if (this.commandHandler == null)
                        {
                            Console.WriteLine("HandsFree ... speech command handler is null.  ");
                        }
                        else
                        {
                            Console.WriteLine($"HandsFree ...calling ProcessCommand on: {results}");

                            var result = await commandHandler.ProcessCommand(results);
                            Console.WriteLine($"HandsFree ...ProcessCommand Result: {result}"); 
                            // Records what the command said to treat as handled. ProcessCurrent
                            // records only the current message. ProcessAll and ProcessOrders
                            // record the messages dequeued for them. Any other result records
                            // nothing.
                            if (result == SpeechProcessResult.ProcessCurrent)
                            {
                                Console.WriteLine($"HandsFree: Processed: Message {commandHandler.CurrentMessage.Message} Order {commandHandler.CurrentMessage.OrderNumber}");
                                processList.Add(commandHandler.CurrentMessage);
                            }
                            else if (result == SpeechProcessResult.ProcessAll)
                            {
                                foreach (var m in commandHandler.DequeueAll())
                                {
                                    lock (processList)
                                    {
                                        Console.WriteLine($"HandsFree: Processed: Message {m.Message} Order {m.OrderNumber}");
                                        processList.Add(m);
                                    }
                                }
                            }
                            else if (result == SpeechProcessResult.ProcessOrders)
                            {
                                foreach (var m in commandHandler.DequeueOrders())
                                {
                                    lock (processList)
                                    {
                                        Console.WriteLine($"HandsFree: Processed: Message {m.Message} Order {m.OrderNumber}");
                                        processList.Add(m);
                                    }
                                }
                            }

                            // Decides what happens next. If the command awaits more input,
                            // listening starts again. If messages remain, the next one is spoken
                            // and listening restarts if that worked. In every other case the batch
                            // ends, so the next HANDSFREE batch starts a new SpeechCommand.
                            if (commandHandler.AwaitingFurtherCommands)
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    //If we are awaiting commands, restart listening...
                                    speechListener?.StartListening();
                                });
                            }
                            else if (commandHandler.HasMoreItems)
                            {
                                //Say the next item in the queue
                                if(await commandHandler.SayNextMessage())
                                {
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        //start he listener again if success
                                        speechListener.StartListening();
                                    });
                                }
                                else
                                {
                                    // Speaking the next message failed, so the batch is ended
                                    // here.
                                    this.commandHandler = null;
                                }
                            }
                            else
                            {
                                //We processed all.
                                this.commandHandler = null;

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"HandsFree Exception: {ex.ToString()}");
                }
            }
        }
    }
}
