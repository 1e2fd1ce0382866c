using Zalmevan.Office365.ExchangeAnalytics.EntityTracking;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// States that the message sync writes. TrackingStatus goes into ExchangeMailboxEntity.syncInfo
    /// (the EntityTracking Status value OnProgress, 4, that SyncStatus leaves for a run still going);
    /// DeletionStatus goes into MailboxMessages.messageDeletionStatus and into the message
    /// activity log, where 4 is a permanently deleted message and a hard delete.
    /// </summary>
    public static class ExchSyncProvider
    {
        public enum TrackingStatus
        {
            OnProgress = Status.OnProgress
        }

        public enum DeletionStatus
        {
            HardDelete_NonPurged = PersistentObjects.DeletionStatus.PermanentlyDeleted
        }
    }
}
