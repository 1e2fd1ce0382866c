/*
 * Gathers what is known about one trigger: the attribute, notification type and trigger, the ids
 * of the related TemplateNotification rows, the trigger and follow-up content text, a success flag
 * and the ReminderEventInfo values.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.DataBase;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class TriggerContentInfo
{
    public virtual Attributes attribute { get; set; }
    public virtual NotificationType notifType { get; set; }
    public virtual NotificationTrigger trigger { get; set; }
    
    public virtual List<long> templateNotifIds { get; set; }
    
    public virtual string triggerContent { get; set; }

    public virtual string followupContent { get; set; }

    public virtual bool isSuccess { get; set; }

    public virtual ReminderEventInfo triggerDynamicValues { get; set; }
    
}
