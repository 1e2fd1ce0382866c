/*
 * Subscription states; Enabled is 0, so unset values read as Enabled.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum SubscriptionStatus
    {
        Enabled,
        Warning,
        Suspended,
        Deleted,
        LockedOut,
        Other
    }
}
