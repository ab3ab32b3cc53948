/*
 * Sets up process-wide state for the Android app. On start it registers itself for activity
 * lifecycle callbacks and initializes the CrossCurrentActivity plugin. On Android 8.0 and later it
 * also creates three notification channels. The created, started and resumed callbacks store that
 * activity in CrossCurrentActivity.Current.Activity, so code that reads the plugin gets the
 * activity that most recently entered one of those states. The static channel ID properties let
 * other classes post to the same channels created here, and OnTerminate unregisters the callbacks.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Graphics;
using Android.Util;
using Plugin.CurrentActivity;
using MelsaTix.Droid.Helpers;
namespace MelsaTix.Droid
{
    [Application]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// The Xamarin.Android runtime calls this constructor when it wraps the Java-side
        /// application object in this managed class.
        /// </summary>
        public MainApplication(System.IntPtr handle, JniHandleOwnership transer)
          : base(handle, transer)
        {
        }

        /// <summary>
        /// A notification reaches a channel only if its ID matches one created here, so these
        /// getters return fixed strings that stay identical across calls.
        /// </summary>
        public static string OrderChannelId
        {
            get
            {
                return "melsatix_order_channel";
            }
        }

        public static string MessageChannelId
        {
            get
            {
                return "melsatix_msg_channel";
            }
        }

        public static string LocationChannelId
        {
            get
            {
                return "melsatix_loc_channel";
            }
        }

        public override void OnCreate()
        {
            base.OnCreate();
            RegisterActivityLifecycleCallbacks(this);
            CrossCurrentActivity.Current.Init(this);

            // NotificationChannel exists only from API 26 (Android O), so earlier versions skip
            // channel creation.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                createNotificationChannels();
            }

            Log.Debug("TalnoVio", $"MainApplication OnCreate");
        }     

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
            Log.Debug("TalnoVio", $"MainApplication OnTerminate");
        }

        #region IActivityLifecycle implementation

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // Paused, stopped and destroyed leave the stored activity unchanged, so after a pause
            // it still points at the last started or resumed activity.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
            Log.Debug("TalnoVio", $"Activity Created: " + activity.LocalClassName);
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }
        #endregion

        #region Notification Channels
        /// <summary>
        /// Creates the order and message channels at high importance with badges, vibration and
        /// lights, and the location channel at low importance.
        /// </summary>
        void createNotificationChannels()
        {
            var orderChannel = new NotificationChannel(OrderChannelId, "TalnoVio Orders", NotificationImportance.High);
            var messageChannel = new NotificationChannel(MessageChannelId, "TalnoVio Message", NotificationImportance.High);
            var locationChannel = new NotificationChannel(LocationChannelId, "TalnoVio Location", NotificationImportance.Low);

            orderChannel.SetShowBadge(true);
            // Pattern entries alternate off and on durations in milliseconds, starting with off:
            // wait 100, vibrate 100, pause 100, vibrate 100, pause 100.
            orderChannel.SetVibrationPattern(new long[] { 100, 100, 100, 100, 100 });
            orderChannel.EnableLights(true);
            orderChannel.ShouldVibrate();
            orderChannel.LightColor = Color.Red;

            messageChannel.SetShowBadge(true);
            // The same two short pulses as orders, but the last entry falls on an off slot, so it
            // adds a 500 ms trailing pause rather than a longer buzz.
            messageChannel.SetVibrationPattern(new long[] { 100, 100, 100, 100, 500 });
            messageChannel.EnableLights(true);
            messageChannel.ShouldVibrate();

            locationChannel.SetShowBadge(true);
            locationChannel.Importance = NotificationImportance.Low;

            var manager = GetSystemService(Context.NotificationService) as NotificationManager;
            manager.CreateNotificationChannel(orderChannel);
            manager.CreateNotificationChannel(messageChannel);
            manager.CreateNotificationChannel(locationChannel);
        }
        #endregion
    }
}
