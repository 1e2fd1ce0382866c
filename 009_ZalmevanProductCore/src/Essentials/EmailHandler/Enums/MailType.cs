namespace Zalmevan.ProductCore.Essentials.EmailHandler.Enums
{

    /// <summary>
    /// None is the zero value, meaning no mail type.
    /// </summary>
    public enum MailType
    {
        None = 0,
        Product = 1,
        User = 2,
        ADMIN_CONTACT_MAIL = 3,
        NOTIFICATION = 4,
        SDP = 5,
        Scheduled = 6,
    }
}
