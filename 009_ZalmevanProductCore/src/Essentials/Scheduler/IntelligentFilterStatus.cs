namespace Zalmevan.ProductCore.Essentials.Scheduler
{
    /// <summary>
    /// Schedule-level intelligent filter state, stored as an int in ScheduledReportInfo.intelligentFilterStatus.
    /// The upgrade patch from 3630 gives that column the default -1, and the one from 4002 sets schedules that
    /// still hold 0 to NotInitialized.
    /// </summary>
    public enum IntelligentFilterStatus
    {
        NotInitialized = -1
    }
}
