namespace Zalmevan.ActiveDirectory.Helpers
{
    /// <summary>
    /// Report ids of the domain (tenant) reports that the app settings name. The overview id is the
    /// one AppSettingsConfig uses by default for the tenant overview.
    /// </summary>
    public enum ActiveDirTenantsReports
    {
        DOMAIN_OVERVIEW = 14
    }
}
