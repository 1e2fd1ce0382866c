/*
 * Holds one notify's id, version, enabled and save-success flags, plus its recipients, both
 * grouped by notify type as object lists and as one string.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    public class NotifyBasicInfo
    {
        public bool IsNotifySavedSuccessful { get; set; } = false;
        public bool IsNotifyEnabled { get; set; }
        public int NotifyId { get; set; }
        public int NotifyVersion { get; set; }
        public Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }
        public string RecipientsString { get; set; }
    }
}
