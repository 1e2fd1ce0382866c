namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.Schema
{
    /// <summary>
    /// Sub task types of a temporary task (TaskInfo.subTaskType). ScheduledReport is 2, as the
    /// scheduled reports controller passes it; ReportNotification is a report sent by mail at once.
    /// </summary>
    public enum Task
    {
        ScheduledReport = 2,
        ReportNotification = 3
    }
}
