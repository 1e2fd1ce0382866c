/*
 * CAL = 1, NLI = 2; the default 0 has no member.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum IPV
    {
        CAL = 1,
        NLI
    }
}
