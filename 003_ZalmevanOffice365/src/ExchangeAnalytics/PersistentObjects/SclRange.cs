/*
 * SkipSpamFiltering = 1 through Others = 5; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum SclRange
    {
        SkipSpamFiltering = 1,
        NotSpam,
        MarkedAsSpam,
        HighConfidenceSpam,
        Others
    }
}
