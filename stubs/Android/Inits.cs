// Stand-in for the Android-side initialisers of the plugins the head starts in MainActivity/MainApplication:
// Xamarin.FormsMaps, Rg.Plugins.Popup.Popup, Xamarin.Essentials.Platform, Plugin.CurrentActivity, Sharpnado and
// HyperLink (ZXing.Net.Mobile.Forms.Android.Platform.Init is in the Plugins stand-in). They do the plain thing:
// remember the activity, or that they ran (stub-only IsInitialized). The current activity of Essentials and of Plugin.CurrentActivity follows the activity lifecycle of the
// application they were given, as the plugins do (set on created, started and resumed).
// Permission answers come from the Plugins stand-in (Permissions.SetStatus), so OnRequestPermissionsResult has
// nothing left to complete.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android
{
    public static partial class AndroidHost
    {
        static void ResetInits()
        {
            Xamarin.FormsMaps.IsInitialized = false;
            Rg.Plugins.Popup.Popup.IsInitialized = false;
            Sharpnado.Presentation.Forms.Droid.SharpnadoInitializer.IsInitialized = false;
            HyperLink.FormsPlugin.Droid.HyperLinkRenderer.IsInitialized = false;
            Xamarin.Essentials.Platform.Tracker.Forget();
            ((Plugin.CurrentActivity.ActivityTracker)Plugin.CurrentActivity.CrossCurrentActivity.Current).Forget();
        }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        public static bool IsInitialized { get; internal set; }

        /// <summary>
        /// Only records that it ran, and the activity and bundle are ignored. Xamarin.Forms.Maps'
        /// Init also initialises the Google Maps services that the map renderer needs.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            IsInitialized = true;
        }
    }
}

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static bool IsInitialized { get; internal set; }

        /// <summary>
        /// The context and bundle are ignored here, whereas Rg.Plugins.Popup keeps the context to
        /// show popups over the current activity.
        /// </summary>
        public static void Init(Context context, Bundle bundle)
        {
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        internal static readonly Plugin.CurrentActivity.ActivityTracker Tracker = new Plugin.CurrentActivity.ActivityTracker();

        public static Activity CurrentActivity
        {
            get { return Tracker.Activity; }
        }

        public static void Init(Activity activity, Bundle bundle)
        {
            Tracker.Follow(activity);
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }

        Context AppContext { get; }

        void Init(Application application);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new ActivityTracker();
    }

    // Keeps the activity on top from the application's lifecycle callbacks.
    internal sealed class ActivityTracker : Java.Lang.Object, ICurrentActivity, Application.IActivityLifecycleCallbacks
    {
        readonly object gate = new object();
        Application followed;
        /// <summary>
        /// The activity is held as a strong reference here, whereas Plugin.CurrentActivity keeps it
        /// through a WeakReference, so a destroyed activity can be collected there.
        /// </summary>
        Activity activity;

        public Activity Activity
        {
            get { lock (gate) { return activity; } }
            set { lock (gate) { activity = value; } }
        }

        public Context AppContext
        {
            get { lock (gate) { return followed ?? Application.Context; } }
        }

        public void Init(Application application)
        {
            lock (gate)
            {
                if (followed == application)
                {
                    return;
                }
                followed?.UnregisterActivityLifecycleCallbacks(this);
                followed = application;
            }
            application.RegisterActivityLifecycleCallbacks(this);
        }

        internal void Forget()
        {
            lock (gate)
            {
                followed?.UnregisterActivityLifecycleCallbacks(this);
                followed = null;
                activity = null;
            }
        }

        internal void Follow(Activity current)
        {
            Activity = current;
            if (Application.Context is Application application)
            {
                Init(application);
            }
        }

        public void OnActivityCreated(Activity created, Bundle savedInstanceState)
        {
            Activity = created;
        }

        public void OnActivityStarted(Activity started)
        {
            Activity = started;
        }

        public void OnActivityResumed(Activity resumed)
        {
            Activity = resumed;
        }

        public void OnActivityPaused(Activity paused)
        {
        }

        public void OnActivityStopped(Activity stopped)
        {
        }

        public void OnActivitySaveInstanceState(Activity saved, Bundle outState)
        {
        }

        public void OnActivityDestroyed(Activity destroyed)
        {
        }
    }
}

namespace Sharpnado.Presentation.Forms.Droid
{
    public static class SharpnadoInitializer
    {
        public static bool IsInitialized { get; internal set; }

        /// <summary>
        /// The loggerEnable argument is ignored here, whereas in Sharpnado it turns on the
        /// library's own logging.
        /// </summary>
        public static void Initialize(bool loggerEnable = false)
        {
            IsInitialized = true;
        }
    }
}

namespace HyperLink.FormsPlugin.Droid
{
    public static class HyperLinkRenderer
    {
        public static bool IsInitialized { get; internal set; }

        public static void Init()
        {
            IsInitialized = true;
        }
    }
}
