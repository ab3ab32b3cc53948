// Stand-in for Firebase.Messaging (FirebaseMessagingService, RemoteMessage) and Firebase.Iid (FirebaseInstanceId,
// FirebaseInstanceIdService). Delivery goes the platform's way: a message or a token refresh is an intent with the
// action the app's [IntentFilter] names ("com.google.firebase.MESSAGING_EVENT", "...INSTANCE_ID_EVENT"); AndroidHost
// starts the service that declares it (OnCreate, OnStartCommand), whose base OnStartCommand calls
// OnMessageReceived / OnTokenRefresh on the caller's thread and then stops the service (OnDestroy), as the
// platform's service does once idle.
//
// Stub-only API (for tests and the example):
//   new RemoteMessage(from, data, notificationBody = null)   a message as FCM delivers it (data: the data payload;
//                                                            notificationBody: the notification payload's body).
//   AndroidHost.DeliverRemoteMessage(message)                delivers it to the running app's messaging service.
//   AndroidHost.FirebaseToken                                this installation's token (FirebaseInstanceId.Token).
//   AndroidHost.RefreshFirebaseToken(token = null)           a new token (a new random one unless given), then the
//                                                            app's instance-id service gets OnTokenRefresh.
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Iid;
using Firebase.Messaging;

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object, IParcelable
    {
        readonly Notification notification;

        public RemoteMessage(string from, IDictionary<string, string> data, string notificationBody = null)
        {
            From = from;
            Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
            notification = notificationBody == null ? null : new Notification(notificationBody);
        }

        public string From { get; }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification()
        {
            return notification;
        }

        public class Notification : Java.Lang.Object
        {
            internal Notification(string body)
            {
                Body = body;
            }

            public string Body { get; }
        }
    }

    public abstract class FirebaseMessagingService : Service
    {
        internal const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";
        internal const string MessageExtra = "firebase.remote_message";

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                if (intent?.Action == MessagingEvent && intent.GetExtra(MessageExtra) is RemoteMessage message)
                {
                    OnMessageReceived(message);
                }
            }
            finally
            {
                StopSelf();
            }
            return StartCommandResult.NotSticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }
}

namespace Firebase.Iid
{
    public sealed class FirebaseInstanceId : Java.Lang.Object
    {
        FirebaseInstanceId()
        {
        }

        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        public string Token
        {
            get { return AndroidHost.FirebaseToken; }
        }
    }

    public abstract class FirebaseInstanceIdService : Service
    {
        internal const string InstanceIdEvent = "com.google.firebase.INSTANCE_ID_EVENT";

        public virtual void OnTokenRefresh()
        {
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                if (intent?.Action == InstanceIdEvent)
                {
                    OnTokenRefresh();
                }
            }
            finally
            {
                StopSelf();
            }
            return StartCommandResult.NotSticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly object firebaseGate = new object();
        static string firebaseToken;

        public static string FirebaseToken
        {
            get
            {
                lock (firebaseGate)
                {
                    return firebaseToken ?? (firebaseToken = NewToken());
                }
            }
        }

        public static void DeliverRemoteMessage(RemoteMessage message)
        {
            var app = Application ?? throw new InvalidOperationException("The app is not running: start it (AndroidHost.Launch) first");
            var intent = new Intent(FirebaseMessagingService.MessagingEvent).Put(FirebaseMessagingService.MessageExtra, message);
            if (app.StartService(intent) == null)
            {
                throw new InvalidOperationException("No service of the app has an intent filter for " + FirebaseMessagingService.MessagingEvent);
            }
        }

        public static void RefreshFirebaseToken(string token = null)
        {
            lock (firebaseGate)
            {
                firebaseToken = token ?? NewToken();
            }
            var app = Application;
            if (app != null)
            {
                app.StartService(new Intent(FirebaseInstanceIdService.InstanceIdEvent));
            }
        }

        static string NewToken()
        {
            return "fcm-" + Guid.NewGuid().ToString("N");
        }

        static void ResetFirebase()
        {
            lock (firebaseGate)
            {
                firebaseToken = null;
            }
        }
    }
}
