// Stand-in for Mono.Android's Android.App: Activity, Application (with activity lifecycle callbacks), Service,
// the manifest attributes, PendingIntent, ActivityManager and DownloadManager. AndroidHost (Host.cs) runs the
// lifecycles; the base OnCreate/OnStart/OnResume/OnPause/OnStop/OnDestroy of Activity tell the application's
// registered IActivityLifecycleCallbacks, as Android's do.
//
// PendingIntent.Send() (real API) is how a test taps a notification. DownloadManager keeps what was enqueued and
// downloads nothing (nothing in the project runs that path).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    internal enum ActivityState
    {
        New,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed
    }

    public class Activity : Context
    {
        internal ActivityState State { get; private set; }

        internal bool Finishing { get; set; }

        internal bool NoHistory { get; set; }

        internal Intent Intent { get; set; }

        /// <summary>
        /// This stub gives the .NET full type name; Android gives the Java class name with the
        /// app's package prefix removed.
        /// </summary>
        public string LocalClassName
        {
            get { return GetType().FullName; }
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityCreated(this, savedInstanceState));
        }

        protected virtual void OnStart()
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityStarted(this));
        }

        protected virtual void OnResume()
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityResumed(this));
        }

        protected virtual void OnPause()
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityPaused(this));
        }

        protected virtual void OnStop()
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityStopped(this));
        }

        protected virtual void OnDestroy()
        {
            AndroidHost.DispatchLifecycle(c => c.OnActivityDestroyed(this));
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void Finish()
        {
            Finishing = true;
            AndroidHost.RequestFinish(this);
        }

        internal void PerformCreate(Bundle state)
        {
            State = ActivityState.Created;
            OnCreate(state);
        }

        internal void PerformStart()
        {
            OnStart();
            State = ActivityState.Started;
        }

        internal void PerformResume()
        {
            OnResume();
            State = ActivityState.Resumed;
        }

        internal void PerformPause()
        {
            OnPause();
            State = ActivityState.Paused;
        }

        internal void PerformStop()
        {
            OnStop();
            State = ActivityState.Stopped;
        }

        internal void PerformDestroy()
        {
            OnDestroy();
            State = ActivityState.Destroyed;
        }
    }

    public class Application : Context
    {
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        /// <summary>
        /// Both arguments are ignored in this stub; in Xamarin.Android this constructor hands the
        /// Java peer handle and its ownership to the base object.
        /// </summary>
        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        // The running application (AndroidHost.Application), as every component's context reaches it.
        public static Context Context
        {
            get { return AndroidHost.Application; }
        }

        internal IActivityLifecycleCallbacks[] LifecycleCallbacks
        {
            get { lock (callbacks) { return callbacks.ToArray(); } }
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Add(callback);
            }
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Remove(callback);
            }
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);

            void OnActivityDestroyed(Activity activity);

            void OnActivityPaused(Activity activity);

            void OnActivityResumed(Activity activity);

            void OnActivitySaveInstanceState(Activity activity, Bundle outState);

            void OnActivityStarted(Activity activity);

            void OnActivityStopped(Activity activity);
        }
    }

    public abstract class Service : Context
    {
        int foregroundNotificationId;

        internal bool Started { get; set; }

        internal int StartId { get; set; }

        internal bool Foreground { get; private set; }

        internal List<IServiceConnection> Connections { get; } = new List<IServiceConnection>();

        internal IBinder Binder { get; set; }

        internal bool BinderFetched { get; set; }

        internal bool WantsRebind { get; set; }

        internal Intent BindIntent { get; set; }

        public virtual void OnCreate()
        {
        }

        [return: GeneratedEnum]
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnRebind(Intent intent)
        {
        }

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            Foreground = true;
            AndroidHost.NotificationManager.Notify(id, notification);
            foregroundNotificationId = id;
        }

        public void StopForeground(bool removeNotification)
        {
            if (Foreground && removeNotification)
            {
                AndroidHost.NotificationManager.Cancel(foregroundNotificationId);
            }
            Foreground = false;
        }

        public void StopSelf()
        {
            AndroidHost.StopSelf(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Label { get; set; }

        public bool Enabled { get; set; }

        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions ?? new string[0];
        }

        public string[] Actions { get; }
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2
    }

    /// <summary>
    /// This stub defines no flags; Xamarin.Android's StartCommandFlags has Redelivery and Retry.
    /// </summary>
    [Flags]
    public enum StartCommandFlags
    {
    }

    /// <summary>
    /// This stub defines no values; Android's Result has Ok (-1), Canceled (0) and FirstUser (1).
    /// </summary>
    public enum Result
    {
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        OneShot = 0x40000000
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly Intent intent;
        readonly bool forService;
        readonly bool oneShot;
        bool used;

        PendingIntent(Intent intent, bool forService, PendingIntentFlags flags)
        {
            this.intent = intent;
            this.forService = forService;
            oneShot = (flags & PendingIntentFlags.OneShot) != 0;
        }

        /// <summary>
        /// The context and requestCode are ignored here, and each call makes a new PendingIntent.
        /// On Android, a call matching an existing one (an equal intent and request code) returns
        /// that one, and UpdateCurrent replaces its extras; GetService does the same here.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return new PendingIntent(intent, false, flags);
        }

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return new PendingIntent(intent, true, flags);
        }

        // Runs the intent as the OS does when the user taps the notification that holds it.
        public void Send()
        {
            // A second Send of a OneShot intent throws InvalidOperationException in this stub;
            // Android throws PendingIntent.CanceledException.
            if (oneShot && used)
            {
                throw new InvalidOperationException("PendingIntent.CanceledException: a OneShot intent was already sent");
            }
            used = true;
            if (forService)
            {
                AndroidHost.Application.StartService(intent);
            }
            else
            {
                AndroidHost.StartActivity(intent);
            }
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        internal ActivityManager()
        {
        }

        public IList<RunningServiceInfo> GetRunningServices(int maxNum)
        {
            return AndroidHost.RunningServices().Take(maxNum).ToList();
        }

        public class RunningServiceInfo : Java.Lang.Object
        {
            internal RunningServiceInfo(ComponentName service, bool foreground)
            {
                Service = service;
                Foreground = foreground;
            }

            public ComponentName Service { get; }

            public bool Foreground { get; }
        }
    }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";

        readonly List<Request> enqueued = new List<Request>();

        internal DownloadManager()
        {
        }

        /// <summary>
        /// The returned id is the request's 1-based place in this list; Android returns the id of
        /// its download record.
        /// </summary>
        public long Enqueue(Request request)
        {
            lock (enqueued)
            {
                enqueued.Add(request);
                return enqueued.Count;
            }
        }

        // Nothing is downloaded here, so no type is known.
        public string GetMimeTypeForDownloadedFile(long id)
        {
            return null;
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            internal Android.Net.Uri Uri { get; }

            internal string Description { get; private set; }

            internal string Title { get; private set; }

            internal string Destination { get; private set; }

            public Request SetDescription(string description)
            {
                Description = description;
                return this;
            }

            public Request SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                Destination = System.IO.Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath);
                return this;
            }
        }
    }
}
