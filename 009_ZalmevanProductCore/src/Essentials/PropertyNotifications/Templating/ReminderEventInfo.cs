/*
 * Carries the values that describe one reminder event: its policy, property, trigger, event name
 * and subject, and attachment. TriggerContentInfo exposes it as triggerDynamicValues. Every member
 * is a string except notificationCount, so trigger values and operators arrive as text.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class ReminderEventInfo
{
    public virtual string policyName { get; set; }
    public virtual string propertyName { get; set; }
    public virtual string triggerDisplayName { get; set; }
    public virtual string eventName { get; set; }
    public virtual int notificationCount { get; set; }
    public virtual string attachmentLink { get; set; }
    public virtual string attachmentPath { get; set; }
    public virtual string attachMentName { get; set; }
    public virtual string attachMentType { get; set; }
    public virtual string triggerValue { get; set; }
    public virtual string triggerOperator { get; set; }
    public virtual string suffix { get; set; }
    public virtual string persistentName { get; set; }
    public virtual string eventSubject { get; set; }
}
