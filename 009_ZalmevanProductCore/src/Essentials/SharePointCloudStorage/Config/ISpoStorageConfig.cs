/*
 * Describes where and how files for a module are stored in SharePoint, and the sharing link to
 * apply to them.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public interface ISpoStorageConfig
{
    public int SiteTenantId { get; set; }
    public ModulesEnum SpoStorageModule { get; set; }
    public SubModulesEnum SpoStorageSubModule { get; set; }
    public SharingLinkInfo SharingLinkInfo { get; set; }
    public bool IsOverwrite { get; }

    /// <summary>
    /// Recomputed on each read through the registered upload handler, and null if none is
    /// registered. As a default interface member, it is reached only through an ISpoStorageConfig
    /// reference.
    /// </summary>
    public SharingLinkInfo UpdatedSharingLinkInfo
    {
        get
        {
            return SpoUploadOperationHandler.GetSharingLinkInfoBasedOnProductSharingSettings(SiteTenantId, SharingLinkInfo);
        }
    }
}
