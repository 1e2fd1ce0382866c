/*
 * Deserialization shape for a notification post: validation tokens plus the list of notifications.
 */
using System.Collections.Generic;

namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{

    public class ChangeNotificationCollection
    {
        public List<string> validationTokens { get; set; }

        public List<ChangeNotification> value { get; set; }
    }
}
