namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    /// <summary>
    /// Numeric values are persisted, so existing numbers must not be changed; 7 is not used.
    /// </summary>
    public enum ConfigurationProfileType
    {
        Unspecified = 0,
        ManagementProfile = 1,  //(ALT)
        WorkflowProfile = 2,
        ManagementObjectTemplate = 3,
        ResourceProfile = 4,
        EmailTemplateInfo = 5,
        Account = 6,
        NotifierTemplate = 8,
        Tenant = 9,
        EntityTrackingProfile = 10,
        DashboardModel = 11,
        Notify = 12,
        IntraSourceRole = 13,
        Vault=14,
        VaultItem=15,
        Record=16,

        //BELOW PROFILE_TYPE DOESN'T EXIST
        Organization = 17,
        /// <summary>
        /// Values from 17 up are listed after the note that these profile types do not exist.
        /// </summary>
        ZalmeVanSend = 18,
        Label = 19,
        ClientSettings = 20,
        EntityTracking = 21,
        IT = 22,
        PortalUiTipsSettings = 23,
        ROLE_PROFILE = 24,
        VirtualScopeInfo = 25,
        ENTITY_TRACKER = 26,

    }
}
