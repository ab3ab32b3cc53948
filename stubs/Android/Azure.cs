// Stand-in for WindowsAzure.Messaging (Azure Notification Hubs for Android): the hub client keeps the device's
// registrations, as the hub service would, in one list for the whole process. Register(token, tags) makes or
// replaces the hub's native registration of that token; RegisterTemplate(token, name, body, tags) makes or replaces
// the registration of that token and template name; UnregisterAll(token) removes every registration of the token.
//
// Stub-only API (for tests and the example):
//   NotificationHub.Registrations    the registrations now (Registration: RegistrationId, HubName, PnsHandle, Tags,
//                                    TemplateName, Template; TemplateName is null for a native one).
//   AndroidHost.PushToTag(tag, message)
//                                    what a sender does: for every registration whose tags hold this tag (exact,
//                                    case-sensitive) and whose token is this device's (AndroidHost.FirebaseToken),
//                                    the device gets a RemoteMessage: a template registration's body with
//                                    $(messageParam) set to the message (its "data" object becomes the data, its
//                                    "notification.body" the notification); a native one {"message": message}.
//                                    Returns how many messages were delivered.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Firebase.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WindowsAzure.Messaging;

namespace WindowsAzure.Messaging
{
    public class Registration : Java.Lang.Object
    {
        internal Registration(string hubName, string pnsHandle, string[] tags, string templateName, string template)
        {
            RegistrationId = Guid.NewGuid().ToString("N");
            HubName = hubName;
            PnsHandle = pnsHandle;
            Tags = tags;
            TemplateName = templateName;
            Template = template;
        }

        public string RegistrationId { get; }

        public string HubName { get; }

        public string PnsHandle { get; }

        public IReadOnlyList<string> Tags { get; }

        public string TemplateName { get; }

        public string Template { get; }
    }

    public class NotificationHub : Java.Lang.Object
    {
        static readonly List<Registration> registrations = new List<Registration>();
        readonly string hubName;

        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
            if (string.IsNullOrEmpty(notificationHubPath))
            {
                throw new ArgumentException("notificationHubPath");
            }
            if (string.IsNullOrEmpty(connectionString) || !connectionString.Contains("Endpoint="))
            {
                throw new ArgumentException("connectionString");
            }
            hubName = notificationHubPath;
        }

        public static IReadOnlyList<Registration> Registrations
        {
            get { lock (registrations) { return registrations.ToArray(); } }
        }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            return Upsert(pnsHandle, tags, null, null);
        }

        public Registration RegisterTemplate(string pnsHandle, string templateName, string template, params string[] tags)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                throw new ArgumentException("templateName");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("template");
            }
            return Upsert(pnsHandle, tags, templateName, template);
        }

        public void UnregisterAll(string pnsHandle)
        {
            CheckHandle(pnsHandle);
            lock (registrations)
            {
                registrations.RemoveAll(r => r.HubName == hubName && r.PnsHandle == pnsHandle);
            }
        }

        Registration Upsert(string pnsHandle, string[] tags, string templateName, string template)
        {
            CheckHandle(pnsHandle);
            var registration = new Registration(hubName, pnsHandle, (tags ?? new string[0]).ToArray(), templateName, template);
            lock (registrations)
            {
                registrations.RemoveAll(r => r.HubName == hubName && r.PnsHandle == pnsHandle && r.TemplateName == templateName);
                registrations.Add(registration);
            }
            Console.WriteLine("[notification hub] " + hubName + ": " + (templateName ?? "native") + " registration for tags [" + string.Join(", ", registration.Tags) + "]");
            return registration;
        }

        static void CheckHandle(string pnsHandle)
        {
            if (string.IsNullOrEmpty(pnsHandle))
            {
                throw new ArgumentException("pnsHandle");
            }
        }

        internal static void Clear()
        {
            lock (registrations)
            {
                registrations.Clear();
            }
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        public static int PushToTag(string tag, string message)
        {
            var token = FirebaseToken;
            var targets = NotificationHub.Registrations.Where(r => r.PnsHandle == token && r.Tags.Contains(tag)).ToList();
            foreach (var registration in targets)
            {
                DeliverRemoteMessage(registration.TemplateName == null
                    ? new RemoteMessage(registration.HubName, new Dictionary<string, string> { { "message", message } })
                    : FromTemplate(registration, message));
            }
            return targets.Count;
        }

        static RemoteMessage FromTemplate(Registration registration, string message)
        {
            var escaped = JsonConvert.ToString(message ?? "");
            escaped = escaped.Substring(1, escaped.Length - 2);
            var payload = JObject.Parse(registration.Template.Replace("$(messageParam)", escaped));
            var data = new Dictionary<string, string>();
            if (payload["data"] is JObject dataObject)
            {
                foreach (var property in dataObject.Properties())
                {
                    data[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
                }
            }
            var body = (string)payload["notification"]?["body"];
            return new RemoteMessage(registration.HubName, data, body);
        }

        static void ResetNotificationHubs()
        {
            NotificationHub.Clear();
        }
    }
}
