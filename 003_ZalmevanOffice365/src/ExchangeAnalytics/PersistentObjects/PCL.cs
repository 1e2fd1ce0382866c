/*
 * neutral = 1, suspicious = 2; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum PCL
    {
        neutral = 1,
        suspicious
    }
}
