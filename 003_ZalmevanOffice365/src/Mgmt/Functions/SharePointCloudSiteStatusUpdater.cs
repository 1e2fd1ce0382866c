/*
 * Keeps the stored SharePoint cloud storage records in step with their live sites by checking them
 * once an hour. StartIfSpoStorageIsSetup resumes any setup still marked running, each under the
 * user who began it. It then calls Start, which builds a repeating System.Timers timer inside a
 * task. On each tick the Elapsed handler checks every stored tenant. Each check reads the site's
 * storage use, marks the record for re-setup when the site is full or deleted, and otherwise syncs
 * its sharing-link settings. Start and Stop share the static isActive flag and timer field.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Microsoft.SharePoint.Client;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
namespace Zalmevan.Office365.Mgmt.Functions
{
    public class SharePointCloudSiteStatusUpdater
    {
        /// <summary>
        /// Guards Start against a second timer. It is set as soon as the task is scheduled, before
        /// the timer exists, and only Stop clears it.
        /// </summary>
        private static bool isActive = false;

        /// <summary>
        /// Assigned inside the task that Start schedules, so it stays null until that task has run.
        /// Stop clears isActive only when this is non-null.
        /// </summary>
        private static Timer timer;

        /// <summary>
        /// With a null or empty list nothing is resumed and Start is not called, so the updater
        /// stays inactive. A failure in one resumed setup is logged and the loop goes on to the
        /// next record.
        /// </summary>
        public static void StartIfSpoStorageIsSetup()
        {
            try
            {
                List<SpoStorageInfo> spoStorageInfos = SpoStorageHelper.ListSpoStorageInfos();
                if (spoStorageInfos != null && spoStorageInfos.Count > 0)
                {
                    foreach (SpoStorageInfo spoStorageInfo in spoStorageInfos)
                    {
                        if (spoStorageInfo.IsSetupRunning)
                        {
                            // The continuation runs inside a delegation scope for the record's
                            // SetupBy user. The using block closes that scope before the next
                            // record is handled.
                            using (DelegationContext.User(spoStorageInfo.SetupBy, true, true))
                            {
                                Log.Info($"SharePoint cloud storage setup is not completed, so continuing now. SpoStorageTenantId: {spoStorageInfo.SiteTenantId}, siteUrl:{spoStorageInfo.SiteUrl}");
                                try
                                {
                                    // The second argument is true when no old product-level
                                    // storage info is found on the cache. The third tells the
                                    // operation whether this tenant and URL form an old config
                                    // site.
                                    SharePointCloudSetupOperation sharePointCloudSetupOperation = new SharePointCloudSetupOperation(spoStorageInfo, (!SpoStorageHelper.IsOldProductLevelSpoStorageInfoFoundOnCache()), SpoStorageHelper.IsOldConfigSite(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl));
                                    sharePointCloudSetupOperation.ContinueSetup();
                                }
                                catch (Exception ex)
                                {
                                    Log.Exception(ex);
                                }
                            }
                        }
                    }
                    // Runs once the list is non-empty, whether or not any record needed its setup
                    // resumed.
                    Start();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Returns at once when already active. The first check fires one interval after the timer
        /// starts, not at startup. Because the timer is built on a task, Start can return before
        /// the timer exists.
        /// </summary>
        public static void Start()
        {
            try
            {
                if (isActive)
                    return;
                Task timerTask = new Task(() =>
                {
                    int updateIntervalHours = 1;
                    Log.Info($"SharePointCloudSiteStatusUpdater started. Interval:{updateIntervalHours} hours");
                    timer = new Timer();
                    // 1 h × 60 × 60 × 1000 gives 3,600,000 ms. AutoReset keeps its default of
                    // true, so the Elapsed handler repeats every hour until Stop.
                    timer.Interval = updateIntervalHours * 60 * 60 * 1000; // Convert hours to milliseconds
                    timer.Enabled = true; // Enable the timer
                    timer.Elapsed += CheckAndUpdateSharePointCloudSiteState; // Attach the event handler
                    timer.Start(); // Start the timer
                }
                );
                timerTask.Start();
                isActive = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Disposes the timer but keeps the reference in the field. Clearing isActive lets a later
        /// Start build a fresh timer.
        /// </summary>
        public static void Stop()
        {
            if (timer != null)
            {
                timer.Stop(); // Stop the timer
                timer.Dispose(); // Dispose the timer if needed
                Log.Info("Timer stopped successfully.");
                isActive = false;
            }
            else
            {
                Log.Warn("Timer was already stopped or not initialized.");
            }
        }

        /// <summary>
        /// Passes only the tenant id, so the callee loads each record again with GetSpoStorageInfo.
        /// The callee catches its own exceptions, so one failing tenant does not stop the others.
        /// </summary>
        private static void CheckAndUpdateSharePointCloudSiteState(object sender, ElapsedEventArgs e)
        {
            List<SpoStorageInfo> spoStorageInfos = SpoStorageHelper.ListSpoStorageInfos();
            if (spoStorageInfos != null)
            {
                foreach (SpoStorageInfo spoStorageInfo in spoStorageInfos)
                {
                    CheckAndUpdateSharePointCloudSiteStateBytenant(spoStorageInfo.SiteTenantId);
                }
            }
        }

        public static void CheckAndUpdateSharePointCloudSiteStateBytenant(int tenantId)
        {
            try
            {
                SpoStorageInfo spoStorageInfo = SpoStorageHelper.GetSpoStorageInfo(tenantId);

                if (spoStorageInfo != null)
                {
                    // Set on the record before any check runs. Every path below ends in
                    // UpdateSpoStorageInfoStatus on this same object.
                    spoStorageInfo.UpdatedTime = DateTime.UtcNow;
                    spoStorageInfo.IsStatusUpdation = true;


                    SharePointManagement sharePointManagement = new SharePointManagement(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl);
                    // Only an exception whose message is exactly "Unknown Error" counts as a
                    // deleted site. Any other exception, or a null site, leaves isSiteFound true
                    // and usage at 0, so the site is treated as present and not full.
                    bool isSiteFound = true;
                    double storagePercentageUsed = 0;
                    try
                    {
                        Microsoft.SharePoint.Client.Site site = sharePointManagement.GetSite();
                        if (site != null)
                        {
                            storagePercentageUsed = site.Usage.StoragePercentageUsed;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message == "Unknown Error")
                        {
                            isSiteFound = false;
                        }
                    }
                    if (isSiteFound)
                    {
                        // The usage value is scaled by 100 and rounded to two places. For example,
                        // 0.99996 gives 99.996, which rounds to 100.00 and requires re-setup. A
                        // value of 0.99994 gives 99.99 and passes.
                        if (Math.Round(storagePercentageUsed * 100, 2) >= 100)
                        {
                            string error = "The SharePoint cloud storage site has used 100% of its capacity. You need to set up the SharePoint cloud storage again with another site!";
                            Log.Error($"{error}, SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                            spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.ReSetupRequired, error);
                        }
                        else
                        {

                            // The two settings are read through separate controller instances. If
                            // either one differs from the stored value, both stored values are
                            // overwritten.
                            int siteSharingCapability  = new SharePointStorageController().GetSiteSharingCapability(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl);
                            int expireDaysInO365 = new SharePointStorageController().GetExpireDaysOfAnonymousLink(spoStorageInfo.SiteTenantId, spoStorageInfo.SiteUrl);
                            if (spoStorageInfo.SharingLinkSettings.SharingCapabilities != siteSharingCapability || spoStorageInfo.SharingLinkSettings.ExpireDaysInO365 != expireDaysInO365)
                            {
                                spoStorageInfo.SharingLinkSettings.SharingCapabilities = siteSharingCapability;
                                // A value of -1 from the site is stored as 10. On the next run the
                                // stored 10 still differs from -1, so this branch runs again.
                                spoStorageInfo.SharingLinkSettings.ExpireDaysInO365 = (expireDaysInO365 == -1) ? 10 : expireDaysInO365;
                                spoStorageInfo.SharingLinkSettings.PersistLinkSettings = true;
                            }
                            spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.Completed, $"SharePoint cloud storage status has been updated successfully");
                        }
                    }
                    else
                    {
                        string error = "Since the configured site has been deleted from SharePoint Online, you need to set up the SharePoint cloud storage again!";
                        Log.Error($"{error}, SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                        spoStorageInfo.UpdateSpoStorageInfoStatus(SetupStatus.ReSetupRequired, error);
                    }
                    // Runs after every check of a product-level record, including those just
                    // marked ReSetupRequired.
                    if (spoStorageInfo.SiteScope == SiteScope.ProductLevel)
                        UpdateOldSitesDataInSPOCloudProductLevelSitesList();

                    Log.Info($"SpoStorageInfo status updated successfully, SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                }
                else
                {
                    Log.Error("SpoStorage was null");
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Moves sites from older per-site copies of the product-level sites list into the current
        /// product-level list. The query fetches up to 1000 SpoList rows with the list's title and
        /// drops the current site's URL, using an exact case-sensitive match. The result is a
        /// deferred LINQ query, so the filter runs again, with its GetProductLevelSpoStorageInfo
        /// call per row, on both Count() and the foreach.
        /// </summary>
        private static void UpdateOldSitesDataInSPOCloudProductLevelSitesList()
        {
            try
            {
                var spoLists = DBService.FetchDatabaseItems<SpoList>(Restrictions.Eq("title", SpoStorageProductLevelSites.GetListName()), null, 1000).Where(x => x.siteUrl != SpoStorageHelper.GetProductLevelSpoStorageInfo().SiteUrl);
                if (spoLists != null && spoLists.Count() > 0)
                {
                    SpoStorageInfo spoStorageInfo = SpoStorageHelper.GetProductLevelSpoStorageInfo();
                    SharePointListDataManager sharePointListDataManager = new SharePointListDataManager(spoStorageInfo.SiteTenantId);
                    List<SpoStorageProductLevelSites> siteWithTenantGuid= sharePointListDataManager.GetAllItems<SpoStorageProductLevelSites>();
                    List<SpoStorageProductLevelSites> notExistSites = new List<SpoStorageProductLevelSites>();
                    List<SpoList> oldLists = new List<SpoList>();
                    foreach (SpoList spoList in spoLists)
                    {
                        // A site missing from the current list is copied in by URL and tenant
                        // GUID. Its old list is deleted only after the bulk insert succeeds.
                        if (!siteWithTenantGuid.Any(site => site.Siteurl.Equals(spoList.siteUrl, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The tenant GUID comes from the tenant cache, keyed by the old list's
                            // tenantId.
                            notExistSites.Add(new SpoStorageProductLevelSites(spoList.siteUrl, ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.Get(spoList.tenantId).TenantGuid));
                            oldLists.Add(spoList);
                        }
                    }
                    if (sharePointListDataManager.BulkInsert(notExistSites))
                    {
                        foreach (SpoList oldList in oldLists)
                        {
                            // Each delete is queued and then sent by Execute, one site at a time.
                            // An exception here skips the remaining deletions and goes to the
                            // catch below.
                            SiteLevelListManagement siteLevelList = new SiteLevelListManagement(oldList.tenantId, oldList.siteUrl);
                            siteLevelList.DeleteList(SpoStorageProductLevelSites.GetListName());
                            siteLevelList.Execute();
                        }
                        Log.Info($"Successfully updated the old product level sites in list, SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                    }
                    else
                        Log.Error($"Unexpected error occurred while updating the old product level sites to list, SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
                }
            }
            catch (Exception ex)
            {
                // Fetches the product-level record again only to log its tenant and URL.
                SpoStorageInfo spoStorageInfo = SpoStorageHelper.GetProductLevelSpoStorageInfo();
                Log.Exception(ex, $"SpoStorageTenantId:{spoStorageInfo.SiteTenantId}, SiteUrl:{spoStorageInfo.SiteUrl}");
            }
        }
    }
}
