namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Listing is the zero value.
    /// </summary>
    public enum ObjectListing
    {
        Listing = 0,
        SingleObject = 1,
        MultipleObject = 2
    }
}
