using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// The SCL buckets (stored in headerSclRange by MailboxMessages.getSclRangeInfo) under the names ComputeFolderStat uses; each member is the SclRange value of that bucket.
    /// </summary>
    public enum SCL
    {
        A = SclRange.SkipSpamFiltering,
        B = SclRange.NotSpam,
        C = SclRange.MarkedAsSpam,
        D = SclRange.HighConfidenceSpam,
        Other = SclRange.Others
    }
}
