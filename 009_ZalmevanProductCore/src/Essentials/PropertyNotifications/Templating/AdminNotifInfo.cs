/*
 * Per-admin state that ScheduledNotifExecutionJob keeps while batching notifications: the admin,
 * the recipient type, the start time that bounds which notifications count, and the notify types
 * collected per template id.
 */
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class AdminNotifInfo
{
    public virtual ProductUser admin { get; set; }
    
    public virtual TeamsRecipientType recipientType { get; set; }
    
    public virtual DateTime initTime { get; set; }
    
    public virtual Dictionary<int, HashSet<NotifyType>> templateIdsByNotifTypeMap { get; set; }
}
