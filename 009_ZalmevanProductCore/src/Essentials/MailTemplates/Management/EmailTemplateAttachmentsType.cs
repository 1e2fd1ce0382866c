namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Values of EmailTemplateAttachments.type for uploaded files, as MailTemplateController sets
    /// them for given paths: 1 a file on this server, 2 a file behind a URL.
    /// </summary>
    public static class EmailTemplateAttachmentsType
    {
        public const int Local = 1;
        public const int Azure = 2;
    }
}
