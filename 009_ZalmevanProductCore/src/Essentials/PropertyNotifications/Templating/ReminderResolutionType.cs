namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// Resolution of a sent reminder (TemplateNotification.resolveStatus). The values are those of
    /// ReminderResolveStatus, which the same column holds: UserConsideration is Pending, OnHold is
    /// PolicyOnHold.
    /// </summary>
    public enum ReminderResolutionType
    {
        None = ReminderResolveStatus.None,
        UserConsideration = ReminderResolveStatus.Pending,
        Resolved = ReminderResolveStatus.Resolved,
        TriggerConditionChanged = ReminderResolveStatus.TriggerChanged,
        OnHold = ReminderResolveStatus.PolicyOnHold,
    }
}
