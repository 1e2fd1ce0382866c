/*
 * ConfiguredMailbox is implicitly 2, the same value as ReporttoFm.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum ReportSubmittedTo
    {
        Microsoft = 1,
        ConfiguredMailbox,
        ReporttoFm = 2,
    }
}
