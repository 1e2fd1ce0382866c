namespace Zalmevan.ProductCore.Essentials.Notification.Interfaces
{
    /// <summary>
    /// Marks the content (subject, body, messages) of one notify channel.
    /// </summary>
    public interface INotifyContent
    {
    }
}
