namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// How a mailbox sync ended, stored in ExchangeMailboxEntity.syncInfo (an int, 0 before the first
    /// sync). FAILURE (2) and ExchSyncProvider.TrackingStatus.OnProgress (4) are the bits that
    /// EmailAnalyticsSyncJob logs the entity for.
    /// </summary>
    public static class SyncStatus
    {
        public const int SUCCESSFUL = 1;
        public const int FAILURE = 2;
    }
}
