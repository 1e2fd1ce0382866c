namespace Zalmevan.Office365.Operations.Helper
{
    /// <summary>
    /// The next lifecycle step of a subscription, read from the stored subscription status
    /// (Reporter.Azure.DirectoryObject.Data.SubscriptionStatus, in the same order: Enabled expires,
    /// Warning is suspended next, Suspended is deleted next, Deleted, LockedOut, Other).
    /// </summary>
    public enum SubscriptionActionStatus
    {
        ExpireSoon,
        SoonToBeSuspended,
        SoonToBeDeleted,
        Suspended,
        TransferPending,
        WarningIssued
    }
}
