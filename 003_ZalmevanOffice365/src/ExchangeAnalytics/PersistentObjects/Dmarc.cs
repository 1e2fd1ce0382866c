/*
 * pass = 1 through none = 4; none is not 0.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Dmarc
    {
        pass = 1,
        fail,
        bestguesspass,
        none
    }
}
