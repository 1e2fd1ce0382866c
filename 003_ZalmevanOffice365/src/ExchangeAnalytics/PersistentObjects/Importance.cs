/*
 * low = 1, normal = 2, high = 3; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Importance
    {
        low = 1,
        normal,
        high
    }
}
