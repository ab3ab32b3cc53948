/*
 * Hosts the Xamarin.Forms app on Android and decides how device location is tracked. OnCreate
 * initialises the libraries, checks permissions and power restrictions on the UI thread, and
 * subscribes to START and STOP messages. On START, the Android version and the granted location
 * permissions decide between three paths: the bound LocationUpdatesService, in-app fused location
 * updates, or the started SFLocationService. OnStart binds the foreground service and OnStop
 * unbinds it, with CustomServiceConnection storing the service reference. The same two methods
 * pause and resume any fused updates.
 */
namespace MelsaTix.Droid
{
    using System;
    using System.Threading.Tasks;

    using Acr.UserDialogs;

    using Android;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Gms.Common;
    using Android.Gms.Location;
    using Android.Net;
    using Android.OS;

    using MelsaTix.DependencyService;
    using MelsaTix.Droid.LocationServices;
    using MelsaTix.ViewModel;
    using DraviLin.DataStore;
    using DraviLin.Helpers;

    using Sharpnado.Presentation.Forms.Droid;

    using Android.Runtime;

    using Xamarin.Essentials;
    using Xamarin.Forms;

    using static Android.OS.PowerManager;
    using Environment = System.Environment;

    [Activity(Label = "MelsaTix", Icon = "@drawable/icon", Theme = "@style/MyTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity {

        private readonly int FUSED_INUSEONLY = 1;

        private readonly int LOCATIONSERVICE = 0;
        private readonly int FOREGROUNDSERVICE = 2;

        /// <summary>
        /// Set by CheckAndroidRestrictions and copied into App only after that check finishes, so
        /// App sees false until then.
        /// </summary>
        bool batteryOptimizationsAreEnabled = false;
        bool backgroundDataIsRestricted = false;
  
        private FusedLocationService fusedLocationService;

        /// <summary>
        /// Set and cleared only by CustomServiceConnection; it is null until the bind made in
        /// OnStart connects.
        /// </summary>
        public LocationUpdatesService ForegroundLocationService;
        public bool ForegroundServiceBound;
        private CustomServiceConnection ServiceConnection;

        /// <summary>
        /// Non-null only while in-app fused updates are active; OnStart and OnStop use it to resume
        /// and pause those updates, and STOP sets it back to null.
        /// </summary>
        private FusedLocationProviderClient fusedLocationClient;

        private LocationCallback fusedLocationCallback;

        protected override void OnCreate(Bundle bundle) {
            // These must be set before base.OnCreate, because the AppCompat Forms activity reads
            // them while it builds its layout.
            TabLayoutResource = Resource.Layout.tabs;
            ToolbarResource = Resource.Layout.toolbar;

            base.OnCreate(bundle);
            Android.Util.Log.Info(LOG.TAG, "MainActivity OnCreate");
            global::Xamarin.Forms.Forms.Init(this, bundle);
            global::Xamarin.FormsMaps.Init(this, bundle);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            UserDialogs.Init(this);
            Rg.Plugins.Popup.Popup.Init(this, bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);

            SharpnadoInitializer.Initialize(loggerEnable: false);

            HyperLink.FormsPlugin.Droid.HyperLinkRenderer.Init();

            // One connection object is reused for every bind and unbind in OnStart and OnStop, so
            // UnbindService gets the same instance that was bound.
            ServiceConnection = new CustomServiceConnection { Activity = this };

            // The checks run in order: each awaits the previous one's dialogs. The App flags are
            // written only after CheckAndroidRestrictions has filled both fields.
            Device.BeginInvokeOnMainThread(async () => {
                await CheckLocationPermissionsBackground();
                await CheckSpeechPermissionsAsync();
                await CheckAndroidRestrictions();
                App.BackgroundDataIsRestricted = backgroundDataIsRestricted;
                App.HasBatteryOptimizationsEnabled = batteryOptimizationsAreEnabled;
            });


            IsPlayServicesAvailable();

            // Establish the device-based screen size
            App.ScreenWidth = (int)(this.Resources.DisplayMetrics.WidthPixels / this.Resources.DisplayMetrics.Density);
            // Pixels are divided by density to give device-independent units, truncated by the int
            // cast; e.g. 1080 px at density 2.625 gives 411.43, stored as 411.
            App.ScreenHeight = (int)(this.Resources.DisplayMetrics.HeightPixels / this.Resources.DisplayMetrics.Density);

            // Both subscriptions are registered before LoadApplication creates App, so messages
            // sent while App starts are already handled.
            MessagingCenter.Subscribe<BackgroundServiceMessageStart>(this, "START", (message) => {
                Android.Util.Log.Debug(LOG.TAG, "BackgroundServiceMessageStart");
                string contractorId = message.ContractorId;
                bool useOldLocation = false;

                try {
                    // API 26 to 28 only needs LocationWhenInUse; the continuation passes whether
                    // it was granted, and the foreground service is started either way.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 26 && (int)Android.OS.Build.VERSION.SdkInt < 29) {
                        // Android 9 or less, get permission for LocationWhenInUse
                        Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>().ContinueWith(t => {
                            startForegroundLocationService(message.ContractorId, hasGPSPermissions: t.Result == PermissionStatus.Granted);
                        });
                    } else if ((int)Android.OS.Build.VERSION.SdkInt >= 29) {
                        // Android is 10 or more, check permission for LocationAlways and LocationWhenInUse
                       
                        Permissions.CheckStatusAsync<Permissions.LocationAlways>().ContinueWith(t => {
                            // With LocationAlways granted, the foreground service gets GPS
                            // permission. Otherwise it is started without GPS, and fused updates
                            // are added asynchronously only if LocationWhenInUse is granted. Those
                            // fused updates run only while the activity is started, because OnStop
                            // removes them.
                            if (t.Result == PermissionStatus.Granted) {
                                startForegroundLocationService(message.ContractorId, hasGPSPermissions: true);
                            } else {
                                Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>().ContinueWith(e => {
                                    if (e.Result == PermissionStatus.Granted) {
                                        startFusedLoctionService(message.ContractorId);
                                    } 
                                });
                                startForegroundLocationService(message.ContractorId, hasGPSPermissions: false);
                            }
                        });
                    } else if ((int)Android.OS.Build.VERSION.SdkInt < 26) {
                        // Android 7 or less, start background service
                        useOldLocation = true;
                        // Below API 26 the started SFLocationService is used instead of the bound
                        // one, with the old-location flag passed through the intent.
                        startBackgroundServie(message.ContractorId, useOldLocation);
                    }
                } catch (Exception ex) {
                    // The try only covers starting the permission checks; exceptions thrown inside
                    // the ContinueWith continuations are not caught here.
                    Android.Util.Log.Error("TalnoVio Service", "Unable to start background location service: " + ex.ToString());

                }
            });

            MessagingCenter.Subscribe<BackgroundServiceMessageStop>(this, "STOP", (message) => {
                try {
                    // On API 26+ the bound service's processes are stopped and fused updates
                    // removed. Nulling the client stops OnStart from resuming them.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                        if (ForegroundLocationService != null) {
                            ForegroundLocationService.StopProcesses();
                        }
                        if (fusedLocationClient != null) {
                            fusedLocationClient.RemoveLocationUpdates(fusedLocationCallback);
                            fusedLocationClient = null;
                        }
                    }
                    // SFLocationService is stopped on every version; StopService on a service that
                    // is not running has no effect.
                    var intent = new Intent(this, typeof(LocationServices.SFLocationService));
                    this.StopService(intent);
                } catch (Exception ex) {
                    Android.Util.Log.Error("TalnoVio Service", "Unable to stop background location service: " + ex.ToString());

                }
            });
            
            // Runs after every Init call above, which the Forms renderers and plugins rely on.
            LoadApplication(new App());
        }

        protected override void OnDestroy() {
            base.OnDestroy();

            Android.Util.Log.Debug(LOG.TAG, "MainActivity OnDestroy");
        }

        /// <summary>
        /// Unbinding does not trigger OnServiceDisconnected, so the bound flag is cleared here by
        /// hand. ForegroundLocationService keeps its last reference.
        /// </summary>
        protected override void OnStop() {
            if (ForegroundServiceBound) {
                UnbindService(ServiceConnection);
                ForegroundServiceBound = false;
            }
            // Updates are removed but the client is kept, so OnStart can ask for them again with
            // the same callback.
            if (fusedLocationClient != null) {
                Android.Util.Log.Info(LOG.TAG, "Stopping in app location services");
                fusedLocationClient.RemoveLocationUpdates(fusedLocationCallback);
            }
            base.OnStop();
        }

        protected override void OnStart() {
            base.OnStart();
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                // AutoCreate creates LocationUpdatesService if it is not running; the reference
                // arrives later through CustomServiceConnection.OnServiceConnected.
                BindService(new Intent(this, typeof(LocationUpdatesService)), ServiceConnection, Bind.AutoCreate);
            }
            if (fusedLocationClient != null) {
                Android.Util.Log.Info(LOG.TAG, "Resuming in app location services");
                // A null looper delivers callbacks on the calling thread's looper, which here is
                // the UI thread running OnStart.
                fusedLocationClient.RequestLocationUpdates(fusedLocationService.GetFusedLocationRequest(), fusedLocationCallback, null);
            }
        }

        /// <summary>
        /// Returns true only for ConnectionResult.Success. An error the user can resolve is only
        /// logged, while any other error also finishes the activity; both give false.
        /// </summary>
        public bool IsPlayServicesAvailable() {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success) {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Android.Util.Log.Debug(LOG.TAG + " GoogleApiAvailability", GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else {
                    Android.Util.Log.Debug(LOG.TAG + " GoogleApiAvailability", "This device is not supported");
                    this.Finish();
                }
                return false;
            } else {
                Android.Util.Log.Debug(LOG.TAG + " Google Play Services Status :", "Google Play Services is available.");
                return true;
            }
        }

        /// <summary>
        /// Asks only when the current status is not Granted. The explanation alert shows only for a
        /// final status other than Granted or Unknown, so an Unknown result returns false silently.
        /// </summary>
        public async Task<bool> CheckSpeechPermissionsAsync() {
            bool results = false;
            var statusSpeech = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Speech>();
            if (statusSpeech != PermissionStatus.Granted) {
                statusSpeech = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Speech>();
            }

            if (statusSpeech == PermissionStatus.Granted) {
                results = true;
            } else if (statusSpeech != PermissionStatus.Unknown) {
                await UserDialogs.Instance.AlertAsync("MelsaTix needs to use speech for hands free communication", "Invalid Speech Permissions", "OK");
            }
            return results;
        }

        /// <summary>
        /// Same check, request and alert pattern as the speech check. Any exception is shown to the
        /// user and gives false.
        /// </summary>
        public async Task<bool> CheckPhoneNumberPermissionsAsync() {
            bool results = false;

            try {
                var statusPhong = await Permissions.CheckStatusAsync<Permissions.Phone>();
                if (statusPhong != PermissionStatus.Granted) {
                    statusPhong = await Permissions.RequestAsync<Permissions.Phone>();
                }

                if (statusPhong == PermissionStatus.Granted) {
                    results = true;
                } else if (statusPhong != PermissionStatus.Unknown) {
                    await UserDialogs.Instance.AlertAsync("MelsaTix is requesting access to your phone number", "Invalid Phone Permissions", "OK");
                }
            } catch (Exception ex) {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error", "OK");
            }
            return results;
        }

        public async Task<bool> CheckStoragePermisionsAsync() {
            bool results = false;

            try {
                var statusStorage = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (statusStorage != PermissionStatus.Granted) {
                    statusStorage = await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                if (statusStorage == PermissionStatus.Granted) {
                    results = true;
                } else if (statusStorage != PermissionStatus.Unknown) {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs storage access", "Unknown Storage Permissions", "OK");
                }
            } catch (Exception ex) {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error", "OK");
            }
            return results;
        }

        public async Task<bool> CheckCameraPermisionsAsync() {
            bool results = false;

            try {
                var statusCamera = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (statusCamera != PermissionStatus.Granted) {
                    statusCamera = await Permissions.RequestAsync<Permissions.Camera>();
                }

                if (statusCamera == PermissionStatus.Granted) {
                    results = true;
                } else if (statusCamera != PermissionStatus.Unknown) {
                    await UserDialogs.Instance.AlertAsync("MelsaTix needs access to your camera", "Unknown Camera Permissions", "OK");
                }
            } catch (Exception ex) {
                results = false;
                await UserDialogs.Instance.AlertAsync(ex.Message, "Error", "OK");
            }
            return results;
        }

        /// <summary>
        /// A second request follows the alert only when the OS version string starts with "10",
        /// e.g. "10" or "10.0". On other versions a refusal returns false without an alert.
        /// </summary>
        public async Task<bool> CheckLocationPermisionsInUse() {

            bool results = false;

            var statusLocation = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
            if (statusLocation != PermissionStatus.Granted) {
                statusLocation = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
            }

            if (statusLocation == PermissionStatus.Granted) {
                results = true;
            } else if (DeviceInfo.Version.ToString().StartsWith("10")) {
                await UserDialogs.Instance.AlertAsync("MelsaTix needs location permissions.", "Invalid Location Permissions", "OK");

                var statusLocation2 = await Xamarin.Essentials.Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (statusLocation2 == PermissionStatus.Granted) {
                    results = true;
                }
            }

            return results;
        }

        /// <summary>
        /// Returns true only if the final status is Granted. The user is asked at most twice, with
        /// an explanation alert before the second request.
        /// </summary>
        public async Task<bool> CheckLocationPermissionsBackground() {
            var statusLocation = new PermissionStatus();

            // API 29+ asks for LocationAlways (background). Older versions ask for
            // LocationWhenInUse, which on those versions also covers background use.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 29) {
                statusLocation = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                if (statusLocation != PermissionStatus.Granted) {
                    // This repeats the outer condition, so inside this branch it is always true.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 29) {
                        await UserDialogs.Instance.AlertAsync($"MelsaTix needs to access your current location in the background.  {Environment.NewLine}" +
                                                              $"{Environment.NewLine}This information is only collected when you are logged in.  " +
                                                              $"{Environment.NewLine}{Environment.NewLine}The system needs to know your current location so that: " +
                                                              $"{Environment.NewLine}1.  Dispatchers can monitor your location to give you new orders and alert customers of delivery status." +
                                                              $"{Environment.NewLine}2.  Zenmetia can determine your location in relation to any open orders");
                    }
                    statusLocation = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                    if (statusLocation != PermissionStatus.Granted) {
                        await UserDialogs.Instance.AlertAsync($"MelsaTix needs location permissions set to 'Allow All The Time'.  {Environment.NewLine}" +
                                                              $"{Environment.NewLine}Location is only used when you are logged in so that dispatchers can see you on the map", "Invalid Location Permissions", "OK");

                        statusLocation = await Xamarin.Essentials.Permissions.RequestAsync<Permissions.LocationAlways>();
                    }
                }
            } else {
                statusLocation = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                if (statusLocation != PermissionStatus.Granted) {
                    statusLocation = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                    if (statusLocation != PermissionStatus.Granted) {
                        await UserDialogs.Instance.AlertAsync($"MelsaTix needs access to your location. {Environment.NewLine}" +
                                                              $"{Environment.NewLine}This information is only used when you are loggedin.  When you are working the dispatchers need to see you on the map", "Invalid Location Permissions", "OK");

                        statusLocation = await Xamarin.Essentials.Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    }
                }
            }
            
            return statusLocation == PermissionStatus.Granted;
        }

        public async Task CheckAndroidRestrictions() {
            // RestrictBackgroundStatus exists from API 24. When Data Saver restricts this app, the
            // alert is awaited before the settings screen for this package opens.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 24) {
                backgroundDataIsRestricted = isBackgroundDataRestricted();
                if (backgroundDataIsRestricted) {
                    await UserDialogs.Instance.AlertAsync($"You are running Data Saver and background data is restricted.  You will be re-directed to settings where you need to allow Background Data Usage and Unrestricted Data Usage", "Data Saver Enabled", "OK");
                    Intent intent = new Intent();
                    intent.SetAction("android.settings.IGNORE_BACKGROUND_DATA_RESTRICTIONS_SETTINGS");
                    intent.SetData(Android.Net.Uri.Parse("package:" + ApplicationContext.PackageName));
                    this.StartActivity(intent);
                }
            }

            // The battery check needs IsIgnoringBatteryOptimizations from API 23. It runs even if
            // the data saver redirect above has already started an activity.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 23) {
                batteryOptimizationsAreEnabled = areBatteryOptimizationEnabled();
                if (batteryOptimizationsAreEnabled) {
                    await UserDialogs.Instance.AlertAsync($"You are in power saving mode.  This can restrict data and GPS.  You will be re-directed to settings where you disable battery saver", "Power Saving Mode", "OK");
                    Intent intent = new Intent();
                    intent.SetAction("android.settings.BATTERY_SAVER_SETTINGS");
                    this.StartActivity(intent);
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) {
            // Xamarin.Essentials completes its pending RequestAsync tasks from this callback;
            // without it, the awaited permission requests above would never finish.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Android.Content.Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Returns true only for Enabled (Data Saver on and this app not exempt). Disabled,
        /// Whitelisted, or any exception give false.
        /// </summary>
        private bool isBackgroundDataRestricted() {
            try {
                var connMgr = GetSystemService(ConnectivityService) as ConnectivityManager;
                if (connMgr.RestrictBackgroundStatus == RestrictBackgroundStatus.Enabled) {
                    return true;
                } else {
                    return false;
                }
            } catch (System.Exception ex) {
              return false;
            }
        }

        /// <summary>
        /// True only when power save mode is on and the app is not exempt from battery
        /// optimizations; e.g. power save on with the app exempt gives false.
        /// </summary>
        private bool areBatteryOptimizationEnabled() {
            PowerManager pwrm = GetSystemService(Context.PowerService) as PowerManager;
            bool hasWhiteListed = pwrm.IsIgnoringBatteryOptimizations(Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext.PackageName);
            bool inPowerSaveMode = pwrm.IsPowerSaveMode;

            return inPowerSaveMode && !hasWhiteListed;
        }

        /// <summary>
        /// Called from ContinueWith continuations that may run off the UI thread, so the service
        /// setup is posted to the main thread. It needs ForegroundLocationService to have been set
        /// by the service connection.
        /// </summary>
        private void startForegroundLocationService(string contractorId, bool hasGPSPermissions) {
            Device.BeginInvokeOnMainThread(() => {
                ForegroundLocationService.Database = MelsaTixDatabase.Instance;
                ForegroundLocationService.ServerConfig = App.ServerConfigData;
                ForegroundLocationService.ContractorId = contractorId;
                ForegroundLocationService.StartProcesses(hasGPSPermissions);
            });
        }

        /// <summary>
        /// Each call builds a new FusedLocationService, client and callback, replacing the fields
        /// used by OnStart, OnStop and STOP. Updates are delivered on the main looper.
        /// </summary>
        private void startFusedLoctionService(string contractorId) {
            Android.Util.Log.Warn(LOG.TAG, "ONLY Requesting location when app is in foreground");
            fusedLocationService = new FusedLocationService(this);
            fusedLocationClient = fusedLocationService.GetFusedLocationProviderClient();
            fusedLocationCallback = new FusedLocationProviderCallback(this, contractorId);
            fusedLocationClient.RequestLocationUpdates(fusedLocationService.GetFusedLocationRequest(), fusedLocationCallback, Android.OS.Looper.MainLooper);
        }

        /// <summary>
        /// UseLocation is sent as the string "true" or "false", not a boolean extra.
        /// </summary>
        private void startBackgroundServie(string contractorId, bool useOldLocation) {
            var intent = new Intent(this, typeof(LocationServices.SFLocationService));
            intent.PutExtra("ContractorId", contractorId);
            intent.PutExtra("UseLocation", useOldLocation == true ? "true" : "false");
            this.StartService(intent);
        }

        /// <summary>
        /// Links the activity to LocationUpdatesService. The binder is cast to
        /// LocationUpdatesServiceBinder, so it only works with binders of that type. Android calls
        /// OnServiceDisconnected only when the connection is lost, not on UnbindService.
        /// </summary>
        private class CustomServiceConnection : Java.Lang.Object, IServiceConnection {
            public MainActivity Activity { get; set; }
            public void OnServiceConnected(ComponentName name, IBinder service) {
                var serviceBinder = (LocationUpdatesServiceBinder)service;
                Activity.ForegroundLocationService = serviceBinder.GetLocationUpdatesService();
                Activity.ForegroundServiceBound = true;
            }
            public void OnServiceDisconnected(ComponentName name) {
                Activity.ForegroundLocationService = null;
                Activity.ForegroundServiceBound = false;
            }
        }

    }
 }
