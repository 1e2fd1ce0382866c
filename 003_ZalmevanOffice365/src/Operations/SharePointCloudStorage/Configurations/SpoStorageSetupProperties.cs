/*
 * Holds the setup type and the initial-setup and old-config-site flags for a storage setup
 * request.
 */
namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SpoStorageSetupProperties
    {
        public int SetupType { get; set; }

        public bool IsInitialSetup { get; set; }

        public bool IsOldConfigSite { get; set; }
    }
}
