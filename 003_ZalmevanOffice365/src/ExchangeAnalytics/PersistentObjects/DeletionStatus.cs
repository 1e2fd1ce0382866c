/*
 * None = 0 is the default and is a different value from NonDeleted = 6; values run up to Suspected
 * = 7.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum DeletionStatus
    {
        None = 0,
        Deleted = 1,
        SoftDeleted = 2,
        HardDeleted = 3,
        PermanentlyDeleted = 4,
        FullyDeleted = 5,
        NonDeleted = 6,
        Suspected = 7,
    }
}
