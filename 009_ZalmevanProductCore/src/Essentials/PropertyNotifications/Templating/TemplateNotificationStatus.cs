namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// Open is the zero value.
    /// </summary>
    public enum TemplateNotificationStatus
    {
        Open = 0, Closed = 1, Reviewing = 2,
    }
}
