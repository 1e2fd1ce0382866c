using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// The BCL buckets (stored in headerBclRange by MailboxMessages.getBclRangeInfo) under the names ComputeFolderStat uses; each member is the BclRange value of that bucket.
    /// </summary>
    public enum BCL
    {
        A = BclRange.NotBulkSender,
        B = BclRange.FewComplaints,
        C = BclRange.MixedComplaints,
        D = BclRange.HighComplaints
    }
}
