namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Why a schedule is on hold (ScheduledReportInfo.onHoldReason); 0 when it is not.
    /// </summary>
    public enum ScheduleHoldStatus
    {
        NotOnHold = 0,
        NoPremiumFeatures,
        NoPremiumPack,
        PacKTrialExpired
    }

    /// <summary>
    /// ScheduledReportInfo.subscribeStatus: whether the schedule is open to subscription.
    /// </summary>
    public enum SchedulerSubscribeStatus
    {
        Subscribed = 1
    }

    /// <summary>
    /// State of a request to subscribe to a schedule; a new request has neither value.
    /// </summary>
    public enum SubscribeRequestStatus
    {
        Approved = 1,
        Rejected
    }

    /// <summary>
    /// How a scheduled report reaches the mail recipients.
    /// </summary>
    public enum MailReportAs
    {
        FileAttachment,
        ZipAttachment,
        DownloadableLink
    }
}
