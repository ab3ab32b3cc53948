/*
 * Handles incoming Firebase messages. The text comes from the notification body or, for data-only
 * messages, the first data value. The text is saved through MessageService, and any hands-free
 * notification is forwarded on MessagingCenter. A local notification opening MainActivity is shown
 * unless the save result says not to create one.
 */
namespace MelsaTix.Droid
{
    using System.Linq;

    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.Media;
    using Android.Util;

    using Firebase.Messaging;

    using DraviLin.Services;

    using Xamarin.Forms;

    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMsgService";

        public override void OnMessageReceived(RemoteMessage message) {
            Log.Debug(TAG, "From: " + message.From);
            if (message.GetNotification() != null) {
                Log.Debug(TAG, "Notification Message Body: " + message.GetNotification().Body);
                SendNotification(message.GetNotification().Body);
            } else {
                // Uses the first value in the data dictionary; First throws
                // InvalidOperationException if Data is empty.
                SendNotification(message.Data.Values.First());
            }
        }

        // If saving throws, result stays null and the device notification is still shown. Only a
        // non-null result with CreateDeviceNotification false stops it.
        async void SendNotification(string messageBody) {
            CreateNotificationResult result = null;

            // Save notification to db
            try {
                result = await DraviLin.Services.MessageService.Instance.ProcessSaveIncomingMessage(messageBody, System.DateTime.Now);

                if (result.HandsFreeNotification != null) {
                    // The single hands-free notification is wrapped in a one-item list under the
                    // "HANDSFREE" message name for subscribers.
                    MessagingCenter.Instance.Send(new System.Collections.Generic.List<DraviLin.Model.NotificationMessage>() { result.HandsFreeNotification }, "HANDSFREE");
                }
            } catch (System.Exception ex) {
                System.Console.WriteLine("NOTIFICATION PROCESSSAVE EXCEPTION: " + ex.ToString());
            }

            if (result != null && !result.CreateDeviceNotification) {
                System.Console.WriteLine("..skipping duplicate message: " + messageBody);
                return;
            }

            var intent = new Intent(this, typeof(MainActivity));
            // ClearTop brings an existing MainActivity to the front and closes the activities
            // above it, instead of stacking another copy.
            intent.AddFlags(ActivityFlags.ClearTop);

            // OneShot lets the pending intent fire only once. Request code 0 means every
            // notification shares the same PendingIntent identity.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);

            Notification.Builder notificationBuilder = null;
            // From API 26 a channel is required, and sound and vibration come from that channel's
            // settings. That is why they are set explicitly only in the older branch.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26) {
                notificationBuilder = new Notification.Builder(this, MainApplication.OrderChannelId)
                    .SetContentTitle("TalnoVio Message")
                    .SetSmallIcon(Resource.Drawable.icon1)
                    .SetContentText(messageBody)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent);
            } else {
                Android.Net.Uri defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                notificationBuilder = new Notification.Builder(this)
                    .SetContentTitle("TalnoVio Message")
                    .SetSmallIcon(Resource.Drawable.icon1)
                    .SetContentText(messageBody)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent)
                    .SetVibrate(new long[] { 100, 100, 100, 500 })
                    .SetSound(defaultSoundUri)
                    .SetStyle(new Android.App.Notification.InboxStyle().AddLine(messageBody).SetBigContentTitle("New TalnoVio Notification"));
            }

            var notificationManager = NotificationManager.FromContext(this);
            // The fixed id 0 makes each new notification replace the one already shown rather than
            // add another.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

    }
}
