namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

/// <summary>
/// Outer key of NotifierTemplate.isNotifyTypeEnabled: the mail of a reminder, read back by
/// MailTemplateType (user, recipient).
/// </summary>
public enum OnEventType
{
    Creation = (int)MailTemplateType.user,
    Modification = (int)MailTemplateType.recipient
}

/// <summary>
/// Inner key of NotifierTemplate.isNotifyTypeEnabled: the channel, read back by NotifyType
/// (email, Teams).
/// </summary>
public enum ModificationBehaviorType
{
    ClosebyUser = (int)Zalmevan.ProductCore.Essentials.Notification.Config.NotifyType.Email,
    ClosedByZalmevan = (int)Zalmevan.ProductCore.Essentials.Notification.Config.NotifyType.Teams
}

/// <summary>
/// Kind of template a TemplateNotification row was sent for.
/// </summary>
public enum NotificationProfileType
{
    Notifications
}
