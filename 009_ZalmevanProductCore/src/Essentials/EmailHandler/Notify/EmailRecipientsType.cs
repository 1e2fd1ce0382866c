namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    /// <summary>
    /// None is the zero value, meaning no recipient field.
    /// </summary>
    public enum EmailRecipientsType
    {
        None = 0,
        To = 1,
        Cc = 2,
        Bcc = 3
    }
}
