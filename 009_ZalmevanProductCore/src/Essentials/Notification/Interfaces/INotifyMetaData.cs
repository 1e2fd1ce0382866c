namespace Zalmevan.ProductCore.Essentials.Notification.Interfaces
{
    /// <summary>
    /// Marks what a notify channel keeps in the execution log about one send.
    /// </summary>
    public interface INotifyMetaData
    {
    }
}
