namespace Zalmevan.ProductCore.Essentials.Scheduler
{
    /// <summary>
    /// Status of a schedule, stored as an int. ScheduledReportInfo.SetOnHoldStatus moves 0 to 2 and
    /// 1 to 3 when a schedule is put on hold, and IsInOnHoldStatus reads 2 and 3 as on hold; paused
    /// and incorrectly configured schedules are not run.
    /// </summary>
    public enum SchedulerStatus
    {
        OnHoldActive = 2,
        scheduledOnHoldTriggered = 3,
        paused,
        incorrectConfig
    }

    /// <summary>
    /// Premium features that put a schedule on hold on a lower edition. SchedulerOperation adds each
    /// reason at most once, so a stored value is a combination of distinct flags.
    /// </summary>
    [System.Flags]
    public enum ScheduleOnHoldReason
    {
        NoHolding = 0,
        DashboardReport = 1,
        SchedulerReportSubscribe = 2,
        ApplyFilter = 4,
        IntelligentFilter = 8,
        ColumnCustomization = 16,
        aggr_Report_Customize = 32,
        AdvancedFilters = 64,
        Dynamic_N_Days_Filter = 128,
        SharePointStorage = 256,
        ExportAdvancedPDF = 512,
        EmailTemplate = 1024,
        BasicEmailTemplate = 2048,
        TeamsNotify = 4096,
        ScheduleTypeCron = 8192
    }
}
