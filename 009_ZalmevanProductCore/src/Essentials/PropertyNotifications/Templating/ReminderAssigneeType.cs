namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum ReminderAssigneeType
    {
        None=0,
        Admin=1,
        User=2
    }
}
