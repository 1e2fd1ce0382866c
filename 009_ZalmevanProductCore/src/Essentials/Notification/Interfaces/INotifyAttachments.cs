namespace Zalmevan.ProductCore.Essentials.Notification.Interfaces
{
    /// <summary>
    /// Exposes how many attachments are held.
    /// </summary>
    public interface INotifyAttachments
    {
        int TotalAttachments { get; }
    }
}
