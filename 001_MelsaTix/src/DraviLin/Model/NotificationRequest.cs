/*
 * A list of notification strings with an error field. Both start empty.
 */
using System.Collections.Generic;

namespace DraviLin.Model
{
    public class NotificationRequest
    {
        public List<string> Notifications { get; set; }
        public string WebServiceError { get; set; }

        public NotificationRequest()
        {
            Notifications = new List<string>();
            WebServiceError = "";
        }
    }
}
