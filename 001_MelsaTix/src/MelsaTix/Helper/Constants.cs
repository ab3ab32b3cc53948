/*
 * Holds two compile-time constants: a listen-access connection string and the name of the
 * notification hub it pairs with.
 */
namespace MelsaTix.Helper
{
    public class Constants
    {
        public const string ListenConnectionString = "Endpoint=sb://notification-namespace.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";

        public const string NotificationHubName = "YOUR_NOTIFICATION_HUB_NAME";

        public Constants()
        {
        }
    }
}
