/*
 * Long-running started service that can listen for location fixes, turn each one into a
 * GeoLocation tagged with the contractor id, broadcast it through MessagingCenter and pass it to
 * HandleNewLocation. A one-minute timer processes the UpdateService queue, downloads messages not
 * yet received and posts a notification when there are any. The contractor id comes from the start
 * intent; when the system restarts the service with a null intent, it comes from the first
 * ContractorData row, or the literal fallback when that table is empty. shutdown stops the timer
 * and the location listener and clears the static IsRunning flag; it is reached from StopService
 * and OnDestroy.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Locations;
using Android.Runtime;
using DraviLin.Model;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Timers;
using DraviLin.DataStore;
using DraviLin.Services;
using Android.Gms.Location;
using Location = Android.Locations.Location;
using ILocationListener = Android.Locations.ILocationListener;

namespace MelsaTix.Droid.LocationServices
{
    [Service]
    
    public class SFLocationService : Service, ILocationListener, ILocationServiceInterface
    {
        string logTag = "TalnoVio Service";
        string contractorId = "";

        DateTime lastProcessedQueue = new DateTime(1900, 01, 01);

        // hold references to objects that should be disposed of
        LocationManager locManager;
        LocationRequest locationRequest;
        LocationCallback locationCallback;
        System.Timers.Timer backgroundTimer;


        /// <summary>
        /// Static flag set true on every start command and false on shutdown or when the task is
        /// removed, so it can be read without a service instance.
        /// </summary>
        public static bool IsRunning { get; set; } = false;

        public MelsaTixDatabase Database { get; set; }
        public ServerConfigData ServerConfig { get; set; }


        // this is the function that is automatically called by the system
        [return: GeneratedEnumAttribute]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnumAttribute] StartCommandFlags flags, int startId)
        {
            Android.Util.Log.Debug(logTag, "OnStartCommand");
            Database = MelsaTixDatabase.Instance;
            // This task runs alongside the rest of OnStartCommand, so ServerConfig and the
            // database-based contractorId may be set only after the method returns, and the log
            // line below can still show the previous id.
            Task.Run(async () =>
             {
                 ServerConfig = await Database.Database.Table<ServerConfigData>().FirstOrDefaultAsync();

                 if (intent == null)
                 {
                     var contractor = await Database.Database.Table<ContractorData>().FirstOrDefaultAsync();

                     if (contractor != null)
                     {
                         contractorId = contractor.Id;
                     }
                     else
                     {
                         contractorId = "android2";
                     }
                 }
             });


            var thisContractor = "";
            bool useLocation = false;
            if (intent != null)
            {
                thisContractor = intent.GetStringExtra("ContractorId");
                // Both extras are strings; bool.TryParse leaves useLocation false for anything but
                // "true" or "false" in any case, and a null intent never enables location.
                bool.TryParse(intent.GetStringExtra("UseLocation"), out useLocation);

                // An empty ContractorId extra keeps the id from an earlier start.
                if (!string.IsNullOrEmpty(thisContractor))
                {
                    contractorId = thisContractor;
                }
            }

            Android.Util.Log.Debug(logTag, $"OnStartCommand (after loading contractor): {contractorId} UseLocation {useLocation}");

            if (useLocation)
            {
                // The null check stops repeated start commands from registering this listener
                // twice.
                if (locManager == null)
                {
                    locManager = Android.App.Application.Context.GetSystemService("location") as Android.Locations.LocationManager;

                    var locationOptions = new Android.Locations.Criteria
                    {
                        Accuracy = Accuracy.Fine,
                        PowerRequirement = Power.Medium,
                        HorizontalAccuracy = Accuracy.High,
                        VerticalAccuracy = Accuracy.High,
                    };

                    // With enabledOnly set to true this returns null when no enabled provider
                    // fits; locManager is still kept, so later starts do not try again.
                    var locationProvider = locManager.GetBestProvider(locationOptions, true);
                    
                    if (locationProvider != null)
                    {
                        // Requests updates at most every 60000 ms with a 0 m minimum distance,
                        // delivered to this service's OnLocationChanged.
                        locManager.RequestLocationUpdates(locationProvider, 60000, 0, this);
                        Android.Util.Log.Debug(logTag, "Now sending location updates");
                    }
                }
            }

            // The timer is created once and ticks every 60000 ms until shutdown stops it.
            if (backgroundTimer == null)
            {
                backgroundTimer = new System.Timers.Timer();
                backgroundTimer.Interval = 60000;
                backgroundTimer.Elapsed += BackgroundTimer_Elapsed;
                backgroundTimer.Start();
            }

            IsRunning = true;

            // Sticky asks the system to recreate the service after killing it, which can deliver a
            // null intent and lead to the database lookup above.
            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Each tick starts its own task, so a slow run can overlap the next tick.
        /// </summary>
        private void BackgroundTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Have noticed that it is necessary to completely encapsulate the async code here
            // if any exceptions leak out from here the app crashes.
            Task.Run(async () =>
            {
                try
                {
                    Android.Util.Log.Info(logTag, "Background Thread Starting");
                    UpdateService service = UpdateService.Instance;
                    await service.ProcessQueue();
                    while (service.LogMessages.Count > 0)
                    {
                        Android.Util.Log.Debug("TalnoVio Service", UpdateService.Instance.LogMessages.Dequeue());
                    }

                    var newMessages = await MessageService.Instance.DownloadMessagesNotReceived();

                    // Only a non-empty result produces a notification.
                    if (!string.IsNullOrEmpty(newMessages))
                    {
                        var notificationRegistry = new DependencyServices.NotificationRegistry();
                        notificationRegistry.CreateNotification(newMessages);
                    }
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error(logTag, "Background error: " + ex);
                }
            });
        }

        /// <summary>
        /// Fields are set to null after release, so a second call skips the timer and location
        /// steps and only resets the flag and logs.
        /// </summary>
        private void shutdown()
        {
            if (backgroundTimer != null)
            {
                backgroundTimer.Stop();
                backgroundTimer = null;
            }

            if (locManager != null)
            {
                // The listener is unregistered before the manager is disposed, so no further fixes
                // arrive.
                locManager.RemoveUpdates(this);
                locManager.Dispose();
                locManager = null;
            }

            IsRunning = false;
            Android.Util.Log.Info(logTag, "Background Service shutdown");
        }

        public override bool StopService(Intent name)
        {
            shutdown();

            return base.StopService(name);
        }

        public override void OnCreate()
        {
            base.OnCreate();

            Android.Util.Log.Debug("TalnoVio", "LocationService OnCreate");
            
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            shutdown();

            Android.Util.Log.Debug("TalnoVio", "LocationService OnDestroy");
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.OnTaskRemoved(rootIntent);

            // Only the flag is cleared here; the timer and location listener keep running until
            // shutdown.
            IsRunning = false;
            Android.Util.Log.Debug("TalnoVio", "LocationService OnTaskRemoved");
        }

        #region IBinder implementation
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
        #endregion

        #region ILocationListener implementation ;

        public void OnLocationChanged(Location location)
        {
            // Fixes that arrive before a contractor id is known are dropped.
            if (!string.IsNullOrEmpty(contractorId))
            {
                try
                {
                    // Accuracy is a fixed 3.0 rather than the fix's own value, and TimeStamp is
                    // the device's local time when the fix arrives.
                    GeoLocation geoLocation = new GeoLocation()
                    {
                        ContractorId = contractorId,
                        Latitude = Convert.ToDecimal(location.Latitude),
                        Longitude = Convert.ToDecimal(location.Longitude),
                        Heading = Convert.ToDecimal(location.Bearing),
                        Accuracy = Convert.ToDecimal(3.0),
                        Velocity = Convert.ToDecimal(location.Speed),
                        TimeStamp = DateTime.Now
                    };

                    Android.Util.Log.Info(logTag, geoLocation.ToString());
                    // Sent with the GeoLocation as sender and an empty message name, so
                    // subscribers must use that same empty name.
                    MessagingCenter.Send(geoLocation, "");

                    this.HandleNewLocation(geoLocation);
                }
                catch (Exception ex)
                {
                    // The catch keeps an exception from escaping the system's listener callback.
                    Android.Util.Log.Error("TalnoVio OnLocationChanged", ex.ToString());
                }
            }
        }

        public void OnProviderDisabled(string provider)
        {
            
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, [GeneratedEnumAttribute] Availability status, Bundle extras)
        {
        }

        

        #endregion
    }
}
