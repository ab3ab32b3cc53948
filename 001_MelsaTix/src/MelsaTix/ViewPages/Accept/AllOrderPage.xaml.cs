/*
 * Drives a tabbed order screen backed by a single OpenOrderPageViewModel. Each tab handler
 * recolours the four tab headers and then asks the view model to regroup its list. The Map tab
 * instead hides the list and drops a pin for every located order. A search box both filters the
 * list and tells keyboard typing from a hardware scanner by timing. Scanner hooks and the "NEW"
 * message subscription are set up in OnAppearing and torn down in OnDisappearing, so they stay
 * active only while the page is shown.
 */
using MelsaTix.CustomControl;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Acr.UserDialogs;
using Rg.Plugins.Popup.Extensions;
using MelsaTix.ViewModel;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Color = Xamarin.Forms.Color;
using System.Runtime.CompilerServices;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class AllOrderPage : ContentPage, IManifestPage
    {
        /// <summary>
        /// Created once in SetupPage and shared by every handler; ResetToDefault calls SetupPage
        /// again but keeps this same instance.
        /// </summary>
        private OpenOrderPageViewModel viewModel;
        private bool StopsTapped;
        private bool LocationsTapped;
        private bool MapTapped;
        private bool OrdersTapped = true;
        /// <summary>
        /// True from scanner detection until the one-second timer fires; while set, further text
        /// changes are not filtered.
        /// </summary>
        private bool isScanner = false;
        /// <summary>
        /// Time of the first character entered into an empty search box; later changes are measured
        /// against it to spot scanner-speed input.
        /// </summary>
        private DateTime lastTextChanged;

        /// <summary>
        /// The "Enable" colours are the "Disable" colours swapped, so the selected tab shows light
        /// text on a dark background and the others the reverse.
        /// </summary>
        private Color EnableStackColor = Xamarin.Forms.Color.FromHex("#1a5280");
        private Color EnableButtonTextColor = Xamarin.Forms.Color.FromHex("#ffffff");
        private Color EnableBoxviewColor = Xamarin.Forms.Color.FromHex("#ffffff");
        private Color DisableStackColor = Xamarin.Forms.Color.FromHex("#ffffff");
        private Color DisableButtonTextColor = Xamarin.Forms.Color.FromHex("#1a5280");
        private Color DisableBoxviewColor = Xamarin.Forms.Color.FromHex("#1a5280");

        public AllOrderPage()
        {
            InitializeComponent();
            SetupPage();
        }

        /// <summary>
        /// Puts the page in its default state: list shown, map hidden, search bar and options popup
        /// closed, and the Orders tab highlighted.
        /// </summary>
        private void SetupPage()
        {
            if (viewModel == null)
                BindingContext = viewModel = new OpenOrderPageViewModel();

            OrderListview.IsVisible = true;
            MyMap.IsVisible = false;

            AlternateView.IsVisible = false;
            DefaultView.IsVisible = true;
            MoreOptionPopup.IsVisible = false;

            //orderid stack start
            OrdersStack.BackgroundColor = EnableStackColor;
            OrdersButton.TextColor = EnableButtonTextColor;
            OrdersBoxview.Color = EnableBoxviewColor;
            //stops stack
            StopsStack.BackgroundColor = LocationsStack.BackgroundColor = MapStack.BackgroundColor = DisableStackColor;
            StopsButton.TextColor = LocationsButton.TextColor = MapButton.TextColor = DisableButtonTextColor;
            StopsBoxView.Color = LocationBoxView.Color = MapBoxView.Color = DisableBoxviewColor;
        }

        /// <summary>
        /// Lets the view model decide whether a download is needed; the status-change variant below
        /// passes DonwnloadNone instead.
        /// </summary>
        public async Task RefreshManifest()
        {
            await viewModel.GetManifest(ManifestDownLoadTask.DownloadIfNeeded);
        }


        public async Task RefreshManifestStatusChange()
        {
            await viewModel.GetManifest(ManifestDownLoadTask.DonwnloadNone);
        }


        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        protected override void OnDisappearing()
        {
            // Paired with ScannerSetup in OnAppearing, so scanner input is handled only while this
            // page is on screen.
            viewModel.ScannerRelease();
            // Removing the subscription here keeps each reappearance from adding a second "NEW"
            // handler.
            MessagingCenter.Unsubscribe<DraviLin.Model.NotificationMessage>(this, "NEW");
        }

        protected override void OnAppearing()
        {
            viewModel.ScannerSetup();
            MessagingCenter.Instance.Subscribe<DraviLin.Model.NotificationMessage>(this, "NEW", message =>
            {
                // Null messages are ignored, so only real notifications reach the view model.
                if (message != null)
                {
                    viewModel.SubscribeHandleNewTextMessage(message);
                }
            });            
        }

        //orderid 
        private async void OrdersButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Every tab handler shows the loading overlay first and hides it on both the
                // success and the exception path, so a failure cannot leave the spinner up.
                UserDialogs.Instance.ShowLoading();
                OrderListview.IsVisible = true;
                MyMap.IsVisible = false;


                OrdersStack.BackgroundColor = EnableStackColor;
                OrdersButton.TextColor = EnableButtonTextColor;
                OrdersBoxview.Color = EnableBoxviewColor;

                StopsStack.BackgroundColor = LocationsStack.BackgroundColor = MapStack.BackgroundColor = DisableStackColor;
                StopsButton.TextColor = LocationsButton.TextColor = MapButton.TextColor = DisableButtonTextColor;
                StopsBoxView.Color = LocationBoxView.Color = MapBoxView.Color = DisableBoxviewColor;

                // Each list tab only changes the highlight and calls its own view model method to
                // regroup the same list.
                await viewModel.OrdersFunction();

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exception.Message, "OrdersClicked", "OK");
            }
        }

        //stops
        private async void StopsButton_Clicked(object sender, EventArgs e)
        {
            try
            {


                UserDialogs.Instance.ShowLoading();

                OrderListview.IsVisible = true;
                MyMap.IsVisible = false;

                StopsStack.BackgroundColor = EnableStackColor;
                StopsButton.TextColor = EnableButtonTextColor;
                StopsBoxView.Color = EnableBoxviewColor;

                OrdersStack.BackgroundColor = LocationsStack.BackgroundColor = MapStack.BackgroundColor = DisableStackColor;
                OrdersButton.TextColor = LocationsButton.TextColor = MapButton.TextColor = DisableButtonTextColor;
                OrdersBoxview.Color = LocationBoxView.Color = MapBoxView.Color = DisableBoxviewColor;


                await viewModel.StopsFunction();

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exception.Message, "StopsClicked", "OK");
            }
        }

        //location
        private async void LocationsButton_Clicked(object sender, EventArgs e)
        {
            try
            {

                UserDialogs.Instance.ShowLoading();

                OrderListview.IsVisible = true;
                MyMap.IsVisible = false;

                LocationsStack.BackgroundColor = EnableStackColor;
                LocationsButton.TextColor = EnableButtonTextColor;
                LocationBoxView.Color = EnableBoxviewColor;

                OrdersStack.BackgroundColor = StopsStack.BackgroundColor = MapStack.BackgroundColor = DisableStackColor;
                OrdersButton.TextColor = StopsButton.TextColor = MapButton.TextColor = DisableButtonTextColor;
                OrdersBoxview.Color = StopsBoxView.Color = MapBoxView.Color = DisableBoxviewColor;

                await viewModel.LocationsFunction();

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exception.Message, "LocationsClicked", "OK");
            }
        }

        //map
        private async void MapButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                UserDialogs.Instance.ShowLoading();

                System.Console.WriteLine("AllOrderPage calling GetManifest to display Maps");
                // The manifest is requested again with DonwnloadNone before the pins are built
                // from viewModel.OrdersList.
                await OrderService.Instance.GetManifest(ManifestType.Order, ManifestDownLoadTask.DonwnloadNone);

                // Fixed fallback centre used when LocationService has no last known location.
                double MyLat = 45.030269;
                double MyLng = -93.187507;


                OrderListview.IsVisible = false;
                MyMap.IsVisible = true;

                MapStack.BackgroundColor = EnableStackColor;
                MapButton.TextColor = EnableButtonTextColor;
                MapBoxView.Color = EnableBoxviewColor;

                OrdersStack.BackgroundColor = LocationsStack.BackgroundColor = StopsStack.BackgroundColor = DisableStackColor;
                OrdersButton.TextColor = LocationsButton.TextColor = StopsButton.TextColor = DisableButtonTextColor;
                OrdersBoxview.Color = LocationBoxView.Color = StopsBoxView.Color = DisableBoxviewColor;

                GeoLocation currLatLng = DraviLin.Services.LocationService.Instance.LastLocation;
                Xamarin.Forms.Maps.Position myposition;
                if (currLatLng != null)
                {
                    myposition = new Position((double)currLatLng.Latitude, (double)currLatLng.Longitude);
                }
                else
                {
                    myposition = new Position(MyLat, MyLng);
                }

                // Copies the chosen centre into a GeoLocation so DistanceTo can measure miles from
                // it to each order.
                GeoLocation myPoint = new GeoLocation()
                {
                    Latitude = (decimal)myposition.Latitude,
                    Longitude = (decimal)myposition.Longitude,
                    ContractorId = ""
                };

                Position ordersUL = myposition;
                int ordersCount = 0;
                decimal distance = 0;
                foreach (IManifestItem order in viewModel.OrdersList)
                {
                    // Orders with a latitude of zero are treated as unlocated; they get no pin and
                    // do not count toward the zoom distance.
                    if (order.Latitude != 0)
                    {

                        // Keeps the largest distance seen, so the map zoom covers the farthest
                        // located order.
                        decimal distanceFrom = myPoint.DistanceTo(order.Latitude, order.Longitude, "Miles");
                        if (distanceFrom > distance)
                        {
                            distance = distanceFrom;
                        }

                        ordersCount += 1;

                        Position orderPosition = new Position((double)order.Latitude, (double)order.Longitude);
                        if (orderPosition.Latitude > ordersUL.Latitude || orderPosition.Longitude < ordersUL.Longitude)
                        {
                            ordersUL = orderPosition;
                        }

                        // The pin's Address holds the order's KeyValue, which Pin_Clicked passes
                        // to GetOrder as the order number.
                        Pin orderPin = new Pin
                        {
                            Position = orderPosition,
                            Type = PinType.Place,
                            Label = $"{order.Sequence} {order.ManifestLine1} {order.ManifestStopTime}",
                            Address = order.KeyValue
                        };

                        orderPin.Clicked += Pin_Clicked;
                        MyMap.Pins.Add(orderPin);

                    }
                }

                // The radius is the farthest order's distance plus half again; for example, a
                // farthest order 4 miles away gives a 6-mile radius. With no located orders the
                // distance stays 0 and the radius is zero.
                var searchRange = Convert.ToDouble(distance * 1.5M);
                MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(myposition, Distance.FromMiles(searchRange)));

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exception)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(exception.Message, "Map", "OK");
            }
        }

        //maps map
        private async void Pin_Clicked(object sender, EventArgs e)
        {
            Pin tapSender = sender as Pin;
            var orderNumber = tapSender.Address;
            string sfjob;

            // Fetches the full order by the key stored in the pin's Address; nothing is shown if
            // no order comes back.
            Order order = await OrderService.Instance.GetOrder(orderNumber);

            if (order != null)
            {
                // Builds the alert body in three lines: order number and scheduled time, location
                // name, then the trimmed address lines and the city.
                sfjob = order.OrderNumber + " " + order.MainLocation.ScheduledTime.ToString("HH:mm") + Environment.NewLine + order.MainLocation.Name + Environment.NewLine + order.MainLocation.Addr1.Trim() + " " + order.MainLocation.Addr2.Trim() + " " + Environment.NewLine + order.MainLocation.City.Trim();

                // DisplayAlert returns true for "Open Order". ContinueWith does not run on the UI
                // thread by default, so the navigation is marshalled back with
                // BeginInvokeOnMainThread.
                await DisplayAlert($"Order: { orderNumber}", sfjob, "Open Order", "Close").ContinueWith(task =>
                {
                    if (task.Result)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PushAsync(new OrderDetailPage(order));
                        });
                    }
                });
            }
        }



        private void SearchImageDefault_Tapped(object sender, EventArgs e)
        {
            AlternateView.IsVisible = true;
            DefaultView.IsVisible = false;
        }

        private void SortImageDefault_Tapped(object sender, EventArgs e)
        {
            // A new popup is created on every tap; its SortChanged event passes the chosen sort
            // order to the view model.
            var sfsortpage = new SortPopupPage();

            sfsortpage.SortChanged += (o, os) =>
            {
                viewModel.ChangeSort(os.SortOrder);
            };

            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(sfsortpage);
        }

        private void MoreImageDefault_Tapped(object sender, EventArgs e)
        {
            // Toggles the options popup; MoreImageAlternate_Tapped does the same from the
            // search-mode header.
            if (MoreOptionPopup.IsVisible)
            {
                MoreOptionPopup.IsVisible = false;
            }
            else
            {
                MoreOptionPopup.IsVisible = true;
            }
        }

        private async void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = sender as Picker;
            // Maps the picker's displayed text to a stop filter. Any other text shows the whole
            // list and also closes the search bar by restoring the default header.
            switch (picker.SelectedItem.ToString())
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
        }

        private void MoreImageAlternate_Tapped(object sender, EventArgs e)
        {
            if (MoreOptionPopup.IsVisible)
            {
                MoreOptionPopup.IsVisible = false;
            }
            else
            {
                MoreOptionPopup.IsVisible = true;
            }
        }

        //accept all
        private async void AcceptAll_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The popup is closed in finally, so it hides whether or not the accept-all
                // download succeeds.
                await viewModel.GetManifest(ManifestDownLoadTask.DownloadAcceptAll);

            }
            finally
            {
                MoreOptionPopup.IsVisible = false;
            }
        }

        //search
        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                System.Console.WriteLine("***" + e.NewTextValue);
                // A first character typed into an empty box only records the time; no filter runs,
                // so a single character does not narrow the list.
                if (string.IsNullOrEmpty(e.OldTextValue) && !string.IsNullOrEmpty(e.NewTextValue))
                {
                    lastTextChanged = DateTime.Now;
                }
                else if (!string.IsNullOrEmpty(e.OldTextValue) && !string.IsNullOrEmpty(e.NewTextValue) && !isScanner)
                {
                    // Text that keeps arriving within 100 ms of the first character is treated as
                    // scanner input. For example, a second character at 40 ms counts as a scan,
                    // while one at 250 ms is treated as typing and filters the list.
                    if ((DateTime.Now - lastTextChanged).TotalMilliseconds < 100)
                    {
                        System.Console.WriteLine("*** IS SCANNER");
                        isScanner = true;
                        // Waits one second so the scanner can finish writing the whole code before
                        // the text is read.
                        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                        {
                            isScanner = false;
                            //Process Scanned Text
                            var toProcess = searchBar.Text;
                            //Clear Search Text
                            searchBar.Text = "";

                            // The scan runs off the UI thread; only the navigation to the matched
                            // order goes back to the main thread.
                            _ = Task.Run(async () =>
                              {
                                  {
                                      System.Console.WriteLine("*** Process: " +  toProcess);
                                      ProcessScanResult result = await viewModel.ProcessScan(toProcess);
                                      if (result.NavigateTo != null)
                                      {
                                          Device.BeginInvokeOnMainThread(async () =>
                                          {
                                              await Navigation.PushAsync(new OrderDetailPage(result.NavigateTo));
                                          });
                                      }
                                  }
                              });
                            // Returning false stops the timer after a single run.
                            return false;
                        });
                    }

                    // Also re-checked right after detection, so the partial scanned text is never
                    // used as a search filter.
                    if (!isScanner)
                    {
                        await viewModel.SearchFilter(e.NewTextValue);
                    }
                }
                else if (string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrEmpty(e.OldTextValue))
                {
                    await viewModel.SearchFilter(e.NewTextValue);
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("***" + ex.ToString());
            }
        }

        //optimize order
        private async void OptimizeOrder_Clicked(object sender, EventArgs e)
        {
            try
            {
                await viewModel.GetManifest(ManifestDownLoadTask.DownloadOptimize);
            }
            finally
            {
                MoreOptionPopup.IsVisible = false;
            }
        }

        private async void ResetToDefault_Clicked(object sender, EventArgs e)
        {
            try
            {
                UserDialogs.Instance.ShowLoading();

                // Resets the stop picker to its first entry before SetupPage restores the default
                // tab and view state.
                StopPicker.SelectedIndex = 0;

                SetupPage();

                MoreOptionPopup.IsVisible = false;


                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                MoreOptionPopup.IsVisible = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Unhandled Exception", "OK");
            }
        }

        private async void OrderListview_Refreshing(object sender, EventArgs e)
        {
            try
            {
                await viewModel.GetManifest(ManifestDownLoadTask.DownloadRefresh);
                // IsRefreshing is cleared on both the success and the error path to stop the
                // pull-to-refresh indicator.
                OrderListview.IsRefreshing = false;




            }
            catch (System.Exception ex)
            {
                OrderListview.IsRefreshing = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Refresh Error", "OK");
            }
        }
    }
}
