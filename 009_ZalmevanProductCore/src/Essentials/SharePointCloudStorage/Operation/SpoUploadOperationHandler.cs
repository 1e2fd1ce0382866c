/*
 * Acts as a static front for one registered upload handler. Each static method first checks that a
 * handler is registered. If none is, it logs an error and returns 0, false or null instead of
 * calling the abstract method. The abstract methods are what a concrete handler implements: the
 * product-level site id and setup state, site lookup, upload with sharing links, and sharing-link
 * creation. Registering again replaces the handler.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;


public abstract class SpoUploadOperationHandler 
{
    private static SpoUploadOperationHandler _spoUploadOperationHandler;
    public static void RegisterSpoUploadOperationHandler(SpoUploadOperationHandler spoUploadOperationHandler)
    {
        _spoUploadOperationHandler = spoUploadOperationHandler;
    }   
    
    /// <summary>
    /// Logs on each failed check, so every static call made without a handler adds a log entry.
    /// </summary>
    private static bool IsSpoUploadOperationHandlerRegistered()
    {
        if (_spoUploadOperationHandler == null)
        {
            Log.Error("ERROR: _spoUploadOperationHandler is not registered. Call SpoUploadOperationHandler.RegisterSpoUploadOperationHandler(_handler) method.");
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Without a handler, the product site id is 0, so only a tenant id of 0 counts as product
    /// level.
    /// </summary>
    public static bool IsProductLevelSite(int siteTenantId)
    {
        if (siteTenantId == GetProductSiteSpoCloudStorageId())
        return true;
        else return false;
    }
    
    public static int GetProductSiteSpoCloudStorageId()
    {
        if (IsSpoUploadOperationHandlerRegistered()) 
            return _spoUploadOperationHandler.GetProductLevelSiteSpoCloudStorageId();
        else return 0;
    }
    
    public static bool IsProductLevelSiteSetupInSpoStorage()
    {
        if (IsSpoUploadOperationHandlerRegistered())
            return _spoUploadOperationHandler.IsProductLevelSiteConfigured();
        else return false;
    }
    
    /// <summary>
    /// Returns null without a handler; callers such as GetSPOFileInfoList read SiteUrl from it and
    /// would then throw.
    /// </summary>
    public static SpoSiteInfo GetProductSpoSiteInfo()
    {
        return GetSpoSiteInfo(GetProductSiteSpoCloudStorageId());
    }
    
    
    public static SpoSiteInfo GetSpoSiteInfo(int siteTenantId)
    {
        if (IsSpoUploadOperationHandlerRegistered())
            return _spoUploadOperationHandler.GetSiteInfo(siteTenantId);
        else return null;
    }
    
    /// <summary>
    /// Returns null without a handler, so callers must check for null before reading IsSuccess.
    /// </summary>
    public static SpoUploaderResponse UploadFilesWithSharingLink(int siteTenantId, string name, string localFolderPath, ModulesEnum module, SubModulesEnum subModule,
        DateTime dateTimeNow, SharingLinkInfo sharingLinkInfo, bool isOverwrite = false)
    {
        if (IsSpoUploadOperationHandlerRegistered())
            return _spoUploadOperationHandler.UploadFileWithSharingLink(siteTenantId, name, localFolderPath, module, subModule, dateTimeNow, sharingLinkInfo, isOverwrite);
        else return null;
    }
    
    public abstract bool IsProductLevelSiteConfigured();
    public abstract int GetProductLevelSiteSpoCloudStorageId();
    public abstract SpoSiteInfo GetSiteInfo(int siteTenantId);
    public abstract SpoUploaderResponse UploadFileWithSharingLink(int siteTenantId, string name, string localFolderPath, ModulesEnum module, SubModulesEnum subModule, 
        DateTime dateTimeNow, SharingLinkInfo sharingLinkInfo,bool isOverwrite);
    public abstract Dictionary<string, SharingLinkCreationResponse> CreateSharingLink(int siteTenantId, string serverRelativeUrl,LinkCreationType linkCreationType, SharingLinkInfo sharingLinkSettings);
    public abstract SharingLinkInfo GetSharingLinkInfoByProductSharingSettings(int siteTenantId, SharingLinkInfo sharingLinkInfo);
    
    /// <summary>
    /// Returns null without a handler; otherwise it returns the handler's link results.
    /// </summary>
    public static Dictionary<string, SharingLinkCreationResponse> CreateSharingLinkForReports(int siteTenantId, string serverRelativeUrl,LinkCreationType linkCreationType, SharingLinkInfo sharingSettings)
    {
        if (IsSpoUploadOperationHandlerRegistered())
            return _spoUploadOperationHandler.CreateSharingLink(siteTenantId, serverRelativeUrl, linkCreationType, sharingSettings);
        else return null;
    }
    
    /// <summary>
    /// Applies the product's sharing settings to the given link info;
    /// ISpoStorageConfig.UpdatedSharingLinkInfo reads through this.
    /// </summary>
    public static SharingLinkInfo GetSharingLinkInfoBasedOnProductSharingSettings(int siteTenantId, SharingLinkInfo sharingLinkInfo)
    {
        if (IsSpoUploadOperationHandlerRegistered())
            return _spoUploadOperationHandler.GetSharingLinkInfoByProductSharingSettings(siteTenantId, sharingLinkInfo);
        else return null;
    }
    
}
