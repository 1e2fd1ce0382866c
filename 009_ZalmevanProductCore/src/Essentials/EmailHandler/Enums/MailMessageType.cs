namespace Zalmevan.ProductCore.Essentials.EmailHandler.Enums
{
    /// <summary>
    /// None is the zero value, meaning no message type.
    /// </summary>
    public enum MailMessageType
    {
        None = 0,
        Send = 1,
        Reply = 2,
        ReplyAll = 3
    }
}
