namespace Zalmevan.ProductCore.Essentials.EmailHandler.Enums
{
    /// <summary>
    /// None is the zero value, meaning no content type.
    /// </summary>
    public enum MailContentType
    {
        None = 0,
        Simple = 1,
        Advanced = 2,
        HtmlWithReportAttachment = 3,
        HtmlWithReportData = 4,
    }
}
