namespace Zalmevan.Office365.Operations.Helper;

/// <summary>
/// Status of a subscribed SKU as SubscribedSku.Status stores it: the shared names carry the
/// numbers of Data.SubscriptionStatus, GracePeriod and Trial follow them.
/// </summary>
public enum subscribedSkuSkuStatus
{
    Enabled = 0,
    Warning = 1,
    Suspended = 2,
    Deleted = 3,
    LockedOut = 4,
    GracePeriod = 6,
    Trial = 7
}

/// <summary>
/// Status of a subscription's next lifecycle action (the "status" of a subscription action
/// info); DateTransformer_SubscriptionDeletionDetails passes 2 for a removal.
/// </summary>
public enum LockboxAccountTransferActionInfoStatus
{
    Suspended = 1,
    Deleted = 2
}
