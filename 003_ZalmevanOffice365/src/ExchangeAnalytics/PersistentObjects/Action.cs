/*
 * Starts at none = 1, so a default 0 has no member name.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Action
    {
        none = 1,
        overrideReject,
        percentageQuarantine,
        percentageReject,
        permanentError,
        temporaryError
    }
}
