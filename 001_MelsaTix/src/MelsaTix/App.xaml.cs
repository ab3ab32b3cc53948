/*
 * Sets up the application at launch and holds app-wide static state that other pages read and
 * write. The constructor points the database at a file under local application data and forces the
 * database instance to be created. It then records the app version for the login service and shows
 * a HomePage inside a NavigationPage; any failure in that sequence is kept as text in StartError,
 * and a bare LoginPage is shown instead. The Bluetooth provider and server configuration are
 * fetched on first read and cached in static fields, and SwitchServer flips and saves that cached
 * configuration. Lifecycle callbacks record foreground or background state, and a set of helpers
 * check and request runtime permissions through Plugin.Permissions.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Acr.UserDialogs;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using Plugin.DeviceInfo;
using Plugin.DeviceInfo.Abstractions;

using MelsaTix.ViewPages;
using MelsaTix.ViewPages.Order_Pages;
using MelsaTix.DependencyService;

using DraviLin.DataStore;
using DraviLin.Services;
using DraviLin.Settings;

namespace MelsaTix
{
    public partial class App : Application
    {
        /// <summary>
        /// Cached on first read of BluetoothProvider and shared by every caller for the life of the
        /// process.
        /// </summary>
        static IBluetoothProvider bluetoothProvider;
        /// <summary>
        /// Set only by the ServerConfigData getter; SwitchServer reads and writes this field
        /// directly.
        /// </summary>
        private static ServerConfigData serverConfigData;

        public static IBluetoothProvider BluetoothProvider
        {
            get
            {
                // Resolved through Xamarin.Forms DependencyService, which returns the platform's
                // registered implementation; if that lookup yields null, the next read tries
                // again.
                if (bluetoothProvider == null)
                {
                    bluetoothProvider= Xamarin.Forms.DependencyService.Get<IBluetoothProvider>();
                }
                return bluetoothProvider;
            }
        }

        public static int ScreenHeight { get; set; }
        public static int ScreenWidth { get; set; }
        public static string CurrentDeviceState { get; set; }
        public static string StartError { get; set; }
        public static Color NavigationColor { get; set; }
        public static IDeviceInfo DeviceInfo { get; private set; }
        public static bool BackgroundDataIsRestricted { get; set; }      // App still have background data restrictions
        public static bool HasBatteryOptimizationsEnabled { get; set; }

        public static ServerConfigData ServerConfigData
        {
            get
            {
                // Read from the database once and then reused, so SwitchServer and every reader
                // share one object.
                if (serverConfigData == null)
                {
                    serverConfigData = MelsaTixDatabase.Instance.ServerConfigData;
                }
                return serverConfigData;
            }
        }

        /// <summary>
        /// Toggles between the primary and secondary server and persists the change. It uses the
        /// field, not the property, so ServerConfigData must have been read at least once before
        /// this is called.
        /// </summary>
        public static async Task SwitchServer()
        {
            serverConfigData.UseSecondary = !serverConfigData.UseSecondary;
            await MelsaTixDatabase.Instance.Database.UpdateAsync(serverConfigData);
        }

        public App()
        {
            // Reset up front so that an empty StartError means the constructor finished without an
            // exception.
            StartError = "";
            InitializeComponent();
            try
            {
                // The path is assigned before Instance is first read on the next line.
                MelsaTixDatabase.DataFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "melsaTix.db3");

                // Forces the database instance to be obtained here, inside the try, so an
                // exception from it is caught below and stored in StartError.
                var start = MelsaTixDatabase.Instance;

                DeviceInfo = CrossDeviceInfo.Current;

                // Passes the installed app version to the login service through its static
                // AppVersion property.
                LoginService.AppVersion = DeviceInfo.AppVersion;

                // Wrapping HomePage in a NavigationPage is what provides the Popped event and the
                // bar colour read below.
                MainPage = new NavigationPage(new HomePage());

                ((NavigationPage)MainPage).Popped += (sender, e) =>
                {
                    // If this Page is not null then we leaving Order Page
                    if (e.Page is OpenOrderDragAndDropPage orderPage)
                    {
                        // Gives the order page a chance to release what it subscribed to before it
                        // leaves the navigation stack.
                        orderPage.Unsubscribe();
                    }
                    if (e.Page is LoginPage)
                    {
                        // The alert task is not awaited, so the handler returns at once while the
                        // dialog is still showing.
                        UserDialogs.Instance.AlertAsync("Login Page Popped", "POP");
                    }
                    if (e.Page is HomePage)
                    {
                        UserDialogs.Instance.AlertAsync("Home Page Popped", "POP");
                    }
                };
                // Captured only after the NavigationPage exists; if construction fails, this stays
                // at the Color default.
                NavigationColor = ((NavigationPage)MainPage).BarBackgroundColor;
            }
            catch (Exception ex)
            {
                // Keeps the full exception text, stack trace included.
                StartError = ex.ToString();
                // The fallback page is not wrapped in a NavigationPage, so on this path no Popped
                // handler is attached and NavigationColor is not set.
                MainPage = new LoginPage();
            }
        }

        protected async override void OnStart()
        {
            // Handle when your app starts
        }

        /// <summary>
        /// Stores the state as the enum name string, so readers must compare against DeviceState
        /// ToString() output.
        /// </summary>
        protected override void OnSleep()
        {
            // Handle when your app sleeps
            CurrentDeviceState = DeviceState.BackGround.ToString();
        }

        /// <summary>
        /// The constructor never sets CurrentDeviceState, so it stays null until the first sleep or
        /// resume.
        /// </summary>
        protected override void OnResume()
        {
            // Handle when your app resumes
            CurrentDeviceState = DeviceState.ForeGround.ToString();
        }

        /// <summary>
        /// Returns true only when location permission ends up Granted. If it is not yet granted, an
        /// explanation is shown when the platform says a rationale is due, then the permission is
        /// requested and the returned status is used. Any final status other than Granted or
        /// Unknown triggers an alert. Unknown returns false silently, and an exception also returns
        /// false with no message.
        /// </summary>
        protected async static Task<bool> CheckLocationPermissions()
        {
            bool results = false;

            try
            {
                var locStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (locStatus != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await UserDialogs.Instance.AlertAsync("MelsaTix needs location access", "Invalid Location Permissions");
                    }

                    var permissionResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                    // The request returns a dictionary keyed by permission; indexing it with the
                    // one permission requested gives the new status.
                    locStatus = permissionResults[Permission.Location];
                }
                // Example: a user who denies the request yields Denied here, which is not Unknown,
                // so the alert runs and false is returned.
                if (locStatus == PermissionStatus.Granted)
                {
                    results = true;
                }
                else if (locStatus != PermissionStatus.Unknown)
                {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs location access", "Unknown Location Permissions");
                }
            }
            catch (Exception)
            {
                results = false;
            }

            return results;
        }

        /// <summary>
        /// Follows the same check, rationale, request and evaluate steps as the location check, but
        /// an exception is shown in an error alert before false is returned.
        /// </summary>
        protected async static Task<bool> CheckStoragePermissions()
        {
            bool results = false;

            try
            {
                var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                if (storageStatus != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                    {
                        await UserDialogs.Instance.AlertAsync("MelsaTix needs storage access", "Invalid Storage Permissions");
                    }

                    var permissionResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    storageStatus = permissionResults[Permission.Storage];
                }
                if (storageStatus == PermissionStatus.Granted)
                {
                    results = true;
                }
                else if (storageStatus != PermissionStatus.Unknown)
                {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs storage access", "Unknown Storage Permissions");
                }
            }
            catch (Exception ex)
            {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error");
            }

            return results;
        }

        /// <summary>
        /// Unlike the other checks, the explanation alert is shown every time speech is not yet
        /// granted, without asking for a rationale. There is no try/catch, so exceptions from the
        /// permission plugin or dialogs reach the caller instead of becoming false.
        /// </summary>
        protected async static Task<bool> CheckSpeechPermissions()
        {
            bool results = false;

            var speechStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Speech);
            if (speechStatus != PermissionStatus.Granted)
            {
                await UserDialogs.Instance.AlertAsync("MelsaTix needs to record speech for hands free communication", "Invalid Speech Permissions");

                var permissionResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Speech);
                speechStatus = permissionResults[Permission.Speech];
            }
            if (speechStatus == PermissionStatus.Granted)
            {
                results = true;
            }
            else if (speechStatus != PermissionStatus.Unknown)
            {
                await UserDialogs.Instance.AlertAsync("MelsaTix needs to record speech for hands free", "Unknown Speech Permissions");
            }

            return results;
        }

        /// <summary>
        /// Same flow as the storage check, for the camera: Granted gives true, any status other
        /// than Unknown shows an alert, and exceptions are shown and give false.
        /// </summary>
        protected async static Task<bool> CheckCameraPermisionsAsync()
        {
            bool results = false;

            try
            {
                var cs = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
                if (cs != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Camera))
                    {
                        await UserDialogs.Instance.AlertAsync("MelsaTix needs access to your camera", "Invalid Camera Permissions");
                    }

                    var permissionResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);
                    cs = permissionResults[Permission.Camera];
                }
                if (cs == PermissionStatus.Granted)
                {
                    results = true;
                }
                else if (cs != PermissionStatus.Unknown)
                {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs access to your camera", "Unknown Camera Permissions");
                }
            }
            catch (Exception ex)
            {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error");
            }

            return results;
        }

        /// <summary>
        /// Same flow as the camera check, but this is a public instance method while the other
        /// checks are protected static, so calling it needs an App instance.
        /// </summary>
        public async Task<bool> CheckPhoneNumberPermissionsAsync()
        {
            bool results = false;

            try
            {
                var phStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Phone);
                if (phStatus != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Phone))
                    {
                        await UserDialogs.Instance.AlertAsync("MelsaTix is requesting access to your phone number", "Invalid Phone Permissions");
                    }

                    var permissionResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Phone);
                    phStatus = permissionResults[Permission.Phone];
                }
                if (phStatus == PermissionStatus.Granted)
                {
                    results = true;
                }
                else if (phStatus != PermissionStatus.Unknown)
                {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs is requesting access to your phone number", "Unknown Phone Permissions");
                }
            }
            catch (Exception ex)
            {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error");
            }

            return results;
        }
    }
}
