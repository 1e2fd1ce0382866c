namespace Zalmevan.ProductCore.Essentials.Scheduler
{
    /// <summary>
    /// Sub-task type of a scheduled task (TaskInfo.subTaskType), sent to the client as a report
    /// filter enum. No code names a member.
    /// </summary>
    public enum ScheduleSubTaskType
    {
    }
}
