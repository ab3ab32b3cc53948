/*
 * Drives a list of open orders that the user can bid on. It downloads a manifest from
 * ZenmetiaService, filters its bids by the selected vehicle type, sorts them by a chosen column
 * and shows each as an OrderBidLineDisplay. A one-second timer counts down 30 seconds from each
 * refresh and triggers the next download at zero, and each refresh restarts the timer when it
 * finishes. The sort commands change both the order and which column header is red. The last
 * chosen order is kept in sortOrder so every refresh reapplies it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Input;

namespace MelsaTix.ViewModel
{
    public class ZenmetiaViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced only when a download succeeds, so a failed download leaves the last bids in
        /// place for filtering and sorting.
        /// </summary>
        private ZenmetiaManifestDownload download = new ZenmetiaManifestDownload();
        private ZenmetiaService zenmetiaService = ZenmetiaService.Instance;
        private LoginService loginService = LoginService.Instance;
        private Timer refreshTimer;
        /// <summary>
        /// Set in the finally block of every refresh attempt, successful or not; the countdown runs
        /// from this moment.
        /// </summary>
        private DateTime lastRefresh;
        private int secondsUntilRefresh = 30;
        /// <summary>
        /// The column name sortBy switches on, and the one each refresh reapplies.
        /// </summary>
        private string sortOrder = "Distance";
        private Color distanceColor;
        private Color readyColor;
        private Color dueColor;
        private Color pickColor;
        private Color dropColor;

        public ObservableCollection<OrderBidLineDisplay> OrderBidList { get; set; }
        public ObservableCollection<String> VehicleTypeList { get; set; }

        /// <summary>
        /// Has no change notification. FilterVehicleTypeFunction and the sorts read it when they
        /// run, so a new selection takes effect only through one of them or the next refresh.
        /// </summary>
        public string SelectedVehicleType { get; set; }

        public ICommand FilterVehicleTypeCommand { get; set; }
        public ICommand SortDistanceCommand { get; set; }
        public ICommand SortReadyCommand { get; set; }
        public ICommand SortDueCommand { get; set; }
        public ICommand SortPickCommand { get; set; }
        public ICommand SortDropCommand { get; set; }

        public Color DistanceColor
        {
            get
            {
                return distanceColor;
            }
            set
            {
                if (value != distanceColor)
                {
                    distanceColor = value;
                    OnPropertyChanged("DistanceColor");
                }
            }
        }

        public Color ReadyColor
        {
            get
            {
                return readyColor;
            }
            set
            {
                if (value != readyColor)
                {
                    readyColor = value;
                    OnPropertyChanged("ReadyColor");
                }
            }
        }

        public Color DueColor
        {
            get
            {
                return dueColor;
            }
            set
            {
                if (value != dueColor)
                {
                    dueColor = value;
                    OnPropertyChanged("DueColor");
                }
            }
        }

        public Color PickColor
        {
            get
            {
                return pickColor;
            }
            set
            {
                if (value != pickColor)
                {
                    pickColor = value;
                    OnPropertyChanged("PickColor");
                }
            }
        }

        public Color DropColor
        {
            get
            {
                return dropColor;
            }
            set
            {
                if (value != dropColor)
                {
                    dropColor = value;
                    OnPropertyChanged("DropColor");
                }
            }
        }

        public int SecondsUntilRefresh
        {
            get
            {
                return secondsUntilRefresh;
            }
            set
            {
                if(value != secondsUntilRefresh)
                {
                    secondsUntilRefresh = value;
                    this.OnPropertyChanged("SecondsUntilRefresh");
                }
            }
        }

        public ZenmetiaViewModel()
        {
            OrderBidList = new ObservableCollection<OrderBidLineDisplay>();
            VehicleTypeList = new ObservableCollection<string>();
            SelectedVehicleType = "";
            // Distance is the default sort, so its header starts red and the others black,
            // matching sortOrder.
            DistanceColor = Color.Red;
            ReadyColor = Color.Black;
            DueColor = Color.Black;
            PickColor = Color.Black;
            DropColor = Color.Black;

            SortDistanceCommand = new Command(SortDistance);
            SortReadyCommand = new Command(SortReady);
            SortDueCommand = new Command(SortDue);
            SortPickCommand = new Command(SortPick);
            SortDropCommand = new Command(SortDrop);
            FilterVehicleTypeCommand = new Command(FilterVehicleTypeFunction);

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the refresh
            // is posted to the main thread below.
            refreshTimer = new Timer(1000);
            refreshTimer.Elapsed += (object o, ElapsedEventArgs e) =>
            {
                // The remaining seconds are recomputed from the clock on each tick rather than
                // decremented, and the cast truncates toward zero. For example, with lastRefresh
                // at 10:00:00 and a tick at 10:00:29.4, 0.6 seconds remain, the value becomes 0,
                // and the refresh fires.
                SecondsUntilRefresh = (int)(lastRefresh.AddSeconds(30) - DateTime.Now).TotalSeconds;
                if (SecondsUntilRefresh <= 0)
                {
                    // Stopped before the refresh so ticks do not keep firing while the download
                    // runs. RefreshZenmetia's finally block starts the timer again.
                    refreshTimer.Stop();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            RefreshZenmetia();
                        }
                        catch(Exception)
                        {

                        }
                    });
                }
            };

            // Not awaited, so the constructor returns while the first download is still in
            // progress.
            RefreshZenmetia();
        }

        public async Task RefreshZenmetia()
        {
            try
            {
                UserDialogs.Instance.ShowLoading("Loading Zenmetia...");
                download = await zenmetiaService.WSDownloadZenmetiaManifest();

                // in the chosen order (by distance by default), of the selected vehicle type if one is selected
                sortBy(sortOrder);

                // Sorting has already used the bids, so this entry only reaches the vehicle-type
                // list. Its "All" prefix is what filterBySelectedVehType treats as no filter. If
                // the first download fails, the list stays empty and the next successful refresh
                // fills it.
                download.VehicleTypeDescriptions.Insert(0, "All Vehicle Types");
                // add data to dropdown only the first time
                if (VehicleTypeList.Count == 0)
                {
                    foreach (String vt in download.VehicleTypeDescriptions)
                    {
                        VehicleTypeList.Add(vt);
                    }
                }
            }
            catch (Exception ex)
            {
                // The alert is awaited before finally runs, so the countdown does not restart
                // until the user dismisses it.
                await UserDialogs.Instance.AlertAsync(ex.Message, "Web Service Error");
            }
            finally
            {
                lastRefresh = DateTime.Now;
                // Started even after a failure, so a failing download is retried about every 30
                // seconds.
                refreshTimer.Start();
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Rebuilds the visible list from the filtered bids in download order, without reapplying
        /// sortOrder; the next sort or refresh orders them again.
        /// </summary>
        public void FilterVehicleTypeFunction()
        {
            OrderBidList.Clear();
            var bids = filterBySelectedVehType();
            foreach (OrderBid bid in bids)
            {
                OrderBidList.Add(new OrderBidLineDisplay(bid));
            }
        }

        /// <summary>
        /// Each Sort method passes its column name to sortBy, then makes that column's colour red
        /// and the rest black.
        /// </summary>
        public void SortDistance()
        {
            sortBy("Distance");

            DistanceColor = Color.Red;
            ReadyColor = Color.Black;
            DueColor = Color.Black;
            PickColor = Color.Black;
            DropColor = Color.Black;
        }

        public void SortReady()
        {
            sortBy("Ready");

            DistanceColor = Color.Black;
            ReadyColor = Color.Red;
            DueColor = Color.Black;
            PickColor = Color.Black;
            DropColor = Color.Black;
        }

        public void SortDue()
        {
            sortBy("Due");

            DistanceColor = Color.Black;
            ReadyColor = Color.Black;
            DueColor = Color.Red;
            PickColor = Color.Black;
            DropColor = Color.Black;
        }

        public void SortPick()
        {
            sortBy("Pick");

            DistanceColor = Color.Black;
            ReadyColor = Color.Black;
            DueColor = Color.Black;
            PickColor = Color.Red;
            DropColor = Color.Black;
        }

        public void SortDrop()
        {
            sortBy("Drop");

            DistanceColor = Color.Black;
            ReadyColor = Color.Black;
            DueColor = Color.Black;
            PickColor = Color.Black;
            DropColor = Color.Red;
        }

        /// <summary>
        /// StopTimer and StartTimer let the page pause and resume the countdown. StartTimer does
        /// nothing if the timer is already running.
        /// </summary>
        public void StopTimer()
        {
            refreshTimer.Stop();
        }

        public void StartTimer()
        {
            if (refreshTimer != null)
            {
                if (!refreshTimer.Enabled)
                    refreshTimer.Start();
            }
        }

        /// <summary>
        /// Stores the column first, so even an unknown name becomes the order that later refreshes
        /// reapply. OrderBy is stable, so bids with equal keys keep their download order. Every
        /// display line is then replaced with a new one.
        /// </summary>
        private void sortBy(String sort)
        {
            List<OrderBid> bids = new List<OrderBid>();
            sortOrder = sort;
            var tempbids = filterBySelectedVehType();
            switch (sort)
            {
                case "Distance":
                    bids = tempbids.OrderBy(x => x.DistanceToDriver).ToList();
                    break;
                case "Ready":
                    bids = tempbids.OrderBy(x => x.Ready).ToList();
                    break;
                case "Due":
                    bids = tempbids.OrderBy(x => x.Due).ToList();
                    break;
                case "Pick":
                    // Cities are compared as strings with the default culture-aware comparer, and
                    // null cities sort first.
                    bids = tempbids.OrderBy(x => x.PickupCity).ToList();
                    break;
                case "Drop":
                    bids = tempbids.OrderBy(x => x.DestCity).ToList();
                    break;
                default:
                    // An unrecognised name keeps the filtered bids in download order.
                    bids = tempbids.ToList();
                    break;
            }

            // Clearing and re-adding makes the bound collection announce each change.
            OrderBidList.Clear();
            foreach (OrderBid bid in bids)
            {
                OrderBidList.Add(new OrderBidLineDisplay(bid));
            }
        }

        private IList<OrderBid> filterBySelectedVehType()
        {
            IList<OrderBid> ret;
            // only filter by vehType if selected, otherwise show all
            if(!string.IsNullOrEmpty(SelectedVehicleType) && !SelectedVehicleType.StartsWith("All"))
            {
                // An exact, case-sensitive match, so a bid's VehicleType must equal the chosen
                // description text.
                ret = download.OrderBids.Where(x => string.Equals(x.VehicleType, SelectedVehicleType)).ToList();
            }
            else
            {
                // ToList makes a copy, so sorting never reorders the download's own list.
                ret = download.OrderBids.ToList();
            }

            return ret;
        }

    }
}
