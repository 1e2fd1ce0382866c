/*
 * Holds one mail template choice: the template type it applies to, the subject and content text,
 * and a template id.
 */
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications;

public class MailTemplateSettings
{
    public virtual MailTemplateType type { get; set; }
    public virtual string mailContent { get; set; }
    public virtual string mailSubject { get; set; }
    public virtual int mailTemplateId { get; set; }
}
