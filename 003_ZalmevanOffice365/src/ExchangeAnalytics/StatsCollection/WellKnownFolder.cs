using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// Folder kinds (stored in MailboxFolders.foldertype) under the names ComputeFolderStat uses; each member is the FolderType value of that kind.
    /// </summary>
    public enum WellKnownFolder
    {
        Recoverable = FolderType.RecoverableFolder
    }
}
