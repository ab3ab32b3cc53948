/*
 * Runs an Android service that tracks the device's position with the fused location provider and,
 * on a one-minute timer, processes the shared update queue and downloads messages. Each location
 * fix reaches OnNewLocation through LocationCallbackImpl and is throttled to one per 30 seconds of
 * fix time. An accepted fix is broadcast locally and through MessagingCenter, then posted as XML
 * by HandleNewLocation, which stores the point in the local database if the post fails. A client
 * binds through LocationUpdatesServiceBinder and must call StartProcesses to begin updates and the
 * timer, and StopProcesses to end them. While a client is bound the service runs in the
 * background; when the last client unbinds outside a configuration change, it becomes a foreground
 * service whose ongoing notification shows the latest fix and timer times.
 * FusedLocationProviderCallback is a separate activity-driven path that posts fixes to a base URL
 * taken from a shared service.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

using Android.Locations;
using Android.Gms.Common;
using Android.Gms.Location;
using Xamarin.Forms;
using Android.Support.V4.Content;
using Plugin.CurrentActivity;
using Android.Net;
using Xamarin.Essentials;
using System.IO;
using DraviLin.Services;
using System.Xml;
using System.Text;
using MelsaTix.Droid.DependencyServices;

namespace MelsaTix.Droid.LocationServices
{
    /// <summary>
    /// Registers the service in the manifest under this intent action; Exported = true lets
    /// components outside the app start or bind it.
    /// </summary>
    [Service(Label = "LocationUpdatesService", Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "com.MelsaTix.TalnoVio.MelsaTix.LocationUpdatesService" })]
    public class LocationUpdatesService : Service, ILocationServiceInterface
    {
        // Receives points whose post failed; OnNewLocation fills it from the shared
        // MelsaTixDatabase.Instance when nothing has assigned it.
        public DraviLin.DataStore.MelsaTixDatabase Database { get; set; }
        // HandleNewLocation reads this to choose the primary or secondary server, so it must be
        // assigned before the first accepted fix is posted.
        public DraviLin.DataStore.ServerConfigData ServerConfig { get; set; }
        // Copied into every GeoLocation built by OnNewLocation.
        public string ContractorId { get; set; }

        // Prefix for the broadcast action and extra keys, so they are distinct from other apps'
        // names.
        private const string locationPackageName = "com.MelsaTix.TalnoVio.MelsaTix";
        // The channel is created under this id in OnCreate; GetNotification builds its
        // notifications with MainApplication.LocationChannelId instead.
        private const string channelId = "melsatix_location_channel";

        // Action of the local broadcast sent for each accepted fix; the Location object travels
        // under ExtraLocation.
        public const string ActionBroadcast = locationPackageName + ".broadcast";
        public const string ExtraLocation = locationPackageName + ".location";

        // Most recent known fix. GetLastLocationOnCompleteListener sets it once at start and
        // OnNewLocation sets it for every accepted fix; GetNotification reads it for its text.
        public Android.Locations.Location Location;

        //Timer metrics
        DateTime backGroundTimerFired = new DateTime(1900, 1, 1);

        // The 1900 start value makes the first fix always pass the 30-second filter in
        // OnNewLocation. backGroundTimerFired above uses the same sentinel, so GetNotification's
        // year check skips the timer time until the timer has fired once.
        DateTime lastUpdatedUsed = new DateTime(1900, 1, 1);


        //Logging tag for service
        public string Tag = "TalnoVio Service";


        // Set to true on the service intent that GetNotification prepares, and read back in
        // OnStartCommand.
        const string ExtraStartedFromNotification = locationPackageName + ".started_from_notification";
        // Created once in the constructor and returned by OnBind, so every client gets the same
        // binder for this instance.
        readonly IBinder binder;

        /// <value>Frequency of UpdateLocation requests in milliseconds</value>
        const long updateIntervalInMilliseconds = 60000;
        /// <value>Fastest interval at which location updates are accepted.</value>
        const long fastestUpdateIntervalInMilliseconds = 30000;

        /// <value>Notification's distinguishing id value</value>
        const int notificationId = 12345678;

        /// <value>Tracks if a configuration change is in progress</value>
        bool changingConfiguration = false;


        //Listener variables
        LocationCallbackImpl locationCallback;
        // Bound to the HandlerThread started in OnCreate; OnDestroy clears its queue.
        Handler serviceHandler;

        // Created on the first StartProcesses call. Its Elapsed event runs on a thread-pool thread
        // every 60 seconds.
        System.Timers.Timer backgroundTimer;

        // Set by StartProcesses. It decides whether location updates are requested, whether the
        // notification says "NO GPS", and whether the timer refreshes the notification.
        bool hasGPSPermissions;

        NotificationManager notificationManager;
        LocationRequest locationRequest;
        FusedLocationProviderClient fusedLocationClient;

        // The binder keeps a reference to this instance so bound clients can call StartProcesses
        // and StopProcesses directly.
        public LocationUpdatesService()
        {
            binder = new LocationUpdatesServiceBinder(this);
        }

        //Create notification stub
        public override void OnCreate()
        {

            // A dedicated thread with its own looper, so handler work stays off the main thread.
            HandlerThread handlerThread = new HandlerThread(this.Tag);
            handlerThread.Start();
            serviceHandler = new Handler(handlerThread.Looper);
            notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);


            // Android O requires a Notification Channel.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // The user-visible channel name is the app's name.
                string name = GetString(Resource.String.app_name);

                // Create the channel for the notification
                NotificationChannel mChannel =
                    new NotificationChannel(channelId, name, NotificationImportance.Default);

                // Set the Notification Channel for the Notification Manager.
                notificationManager.CreateNotificationChannel(mChannel);

            }
        }

        // Returning Sticky asks Android to recreate the service after it is killed to reclaim
        // memory.
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Log.Info(this.Tag, "Service started");

            bool startedFromNotification = intent.GetBooleanExtra(ExtraStartedFromNotification, false);

            // This tells Android to restart the service if it is killed to reclaim resources.
            return StartCommandResult.Sticky;
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Remembered until the next bind, so the OnUnbind that follows a configuration change
            // does not promote the service to foreground.
            changingConfiguration = true;
        }

        public override IBinder OnBind(Intent intent)
        {
            Log.Info(this.Tag, "in onBind()");


            // Called when a client (MainActivity in case of device), comes to the foreground
            // and binds with this service. The service should cease to be a foreground service
            // when that happens.
            StopForeground(true);


            // Cleared on bind, so a later unbind is treated as a real departure of the client.
            changingConfiguration = false;
            return binder;
        }

        public override void OnRebind(Intent intent)
        {
            Log.Info(this.Tag, "in onRebind()");

            // Called when a client (MainActivity in case of device), comes to the foreground
            // and binds with this service. The service should cease to be a foreground service
            // when that happens.
            StopForeground(true);

            // Same reset as in OnBind for clients that bind again after OnUnbind returned true.
            changingConfiguration = false;
            base.OnRebind(intent);
        }

        public override bool OnUnbind(Intent intent)
        {
            Log.Info(this.Tag, "Last client unbound from service");

            // Called when the last client (MainActivity in case of device) unbinds from this
            // service. If this method is called due to a configuration change in MainActivity,
            // we do nothing. Otherwise, we make this service a foreground service.
            if (!changingConfiguration)
            {
                // Uses the same notificationId as the Notify calls elsewhere, so those refreshes
                // update this foreground notification instead of posting new ones.
                Log.Info(this.Tag, "Starting foreground service");                
                var n = GetNotification();
                StartForeground(notificationId, n);
            }

            // Returning true makes Android call OnRebind rather than OnBind when a client binds
            // again.
            return true; // Ensures OnRebind() is called when a client re-binds.
        }

        public override void OnDestroy()
        {
            // A null token removes every pending callback and message on the handler's queue.
            serviceHandler.RemoveCallbacksAndMessages(null);
        }

        // Safe to call more than once. The fused client, callback and timer are created only on
        // the first call; a repeat call only restarts the timer and starts the service again. With
        // hasGPS false no location updates are requested, but the timer still runs.
        public void StartProcesses(bool hasGPS)
        {
            hasGPSPermissions = hasGPS;

            if (hasGPSPermissions)
            {
                Log.Debug(this.Tag, "Starting GPS Location Provider in ForegroundLocationService");
                if (fusedLocationClient == null)
                {
                    fusedLocationClient = Android.Gms.Location.LocationServices.GetFusedLocationProviderClient(this);
                    locationCallback = new LocationCallbackImpl()
                    {
                        Service = this
                    };

                    CreateLocationRequest();
                    // Asks for the cached fix first so the notification can show a time before the
                    // first update arrives.
                    GetLastLocation();

                    Log.Info(this.Tag, "Requesting location updates");
                    try
                    {
                        // Updates are delivered on the looper of the thread that called
                        // StartProcesses.
                        fusedLocationClient.RequestLocationUpdates(locationRequest, locationCallback, Looper.MyLooper());
                    }
                    catch (Java.Lang.SecurityException ex)
                    {
                        Log.Error(this.Tag, "Lost location permission. Could not request updates. " + ex);
                    }
                }
            }

            if (backgroundTimer == null)
            {
                Log.Debug(this.Tag, "Starting background timer in ForegroundLocationService");
                backgroundTimer = new System.Timers.Timer();
                backgroundTimer.Interval = updateIntervalInMilliseconds;
                backgroundTimer.Elapsed += BackgroundTimer_Elapsed;
            }

            backgroundTimer.Start();

            var serviceToStart = new Intent(this.ApplicationContext, typeof(LocationUpdatesService));
            // Starting the service as well as binding it keeps it alive after the last client
            // unbinds, which OnUnbind relies on when it promotes the service to foreground.
            this.StartService(serviceToStart);
        }

        // Offloads the work with Task.Run so the handler returns at once. The timer does not wait
        // for that work, so if a run takes longer than 60 seconds the next one can overlap it.
        private void BackgroundTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Read by GetNotification to show when background work last ran.
                    backGroundTimerFired = DateTime.Now;

                    Log.Info(this.Tag, "Background Thread Starting");

                    //Queue Update for Service/Inspections, etc
                    UpdateService updateservice = UpdateService.Instance;
                    await updateservice.ProcessQueue();
                    // Drains the queue of messages that ProcessQueue left on the shared
                    // UpdateService into logcat.
                    while (updateservice.LogMessages.Count > 0)
                        Log.Debug(this.Tag, DraviLin.Services.UpdateService.Instance.LogMessages.Dequeue());

                    //Download Messages
                    string notificationText = await MessageService.Instance.DownloadMessagesNotReceived();
                    // A notification is raised only when the download returns non-empty text.
                    if (!string.IsNullOrEmpty(notificationText))
                    {
                        NotificationRegistry registry = new NotificationRegistry();
                        registry.CreateNotification(notificationText);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(this.Tag, "Background error: " + ex.ToString());
                }
            });


            // Keep the foreground notifier going if no gps and app is in background
            if (!hasGPSPermissions && ServiceIsRunningInForeground(this))
            {
                var n = GetNotification();

                notificationManager.Notify(notificationId, n);
            }
        }



        // StartProcesses must have run first, because the timer is used directly here and only
        // SecurityException is caught. StopSelf ends the started state, so Android destroys the
        // service once no client is bound.
        public void StopProcesses()
        {
            Log.Info(this.Tag, "Removing location updates");

            try
            {
                if (fusedLocationClient != null)
                {
                    fusedLocationClient.RemoveLocationUpdates(locationCallback);
                }
                this.backgroundTimer.Stop();
                StopSelf();
            }
            catch (Java.Lang.SecurityException ex)
            {
                Log.Error(this.Tag, "Lost location permission. Could not remove updates. " + ex);
            }

        }

        /// <summary>
        ///     Builds and returns a Notification.
        /// </summary>
        /// <returns>The built Notification.</returns>
        Notification GetNotification()
        {
            // Set up the notification intent
            var intent = new Intent(this, typeof(LocationUpdatesService));
            // Shown when location is permitted but no fix has been received yet.
            string text = "awaiting location..";
            if (this.hasGPSPermissions)
            {
                if (Location != null)
                {
                    // Location.Time counts milliseconds since the Unix epoch in UTC; adding it to
                    // 1970-01-01 and converting gives local time, for example "Location: 10:15
                    // AM".
                    DateTime locationTime = new DateTime(1970, 1, 1);
                    locationTime = locationTime.AddMilliseconds(Location.Time);
                    locationTime = locationTime.ToLocalTime();
                    text = "Location: " + locationTime.ToShortTimeString();
                }
            }
            else
                text = "NO GPS";
            
            // The year test tells a real fire time from the 1900 sentinel. After one timer run the
            // text becomes, for example, "Location: 10:15 AM Background: 10:16 AM".
            if (this.backGroundTimerFired.Year == DateTime.Now.Year)
                text += " Background: " + this.backGroundTimerFired.ToShortTimeString();

            intent.PutExtra(ExtraStartedFromNotification, true);
            var servicePendingIntent = PendingIntent.GetService(this, 0, intent,
                PendingIntentFlags.UpdateCurrent);


            PendingIntent activitypendingIntent = PendingIntent.GetActivity(this, 0, new Intent(this, typeof(MainActivity)), 0);

            // SetOngoing(true) keeps the user from swiping the notification away while the service
            // is in the foreground.
            var builder = new Notification.Builder(this, MainApplication.LocationChannelId)
                .SetContentTitle("TalnoVio Locations")
                .SetSmallIcon(Resource.Drawable.notification_bar_icon)
                .SetContentText(text)
                .SetOngoing(true);

            return builder.Build();
        }

        void GetLastLocation()
        {
            try
            {
                // Asynchronous: the listener sets Location when the task completes, which can be
                // after the first live update.
                fusedLocationClient.LastLocation
                    .AddOnCompleteListener(new GetLastLocationOnCompleteListener() { Service = this });
            }
            catch (Java.Lang.SecurityException ex)
            {
                Log.Error(this.Tag, "Lost location permission." + ex);
            }
        }




        #region Location Updates

        // Converts the fix's epoch-millisecond time to local time and accepts the fix only if it
        // is at least 30 seconds after the last accepted one. For example, with the last fix at
        // 10:00:00, a fix at 10:00:20 (20000 ms) is dropped and one at 10:00:45 is accepted. A fix
        // timed earlier than the last accepted one gives a negative difference and is dropped.
        public void OnNewLocation(Android.Locations.Location location, int instanceId)
        {
            DateTime triggerdt = new DateTime(1970, 1, 1);
            triggerdt = triggerdt.AddMilliseconds(location.Time);
            DateTime locTimeLocal = triggerdt.ToLocalTime();

            // Filter for loose locations (30s)
            if ((locTimeLocal - lastUpdatedUsed).TotalMilliseconds >= 30000)
            {
                // Updated before the rest of the work, so the next fix is measured against this
                // one even if a later step throws.
                lastUpdatedUsed = locTimeLocal;

                Log.Info(this.Tag, "New location: " + location + " " + locTimeLocal.ToString());

                this.Location = location;
                // Local broadcast: only receivers registered within this app's process receive it.
                Intent intent = new Intent(ActionBroadcast);
                intent.PutExtra(ExtraLocation, location);
                LocalBroadcastManager.GetInstance(this.ApplicationContext).SendBroadcast(intent);


                // Accuracy carries the callback's instanceId, as the inline comment says, not a
                // real accuracy figure.
                DraviLin.Model.GeoLocation geolocation = new DraviLin.Model.GeoLocation()
                {
                    ContractorId = this.ContractorId,
                    Latitude = (decimal) location.Latitude,
                    Longitude = (decimal)location.Longitude,
                    Heading = (decimal)location.Bearing,
                    Accuracy = instanceId, // for troubleshooting place instanceid is in accuracy
                    Velocity = (decimal)location.Speed
                };

                DateTime locationTime = new DateTime(1970, 1, 1);
                locationTime = locationTime.AddMilliseconds(location.Time);
                // Same epoch-to-local conversion as above, so the stored timestamp is the fix
                // time, not the time of processing.
                geolocation.TimeStamp = locationTime.ToLocalTime();

                // GeoLocation is the sender and the message is empty; subscribers must use that
                // sender type and the empty message to receive it.
                MessagingCenter.Send(geolocation, "");

                if (Database == null)
                {
                    string databasepath = String.IsNullOrEmpty(DraviLin.DataStore.MelsaTixDatabase.DataFile) ?
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "melsaTix.db3") : DraviLin.DataStore.MelsaTixDatabase.DataFile;
                    // Falls back to the shared database singleton when no database was assigned.
                    Database = DraviLin.DataStore.MelsaTixDatabase.Instance;
                }

                // Send new location to database
                Task.Run(async () =>
                {
                    // Not awaited, so OnNewLocation returns before the post finishes;
                    // HandleNewLocation logs and queues its own network and insert failures.
                    await this.HandleNewLocation(geolocation);
                });

                // Keep the foreground notifier going if app is in background
                if (ServiceIsRunningInForeground(this))
                {
                    var n = GetNotification();
                    notificationManager.Notify(notificationId, n);
                }
            }
        }


        // Serializes the GeoLocation to XML bytes, posts them to a fixed endpoint, and throws
        // through EnsureSuccessStatusCode on a non-success status.
        private async Task postNewLocation(DraviLin.Model.GeoLocation location)
        {
            Log.Debug(this.Tag, "Attempting to post new location");
            HttpClient client = new HttpClient();

            byte[] postContent = null;
            MemoryStream memoryStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            XmlSerializer serializer = new XmlSerializer(typeof(DraviLin.Model.GeoLocation));
            using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
            {
                serializer.Serialize(memoryStream, location);
                postContent = memoryStream.ToArray();
            }

            ByteArrayContent content = new ByteArrayContent(postContent);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");

            var response = await client.PostAsync("https://www.tracking-host.example/melsatix28/locationservice/geolocation.xml", content);

            response.EnsureSuccessStatusCode();

            Log.Debug(this.Tag, "posted new location to webclient");
        }

        #endregion


        // Relays location batches from the fused provider to OnNewLocation, tagged with an id
        // chosen when the callback is constructed.
        private class LocationCallbackImpl : LocationCallback
        {
            readonly int instanceId;

            public LocationUpdatesService Service { get; set; }

            public LocationCallbackImpl()
            {
                // Seeded with the current second, so two callbacks created in the same second get
                // the same id; Next(10, 1000) gives a value from 10 to 999.
                Random rnd = new Random(DateTime.Now.Second);
                instanceId = rnd.Next(10, 1000);
            }

            public override void OnLocationResult(LocationResult result)
            {
                base.OnLocationResult(result);
                try
                {
                    // Only the most recent fix in each batch is passed on. Exceptions are logged
                    // here and not rethrown into the location provider.
                    Service.OnNewLocation(result.LastLocation, instanceId);
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error("OnLocationResult", ex.ToString());
                }

            }


        }

        // Requests fixes about every 60 seconds at high accuracy, and never faster than every 30
        // seconds; that 30-second floor matches the filter in OnNewLocation.
        void CreateLocationRequest()
        {
            locationRequest = new LocationRequest();

            /* Sets the desired interval for
             * active location updates. This interval is
             * inexact. You may not receive updates at all
             * if no location sources are available, or
             * you may receive them less frequently than
             * requested. You may also receive them more
             * frequently than requested if other applications
             * are requesting location at a more frequent interval.
             * IMPORTANT NOTE: Apps running on "O" devices
             * with a targetSdkVersion of "O" or higher
             * will only receive updates at a frequency
             * less frequently than this value
             */
            locationRequest.SetInterval(updateIntervalInMilliseconds);

            /* Sets the fastest rate for active location updates. 
             * This interval is exact, and your application
             * will never receive updates faster than this
             * value.
             */
            locationRequest.SetFastestInterval(fastestUpdateIntervalInMilliseconds);

            locationRequest.SetPriority(LocationRequest.PriorityHighAccuracy);
        }


        /// <summary>
        /// Checks if any instance of this service is running as a foreground processes.
        /// </summary>
        /// <returns><c>true</c>, if an instance is running as a foreground service, <c>false</c> otherwise.</returns>
        /// <param name="context">Context for system service information.</param>
        public bool ServiceIsRunningInForeground(Context context)
        {
            // Scans running services for one whose class name equals this class's Java name and
            // reports whether any such service is in the foreground.
            ActivityManager manager = (ActivityManager)context.GetSystemService(ActivityService);
            foreach (var service in manager.GetRunningServices(int.MaxValue))
            {
                if (Class.Name.Equals(service.Service.ClassName))
                {
                    if (service.Foreground)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <remarks>
    ///     Allows for the communication with <see cref="Service" />.
    /// </remarks>
    public class LocationUpdatesServiceBinder : Binder
    {
        /// <summary>
        /// Holds the service for the lifetime of the binder; clients reach it through
        /// GetLocationUpdatesService.
        /// </summary>
        readonly LocationUpdatesService service;

        public LocationUpdatesServiceBinder(LocationUpdatesService service)
        {
            this.service = service;
        }

        /// <summary>
        ///     Used to interact with the service externally.
        /// </summary>
        /// <returns></returns>
        public LocationUpdatesService GetLocationUpdatesService()
        {
            return service;
        }
    }

    /// <summary>
    /// Completion handler for the last-location request; Service must be set before the task
    /// completes.
    /// </summary>
    public class GetLastLocationOnCompleteListener : Java.Lang.Object, Android.Gms.Tasks.IOnCompleteListener
    {
        public LocationUpdatesService Service { get; set; }

        public void OnComplete(Android.Gms.Tasks.Task task)
        {

            // Result is null when the provider has no cached fix; the existing Location is then
            // left unchanged.
            if (task.IsSuccessful && task.Result != null)
            {
                Service.Location = (Android.Locations.Location)task.Result;
            }
            else
            {
                Log.Warn(Service.Tag, "Failed to get location.");
            }
        }
    }

    /// <summary>
    /// Builds the same request parameters as CreateLocationRequest (high accuracy, 60-second
    /// interval, 30-second fastest) and gives out a fused client bound to the activity.
    /// </summary>
    public class FusedLocationService
    {

        LocationRequest locationRequest;
        FusedLocationProviderCallback locationCallback;
        MainActivity mainActivity;
        readonly string logTag = "TalnoVio Service";

        public FusedLocationService(MainActivity mainActivity)
        {
            this.mainActivity = mainActivity;
            locationRequest = new LocationRequest()
                .SetPriority(LocationRequest.PriorityHighAccuracy)
                .SetInterval(60000)
                .SetFastestInterval(30000);
        }

        public LocationRequest GetFusedLocationRequest()
        {
            return locationRequest;
        }

        public FusedLocationProviderClient GetFusedLocationProviderClient()
        {
            return Android.Gms.Location.LocationServices.GetFusedLocationProviderClient(mainActivity);
        }
    }

    /// <summary>
    /// Activity-side location callback: posts the first fix of each batch to a server URL taken
    /// from BaseService and stores the point in the database if the post fails.
    /// </summary>
    public class FusedLocationProviderCallback : LocationCallback
    {

        readonly MainActivity activity;
        DraviLin.DataStore.MelsaTixDatabase database;
        string contractorId;
        readonly string logTag = "TalnoVio Service";

        public FusedLocationProviderCallback(MainActivity activity, string contractorId)
        {
            this.activity = activity;
            this.contractorId = contractorId;
            // Taken once at construction; the insert fallbacks are skipped when this is null.
            database = DraviLin.DataStore.MelsaTixDatabase.Instance;
        }

        public override void OnLocationAvailability(LocationAvailability locationAvailability)
        {
            Log.Debug(logTag, "FusedLocation IsLocationAvailable: {0}", locationAvailability.IsLocationAvailable);
        }

        public override void OnLocationResult(LocationResult result)
        {
            // An empty batch is ignored. Only the first entry is posted, in the background, so the
            // callback returns at once.
            if (result.Locations.Any())
            {
                var location = result.Locations.First();
                Task.Run(async () => { await this.handleNewLocation(location); });
            }
        }

        /// <summary>
        /// Unlike OnNewLocation, the timestamp is the processing time rather than the fix time, and
        /// Accuracy is fixed at 2. Exceptions from the post, such as network errors, are caught
        /// here and queue the point. Non-success status codes are handled inside the other
        /// overload, so both kinds of failure end up in the database.
        /// </summary>
        private async Task handleNewLocation(Android.Locations.Location location)
        {
            DraviLin.Model.GeoLocation geoLocation = new DraviLin.Model.GeoLocation()
            {
                ContractorId = this.contractorId,
                Latitude = (decimal)location.Latitude,
                Longitude = (decimal)location.Longitude,
                Velocity = (decimal)location.Speed,
                Accuracy = 2,
                Heading = (decimal)location.Bearing,
                TimeStamp = DateTime.Now
            };

            Log.Debug(logTag, string.Format("...{0} {1} {2} {3} ", contractorId, DateTime.Now.ToShortTimeString(), location.Latitude, location.Longitude));

            try
            {
                await this.handleNewLocation(geoLocation);
            }
            catch (Exception ex)
            {
                Log.Error(logTag, "...Unable to send coordinate: " + ex.Message);
                if (database != null)
                    await database.Database.InsertAsync(geoLocation.ToGeoLocationData());
            }
        }

        /// <summary>
        /// Overload resolution picks this one for a GeoLocation. It notifies MessagingCenter
        /// subscribers first, even when the post later fails.
        /// </summary>
        private async Task handleNewLocation(DraviLin.Model.GeoLocation location)
        {
            MessagingCenter.Send(location, "");

            using (HttpClient client = new HttpClient())
            {
                ByteArrayContent postContent = new ByteArrayContent(xmlSerializeObjectToBytes(location));
                postContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
                // The path is appended to whatever base URL the shared service reports, without
                // adding a separator.
                string url = await getFullUrl();
                url = url + "/locationservice/geolocation.xml";

                Log.Debug(logTag, "...Attempting to post to :" + url);

                HttpResponseMessage response = await client.PostAsync(url, postContent);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error(logTag, "...Unable to send coordinate to: " + url);
                    if (database != null)
                        await database.Database.InsertAsync(location.ToGeoLocationData());
                }
            }
        }

        /// <summary>
        /// Serializes by the object's runtime type and returns the UTF-8 XML bytes for the request
        /// body.
        /// </summary>
        private static byte[] xmlSerializeObjectToBytes(object obj)
        {
            byte[] postContent = null;
            MemoryStream memoryStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
            {
                serializer.Serialize(memoryStream, obj);
                postContent = memoryStream.ToArray();
            }

            return postContent;
        }

        private async Task<string> getFullUrl()
        {
            // SetBaseUrl must run before BaseURL is read, because the method returns that static
            // value right after the call.
            DraviLin.Services.LocationService.Instance.SetBaseUrl();
            return DraviLin.Services.BaseService.BaseURL;
        }
    }

    #region LocationServiceExtension

    public static class LocationServiceExtension
    {
        /// <summary>
        /// Builds the endpoint from ServerConfig and the app version, posts the point as XML, and
        /// stores it through service.Database if the post throws or returns a non-success status.
        /// </summary>
        public static async Task HandleNewLocation(this ILocationServiceInterface service, DraviLin.Model.GeoLocation location)
        {
            // Support for server failover
            string baseurl = (service.ServerConfig.UseSecondary) 
                ? service.ServerConfig.SecondaryUrl
                : service.ServerConfig.PrimaryUrl;

            // Ensures exactly one slash is added before the version folder when the configured URL
            // lacks one.
            if(!baseurl.EndsWith("/"))
                baseurl = baseurl + "/";

            string version = VersionTracking.CurrentVersion; 
            version = version.Replace(".", "");
            // Keeps the first two digits of the dotted version, for example "2.8.1" → "281" →
            // "28". Base "srv" then gives "srv/melsatix28/locationservice/geolocation.xml". A
            // version with fewer than two digits throws here, before the try block below.
            version = version.Substring(0, 2);

            baseurl = baseurl + "melsatix" + version;

            baseurl = baseurl + "/locationservice/geolocation.xml";
            
          
            byte[] postContent = null;
            MemoryStream memoryStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            XmlSerializer serializer = new XmlSerializer(typeof(DraviLin.Model.GeoLocation));
            using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
            {
                serializer.Serialize(memoryStream, location);
                postContent = memoryStream.ToArray();
            }

            ByteArrayContent content = new ByteArrayContent(postContent);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");


            // EnsureSuccessStatusCode turns a non-success reply into an exception, so network
            // errors and server errors both reach the same catch block and the point is queued.
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.PostAsync(baseurl, content);

                    response.EnsureSuccessStatusCode();
                }
            }
            catch(Exception ex)
            {
                Android.Util.Log.Error("TalnoVio Service", "Unable to send coordinate to: " + baseurl + ": " + ex.ToString());

                try
                {
                    // Stored in database form. An insert failure, including a missing Database, is
                    // logged and the point is lost.
                    await service.Database.Database.InsertAsync(location.ToGeoLocationData());
                }
                catch (Exception insertEx)
                {
                    Android.Util.Log.Error("TalnoVio Service", "Unable to queue new coordinate: " + insertEx.ToString());
                }
            }
        }
    }

    #endregion
}
