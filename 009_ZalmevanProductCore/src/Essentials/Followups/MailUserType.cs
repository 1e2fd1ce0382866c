namespace Zalmevan.ProductCore.Essentials.Followups
{
    /// <summary>
    /// Key of a follow-up's mail contents: the mail to the user and the mail to the admin. The
    /// values are those of MailTemplateType.user and MailTemplateType.recipient, by which the
    /// reminder handler reads the contents.
    /// </summary>
    public enum MailUserType
    {
        user = 0,
        admin = 1,
    }
}
