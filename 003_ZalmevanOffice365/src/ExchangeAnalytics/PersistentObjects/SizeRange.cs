/*
 * Small = 1 through Huge = 5; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum SizeRange
    {
        Small = 1,
        Medium,
        Large,
        VeryLarge,
        Huge,
    }
}
