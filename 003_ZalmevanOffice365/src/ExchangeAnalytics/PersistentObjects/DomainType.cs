/*
 * Internal = 1, External = 2; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum DomainType
    {
        Internal = 1,
        External
    }
}
