// Stand-in for Mono.Android's notifications (Android.App NotificationManager, NotificationChannel, Notification
// and its Builder/InboxStyle) and Android.Media's RingtoneManager. The one NotificationManager of the device keeps
// what was posted and writes each post to the console ("[notification] #id channel: title: text").
//
// Stub-only API (for tests and the example):
//   AndroidHost.Notifications         every notification posted (PostedNotification: Id, Notification, Cancelled),
//                                     in order; a foreground service's notification is one of them.
//   AndroidHost.NotificationChannels  the channels created, by id.
//   Notification.ChannelId, Title, Text, Lines (inbox lines), Ongoing, AutoCancel, SmallIcon, ContentIntent
//                                     what the builder was given (ContentIntent.Send() taps it).
// From Android 8 (SdkInt >= 26) a notification whose channel was never created is dropped with a warning, as
// Android drops it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.App
{
    public enum NotificationImportance
    {
        Low = 2,
        Default = 3,
        High = 4
    }

    public class NotificationChannel : Java.Lang.Object
    {
        long[] vibrationPattern;

        public NotificationChannel(string id, string name, [GeneratedEnum] NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        internal string Id { get; }

        internal string Name { get; }

        internal bool ShowBadge { get; private set; } = true;

        public NotificationImportance Importance { get; set; }

        public Color LightColor { get; set; }

        public void SetShowBadge(bool showBadge)
        {
            ShowBadge = showBadge;
        }

        public void SetVibrationPattern(long[] pattern)
        {
            vibrationPattern = pattern;
        }

        public void EnableLights(bool lights)
        {
            Lights = lights;
        }

        internal bool Lights { get; private set; }

        public bool ShouldShowLights()
        {
            return Lights;
        }

        public bool ShouldVibrate()
        {
            return vibrationPattern != null && vibrationPattern.Length > 0;
        }
    }

    public class Notification : Java.Lang.Object
    {
        internal Notification()
        {
        }

        public string ChannelId { get; internal set; }

        public string Title { get; internal set; }

        public string Text { get; internal set; }

        public IReadOnlyList<string> Lines { get; internal set; } = new string[0];

        public bool Ongoing { get; internal set; }

        public bool AutoCancel { get; internal set; }

        public int SmallIcon { get; internal set; }

        public PendingIntent ContentIntent { get; internal set; }

        public override string ToString()
        {
            return ChannelId + ": " + Title + ": " + Text + (Lines.Count > 0 ? " [" + string.Join(" | ", Lines) + "]" : "");
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            /// <summary>
            /// The pattern is ignored here, unlike Android's builder, which stores it on the
            /// notification.
            /// </summary>
            public Builder SetVibrate(long[] pattern)
            {
                return this;
            }

            /// <summary>
            /// The sound is dropped here, unlike Android's builder, which keeps it on the
            /// notification.
            /// </summary>
            public Builder SetSound(Android.Net.Uri sound)
            {
                return this;
            }

            public Builder SetStyle(Style style)
            {
                // Only an InboxStyle's lines are kept, so its big content title and any other
                // style are lost, whereas Android keeps the whole style on the notification.
                notification.Lines = (style as InboxStyle)?.Lines.ToArray() ?? new string[0];
                return this;
            }

            public Notification Build()
            {
                return new Notification
                {
                    ChannelId = notification.ChannelId,
                    Title = notification.Title,
                    Text = notification.Text,
                    Lines = notification.Lines,
                    Ongoing = notification.Ongoing,
                    AutoCancel = notification.AutoCancel,
                    SmallIcon = notification.SmallIcon,
                    ContentIntent = notification.ContentIntent
                };
            }
        }

        public abstract class Style : Java.Lang.Object
        {
        }

        public class InboxStyle : Style
        {
            internal List<string> Lines { get; } = new List<string>();

            internal string BigContentTitle { get; private set; }

            public InboxStyle AddLine(string line)
            {
                Lines.Add(line);
                return this;
            }

            public InboxStyle SetBigContentTitle(string title)
            {
                BigContentTitle = title;
                return this;
            }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager()
        {
        }

        /// <summary>
        /// The context is not used, so every caller gets the one manager the host keeps, whereas
        /// Android asks the given context for its system service.
        /// </summary>
        public static NotificationManager FromContext(Context context)
        {
            return AndroidHost.NotificationManager;
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            AndroidHost.AddChannel(channel);
        }

        public void Notify(int id, Notification notification)
        {
            AndroidHost.PostNotification(id, notification);
        }

        internal void Cancel(int id)
        {
            AndroidHost.CancelNotification(id);
        }
    }

    public sealed class PostedNotification
    {
        internal PostedNotification(int id, Notification notification)
        {
            Id = id;
            Notification = notification;
        }

        public int Id { get; }

        public Notification Notification { get; }

        // Replaced by a later post with the same id, or removed (a foreground service that stopped).
        public bool Cancelled { get; internal set; }
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri([GeneratedEnum] RingtoneType type)
        {
            return Android.Net.Uri.Parse("content://settings/system/notification_sound");
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly List<PostedNotification> notifications = new List<PostedNotification>();
        static readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        internal static NotificationManager NotificationManager { get; } = new NotificationManager();

        public static IReadOnlyList<PostedNotification> Notifications
        {
            get { lock (notifications) { return notifications.ToArray(); } }
        }

        public static IReadOnlyDictionary<string, NotificationChannel> NotificationChannels
        {
            get { lock (notifications) { return new Dictionary<string, NotificationChannel>(channels); } }
        }

        internal static void AddChannel(NotificationChannel channel)
        {
            lock (notifications)
            {
                channels[channel.Id] = channel;
            }
        }

        internal static void PostNotification(int id, Notification notification)
        {
            lock (notifications)
            {
                if ((int)Build.VERSION.SdkInt >= 26 && (notification.ChannelId == null || !channels.ContainsKey(notification.ChannelId)))
                {
                    Log.Warn("NotificationService", "No Channel found for pkg=" + PackageName + ", channelId=" + notification.ChannelId + ", id=" + id + ": not posted");
                    return;
                }
                foreach (var old in notifications.Where(n => n.Id == id))
                {
                    old.Cancelled = true;
                }
                notifications.Add(new PostedNotification(id, notification));
            }
            Console.WriteLine("[notification] #" + id + " " + notification);
        }

        internal static void CancelNotification(int id)
        {
            lock (notifications)
            {
                foreach (var old in notifications.Where(n => n.Id == id))
                {
                    old.Cancelled = true;
                }
            }
        }

        static void ResetNotifications()
        {
            lock (notifications)
            {
                notifications.Clear();
                channels.Clear();
            }
        }
    }
}
