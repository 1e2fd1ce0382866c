/*
 * Registers, for a storage id, a new SharePointCloudPlatform built from that id as the SharePoint
 * cloud-storage operations.
 */
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage
{
    public class SpoCloudStorageRegister : SpoCloudPlatformInstanceCreator
    {
        public override void CreateSharePointCloudPlatformInstance(int cloudStorageId)
        {
            SharePointOperations.RegisterSpoCloudStorageOperations(new SharePointCloudPlatform(cloudStorageId));
        }
    }
}
