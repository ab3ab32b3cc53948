// Stand-in for the Android OS side of an app's life: it keeps the running application, its activities (a back
// stack) and services, and runs their lifecycles as Android does. It is stub-only (no such type on a device).
//
// Stub-only API (for tests and the example), class Android.AndroidHost:
//   Launch(assembly)              starts the app as the launcher icon does: creates the assembly's [Application] class
//                                 (ctor(IntPtr, JniHandleOwnership)) and runs OnCreate, then starts its
//                                 [Activity(MainLauncher = true)]. Returns the activity on top afterwards.
//   StartApplication(type)        only the first half of Launch.
//   StartActivity(intent)         what another app or a notification tap does (an explicit or an action intent).
//   Application, Activities (back stack, bottom first), TopActivity, Services (running), FindActivity<T>(),
//   FindService<T>()              what runs now.
//   ExternalIntents               every StartActivity intent that no class of the app handles (settings pages,
//                                 ACTION_VIEW of a file...), in order: they would open another app.
//   LocalBroadcasts               every intent sent through LocalBroadcastManager, in order.
//   SendBroadcast(intent)         delivers an OS broadcast to the receivers registered with RegisterReceiver whose
//                                 filter has the intent's action, and to an explicit intent's receiver class.
//   PackageName ("com.MelsaTix.TalnoVio.MelsaTix"), DisplayMetrics (1080 x 1920 px at density 3, i.e. 360 x 640
//   dp), ExternalStorageRoot (<temp>/melsatix-android-<pid>/sdcard), Strings (string resources by id; an id not
//   there answers the name of the app's Resource.String field)   the device's fixed facts, settable.
//   Reset()                       closes the app (every activity paused, stopped, destroyed; every service destroyed;
//                                 exceptions from the app logged), then forgets everything above and every device
//                                 input/output (the other files' parts), as a fresh phone.
// Other parts of AndroidHost sit with their area: OS.cs, Notifications.cs, Locations.cs, Gms.cs, Bluetooth.cs,
// Speech.cs, Telephony.cs, Firebase.cs, Azure.cs, FormsPlatform.cs, Inits.cs.
// The lifecycles themselves are in Lifecycle.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android
{
    public static partial class AndroidHost
    {
        const string DefaultPackageName = "com.MelsaTix.TalnoVio.MelsaTix";

        static readonly object gate = new object();
        static readonly Queue<Work> pending = new Queue<Work>();
        static int drainingThread;

        static Application application;
        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<Service> services = new List<Service>();
        static readonly List<Intent> externalIntents = new List<Intent>();
        static readonly List<Intent> localBroadcasts = new List<Intent>();
        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        static AndroidHost()
        {
            ResetFacts();
        }

        public static string PackageName { get; set; }

        public static DisplayMetrics DisplayMetrics { get; set; }

        public static string ExternalStorageRoot { get; set; }

        public static IDictionary<int, string> Strings { get; private set; }

        public static Application Application
        {
            get { lock (gate) { return application; } }
        }

        public static IReadOnlyList<Activity> Activities
        {
            get { lock (gate) { return activities.ToArray(); } }
        }

        public static Activity TopActivity
        {
            get { lock (gate) { return activities.LastOrDefault(); } }
        }

        public static IReadOnlyList<Service> Services
        {
            get { lock (gate) { return services.ToArray(); } }
        }

        public static IReadOnlyList<Intent> ExternalIntents
        {
            get { lock (gate) { return externalIntents.ToArray(); } }
        }

        public static IReadOnlyList<Intent> LocalBroadcasts
        {
            get { lock (gate) { return localBroadcasts.ToArray(); } }
        }

        public static T FindActivity<T>() where T : Activity
        {
            lock (gate)
            {
                return activities.OfType<T>().LastOrDefault();
            }
        }

        public static T FindService<T>() where T : Service
        {
            lock (gate)
            {
                return services.OfType<T>().FirstOrDefault();
            }
        }

        public static Activity Launch(Assembly appAssembly)
        {
            var types = LoadableTypes(appAssembly);
            if (Application == null)
            {
                var applicationType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<ApplicationAttribute>() != null);
                StartApplication(applicationType ?? typeof(PlainApplication));
            }
            var launcher = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcher == null)
            {
                throw new InvalidOperationException("No [Activity(MainLauncher = true)] in " + appAssembly.GetName().Name);
            }
            StartActivity(new Intent(Application, launcher).AddFlags(ActivityFlags.NewTask));
            return TopActivity;
        }

        public static Application StartApplication(Type applicationType)
        {
            Post(() =>
            {
                if (application != null)
                {
                    return;
                }
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var ctor = applicationType.GetConstructor(flags, null, new[] { typeof(IntPtr), typeof(JniHandleOwnership) }, null);
                var app = ctor != null
                    ? (Application)ctor.Invoke(new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer })
                    : (Application)Activator.CreateInstance(applicationType, true);
                lock (gate)
                {
                    application = app;
                }
                Log.Info("ActivityManager", "Start proc " + PackageName + " for " + applicationType.FullName);
                app.OnCreate();
            });
            return Application;
        }

        public static void StartActivity(Intent intent)
        {
            StartActivity(Application, intent);
        }

        public static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                var context = (Context)application;
                List<BroadcastReceiver> targets;
                lock (gate)
                {
                    targets = receivers.Where(r => intent.Action != null && r.Value.Actions.Contains(intent.Action))
                        .Select(r => r.Key).ToList();
                }
                if (intent.ComponentType != null && typeof(BroadcastReceiver).IsAssignableFrom(intent.ComponentType))
                {
                    targets.Add((BroadcastReceiver)Activator.CreateInstance(intent.ComponentType));
                }
                foreach (var receiver in targets)
                {
                    receiver.OnReceive(context, intent);
                }
            });
        }

        public static void Reset()
        {
            TearDown();
            lock (gate)
            {
                pending.Clear();
                application = null;
                activities.Clear();
                services.Clear();
                externalIntents.Clear();
                localBroadcasts.Clear();
                receivers.Clear();
            }
            ResetFacts();
            ResetOs();
            ResetNotifications();
            ResetLocation();
            ResetPlayServices();
            ResetBluetooth();
            ResetSpeech();
            ResetTelephony();
            ResetFirebase();
            ResetNotificationHubs();
            ResetRenderers();
            ResetInits();
        }

        // As when the user closes the app and the system stops its services: every activity is paused, stopped and
        // destroyed (top first), then every service left is destroyed. An exception from the app's code is logged.
        static void TearDown()
        {
            Post(() =>
            {
                foreach (var activity in Activities.Reverse())
                {
                    Guard(() =>
                    {
                        activity.Finishing = true;
                        if (activity.State == ActivityState.Resumed)
                        {
                            activity.PerformPause();
                        }
                        if (activity.State != ActivityState.Stopped)
                        {
                            activity.PerformStop();
                        }
                        Destroy(activity);
                    });
                }
            });
            Post(() =>
            {
                foreach (var service in Services)
                {
                    Guard(() =>
                    {
                        service.Connections.Clear();
                        service.Started = false;
                        DestroyIfIdle(service);
                    });
                }
            });
        }

        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error("AndroidRuntime", "While closing the app: " + ex);
            }
        }

        static void ResetFacts()
        {
            PackageName = DefaultPackageName;
            DisplayMetrics = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 3f };
            ExternalStorageRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melsatix-android-" + System.Diagnostics.Process.GetCurrentProcess().Id, "sdcard");
            Strings = new Dictionary<int, string>();
        }

        // ---- the queue: requests run one at a time, like the main looper ----

        sealed class Work
        {
            public Action Action;
            public bool Awaited;
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }

        internal static void Post(Action action)
        {
            var work = new Work { Action = action };
            int me = Thread.CurrentThread.ManagedThreadId;
            bool drainHere;
            lock (gate)
            {
                pending.Enqueue(work);
                if (drainingThread == me)
                {
                    return;
                }
                drainHere = drainingThread == 0;
                if (drainHere)
                {
                    drainingThread = me;
                }
                else
                {
                    work.Awaited = true;
                }
            }
            if (!drainHere)
            {
                work.Done.Wait();
                if (work.Error != null)
                {
                    throw work.Error;
                }
                return;
            }
            Exception first = null;
            while (true)
            {
                Work next;
                lock (gate)
                {
                    if (pending.Count == 0)
                    {
                        drainingThread = 0;
                        break;
                    }
                    next = pending.Dequeue();
                }
                try
                {
                    next.Action();
                }
                catch (Exception ex)
                {
                    next.Error = ex;
                    if (!next.Awaited && first == null)
                    {
                        first = ex;
                    }
                }
                next.Done.Set();
            }
            if (first != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
            }
        }

        // ---- receivers and the rest of Context ----

        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (gate)
            {
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (gate)
            {
                if (receivers.RemoveAll(r => r.Key == receiver) == 0)
                {
                    throw new ArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        internal static void AddLocalBroadcast(Intent intent)
        {
            lock (gate)
            {
                localBroadcasts.Add(intent);
            }
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.NotificationService:
                    return NotificationManager;
                case Context.LocationService:
                    return LocationManager;
                case Context.TelephonyService:
                    return TelephonyManager;
                case Context.PowerService:
                    return PowerManager;
                case Context.ConnectivityService:
                    return ConnectivityManager;
                case Context.ActivityService:
                    return ActivityManager;
                case Context.DownloadService:
                    return DownloadManager;
                default:
                    return null;
            }
        }

        internal static IList<ActivityManager.RunningServiceInfo> RunningServices()
        {
            lock (gate)
            {
                return services.Select(s => new ActivityManager.RunningServiceInfo(new ComponentName(PackageName, s.GetType().FullName), s.Foreground)).ToList();
            }
        }

        internal static string GetString(int id)
        {
            if (Strings.TryGetValue(id, out var text))
            {
                return text;
            }
            foreach (var assembly in AppAssemblies())
            {
                foreach (var type in LoadableTypes(assembly).Where(t => t.Name == "String" && t.DeclaringType?.Name == "Resource"))
                {
                    var field = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
                    if (field != null)
                    {
                        return field.Name;
                    }
                }
            }
            throw new ArgumentException("String resource ID #0x" + id.ToString("x"));
        }

        // The assemblies built against this stand-in (the app's and its head's), as the manifest would list them.
        internal static IEnumerable<Assembly> AppAssemblies()
        {
            var self = typeof(AndroidHost).Assembly;
            var name = self.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a != self && a.GetReferencedAssemblies().Any(r => r.Name == name));
        }

        internal static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        // The class that declares an <intent-filter> for this action.
        static Type FindComponent(Type kind, string action)
        {
            if (action == null)
            {
                return null;
            }
            return AppAssemblies().SelectMany(LoadableTypes)
                .FirstOrDefault(t => kind.IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));
        }

        sealed class PlainApplication : Application
        {
            public PlainApplication(IntPtr handle, JniHandleOwnership transfer)
                : base(handle, transfer)
            {
            }
        }
    }
}
