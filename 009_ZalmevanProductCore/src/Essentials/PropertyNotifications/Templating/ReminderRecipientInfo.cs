/*
 * Holds the per-recipient values of a reminder, such as the current and old property value, date
 * fields and item counts. Every member is a string, so counts and dates must be converted to text
 * first.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class ReminderRecipientInfo
{
    public virtual string propertyValue { get; set; }
    public virtual string propValueDate { get; set; }
    public virtual string propValueDateCount { get; set; }
    public virtual string propertyOldValue { get; set; }
    public virtual string itemsAddedCount { get; set; }
    public virtual string itemsRemovedCount { get; set; }
    public virtual string entityName { get; set; }
    public virtual string recipientName { get; set; }
    public virtual string multiAttachmentPaths { get; set; }
    
}
