namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Mail template ids for a scheduled report that can't run, beside the on-hold mail (2002).
    /// </summary>
    public static class ScheduleExecutionStatus
    {
        public const int INCORRECT_PERMISSION = 2003;
        public const int TENANT_DELETION_IN_PROGRESS = 2004;
    }
}
