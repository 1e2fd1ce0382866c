namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    /// <summary>
    /// The SetupType values of SpoStorageSetupProperties: CreateNew sets up a new storage site,
    /// any other value keeps the chosen existing one; the numbers are those of SiteType.
    /// </summary>
    public static class SetupType
    {
        public const int CreateNew = (int)SiteType.New;
    }
}
