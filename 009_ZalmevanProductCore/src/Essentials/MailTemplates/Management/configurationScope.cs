namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Product is the zero value.
    /// </summary>
    public enum configurationScope
    {
        Product = 0, User = 1
    }
}
