/*
 * Explicit values 0 to 11; managed = 0 is the default, so an uninitialized field reads as managed.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ManagementState
    {
        managed = 0,
        retirePending = 1,
        retireFailed = 2,
        wipePending = 3,
        wipeFailed = 4,
        unhealthy = 5,
        deletePending = 6,
        retireIssued = 7,
        wipeIssued = 8,
        wipeCanceled = 9,
        retireCanceled = 10,
        discovered = 11
    }
}
