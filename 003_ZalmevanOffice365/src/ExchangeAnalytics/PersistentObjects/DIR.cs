/*
 * INB = 1, OUT = 2, INT = 3; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum DIR
    {
        INB = 1,
        OUT,
        INT
    }
}
