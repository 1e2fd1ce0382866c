namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    /// <summary>
    /// Without explicit numbers, reordering these names changes the stored values.
    /// </summary>
    public enum NotificationStatus
    {
        Initial,
        ToNotify,
        Notified,
        Error,
        temp,
        Notifiable,
        Ignored,
        Missedout,
        Pending,
        Unnotified,
    }
}
