namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    /// <summary>
    /// Represents the SPO tenant storage.
    /// </summary>
    public enum SpoTenantStorage
    {

        /// <summary>
        /// Manual is 0, so an unset field reads as Manual.
        /// </summary>
        Manual,
        Automatic

    }
}
