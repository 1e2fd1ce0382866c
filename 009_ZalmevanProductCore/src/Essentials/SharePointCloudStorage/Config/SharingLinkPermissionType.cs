namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config
{
    /// <summary>
    /// What a sharing link to a stored file allows.
    /// </summary>
    public enum SharingLinkPermissionType
    {
        view,
        Download,
        View,
    }
}
