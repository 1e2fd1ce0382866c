namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config
{
    /// <summary>
    /// Where the files of a scheduled report are kept besides the mail; none (the default) keeps
    /// them nowhere and mails them as attachments.
    /// </summary>
    public enum StorageType
    {
        none,
        local,
        sharePoint,
        SharePoint = sharePoint
    }
}
