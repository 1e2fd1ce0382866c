/*
 * pass = 1 through none = 4; the default 0 has no member.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum CompAuth
    {
        pass = 1,
        fail,
        softpass,
        none
    }
}
