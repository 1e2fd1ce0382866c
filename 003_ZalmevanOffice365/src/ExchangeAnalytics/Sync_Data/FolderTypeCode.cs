using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Folder kinds (stored in MailboxFolders.foldertype) under the names FolderSync uses; each member is the FolderType value of that kind.
    /// </summary>
    public enum FolderTypeCode
    {
        Invisible = FolderType.HiddenFolder
    }
}
