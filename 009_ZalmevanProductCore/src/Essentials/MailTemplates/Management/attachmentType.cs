namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// isDynamic is the zero value.
    /// </summary>
    public enum attachmentType
    {
        isDynamic = 0, isLocal = 1, isOnline = 2, isAdCloud = 3
    }
}
