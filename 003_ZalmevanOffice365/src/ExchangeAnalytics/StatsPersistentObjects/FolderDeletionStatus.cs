using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects
{
    /// <summary>
    /// Folder deletion states (stored in FolderStats.FolderdeletionStatus) under the names FolderStats and FolderSync use; each member is the DeletionStatus value of that state.
    /// </summary>
    public enum FolderDeletionStatus
    {
        NONE = DeletionStatus.None,
        NotDeleted = DeletionStatus.NonDeleted,
        PermanentlyDeleted = DeletionStatus.PermanentlyDeleted,
        IsSuspected = DeletionStatus.Suspected
    }
}
