/*
 * pass = 1 through permerror = 7; none is 5, not 0.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Spf
    {
        pass = 1,
        fail,
        softfail,
        neutral,
        none,
        temperror,
        permerror
    }
}
