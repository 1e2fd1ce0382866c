using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// The folder change kinds (stored in the folder change log) under the names FolderSync uses; each member is the FolderActivityType value of that change.
    /// </summary>
    public enum FolderChangeTypeEnum
    {
        New = FolderActivityType.Added,
        Deleted = FolderActivityType.Deleted,
        Renamed = FolderActivityType.Renamed,
        Moved = FolderActivityType.Moved,
        PermenantlyDeleted = FolderActivityType.PermanentlyDeleted,
        Restored = FolderActivityType.Restored
    }
}
