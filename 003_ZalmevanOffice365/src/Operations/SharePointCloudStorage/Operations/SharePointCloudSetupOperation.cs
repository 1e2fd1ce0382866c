/*
 * Sets up a SharePoint Online site as a tenant's cloud storage. It first creates a team site
 * collection. A later post-setup call then runs the remaining work on a background task: it waits
 * for the site, copies the tenant's external sharing setting, builds a "Data Store" library with
 * module and submodule folders, generates two lists and records the site in a product-level sites
 * list. Progress and failures are reported by updating the status of the shared SpoStorageInfo
 * instance. A static per-tenant dictionary holds the created site's info between CreateSpoSite and
 * the post-setup call. When a product-level site is being replaced, the previous product-level
 * info is cached under a fixed key so its list rows can be moved to the new site.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Settings;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations
{
    public class SharePointCloudSetupOperation
    {
        /// <summary>
        /// Cache key under which the previously configured product-level storage info is kept while
        /// a replacement site is set up.
        /// </summary>
        public const string OldProductLevelSpoStorageInfoKey = "oldProductLevelSpoStorageInfo";

        /// <summary>
        /// The info being set up; every step reports progress or failure by updating its status.
        /// </summary>
        private SpoStorageInfo spoStorageInfo { get; set; }
        /// <summary>
        /// Filled only when isInitialSetup is false and the scope is ProductLevel; read when the
        /// product-level sites rows are migrated from the old site.
        /// </summary>
        private SpoStorageInfo oldProductLevelSpoStorageInfo { get; set; }
        /// <summary>
        /// False means an existing product-level site is being replaced, which turns on the
        /// old-info caching and the migration of its list rows.
        /// </summary>
        private bool isInitialSetup { get; set; }
        /// <summary>
        /// When true, the product-level sites list data step is skipped and reported as successful.
        /// </summary>
        private bool isOldConfigSite { get; set; }

        public SharePointCloudSetupOperation(SpoStorageInfo spoStorageInfo, bool isInitialSetup, bool isOldConfigSite = false)
        {
            this.spoStorageInfo = spoStorageInfo;
            this.isInitialSetup = isInitialSetup;
            this.isOldConfigSite = isOldConfigSite;
        }
        /// <summary>
        /// Forces the STS#0 template and ProductLevel scope whatever values were passed in. On
        /// success it stores the info in the per-tenant dictionary and returns it in the response.
        /// On failure it returns an error and leaves the dictionary alone.
        /// </summary>
        public ApiResponse CreateSpoSite()
        {
            string spoHost = new SPOClientContext(spoStorageInfo.SiteTenantId).HostName;
            spoStorageInfo.SiteTemplate = "STS#0";
            spoStorageInfo.SiteScope = SiteScope.ProductLevel;

            SharePointManagement manageSpo = new SharePointManagement(spoStorageInfo.SiteTenantId);
            // The address slug is derived from the title: characters other than letters, digits,
            // hyphen, underscore, apostrophe and dot are removed, then one leading and one
            // trailing dot are dropped. For example, ".My Site!." becomes ".MySite." and then
            // "MySite". GetAvailableSiteAddress may return a different free address, and SiteUrl
            // takes its result.
            spoStorageInfo.SiteUrl = manageSpo.GetAvailableSiteAddress($"https://{spoHost}.sharepoint.com/sites/{Regex.Replace(Regex.Replace(Regex.Replace(spoStorageInfo.SiteTitle, "[^a-zA-Z0-9-_'.]", ""), "^\\.", ""), "\\.$", "")}");
            manageSpo.CreateSiteCollection(spoStorageInfo.SiteTitle, spoStorageInfo.SiteUrl, SpoTemplateHelper.GetSiteTemplateByTemplateID(spoStorageInfo.SiteTemplate), spoStorageInfo.SiteOwner);

            // Execute sends the queued creation request, and only its boolean result decides
            // success.
            if (manageSpo.Execute())
            {
                UpdateCurrentSetupingSpoStorageInfo(spoStorageInfo.SiteTenantId, spoStorageInfo);
                Log.Info($"{spoStorageInfo.SiteScope} site successfully created in the {spoHost} tenant, SiteUrl:{spoStorageInfo.SiteUrl}");
                return ApiResponse.Success($"{spoStorageInfo.SiteScope} site successfully created in the {spoHost} tenant", spoStorageInfo);
            }
            return ApiResponse.Error("Site creation failure. Please try again or contact " + WebSiteLink.supportEmail);
        }
        /// <summary>
        /// Sets the status to SiteCreationWaiting and, if that update succeeds, starts the
        /// lookup-and-build work on a background task. It returns straight away with the result of
        /// the status update.
        /// </summary>
        public ApiResponse CreateSpoSitePostSetup()
        {
            ApiResponse apiResponse = new ApiResponse();

            // Must run before the background work, because the row migration reads
            // oldProductLevelSpoStorageInfo.
            UpdateOldProductLevelSpoStorageInfo();

            Log.Info($"Fetching SPO site information.. SiteTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
            apiResponse = GetApiResponseBasedOnStatus(spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.SiteCreationWaiting, "Hold on! Fetching '"+ spoStorageInfo.SiteTitle + "' SharePoint site information"), spoStorageInfo);
            spoStorageInfo.SharingLinkSettings.PersistLinkSettings = false;

            // Work runs off the caller's thread because GetRequiredProperties sleeps for at least
            // two minutes. Any exception marks the setup Failed. If the status update failed, the
            // else branch drops the cached old info, since no setup will follow.
            if (apiResponse.statusCode == ApiResponse.SUCCESS_CODE)
                Task.Run(() =>
                {
                    try
                    {
                        GetRequiredProperties();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"Can't fetch SPO site info, SharePoint cloud storage setup failed. TenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}", true);
                        MarkSiteInfoFetchFailed();
                    }
                });
            else
                RemoveOldProductLevelSpoStorageInfo();
            // The dictionary entry is removed whatever the outcome, even while the background task
            // is still running; the task keeps using this instance's spoStorageInfo.
            RemoveCurrentSetupingSpoStorageInfo(spoStorageInfo.SiteTenantId);
            return apiResponse;
        }
        /// <summary>
        /// Used for a site that already exists: status goes straight to Running and the background
        /// task skips the wait and sharing steps, going directly to DoRequiredActions, which
        /// catches its own exceptions.
        /// </summary>
        public ApiResponse UpdateSpoSitePostSetup()
        {
            ApiResponse apiResponse = new ApiResponse();

            UpdateOldProductLevelSpoStorageInfo();

            Log.Info($"Configuring SPO cloud storage.. SiteTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
            apiResponse = GetApiResponseBasedOnStatus(spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Running, "Configuring SharePoint Cloud Storage"), spoStorageInfo);
            spoStorageInfo.SharingLinkSettings.PersistLinkSettings = false;
            if (apiResponse.statusCode == ApiResponse.SUCCESS_CODE)
                Task.Run(() => DoRequiredActions());
            else
                RemoveOldProductLevelSpoStorageInfo();
            RemoveCurrentSetupingSpoStorageInfo(spoStorageInfo.SiteTenantId);
            return apiResponse;
        }
        /// <summary>
        /// Resumes on the calling thread based on the stored status. SiteCreationWaiting repeats
        /// the site lookup, including its sleeps, and Running reruns the folder and list steps. Any
        /// other status only refreshes the cached old info.
        /// </summary>
        public void ContinueSetup()
        {
            UpdateOldProductLevelSpoStorageInfo();

            if (spoStorageInfo.SetupStatus == SetupStatus.SiteCreationWaiting)
                GetRequiredProperties();
            else if (spoStorageInfo.SetupStatus == SetupStatus.Running)
                DoRequiredActions();
        }
        /// <summary>
        /// Maps the boolean result of a status update to a success response carrying the info, or
        /// to a generic error.
        /// </summary>
        ApiResponse GetApiResponseBasedOnStatus(bool status, SpoStorageInfo spoStorageInfo)
        {
            return status
                       ? ApiResponse.Success("SpoStorage updated successfully", spoStorageInfo)
                       : ApiResponse.Error("SharePoint cloud storage setup failed, Please try again or contact " + WebSiteLink.supportEmail);
        }

        /// <summary>
        /// Waits two minutes (120000 ms) before looking up the site GUID. Guid.Empty means the site
        /// was not found; the lookup then retries once after a further five minutes (300000 ms).
        /// The worst case is therefore about seven minutes of sleeping before the status is set to
        /// Failed.
        /// </summary>
        void GetRequiredProperties(bool isAlreadyRetried = false)
        {
            Thread.Sleep(120000);
            SharePointManagement manageSpo = new SharePointManagement(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl);
            spoStorageInfo.SiteId = manageSpo.GetSpoSiteGuid(true);
            if (spoStorageInfo.SiteId != Guid.Empty)
            {
                TenantLevelSharePointSettingsManagement spoSetting = new TenantLevelSharePointSettingsManagement(spoStorageInfo.SiteTenantId);

                // Copies the tenant-level external sharing value onto the new site and into
                // SharingLinkSettings. The result of Execute does not affect the flow, so
                // DoRequiredActions runs either way.
                int sharingCapabilities = spoSetting.GetExternalSharingSetting();
                manageSpo.UpdateExternalSharingSettings(sharingCapabilities);
                manageSpo.Execute();

                spoStorageInfo.SharingLinkSettings.SharingCapabilities = sharingCapabilities;
                    
                DoRequiredActions();
            }
            else
            {
                if (!isAlreadyRetried)
                {
                    Thread.Sleep(300000);
                    GetRequiredProperties(true);
                }
                else
                {
                    MarkSiteInfoFetchFailed();
                    Log.Error($"Can't fetch SPO site info, SharePoint cloud storage setup failed. TenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                }
            }
        }

        /// <summary>
        /// Sets Failed with a resetup hint and drops the cached old product-level info.
        /// </summary>
        void MarkSiteInfoFetchFailed()
        {
            spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, "Failed to fetch '"+ spoStorageInfo.SiteTitle + "' SharePoint site info" +", Please resetup SharePoint cloud storage again.");
            RemoveOldProductLevelSpoStorageInfo();
        }

        /// <summary>
        /// Builds the structure in this order: Data Store library, each module folder with its
        /// submodule folders, the two generated lists and the product-level sites data. It then
        /// starts the site status updater and marks the setup Completed. Existence checks let a
        /// rerun skip items that are already there. A failed step sets Failed and returns. An
        /// exception reruns the whole method once with isRetry true, then sets Failed. Only the
        /// Completed path deletes the cached old info.
        /// </summary>
        void DoRequiredActions(bool isRetry = false)
        {
            string retryMessage = " Please try again or contact " + WebSiteLink.supportEmail + " for further assistance.";
            // The {0} placeholders are filled by FormatWith. For example: "The Data Store document
            // library creation action could not be completed due to an error. Failed Reason:
            // <SharePoint message>." The retry message is then appended.
            string actionErrorMessage = "The {0} action could not be completed due to an error.";
            string sharePointErrorMessage = "Failed Reason: {0}";

            try
            {
                spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Running, "Hold on! Creating required lists & document libraries in '" + spoStorageInfo.SiteTitle + "' SharePoint site");

                SharePointCloudPlatform sharePointCloud = new SharePointCloudPlatform(spoStorageInfo.SiteTenantId);
                Log.Info($"Creating document library and folders... SiteTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");

                if (!sharePointCloud.IsListAvailable("Data Store"))
                {
                    if (!sharePointCloud.CreateList("Data Store", Microsoft.SharePoint.Client.ListTemplateType.DocumentLibrary))
                    {
                        string documentLibraryErrorMessage = actionErrorMessage.FormatWith("Data Store document library creation") + " " + sharePointErrorMessage.FormatWith(sharePointCloud.SiteListManagement.executionErrorMessage) + ".";
                        spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, documentLibraryErrorMessage + retryMessage);
                        Log.Error(documentLibraryErrorMessage);

                        return;
                    }
                }
                // Folder paths are absolute and use the enum names as folder names, e.g.
                // SiteUrl/Data Store/<module>/<submodule>.
                string moduleParentPath = spoStorageInfo.SiteUrl + "/Data Store";

                foreach (KeyValuePair<ModulesEnum, List<SubModulesEnum>> moduleAndSubModules in SpoStorageSetupInfo.SharePointCloudUsageRegister())
                {
                    ModulesEnum module = moduleAndSubModules.Key;
                    string modulePath = $"{moduleParentPath}/{module}";

                    // Checks each submodule folder under modulePath and creates the missing ones.
                    // At the first creation failure it sets Failed and returns false, so the outer
                    // loop returns too and later modules are not touched.
                    Func<IEnumerable<SubModulesEnum>, ModulesEnum, bool> checkFolderAvailabilityAndCreateIfNotExits = (subModules, module) => 
                    {
                        foreach (SubModulesEnum subModule in subModules)
                        {
                            string subModuleFolderPath = $"{moduleParentPath}/{module}/{subModule}";
                            if (!sharePointCloud.FolderExists(subModuleFolderPath))
                            {
                                if (!sharePointCloud.CreateFolder(subModule.ToString(), modulePath))
                                {
                                    string subModuleFolderErrorMessage = actionErrorMessage.FormatWith($"{module}/{subModule} folder creation") + " " + sharePointErrorMessage.FormatWith(sharePointCloud.SiteItemManagement.executionErrorMessage) + ".";
                                    spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, subModuleFolderErrorMessage + retryMessage);
                                    Log.Error(subModuleFolderErrorMessage);

                                    return false;
                                }
                            }
                        }
                        return true;
                    };
                    // Both branches run the submodule check, because a module folder that already
                    // exists may still lack some submodule folders.
                    if (!sharePointCloud.FolderExists(modulePath))
                    {
                        if (!sharePointCloud.CreateFolder(module.ToString(), moduleParentPath))
                        {
                            string moduleFolderErrorMessage = actionErrorMessage.FormatWith($"{module} folder creation") + " " + sharePointErrorMessage.FormatWith(sharePointCloud.SiteItemManagement.executionErrorMessage) + ".";
                            spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, moduleFolderErrorMessage + retryMessage);
                            Log.Error(moduleFolderErrorMessage);

                            return;
                        }
                        if (!checkFolderAvailabilityAndCreateIfNotExits(moduleAndSubModules.Value, module))
                            return;
                    }
                    else
                    {
                        if (!checkFolderAvailabilityAndCreateIfNotExits(moduleAndSubModules.Value, module))
                            return;
                    }
                }

                // Generate is called with true for each type in turn, and the first failure stops
                // the setup with that type's name in the message.
                SharePointListGenerator generateList = new SharePointListGenerator(spoStorageInfo.SiteTenantId);

                List<Type> listCollections = new List<Type>();

                listCollections.Add(typeof(SpoFolderInfo));
                listCollections.Add(typeof(SpoStorageProductLevelSites));

                foreach (Type type in listCollections)
                {
                    if (!generateList.Generate(type, true))
                    {
                        string spoListErrorMessage = actionErrorMessage.FormatWith(type.Name + " list creation") + " " + sharePointErrorMessage.FormatWith(sharePointCloud.SiteListManagement.executionErrorMessage) + ".";
                        spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, spoListErrorMessage + retryMessage);
                        Log.Error(spoListErrorMessage);

                        return;
                    }
                }

                // This failure message carries no SharePoint reason, only the action name and the
                // retry text.
                if (!UpdateDataOnSPOCloudProductLevelSitesList())
                {
                    string errorMessage = actionErrorMessage.FormatWith("SPOCloudProductLevelSites list data updation") ?? "";
                    spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, errorMessage + retryMessage);
                    Log.Error(errorMessage);

                    return;
                }

                // The status updater is started inside the app delegation context, which is
                // disposed once Start returns.
                using (DelegationContext.App)
                {
                    Zalmevan.Office365.Mgmt.Functions.SharePointCloudSiteStatusUpdater.Start();
                }

                // UpdatedTime is set before the status update that marks the setup Completed.
                spoStorageInfo.UpdatedTime = DateTime.UtcNow;
                spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Completed, "SharePoint cloud storage has been configured successfully");
                RemoveOldProductLevelSpoStorageInfo();

                Log.Info($"SharePoint cloud storage setup finished. TenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure reason. The first failure only logs
                // and retries, so the user sees Failed only after the second attempt also throws.
                string errorMessage = "Some unexpected error occurred, " + sharePointErrorMessage.FormatWith(ex.Message) + ".";
                Log.Exception(ex,$"{errorMessage}, SiteTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}, isRetry:{isRetry}",true);
                if (!isRetry)
                    DoRequiredActions(true);
                else
                    spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Failed, errorMessage + retryMessage);
            }
        }

        /// <summary>
        /// Shared by all instances and threads with one entry per tenant id, so a second
        /// CreateSpoSite for the same tenant overwrites the first entry.
        /// </summary>
        static ConcurrentDictionary<int, SpoStorageInfo> currentSetupingSpoStorageInfo = new ConcurrentDictionary<int, SpoStorageInfo>();

        public static SpoStorageInfo GetCurrentSetupingSpoStorageInfo(int tenantId)
        {
            // Returns null when the tenant has no entry.
            return currentSetupingSpoStorageInfo.TryGetValue(tenantId, out var info) ? info : null;
        }
        public static void UpdateCurrentSetupingSpoStorageInfo(int tenantId, SpoStorageInfo spoStorageInfo)
        {
            currentSetupingSpoStorageInfo[tenantId] = spoStorageInfo;
        }
        public static bool RemoveCurrentSetupingSpoStorageInfo(int tenantId)
        {
            // Returns false when there was no entry to remove.
            return currentSetupingSpoStorageInfo.TryRemove(tenantId, out _);
        }

        /// <summary>
        /// Does nothing for an initial setup or a scope other than ProductLevel. Otherwise it
        /// prefers the cached copy, so calls after the first one, such as ContinueSetup after a
        /// post-setup call, reuse the same old info. Only the first call fetches the current
        /// product-level info and caches it.
        /// </summary>
        private void UpdateOldProductLevelSpoStorageInfo()
        {
            if (!isInitialSetup && spoStorageInfo.SiteScope == SiteScope.ProductLevel)
            {
                if (SpoStorageHelper.IsOldProductLevelSpoStorageInfoFoundOnCache())
                {
                    oldProductLevelSpoStorageInfo = CacheManager.Get<SpoStorageInfo>(OldProductLevelSpoStorageInfoKey);
                }
                else
                {
                    oldProductLevelSpoStorageInfo = SpoStorageHelper.GetProductLevelSpoStorageInfo();
                    CacheManager.Put(OldProductLevelSpoStorageInfoKey, oldProductLevelSpoStorageInfo, true);
                }
            }
        }

        /// <summary>
        /// Uses the same guard as the update method, so the cache entry is only deleted when that
        /// method could have created it.
        /// </summary>
        private void RemoveOldProductLevelSpoStorageInfo()
        {
            if (!isInitialSetup && spoStorageInfo.SiteScope == SiteScope.ProductLevel)
            {
                CacheManager.Delete(OldProductLevelSpoStorageInfoKey, true);
            }
        }

        /// <summary>
        /// Initial setup inserts a single row for this site. A replacement reads every row from the
        /// old site's list, appends this site's row and bulk-inserts them all into the new site's
        /// list. The old list is deleted only after the insert succeeds. If the old list is
        /// missing, an error is logged but true is still returned, so the setup can complete.
        /// </summary>
        private bool UpdateDataOnSPOCloudProductLevelSitesList()
        {
            if (isOldConfigSite) return true;

            SharePointListDataManager sharePointListDataManager = new SharePointListDataManager(spoStorageInfo.SiteTenantId);
            SpoStorageProductLevelSites spoStorageProductLevelSiteToInsert = new SpoStorageProductLevelSites(spoStorageInfo.SiteUrl, spoStorageInfo.SiteTenantGuid);

            if (isInitialSetup)
            {
                return sharePointListDataManager.Insert(spoStorageProductLevelSiteToInsert);
            }
            else
            {
                SiteLevelListManagement oldSiteLevelListManagement = new SiteLevelListManagement(oldProductLevelSpoStorageInfo.SiteTenantId, oldProductLevelSpoStorageInfo.SiteUrl);
                if (oldSiteLevelListManagement.IsListExists(SpoStorageProductLevelSites.GetListName()))
                {
                    SharePointListDataManager oldSharePointListDataManager = new SharePointListDataManager(oldSiteLevelListManagement);
                    List<SpoStorageProductLevelSites> spoStorageProductLevelSites = oldSharePointListDataManager.GetAllItems<SpoStorageProductLevelSites>();
                    spoStorageProductLevelSites.Add(spoStorageProductLevelSiteToInsert);

                    if (sharePointListDataManager.BulkInsert<SpoStorageProductLevelSites>(spoStorageProductLevelSites))
                    {
                        // The deletion is sent with Execute, and its result does not change the
                        // true return value.
                        oldSiteLevelListManagement.DeleteList(SpoStorageProductLevelSites.GetListName());
                        oldSiteLevelListManagement.Execute();
                        Log.Info($"Deleting {SpoStorageProductLevelSites.GetListName()} list from old site, oldSiteTenantId:{oldProductLevelSpoStorageInfo.SiteTenantId}, oldSiteUrl:{oldProductLevelSpoStorageInfo.SiteUrl}");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    Log.Error($"{SpoStorageProductLevelSites.GetListName()} list not found on old site, oldSiteTenantId:{oldProductLevelSpoStorageInfo.SiteTenantId}, oldSiteUrl:{oldProductLevelSpoStorageInfo.SiteUrl}");
                    return true;
                }
            }
        }
    }
}
