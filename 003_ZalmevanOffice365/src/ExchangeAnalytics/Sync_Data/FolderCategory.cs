using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Folder kinds (stored in MailFolderView.foldertypeOwn) under the names FolderStatisticsSync uses; each member is the FolderType value of that kind.
    /// </summary>
    public enum FolderCategory
    {
        Default = FolderType.DefaultFolder,
        System = FolderType.SystemFolder,
        UserCreated = FolderType.UserFolder
    }
}
