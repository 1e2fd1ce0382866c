/*
 * Pairs a storage site's state with the setup options that go with it.
 */
namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SpoStorageObjects
    {
        public SpoStorageInfo SpoStorageInfo { get; set; }

        public SpoStorageSetupProperties SpoStorageSetupProperties { get; set; }
    }
}
