/*
 * Reads and writes the SharePoint entries of the cloud storage store, where each entry's
 * AdditionalProperties holds a JSON SpoStorageInfo keyed by site tenant id. At most one site is
 * meant to carry ProductLevel scope. Its id is cached through SpoStorageInfo's static getter and
 * setter, filled lazily from the stored list. Promoting another site first demotes the current
 * product-level site to TenantLevel and then moves the cached id. Saves also refresh sharing-link
 * settings and, in user-scope delegation contexts, write account audit entries. Sharing links
 * requested by the product are clamped to the site's own sharing settings.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CloudStorage;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage
{
    public class SpoStorageHelper
    {
        public static bool IsProductLevelSiteSetupInSpoStorage()
        {
            var productLeveltenantId = GetProductLevelSiteCloudStorageId();
            // An id of 0 means no product-level site is known; the stored entry must also still be
            // readable for this to be true.
            return productLeveltenantId != 0 && GetSpoStorageInfo(productLeveltenantId) != null;
        }

        public static SpoStorageInfo GetProductLevelSpoStorageInfo()
        {
            return GetSpoStorageInfo(GetProductLevelSiteCloudStorageId());
        }

        /// <summary>
        /// Returns null both when no SharePoint entry exists for the id and when the lookup or JSON
        /// deserialization throws; the latter is logged.
        /// </summary>
        public static SpoStorageInfo GetSpoStorageInfo(int tenantId)
        {
            try
            {
                var SpoStorage = CloudStorageManager.GetCloudStorageInfo(CloudPlatform.SHAREPOINT, tenantId);
                if (SpoStorage != null)
                {
                    SpoStorageInfo spoStorageInfo = SpoStorage.AdditionalProperties.DeserializeFromJson<SpoStorageInfo>(true);
                    return spoStorageInfo;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        public static int GetProductLevelSiteCloudStorageId()
        {
            try
            {
                // A cached 0 counts as unset, so the stored list is searched again on every call
                // until a ProductLevel site exists. If none is found, the cache is set back to 0.
                if (SpoStorageInfo.GetProductLevelSiteCloudStorageId() == 0)
                {
                    var productLevelStorageInfo = ListSpoStorageInfos().FirstOrDefault(storageInfo => storageInfo.SiteScope == SiteScope.ProductLevel);
                    SpoStorageInfo.SetProductLevelSiteCloudStorageId(productLevelStorageInfo?.SiteTenantId ?? 0);
                }
                return SpoStorageInfo.GetProductLevelSiteCloudStorageId();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return 0;
            }
        }

        public static List<SpoStorageInfo> ListSpoStorageInfos()
        {
            var cloudStorageList = CloudStorageManager.GetAllCloudStoragesByPlatformType(CloudPlatform.SHAREPOINT);
            var spoStorageList = cloudStorageList.Select(sharePoint => sharePoint.AdditionalProperties.DeserializeFromJson<SpoStorageInfo>(true)).ToList();
            return spoStorageList;
        }

        public static bool UpdateSpoStorageInfo(SpoStorageInfo spoStorageInfo)
        {
            try
            {
                // Runs before the save so that an incoming ProductLevel site first demotes the
                // previous product-level site and takes over the cached id.
                UpdateCurrentProductLevelSiteAsTenantLevel(spoStorageInfo);
                if (!spoStorageInfo.SharingLinkSettings.PersistLinkSettings)
                {
                    //need to update the current sharing link settings
                    spoStorageInfo.SharingLinkSettings = GetCurrentSharingLinkSettings(spoStorageInfo.SiteTenantId);
                }
                var delegateContext = DelegationContext.GetCurrentContext();
                // Audits only user-scope actions outside a running setup. The message stays empty
                // when the entry is neither a status update nor Completed or Failed.
                if (delegateContext.isUserScope && !spoStorageInfo.IsSetupRunning)
                {
                    string message = string.Empty;
                    if (spoStorageInfo.IsStatusUpdation)
                    {
                        message = $"SharePoint cloud status has been updated for {spoStorageInfo.SiteScope} site.";
                    }
                    else if (spoStorageInfo.SetupStatus == SetupStatus.Completed)
                    {
                        message = $"SharePoint cloud setup successfully done for {spoStorageInfo.SiteScope} site.";
                    }
                    else if(spoStorageInfo.SetupStatus == SetupStatus.Failed)
                    {
                        message = $"SharePoint cloud setup failed for {spoStorageInfo.SiteScope} site.";
                    }
                    // A status update is logged as Report and anything else as Update.
                    AccountAuditTracker.AddAccountAuditTrack(delegateContext.userId, ModulesEnum.OFFICE365, SubModulesEnum.SHAREPOINT_CLOUD_STORAGE,
                            spoStorageInfo.IsStatusUpdation ? ActionName.Report : ActionName.Update,
                            spoStorageInfo.SiteTitle,
                            spoStorageInfo.SiteUrl, spoStorageInfo, message);
                }
                // The caller gets the store's own success flag; any exception above yields false.
                return CloudStorageManager.UpdateCloudStorageInfo(CloudPlatform.SHAREPOINT, spoStorageInfo.SiteTenantId, spoStorageInfo);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpdateSharingSettingsOfSpoStorage(SharingLinkSettings sharinkLinkInfo, int tenantId)
        {
            try
            {
                var spoStorageInfo = GetSpoStorageInfo(tenantId);
                if (spoStorageInfo != null)
                {
                    spoStorageInfo.SharingLinkSettings = sharinkLinkInfo;
                    // Nothing is audited and false is returned when the save fails.
                    if (!CloudStorageManager.UpdateCloudStorageInfo(CloudPlatform.SHAREPOINT, spoStorageInfo.SiteTenantId, spoStorageInfo))
                    {
                        Log.Error($"Error occured while updating sharing settings, T:{tenantId}");
                        return false;
                    }
                    // The audit uses the current delegation user and the Report action, and
                    // happens only after a successful save.
                    AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.OFFICE365, SubModulesEnum.SHAREPOINT_CLOUD_STORAGE, ActionName.Report, spoStorageInfo.SiteTitle,
                                                    spoStorageInfo.SiteUrl, spoStorageInfo, "SPO cloud configuration updated successfully.");
                    return true;
                }
                Log.Error($"SharePoint cloudstorage not found, T:{tenantId}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Acts only when the incoming site is ProductLevel, a product-level site is already
        /// cached, and it is a different site. The old site is saved as TenantLevel and the cache
        /// points to the new id. The incoming entry itself is not saved here.
        /// </summary>
        public static void UpdateCurrentProductLevelSiteAsTenantLevel(SpoStorageInfo spoStorageInfo)
        {
            //logic to update the current product level site as tenant level
            if (spoStorageInfo.SiteScope == SiteScope.ProductLevel && GetProductLevelSiteCloudStorageId() != 0 && spoStorageInfo.SiteTenantId != GetProductLevelSiteCloudStorageId())
            {
                UpdateSiteScopeInSpoStorage(GetProductLevelSiteCloudStorageId(), SiteScope.TenantLevel);
                SpoStorageInfo.SetProductLevelSiteCloudStorageId(spoStorageInfo.SiteTenantId);
            }
        }

        /// <summary>
        /// When the current product-level id is 0, the demotion is skipped inside
        /// UpdateSiteScopeInSpoStorage. The promotion then also updates the cached id.
        /// </summary>
        public static void UpdateProductLevelSiteInCloudStorage(int toUpdateSiteTenantId)
        {
            if (toUpdateSiteTenantId != GetProductLevelSiteCloudStorageId())
            {
                UpdateSiteScopeInSpoStorage(GetProductLevelSiteCloudStorageId(), SiteScope.TenantLevel);
                UpdateSiteScopeInSpoStorage(toUpdateSiteTenantId, SiteScope.ProductLevel);
            }
        }

        private static void UpdateSiteScopeInSpoStorage(int tenantId, SiteScope siteScope)
        {
            // Id 0 stands for no site, so nothing is read or saved.
            if (tenantId != 0)
            {
                var spoStorageInfo = GetSpoStorageInfo(tenantId);
                spoStorageInfo.SiteScope = siteScope;
                if (CloudStorageManager.UpdateCloudStorageInfo(CloudPlatform.SHAREPOINT, spoStorageInfo.SiteTenantId, spoStorageInfo))
                {
                    // The cache is moved only after the ProductLevel scope was saved successfully.
                    if (spoStorageInfo.SiteScope == SiteScope.ProductLevel)
                        SpoStorageInfo.SetProductLevelSiteCloudStorageId(spoStorageInfo.SiteTenantId);
                    Log.Info($"T:{spoStorageInfo.SiteTenantId}, {spoStorageInfo.SiteTitle} scope updated to {siteScope.ToString()}.");
                }
                else
                    Log.Error($"Error occured while updating site scope, T:{spoStorageInfo.SiteTenantId}, {spoStorageInfo.SiteTitle} scope: {siteScope.ToString()}");
            }
        }

        /// <summary>
        /// Works on a deep copy, so the caller's object is not changed, and the scope is always
        /// taken from the site. Example: with ShowEditType false and ShowDownloadType true, the
        /// type becomes Download whatever was requested; with ShowEditType true, the requested type
        /// is kept. For SpecificPeople with AllowExpireDaysChange true and a site limit of 10, a
        /// request for 30 days becomes 10 and a request for 5 stays 5. With AllowExpireDaysChange
        /// false, the site value always applies.
        /// </summary>
        public static ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkInfo GetSharingLinkInfoByProductSharingSettings(int siteTenantId, ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkInfo sharingLinkInfo)
        {
            SharingLinkSettings sharingLinkSettings = GetSpoStorageInfo(siteTenantId).SharingLinkSettings;
            ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkInfo sharingLinkSettingsByProduct = sharingLinkInfo.DeepCopy();
            sharingLinkSettingsByProduct.Scope = sharingLinkSettings.Scope;
            if (!sharingLinkSettings.ShowEditType)
            {
                if (!sharingLinkSettings.ShowDownloadType)
                {
                    sharingLinkSettingsByProduct.Type = ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkPermissionType.View;
                }
                else
                {
                    sharingLinkSettingsByProduct.Type = ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkPermissionType.Download;
                }
            }
            if (sharingLinkSettings.Scope == ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkScope.SpecificPeople)
            {
                if (!sharingLinkSettings.AllowExpireDaysChange || sharingLinkSettingsByProduct.ExpireDays > sharingLinkSettings.ExpireDays)
                {
                    sharingLinkSettingsByProduct.ExpireDays = sharingLinkSettings.ExpireDays;
                }
            }
            // A SpecificPeople link on a site that requires passwords gets a 10-character random
            // password only if none was supplied.
            if (sharingLinkSettingsByProduct.Scope == ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkScope.SpecificPeople
                && sharingLinkSettings.IsPasswordRequired && sharingLinkSettingsByProduct.Password.IsNullOrEmpty())
            {
                //generate random password and set the password
                sharingLinkSettingsByProduct.Password = RandomUtil.GeneratePassword(10);
                sharingLinkSettingsByProduct.PasswordHint = "Random Password";
            }
            // Every other case clears the password and hint, so a password survives only for
            // SpecificPeople on sites that require one.
            if (sharingLinkSettingsByProduct.Scope != ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkScope.SpecificPeople
                || (sharingLinkSettingsByProduct.Scope == ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkScope.SpecificPeople && !sharingLinkSettings.IsPasswordRequired))
            {
                sharingLinkSettingsByProduct.Password = string.Empty;
                sharingLinkSettingsByProduct.PasswordHint = string.Empty;
            }
            return sharingLinkSettingsByProduct;
        }

        private static SharingLinkSettings GetCurrentSharingLinkSettings(int tenantId)
        {
            try
            {
                var sharingLinkSettings = new SharingLinkSettings();
                var spoStorage = GetSpoStorageInfo(tenantId);
                // A site without stored storage falls back to the defaults, and an exception
                // yields null.
                if (spoStorage != null)
                    sharingLinkSettings = spoStorage.SharingLinkSettings;
                else
                    sharingLinkSettings = GetSharingLinkSettingsWithDefaultValues();
                return sharingLinkSettings;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Defaults are AllUsers scope with a 10-day expiry and every toggle off, so links are
        /// view-only and their expiry cannot be changed.
        /// </summary>
        public static SharingLinkSettings GetSharingLinkSettingsWithDefaultValues()
        {
            var sharingLinkSettings = new SharingLinkSettings();
            sharingLinkSettings.Scope = ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkScope.AllUsers;
            sharingLinkSettings.AllowExpireDaysChange = false;
            sharingLinkSettings.ShowDownloadType = false;
            sharingLinkSettings.ShowEditType = false;
            sharingLinkSettings.IsPasswordRequired = false;
            sharingLinkSettings.ExpireDays = 10;
            return sharingLinkSettings;
        }

        public static SharingLinkSettings GetDefaultSharingLinkInfo(int tenantId)
        {
            try
            {
                // A missing storage entry makes the dereference below throw. That exception is
                // logged and null is returned.
                var spoStorage = GetSpoStorageInfo(tenantId);
                var sharingLinkInfo = spoStorage.SharingLinkSettings;
                return sharingLinkInfo ;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        public static void RemoveProductSite()
        {
            // Removes every SharePoint storage entry, not only the product-level one, then resets
            // the cached id and stops the site status updater.
            foreach (var spoInfo in ListSpoStorageInfos())
            {
                CloudStorageManager.RemoveCloudStorage(CloudPlatform.SHAREPOINT, spoInfo.SiteTenantId);
            }
            SpoStorageInfo.SetProductLevelSiteCloudStorageId(0);
            Zalmevan.Office365.Mgmt.Functions.SharePointCloudSiteStatusUpdater.Stop();
        }

        public static bool IsOldProductLevelSpoStorageInfoFoundOnCache()
        {
            // True only when the cache holds an entry under this exact key.
            return CacheManager.Get<SpoStorageInfo>($"oldProductLevelSpoStorageInfo") != null;
        }

        public static bool IsOldConfigSite(int tenantId, string siteUrl)
        {
            var listMgmt = new SiteLevelListManagement(tenantId, siteUrl);
            // A site counts as an old configuration site only when it contains the product-level
            // sites list; otherwise this is logged and false is returned.
            if (!listMgmt.IsListExists(SpoStorageProductLevelSites.GetListName()))
            {
                Log.Info(SpoStorageProductLevelSites.GetListName() + " list not available in site. siteUrl:" + siteUrl);
                return false;
            }
            return true;
        }

        public static string GetListName(Type type)
        {
            // The list name is the fixed prefix plus the type's simple name as converted by
            // StringUtil, so renaming the type changes the list it points to.
            return "zalmevan_" + StringUtil.CamelCaseToUnderscroreCase(type.Name);
        }
    }
}
