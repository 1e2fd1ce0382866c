namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// How a scheduled report reaches its mail recipients.
    /// </summary>
    public enum MailReportAs
    {
        FileAttachment,
        ZipAttachment,
        DownloadableLink
    }
}
