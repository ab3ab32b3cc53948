/*
 * Drives the home screen menu and the background work tied to a login. The constructor subscribes
 * to logout and location messages, and EnsureLoggedInAndStartServices starts background services
 * once per login and requests the order manifest. SetDashboardGridItems builds MainMenuOptions
 * from user settings and today's inspection status, then pairs them into rows;
 * ResetDashboardGridItems clears and rebuilds both. HomePageListViewTap maps a tapped image back
 * to its option and navigates, and Logout clears this state and resets servicesStarted so the next
 * login starts services again.
 */
using Acr.UserDialogs;
using MelsaTix.ViewPages.Order_Pages;
using DraviLin.DataStore;
using DraviLin.Model;
using DraviLin.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class HomePageViewModel : BaseViewModel
    {

        static HomePageViewModel homepageViewModel;
        LoginService loginService = LoginService.Instance;

        /// <summary>
        /// Set on the first successful EnsureLoggedInAndStartServices call and cleared in Logout,
        /// so the START message and notification registration run once per login.
        /// </summary>
        bool servicesStarted = false;
        private System.Timers.Timer backgroundTimer;
        /// <summary>
        /// Replaced on each login check, and on each menu reset whose menu includes Open Orders.
        /// </summary>
        public Task<IManifest> OrderDownloadTask { get; set; }
        public bool LoggedIn { get; set; }
        private string userId = "";
        public string UserId
        {
            get { return userId; }
            set
            {
                if (value != userId)
                {
                    userId = value;
                    OnPropertyChanged("UserId");
                }
            }
        }

        private string secondaryUsername = "";

        /// <summary>
        /// Rows of at most two options each, built from MainMenuOptions for a two-column grid; the
        /// setter raises no change notification.
        /// </summary>
        private ObservableCollection<ObservableCollection<MainMenuOption>> mainMenuOptionsViewCell;

        public ObservableCollection<ObservableCollection<MainMenuOption>> MainMenuOptionsViewCell
        {
            get => mainMenuOptionsViewCell;
            set
            {
                if (value != mainMenuOptionsViewCell)
                {
                    mainMenuOptionsViewCell = value;
                }
            }
        }

        private List<MainMenuOption> mainMenuOptions;

        public List<MainMenuOption> MainMenuOptions
        {
            get => mainMenuOptions;
            set
            {
                mainMenuOptions = value;
                OnPropertyChanged("MainMenuOptions");
            }
        }

        public ICommand HomePageListViewTapCommand { get; set; }
        /// <summary>
        /// Private, so instances come from Create; each instance registers its own MessagingCenter
        /// subscriptions here.
        /// </summary>
        private HomePageViewModel()
        {
            UserId = "";
            secondaryUsername = "";
            MainMenuOptions = new List<MainMenuOption>();
            MainMenuOptionsViewCell = new ObservableCollection<ObservableCollection<MainMenuOption>>();
            // A forced logout always runs when the service flag is set; the flag is cleared first,
            // so the same service object triggers it again only if the flag is set anew.
            MessagingCenter.Subscribe<MessageService>(this, "FORCELOGOUT", async (SVC) =>
            {
                if (SVC.ForceLogout)
                {
                    SVC.ForceLogout = false;
                    LogoutPageViewModel logoutPage = new LogoutPageViewModel();
                    await logoutPage.LogoutCommandMethod();
                }

            });
            // A requested logout goes ahead only when UpdateService has no queued work; otherwise
            // the flag is still cleared and the request is dropped.
            MessagingCenter.Subscribe<MessageService>(this, "REQUESTLOGOUT", async (SVC) =>
            {
                if (SVC.RequestLogout)
                {
                    SVC.RequestLogout = false;
                    if (!UpdateService.Instance.HasQueue)
                    {
                        LogoutPageViewModel logoutPage = new LogoutPageViewModel();
                        await logoutPage.LogoutCommandMethod();
                    }
                }

            });
            // Location messages use an empty message name; each one is copied field by field into
            // a new GeoLocation, which is stored as the last known location.
            MessagingCenter.Subscribe<GeoLocation>(this, "", (loc) =>
            {
                LocationService.Instance.LastLocation = new GeoLocation
                {
                    Latitude = loc.Latitude,
                    Longitude = loc.Longitude,
                    TimeStamp = loc.TimeStamp,
                    Accuracy = loc.Accuracy,
                    ContractorId = loc.ContractorId,
                    Velocity = loc.Velocity,
                    Heading = loc.Heading
                };

            });
        }
        public static HomePageViewModel Create()
        {
            return new HomePageViewModel();
        }
        /// <summary>
        /// Builds the list of inspections still owed. When inspections exist, the newest by
        /// TimeStamp decides: if it is a Pre-Trip, a Post-Trip for its month/day is listed, and a
        /// Pre-Trip for today is listed after it in every case. With no inspections, only today's
        /// Pre-Trip is asked for.
        /// </summary>
        private async Task warnInspectionPrompt()
        {
            string message = "You must complete these inspections before you can go into Open Orders: ";
            var inspections = await InspectionService.Instance.getInspectionsAsync();
            if (inspections != null && inspections.Count > 0)
            {
                var lastInspection = inspections.OrderByDescending(x => x.TimeStamp).First();
                if (lastInspection.InspectionType == InspectionType.PreTrip)
                    message += Environment.NewLine + "Post Trip: for the Pre-Trip on: " + lastInspection.TimeStamp.ToString("MM/dd");
                message += Environment.NewLine + "Pre Trip: for today";
            }
            else
                message = "You must complete a Pre-Trip inspection for today before you can go into Open Orders";
            await UserDialogs.Instance.AlertAsync(message, "Inspections Needed", "OK");

        }

        private async Task getListItemData()
        {
            // Settings must already be loaded by login; without them the menu cannot be chosen, so
            // an exception is thrown, which ResetDashboardGridItems shows in an alert.
            SettingsData constraints = loginService.Settings;
            if (constraints == null)
                throw new ApplicationException("User Settings Not Loaded!");
            bool hasInspections = await InspectionService.Instance.HasInspectionForToday();
            // Full menu, including Open Orders, when inspections are not required or today's
            // inspection exists; otherwise a reduced menu that leads with inspections and offers
            // dispatch messages instead of Open Orders and the bidder.
            if ((!constraints.RequireInspections) || ((constraints.RequireInspections) & (hasInspections)))
            {
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "OrderManifest", ImageName = "Open_Orders.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Notifications", ImageName = "Messages.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Portal", ImageName = "contractor_portal.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Zenmetia", ImageName = "Run_Bidder.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "InspectionManifest", ImageName = "inspection.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Logout", ImageName = "Logout.png" });

            }
            else
            {
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "InspectionManifest", ImageName = "inspection.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Notifications", ImageName = "Messages.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "DispatchMessages", ImageName = "Send_Message_To_Dispatch.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Portal", ImageName = "contractor_portal.png" });
                MainMenuOptions.Add(new MainMenuOption { OptionText = "", OptionNavigation = "Logout", ImageName = "Logout.png" });

            }
        }

        public async Task ResetDashboardGridItems()
        {
            try
            {
                // Both lists are cleared because SetDashboardGridItems fills them only when they
                // are empty.
                MainMenuOptions.Clear();
                MainMenuOptionsViewCell.Clear();
                await SetDashboardGridItems();
                // The manifest is requested only when Open Orders is on the menu, which means the
                // inspection rule allowed the full menu.
                if (this.MainMenuOptions.Count(x => x.OptionNavigation.Equals("OrderManifest")) > 0)
                    OrderDownloadTask = OrderService.Instance.GetManifest(ManifestType.Order, ManifestDownLoadTask.DownloadIfNeeded);
            }
            catch (Exception e)
            {
                await UserDialogs.Instance.AlertAsync(e.Message, "Exception Resetting Homepage", "OK");
            }

        }
        public async Task SetDashboardGridItems(bool loginCancelled = false)
        {
            // An existing option list is reused; it is rebuilt only after it has been cleared.
            if (MainMenuOptions.Count == 0)
                await getListItemData();
            // The lock on the row collection keeps two callers from both seeing it empty and
            // adding duplicate rows.
            lock (MainMenuOptionsViewCell)
            {
                if (MainMenuOptionsViewCell.Count == 0)
                {
                    var total = MainMenuOptions.Count;
                    // Options are paired in steps of two: six options give three full rows, and
                    // five give two full rows plus a last row of one.
                    for (int i = 0; i < total; i = i + 2)
                        MainMenuOptionsViewCell.Add(new ObservableCollection<MainMenuOption>(MainMenuOptions.Skip(i).Take(2).ToList()));
                }
            }
        }

        public async Task Logout()
        {
            // Clears user and menu state and stops any timer. Resetting servicesStarted lets the
            // next EnsureLoggedInAndStartServices send START and register notifications again.
            UserId = "";
            secondaryUsername = "";
            LoggedIn = false;
            MainMenuOptions.Clear();
            MainMenuOptionsViewCell.Clear();
            if (backgroundTimer != null)
            {
                backgroundTimer.Stop();
                backgroundTimer = null;
            }

            servicesStarted = false;
            // The stack is popped to its root before the login page is shown modally on top of it.
            await Navigation.PopToRootAsync();
            await Navigation.PushModalAsync(new MelsaTix.ViewPages.LoginPage());

        }
        public async Task<bool> EnsureLoggedInAndStartServices()
        {
            LoggedIn = await loginService.AlreadyLoggedIn();
            if (LoggedIn)
            {
                UserId = loginService.CurrentUser.Id;
                secondaryUsername = loginService.CurrentUser.SecondaryId;
                if (App.DeviceInfo != null)
                    LoginService.Instance.OSVersion = App.DeviceInfo.Version;
                if (!servicesStarted)
                {
                    servicesStarted = true;
                    // Background services get the contractor id through a START message. A
                    // registration failure is shown, but it does not undo servicesStarted or stop
                    // the manifest request.
                    MessagingCenter.Send(new MelsaTix.DependencyService.BackgroundServiceMessageStart { ContractorId = this.UserId }, "START");
                    try
                    {
                        Xamarin.Forms.DependencyService.Get<MelsaTix.DependencyService.INotificationRegistry>().RegisterName(UserId, secondaryUsername);
                    }
                    catch (Exception e)
                    {
                        UserDialogs.Instance.Alert(e.ToString(), "Messaging Register Error", "OK");
                    }
                    Console.WriteLine("MELSATIX SETTING BACKGROUND SERVICES");
                }
                // Requested on every call while logged in; DownloadIfNeeded leaves the decision to
                // download to OrderService.
                OrderDownloadTask = OrderService.Instance.GetManifest(ManifestType.Order, ManifestDownLoadTask.DownloadIfNeeded);
            }
            return LoggedIn;
        }
        /// <summary>
        /// Runs the work on the thread pool, so the timer callback returns at once. The update
        /// queue is processed and its log messages drained, then unreceived messages are downloaded
        /// and shown as a notification when the text is non-empty. Download errors are ignored, so
        /// one failed pass ends quietly.
        /// </summary>
        void BackgroundTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Task.Run(async () =>
            {
                Log("MelsaTix", "Background Thread Starting");

                var updateservice = UpdateService.Instance;
                await updateservice.ProcessQueue();

                while (updateservice.LogMessages.Count > 0)
                    Log("Queue", UpdateService.Instance.LogMessages.Dequeue());

                try
                {
                    var notification = await MessageService.Instance.DownloadMessagesNotReceived();
                    if (!string.IsNullOrEmpty(notification))
                        Xamarin.Forms.DependencyService.Get<MelsaTix.DependencyService.INotificationRegistry>().CreateNotification(notification);
                }
                catch (Exception)
                {
                }
            });

        }

        public async void HomePageListViewTap(object sender, System.EventArgs e)
        {
            try
            {
                LoginService.Instance.LastUserActionTimestamp = DateTime.Now;
                UserDialogs.Instance.ShowLoading();
                // The option is found from the tapped image: the source text is split at ':' and
                // the part after it is trimmed, so 'File: Messages.png' gives 'Messages.png'. A
                // sender that is not an Image, or text without a colon, throws and ends in the
                // catch below.
                var imageData = ((sender as Image).Source.ToString().Split(':'))[1].Trim();
                // Image names are compared ignoring case, and every option in both menus has a
                // distinct image. An unknown image shows an alert and returns, and the finally
                // block still hides the loading indicator.
                MainMenuOption mainMenuOption = MainMenuOptions.Where(x => x.ImageName.Equals(imageData, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (mainMenuOption == null)
                {
                    UserDialogs.Instance.Alert("Invalid Option for Image: " + imageData +
                        " Invalid Menu", "OK");
                    return;
                }
                switch (mainMenuOption.OptionNavigation)
                {
                    case "Manifest":
                        break;
                    case "Notifications":
                        await Navigation.PushAsync(new ViewPages.MessagingPage());
                        break;
                    case "DispatchMessages":
                        await Navigation.PushAsync(new ViewPages.SendMessageToDispatchPage());
                        break;
                    case "Portal":
                        // Opens the portal in the browser with the current user's escaped id and
                        // password; nothing happens when no user is logged in.
                        var user = LoginService.Instance.CurrentUser;
                        if (user != null)
                        {
                            var address = string.Format("https://portal.example/web/contractor/autologin?contractorid={0}&password={1}", Uri.EscapeDataString(user.Id), Uri.EscapeDataString(user.Password));
                            Uri uri = new Uri(address);
                            await Launcher.OpenAsync(uri);
                        }
                        break;
                    case "Zenmetia":
                        await Navigation.PushAsync(new ViewPages.ZenmeTiaViewPage());
                        break;
                    case "Logout":
                        // Logging out with queued updates shows the queue page instead of the
                        // logout popup.
                        if (UpdateService.Instance.HasQueue)
                            await Navigation.PushAsync(new ViewPages.UpdateQueuePage());
                        else
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ViewPages.LogoutPopUpPage());
                        break;
                    case "InspectionManifest":
                        await Navigation.PushAsync(new ViewPages.Inspections.Inspections());
                        break;
                    case "Login":
                        await Navigation.PushAsync(new ViewPages.LoginPage());
                        break;
                    case "OrderManifest":
                        await Navigation.PushAsync(new OpenOrderDragAndDropPage());
                        break;
                }
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.Alert(exc.ToString(), "HomePageViewModel.HomePageListViewTap Exception", "Ok");
            }
            finally
            {
                UserDialogs.Instance.HideLoading();
            }

        }

        /// <summary>
        /// Returns to the manifest page at index 1 of the stack, but only when that page is a
        /// manifest page; otherwise the stack is left alone.
        /// </summary>
        public async Task PopToManifest()
        {

            if (Navigation.NavigationStack.Count > 1)
            {
                var page = Navigation.NavigationStack[1];
                if (page is ViewPages.OrderPages.IManifestPage)
                {
                    // Pages from index Count-2 down to 2 are removed, highest first, so lower
                    // indices stay valid. A stack [0..4] loses pages 3 and 2 and becomes [0, 1,
                    // 4]; after the manifest refreshes, popping page 4 leaves it on top.
                    for (int i = Navigation.NavigationStack.Count - 2; i > 1; i--)
                        Navigation.RemovePage(Navigation.NavigationStack[i]);

                    await ((ViewPages.OrderPages.IManifestPage)page).RefreshManifestStatusChange();
                    await Navigation.PopAsync();
                }
            }

        }
        public void StartBackgroundQueue()
        {
        }

    }
}
