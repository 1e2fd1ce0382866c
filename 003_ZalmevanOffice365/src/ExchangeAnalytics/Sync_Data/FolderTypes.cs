using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Folder visibility (stored in MailboxFolders.folderVisibility) under the names FolderSync uses; each member is the FolderVisibility value of that name.
    /// </summary>
    public enum FolderTypes
    {
        Primary = FolderVisibility.Viewable,
        Secondary = FolderVisibility.Hidden
    }
}
