namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Steps of a scheduled report's export, keys of its ExecutionLogType.ReportExport share of the
    /// task's progress; the alert job reads the export and upload shares at key 0.
    /// </summary>
    public enum ReportExportSteps
    {
        ExportRequestProcessing = 0
    }

    /// <summary>
    /// Steps of the upload to SharePoint (ExecutionLogType.FileUpload).
    /// </summary>
    public enum FileUploadSteps
    {
        Upload = 0
    }

    /// <summary>
    /// Steps of the notification (ExecutionLogType.Notify), one per channel; their shares are summed.
    /// </summary>
    public enum NotifySteps
    {
        EmailNotification,
        TeamsNotification
    }
}
