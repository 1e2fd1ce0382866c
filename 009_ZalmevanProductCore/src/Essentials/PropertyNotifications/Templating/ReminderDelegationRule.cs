namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// Unknown is the zero value.
    /// </summary>
    public enum ReminderDelegationRule
    {
        Unknown=0,
        View=1,
        Modify=2
    }
}
