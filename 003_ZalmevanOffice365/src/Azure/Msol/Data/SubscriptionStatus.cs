/*
 * Subscription lifecycle state 0-6; Enabled is 0 and is thus the default.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum SubscriptionStatus
    {
        Enabled = 0,
        Warning = 1,
        Suspended = 2,
        Deleted = 3,
        LockedOut = 4,
        Other = 5,
        MovedToLockBox = 6
    }
}
