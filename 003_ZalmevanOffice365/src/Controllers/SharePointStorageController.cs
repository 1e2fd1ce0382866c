/*
 * Super-admin endpoints, blocked in demo mode, that set up and maintain SharePoint Online storage
 * used as the product's cloud file store. Most actions treat tenant id 0 as "use the product-level
 * storage site", which `SpoStorageHelper.GetProductLevelSiteCloudStorageId` supplies. Setup runs
 * through a new `SharePointCloudPlatform` for each request, while sharing settings, site status
 * and file deletion go to the static helpers. Actions that change stored state catch exceptions,
 * log them and return false instead of failing the request.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Settings;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using System;
using Microsoft.SharePoint.Client;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// The class-level `AllowSuperAdminOnly` and `BlockOnDemoMode` attributes apply to every action
    /// below, so no action needs to repeat them.
    /// </summary>
    [Route("office365/spoStorage")]
    [ApiController]
    [AllowSuperAdminOnly]
    [BlockOnDemoMode]
    public class SharePointStorageController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getSpoStorageSetupInfo")]
        public dynamic GetSiteSetupInfo(bool isInitialSetup)
        {
            return SpoStorageSetupInfo.GetSpoStorageSetupInfo(isInitialSetup);
        }

        [AcceptVerbs("POST")]
        [Route("setupSpoStorage")]
        public dynamic SetupSpoStorage(SpoStorageObjects spoStorageObjects)
        {
            // A fresh platform object is created for each call, so `Setup` and `PostSetup` share
            // nothing in memory between requests.
            var cloudPlatform = new SharePointCloudPlatform();
            return cloudPlatform.Setup(spoStorageObjects);
        }

        [AcceptVerbs("POST")]
        [SuppressMessage("ReSharper", "UnusedParameter.Global")]
        [Route("postSetupSpoStorage")]
        public dynamic PostSetupSpoStorage(SpoStorageObjects spoStorageObjects)
        {
            var cloudPlatform = new SharePointCloudPlatform();
            return cloudPlatform.PostSetup(spoStorageObjects);
        }

        [AcceptVerbs("POST")]
        [Route("cancelSpoStorageSetup")]
        public dynamic CancelSpoStorageSetup(int tenantId)
        {
            // Unlike the sharing-settings actions, this takes the tenant id exactly as given, with
            // no fallback for 0.
            return SharePointCloudSetupOperation.RemoveCurrentSetupingSpoStorageInfo(tenantId);
        }

        [AcceptVerbs("POST")]
        [Route("updateDefaultSharingSettings")]
        public dynamic UpdateDefaultSharingSettings(SharingLinkSettings sharingLinkInfo, int tenantId = 0)
        {
            // A tenant id that is omitted defaults to 0 and is replaced by the product-level site
            // id, so `updateDefaultSharingSettings` with no tenant updates the product site's
            // sharing links.
            tenantId = tenantId == 0 ? SpoStorageHelper.GetProductLevelSiteCloudStorageId() : tenantId;
            return SpoStorageHelper.UpdateSharingSettingsOfSpoStorage(sharingLinkInfo, tenantId);
        }

        [AcceptVerbs("GET")]
        [Route("getDefaultSharingSettings")]
        public dynamic GetDefaultSharingSettings(int tenantId)
        {
            tenantId = tenantId == 0 ? SpoStorageHelper.GetProductLevelSiteCloudStorageId() : tenantId;
            return SpoStorageHelper.GetDefaultSharingLinkInfo(tenantId);
        }

        [AcceptVerbs("GET")]
        [Route("getTenantLevelSpoStorageInfo")]
        public dynamic GetTenantLevelSpoStorageInfo(int tenantId)
        {
            // There is no fallback for 0 here; the id goes to `GetSpoStorageInfo` unchanged.
            return SpoStorageHelper.GetSpoStorageInfo(tenantId);
        }

        [AcceptVerbs("POST")]
        [Route("updateSpoStorageSiteGuid")]
        public bool UpdateSPOStorageGuid(int tenantId = 0)
        {
            try
            {
                if (tenantId == 0)
                    tenantId = SpoStorageHelper.GetProductLevelSiteCloudStorageId();

                // The stored info must be loaded first, because its `SiteTenantId` and `SiteUrl`
                // are what the management object is built from.
                var spoStorageInfo = SpoStorageHelper.GetSpoStorageInfo(tenantId);
                var spoMgmt = new SharePointManagement(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl);
                // The site GUID is fetched live from SharePoint, written into the loaded info and
                // then saved. Any failure along the way is logged and returns false, leaving the
                // stored record unchanged.
                spoStorageInfo.SiteId = spoMgmt.GetSpoSiteGuid(true);
                SpoStorageHelper.UpdateSpoStorageInfo(spoStorageInfo);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        [AcceptVerbs("POST")]
        [Route("updateAsProductLevelSite")]
        public bool UpdateAsProductLevelSite(int tenantId)
        {
            try
            {
                // Returns true once the helper returns without throwing. Any exception is logged
                // and reported as false.
                SpoStorageHelper.UpdateProductLevelSiteInCloudStorage(tenantId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        [AcceptVerbs("POST")]
        [Route("updateSharePointCloudSiteStatus")]
        public string UpdateSharePointCloudSiteStatus(int tenantId = 0)
        {
            if (tenantId == 0)
                tenantId = SpoStorageHelper.GetProductLevelSiteCloudStorageId();

            // Returns the fixed message after the updater call returns, whatever the site's state
            // turned out to be.
            Mgmt.Functions.SharePointCloudSiteStatusUpdater.CheckAndUpdateSharePointCloudSiteStateBytenant(tenantId);
            return "UpdateSharePointCloudSiteStatus triggered";
        }

        [AcceptVerbs("POST")]
        [Route("removeProductSite")]
        public dynamic RemoveProductSite()
        {
            try
            {
                // The audit entry is written before the removal, so it is recorded even if
                // `RemoveProductSite` then throws and false is returned.
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.UserSetting, SubModulesEnum.SharePointCloudStorage, ActionName.Delete, "SharePoint Cloud", 0, null, "All SPO cloud config removed from product");
                SpoStorageHelper.RemoveProductSite();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        [AcceptVerbs("GET")]
        [Route("getTenantSharingCapability")]
        public int GetTenantSharingCapability(int tenantId)
        {
            // Reads the tenant-wide external sharing setting, as opposed to the per-site value
            // from `getSiteSharingCapability`.
            var spomMgmt = new TenantLevelSharePointSettingsManagement(tenantId);
            return spomMgmt.GetExternalSharingSetting();
        }

        [AcceptVerbs("GET")]
        [Route("getSiteSharingCapability")]
        public int GetSiteSharingCapability(int tenantId, string siteUrl)
        {
            var spomMgmt = new SharePointManagement(tenantId, siteUrl);
            return spomMgmt.GetExternalSharingSetting();
        }

        [AcceptVerbs("GET")]
        [Route("getExpireDaysOfAnonymousLink")]
        public int GetExpireDaysOfAnonymousLink(int tenantId, string siteUrl)
        {
            // A site-specific expiry is used only when all three hold: a non-empty URL is given,
            // the site is available, and the site overrides the tenant's anonymous-link policy.
            // Otherwise the tenant-level value is returned.
            if (siteUrl.IsNotNullOrNonEmpty())
            {
                var spomMgmt = new SiteLevelSharePointManagement(tenantId, siteUrl);
                var sSpomMgmt = new SharePointManagement(tenantId, siteUrl);
                if (spomMgmt.IsSiteAvailble())
                {
                    // A null override flag counts as false, so a site with no explicit override
                    // falls through to the tenant default.
                    var isOverideTenatAnonymousPolicy = sSpomMgmt.GetOverrideTenantAnonymousLinkExpirationPolicy() ?? false;
                    if (isOverideTenatAnonymousPolicy)
                    {
                        return sSpomMgmt.GetAnonymousLinkExpirationInDays();
                    }
                }
            }

            var tspomMgmt = new TenantLevelSharePointSettingsManagement(tenantId);
            // This is reached for an empty URL, a missing site, or a site that does not override
            // the policy. For example, an available site whose override is false still returns the
            // tenant's expiry days.
            return tspomMgmt.GetAnonymousLinkExpirationInDays();
        }

        [AcceptVerbs("POST")]
        [Route("deleteFilesByName")]
        public string DeleteFilesForScheduledOrAlert(string name, SubModulesEnum module)
        {
            // The name and sub-module are passed to `DeleteSharePointFiles`, and its message
            // string is returned to the caller.
            return DeleteSharePointFiles.DeleteFilesByName(name, module);
        }

        [AcceptVerbs("POST")]
        [Route("deleteFilesByDate")]
        public string DeleteAllFilesBeforeNDays(DateTime dateTime)
        {
            // The given date is passed straight to `DeleteFilesBeforeNDays`; no day count is
            // computed here.
            return DeleteSharePointFiles.DeleteFilesBeforeNDays(dateTime);
        }

        [AcceptVerbs("POST")]
        [Route("deleteAllFilesByCategory")]
        public string DeleteAllFilesByCategory(SubModulesEnum module)
        {
            return DeleteSharePointFiles.DeleteAllFilesByCategory(module);
        }
    }
}
