namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Graph wellKnownName values of default mail folders (compared with MailboxFolders.wellKnownName), as FolderSync names them.
    /// </summary>
    public static class DefaultMailboxFoldersWellKnownName
    {
        public const string DeletedItems = "deleteditems";
    }
}
