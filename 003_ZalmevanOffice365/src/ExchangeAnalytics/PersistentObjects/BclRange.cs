/*
 * Values run from NotBulkSender = 1 to HighComplaints = 4; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum BclRange
    {
        NotBulkSender = 1,
        FewComplaints,
        MixedComplaints,
        HighComplaints
    }
}
