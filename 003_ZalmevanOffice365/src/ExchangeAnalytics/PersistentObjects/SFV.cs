/*
 * Implicitly numbered from NSPM = 1 to BLK = 10; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum SFV
    {
        NSPM = 1,
        SFE,
        SKS,
        SKA,
        SKB,
        SKN,
        SKI,
        SKQ,
        SPM,
        BLK
    }
}
