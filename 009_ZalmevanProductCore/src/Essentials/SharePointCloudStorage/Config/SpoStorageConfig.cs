/*
 * Gives the standard implementation of ISpoStorageConfig; its members are virtual so a subclass
 * can supply them differently.
 */
using System.Collections.Generic;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public class SpoStorageConfig : ISpoStorageConfig
{
    public virtual int SiteTenantId { get; set; }
    public virtual ModulesEnum SpoStorageModule { get; set; }
    public virtual SubModulesEnum SpoStorageSubModule { get; set; }
    /// <summary>
    /// Off unless set, so uploads do not overwrite existing files by default.
    /// </summary>
    public virtual bool IsOverwrite { get; set; } = false;
    public virtual SharingLinkInfo SharingLinkInfo { get; set; }

    public SpoStorageConfig(int siteTenantId, ModulesEnum spoStorageModule, SubModulesEnum spoStorageSubModule, SharingLinkInfo sharingLinkInfo)
    {
        SiteTenantId = siteTenantId;
        SpoStorageModule = spoStorageModule;
        SpoStorageSubModule = spoStorageSubModule;
        SharingLinkInfo = sharingLinkInfo;
    }

    /// <summary>
    /// Targets the product-level site. Its id comes from the registered handler and is 0 when no
    /// handler is registered. The sharing link defaults to view-only for the given recipients.
    /// </summary>
    public static SpoStorageConfig Default(ModulesEnum spoStorageModule, SubModulesEnum spoStorageSubModule, List<RecipientIdentity> recipients)
    {
        SharingLinkInfo sharingLinkInfo = SharingLinkInfo.Default(recipients);
        return new SpoStorageConfig(SpoUploadOperationHandler.GetProductSiteSpoCloudStorageId(), spoStorageModule, spoStorageSubModule, sharingLinkInfo);
    }
}
