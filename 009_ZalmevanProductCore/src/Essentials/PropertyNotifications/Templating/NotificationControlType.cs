namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// AdminOnly is the zero value.
    /// </summary>
    public enum NotificationControlType
    {
        AdminOnly=0,
        UserOnly=1,
        AdminOrUser=2
    }
}
