namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config
{
    /// <summary>
    /// Where the files of a scheduled report are kept.
    /// </summary>
    public enum StorageType
    {
        none,
        local,
        sharePoint
    }
}
