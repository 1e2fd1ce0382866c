using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// The folder visibility that FolderSync hands to MailboxFolders.Transform (an int): a folder the
    /// sync sees is viewable, an invisible one is hidden and its child folders are skipped.
    /// </summary>
    public static class FolderStatus
    {
        public const int NonDeleted = (int)FolderVisibility.Viewable;
        public const int Invisible = (int)FolderVisibility.Hidden;
    }
}
