/*
 * Registers this device's Firebase token with an Azure notification hub under user-name tags, and
 * shows local notifications. RegisterName and UnregisterAll each read the current token on a
 * background task, build a hub client from the constants and remove every registration for that
 * token. RegisterName then adds one template registration tagged with the upper-cased names.
 * CreateNotification posts a notification that reopens MainActivity, with the builder chosen by
 * Android version.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Util;
using Firebase.Iid;
using WindowsAzure.Messaging;
using MelsaTix.DependencyService;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.NotificationRegistry))]
namespace MelsaTix.Droid.DependencyServices

{
    public class NotificationRegistry : INotificationRegistry
    {
        private const string NotificationHubName = "<notification-hub-name>";
        private const string ListenConnectionString = "Endpoint=sb://notifications.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<listen-access-key>";
        private const string TemplateName = "simpleGCMTemplate";
        private const string MessageServiceName = "MyFirebaseMsgService";

        public void RegisterName(string userName, string secondaryUserName)
        {
            // Runs on a pool thread, so the caller returns at once; any failure inside is caught
            // and only logged.
            Task.Run(() =>
            {
                try
                {
                    string token = FirebaseInstanceId.Instance.Token;
                    NotificationHub hub = new NotificationHub(NotificationHubName, ListenConnectionString, Application.Context);
                    // Removing every registration for this token first makes the new tags replace
                    // the earlier ones instead of adding to them.
                    hub.UnregisterAll(token);
                    // When a template message is sent, the hub puts its messageParam value into
                    // data.message.
                    string pnsTemplateBody = "{ \"data\":{ \"message\":\"$(messageParam)\"}}";
                    List<string> userNames = new List<string>();
                    // For example "Ann" and "bob" give the tags ["ANN", "BOB"], and a null or
                    // empty secondary name gives only ["ANN"]. A null userName throws here and
                    // ends in the catch below.
                    userNames.Add(userName.ToUpper());
                    if (!string.IsNullOrEmpty(secondaryUserName))
                    {
                        userNames.Add(secondaryUserName.ToUpper());
                    }
                    string[] tags = userNames.ToArray();
                    hub.RegisterTemplate(token, TemplateName, pnsTemplateBody, tags);
                }
                catch (Exception ex)
                {
                    Log.Error(MessageServiceName, "Notification Error:  token: " + FirebaseInstanceId.Instance.Token + " tag: " + userName +"..."+ex.ToString());
                }
            });
        }

        public void UnregisterAll()
        {
            Task.Run(() =>
            {
                string token = FirebaseInstanceId.Instance.Token;
                NotificationHub hub = new NotificationHub(NotificationHubName, ListenConnectionString, Application.Context);
                hub.UnregisterAll(token);
            });
        }
        public void CreateNotification(string message)
        {

            var context = Application.Context;
            var intent = new Intent(context, typeof(MainActivity));
            // ClearTop brings an existing MainActivity to the front instead of stacking another
            // one, and OneShot below lets the pending intent fire only once.
            intent.AddFlags(ActivityFlags.ClearTop);
            PendingIntentFlags flags = PendingIntentFlags.OneShot;
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, flags);

            Notification.Builder notificationBuilder;
            // API 26 requires a notification channel. Below it, the builder sets its own vibration
            // pattern (wait 100 ms, vibrate 100, wait 100, vibrate 500) and the default
            // notification sound. From 26 on, those come from the channel's settings.
            if (((int)Android.OS.Build.VERSION.SdkInt) < 26  )
            {
                var notificationDefaultSoundUri = Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification);
                notificationBuilder = new Notification.Builder(context)
                    .SetContentTitle("TalnoVio Message")
                    .SetSmallIcon(Resource.Drawable.icon)
                    .SetContentText(message)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent)
                    .SetVibrate(new long[] { 100L, 100L, 100L, 500L })
                    .SetSound(notificationDefaultSoundUri)
                    .SetStyle(
                        new Notification.InboxStyle()
                        .AddLine(message)
                        .SetBigContentTitle("New TalnoVio Notification"));                
            }
            else {
                notificationBuilder = new Notification.Builder(context, MainApplication.OrderChannelId)
                    .SetContentTitle("TalnoVio Message")
                    .SetSmallIcon(Resource.Drawable.icon)
                    .SetContentText(message)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent);
            }
            
            var notificationManager = NotificationManager.FromContext(context);
            
            // Every notification uses id 0, so a new message replaces the one still on screen.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

    }
}
