/*
 * pass = 1, fail = 2, none = 3; none is not 0.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Dkim
    {
        pass = 1,
        fail,
        none
    }
}
