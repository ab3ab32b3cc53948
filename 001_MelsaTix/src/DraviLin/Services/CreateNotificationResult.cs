/*
 * Pairs a device-notification flag with a hands-free notification message.
 */
using DraviLin.Model;

namespace DraviLin.Services
{
    public class CreateNotificationResult
    {
        public bool CreateDeviceNotification { get; set; }
        public NotificationMessage HandsFreeNotification { get; set; }
    }
}
