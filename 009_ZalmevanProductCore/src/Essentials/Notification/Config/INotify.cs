using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    /// <summary>
    /// Notify settings with recipients grouped by notify type.
    /// </summary>
    public interface INotify
    {
        bool IsNotifyEnabled { get; set; }

        int NotifyId { get; set; }

        int NotifyVersion { get; set; }

        Dictionary<NotifyType, List<dynamic>> NotifyStatusAndRecipientsInfo { get; set; }

        string RecipientsString { get; set; }
    }
}
