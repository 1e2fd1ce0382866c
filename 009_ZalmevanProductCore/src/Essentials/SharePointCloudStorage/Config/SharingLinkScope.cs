namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config
{
    /// <summary>
    /// Who a sharing link to a stored file reaches.
    /// </summary>
    public enum SharingLinkScope
    {
        users,
        AllUsers,
        Anyone,
        Organization,
        Specific,
        SpecificPeople,
    }
}
