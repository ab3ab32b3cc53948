/*
 * When Firebase reports a new instance token, reads it and registers it with an Azure Notification
 * Hub under an empty tag list. Registration errors are logged and not rethrown.
 */
using System.Collections.Generic;

using Android.Util;
using Firebase.Iid;
using WindowsAzure.Messaging;

namespace MelsaTix.Droid
{
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.Media;

    using Firebase.Messaging;
    using DraviLin.Helpers;

    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class  MyFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";
        // A new hub client is assigned on every registration attempt.
        NotificationHub hub;

        // The new token is read from FirebaseInstanceId.Instance rather than passed in, then
        // registered right away.
        public override void OnTokenRefresh() {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token: " + refreshedToken);
            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token) {
            // Register with Notification Hubs
            try {
                hub = new NotificationHub("<notification-hub-name>", "Endpoint=sb://<notification-hub-namespace>.servicebus.windows.net/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<shared-access-key>", this);

                var tags = new List<string>() { };
                var regID = hub.Register(token, tags.ToArray()).RegistrationId;
                hub.Register(token, tags.ToArray());

                Log.Debug(TAG, $"Successful registration of ID {regID}");
            } catch(System.Exception ex) { Log.Error(TAG, $"Error Registering NotificationHub: {ex}"); }
        }
   }
}
