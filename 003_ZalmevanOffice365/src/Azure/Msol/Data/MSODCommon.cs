namespace Zalmevan.Office365.Azure.Msol.Data
{
    /// <summary>
    /// The values that MsolSubscription.Transform stores in SubscriptionStatus and SubscriptionType.
    /// </summary>
    public static class MSODCommon
    {
        /// <summary>
        /// Same values as SubscriptionStatus.
        /// </summary>
        public enum MsoDServiceStatus
        {
            enabled = SubscriptionStatus.Enabled,
            warning = SubscriptionStatus.Warning,
            suspended = SubscriptionStatus.Suspended,
            deleted = SubscriptionStatus.Deleted,
            lockedOut = SubscriptionStatus.LockedOut
        }

        /// <summary>
        /// Same values as SubscriptionType: 0 paid, 1 trial, 2 free.
        /// </summary>
        public enum MSODSubscriptionType
        {
            normal = SubscriptionType.Purchased,
            trial = SubscriptionType.Trial,
            free = SubscriptionType.Free
        }
    }
}
