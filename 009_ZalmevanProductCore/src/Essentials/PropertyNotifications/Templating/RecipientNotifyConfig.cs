/*
 * Pairs one recipient identity with the list of notify types configured for that recipient, and
 * holds data only.
 */
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Notification.Config;
namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    public class RecipientNotifyConfig
    {
        public virtual RecipientIdentity recipientIdentity { get; set; }
        public virtual List<NotifyType> notifyTypes { get; set; }
    }
}
