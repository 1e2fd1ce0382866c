/*
 * Collects one tenant's SharePoint site collections and their subsite trees and writes them
 * through a DataUpdater into new table partitions, as a task that can be resumed. Collect checks
 * the access token and creates the new partitions unless it is resuming. It then calls GetSites
 * once per admin endpoint (the default one, a configured admin site, or each multi-geo instance),
 * and swaps out the old partitions only when the site count is positive. GetSites pages through
 * tenant site properties, GetSiteCollectionByChangeInSyncFlow filters each site by lock state, and
 * GetSiteCollection loads the site and root web through LoadWebQuery and then walks subsites
 * recursively with GetSubSites. The page start index and a per-URL completion map live in
 * SharePointSyncProgressInfo, which is checkpointed after each site; GetTaskState serializes it
 * and Resume restores it.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Reporting;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Extensions;
using Zalmevan.Office365.SharePoint.Multi_Geo;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.Office365.SharePoint.Util;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.CompliancePolicy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting {
    /// <summary>
    /// A ResilienceTask whose resumable state is SharePointSyncProgressInfo. GetTaskState writes it
    /// to JSON, and Resume reads that JSON back before collecting again.
    /// </summary>
    public class DataCollector : ResilienceTask {
        /// <summary>
        /// LoadWebQuery checks these three flags. Setting one to true drops the list, site group or
        /// site user round trip for every web.
        /// </summary>
        public static readonly bool skipSpoList = false;
        public static readonly bool skipSpoSiteGroup = false;
        public static readonly bool skipSpoSiteUser = false;
        int tenantId;
        DataUpdater dataUpdater;
        /// <summary>
        /// Collect replaces this context for skip-auth and for each multi-geo instance, so GetSites
        /// and every method it calls work against whichever admin endpoint was assigned last.
        /// </summary>
        SPOClientContext spoClientContext;
        public TeamsDataUpdater teamsDataUpdater;
        /// <summary>
        /// Public so that Resume can assign the deserialized state before InitializeDataCollector
        /// runs. On an interrupted sync, InitializeDataCollector reads DataUpdater from this
        /// object.
        /// </summary>
        public SharePointSyncProgressInfo SharePointSyncProgressInfo;
        /// <summary>
        /// True only when the task is resumed. In that case Collect skips creating partitions and
        /// writes into the ones the interrupted run created.
        /// </summary>
        private bool isInterruptedSync;
        /// <summary>
        /// This CSOM Include shape is used when GetSubSites loads a parent's child webs. In one
        /// round trip it gets each child's identity, URLs, last modified and deleted dates,
        /// selected recycle bin item fields, parent web id and URL, and the child's own immediate
        /// webs.
        /// </summary>
        private static Expression<Func<WebCollection, object>> webCollectionProperties =
            a => a.Include(
                i1 => i1.Id,
                i1 => i1.Title,
                i1 => i1.Url,
                i1 => i1.LastItemModifiedDate,
                i1 => i1.LastItemUserModifiedDate,
                i1 => i1.LastItemDeletedDate,
                i => i,
                i => i.ServerRelativeUrl,
                i => i.SitePages,
                i => i.Lists,
                i => i.RecycleBin,
                i => i.RecycleBin.Include(
                    b => b.Id,
                    b => b.ItemState,
                    b => b.ItemType,
                    b => b.DeletedByEmail,
                    b => b.DeletedByName,
                    b => b.Title,
                    b => b.DirName,
                    b => b.LeafName,
                    b => b.Size,
                    b => b.DeletedDate
                ),
                i => i.ContentTypes,
                i => i.Features,
                i => i.ParentWeb,
                i => i.ParentWeb.Id,
                i => i.ParentWeb.ServerRelativeUrl,
                i => i.RoleDefinitions,
                i => i.Webs.Include(
                    h => h.Id,
                    h => h.Title,
                    h => h.Url,
                    h => h.ServerRelativeUrl
                )
            );

        /// <summary>
        /// Resolves the tenant admin URL. A configured value wins over one built from the tenant
        /// name. If neither is available, the method returns null.
        /// </summary>
        private static string GetAdminSiteURL(int tenantId) {
            string AdminSite = null;
            // Tenant 1 uses the bare key "admin_url" and every other tenant adds its id to the
            // key. For example, tenant 7 reads "admin_url7".
            string adminURLConfigKey = tenantId == 1 ? $"admin_url" : $"admin_url{tenantId}";
            if (AppConfig.HasConfig(adminURLConfigKey)) {
                return AppConfig.ReadConfig<string>(adminURLConfigKey);
            }
            string initialTenantName = AzureGraphUtil.GetInitialTenantName(tenantId);

            if (initialTenantName != null) {
                AdminSite = $"https://{initialTenantName}-admin.sharepoint.com/";
            }

            return AdminSite;

        }

        /// <summary>
        /// Fields stay unset until InitializeDataCollector runs, which Resume does before calling
        /// Collect.
        /// </summary>
        public DataCollector() {
        }

        public DataCollector(int tenantId) {
            InitializeDataCollector(tenantId);
        }

        /// <summary>
        /// Collects the SharePoint (or OneDrive) sites of the tenant with a new collector.
        /// </summary>
        public static TaskResult Start(int tenantId, bool isOneDriveSync) {
            return new DataCollector(tenantId).Collect(isOneDriveSync);
        }

        /// <summary>
        /// Prepares a fresh sync or a resumed sync. When isInterruptedSync is true,
        /// SharePointSyncProgressInfo must already be set, because the DataUpdater is taken from
        /// it. The saved start index and completion map are kept, so GetSites continues from the
        /// saved page.
        /// </summary>
        public void InitializeDataCollector(int tenantId, bool isInterruptedSync = false) {
            this.tenantId = tenantId;
            this.isInterruptedSync = isInterruptedSync;
            teamsDataUpdater = new TeamsDataUpdater(tenantId);
            spoClientContext = new SPOClientContext(tenantId);

            if (isInterruptedSync) {
                Log.Info($"Starting sharepoint interrupted sync for the tenant_{tenantId}");
                // GetSites stores the updater into the progress info after each finished site, so
                // a resumed run reuses the one saved with the task state.
                dataUpdater = SharePointSyncProgressInfo.DataUpdater;
                dataUpdater.PrepareStatObject();

                return;
            }

            Log.Info($"Starting sharepoint sync for tenant_{tenantId} ...");
            // A fresh sync starts at page index "0" with an empty completion map. GetSites treats
            // an empty map as a fresh page.
            SharePointSyncProgressInfo = new SharePointSyncProgressInfo(tenantId);
            SharePointSyncProgressInfo.NextStartIndexFromSharePoint = "0";
            SharePointSyncProgressInfo.SiteCollectionCompletionStatus = new Dictionary<string, bool>();
            dataUpdater = new DataUpdater(tenantId);
        }

        public TaskResult Collect(bool isOneDriveSync) {
            // Stays Error unless a WriteStat result is assigned below. Token failures and caught
            // exceptions both return Error, even though they also write a failure stat.
            TaskResult status = TaskResult.Error;

            try {
                // A return code of 0 means a token was obtained. -2 is reported as SharePoint
                // being disabled, and any other nonzero code is reported as an invalid token.
                // Nothing is collected in either failure case.
                int spoRsp = ServiceApplicationInfoCache.TryFetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope);
                if (spoRsp != 0) {
                    if (spoRsp == -2) {
                        Log.Info($"T:{tenantId} Sync is cancelled as SharePoint is disabled for tenant:{tenantId}");
                        dataUpdater.WriteStat(false, "SharePoint service is disabled!");
                    } else {
                        Log.Info($"T:{tenantId} Sync is cancelled as Token is invalid for tenant:{tenantId}");
                        dataUpdater.WriteStat(false, "SharePoint service returns error. Please try after sometime.");
                    }
                    return status;
                }

                // Partitions are created only for a fresh sync. A resumed sync keeps filling the
                // partitions its interrupted run created, so that data is not thrown away.
                if (!isInterruptedSync){
                    // Create new tables for sharepoint sync
                    MultiTenantTableManager.CreateNewPartition<SpoSite>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<SpoWeb>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<SpoSiteUser>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<SpoList>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<SpoSiteGroup>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<SpoSiteGroupMember>(tenantId);
                }

                int res = 0;
                if (AppConfig.skipAuth) {
                    string adminSite = AppConfig.adminSite;
                    string[] adminSiteToken = adminSite.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    string tenantName = adminSiteToken[1].Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // Replaces the context built in InitializeDataCollector, so GetSites and
                    // everything it calls use the configured admin site instead.
                    spoClientContext = new SPOClientContext(tenantId, adminSite, tenantName);
                    res = GetSites(isOneDriveSync);
                }
                else if (AppConfig.multiGeo) {
                    if (LicenseManagement.CheckIsFeatureAllowed(FeatureNames.SPODMultiGeo)) {
                        Log.Info("Multi-Geo Flow is enabled.");
                        // Every geo instance gets its own admin context, but all instances share
                        // this collector's dataUpdater and progress info. GetSites resets the
                        // start index to "0" when it finishes, so the next instance begins at its
                        // first page.
                        MultiGeoTenant multiGeoTenant = new MultiGeoTenant(tenantId); List<SpoGeoTenant> instances = multiGeoTenant.GetInstances(); foreach (SpoGeoTenant instance in instances) {
                            Log.Info("Collecting SiteCollection under " + instance.TenantAdminUrl + " located at " + instance.DataLocation);
                            spoClientContext = new SPOClientContext(tenantId, instance.TenantAdminUrl, instance.TenantName);
                            int geoRes = GetSites(isOneDriveSync);
                            // Example: the first instance returns 5, so res becomes 5 because that
                            // instance is instances[0]. A second instance returning 3 gives 8. If
                            // any instance returns 0, res becomes 0, and every later instance also
                            // yields 0, because res is no longer positive and it is not the first
                            // instance.
                            res = (res > 0 || instance == instances[0]) && geoRes > 0 ? res + geoRes : 0;
                        }
                    }
                    else {
                        // GetSites is not called on this path, so res stays 0, the new partitions
                        // are not swapped in, and the check below writes a second failure stat.
                        Log.Info($"T:{tenantId} - {(isOneDriveSync ? "OneDrive" : "SharePoint")} sync was cancelled due to licensing requirements; Multi-Geo requires a Pro+ license.");
                        dataUpdater.WriteStat(false, $"{(isOneDriveSync ? "OneDrive" : "SharePoint")} Multi-Geo requires a Pro+ license.");
                    }
                }
                else {
                    res = GetSites(isOneDriveSync);
                }

                // If res is 0 or less, the old partitions are kept and the new ones are left
                // alone. In multi-geo mode res is the total over all geo instances, or 0 when any
                // instance returns 0 or less.
                if (res > 0) {
                    // Removes the old partitions for the same six tables created above, which
                    // leaves only the data this run collected.
                    MultiTenantTableManager.DeleteOldPartition<SpoSite>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<SpoWeb>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<SpoSiteUser>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<SpoList>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<SpoSiteGroup>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<SpoSiteGroupMember>(tenantId);

                    status = dataUpdater.WriteStat(true, "");
                }
                else {
                    status = dataUpdater.WriteStat(false, "");
                }
            }
            catch (Exception e) {
                Log.Exception(e," ");
                Tracker.UpdateAppEvent($"T:{tenantId} SPO-DataCollection-Err-Collect", e.Message);

                dataUpdater.WriteStat(false, "");
            }

            Log.Info($"T:{tenantId} Ending SharePoint Data Collection for tenant {tenantId}.");

            return status;
        }

        /// <summary>
        /// A connectivity check for a tenant. It gets a token, then loads the first page of site
        /// properties and the tenant quota fields. It returns -2 when SharePoint is disabled, -1
        /// when any exception is thrown, and 0 otherwise, including for token codes other than -2.
        /// </summary>
        public static int TestSites(int tenantId) {
            var spoClientContext = new SPOClientContext(tenantId);
            ClientContext client = spoClientContext.GetTenantClientContext();
            Tenant tenant = new Tenant(client);
            SPOSitePropertiesEnumerable siteProperties = null;

            try {
                Log.Info($"T:{tenantId} New Iteration...");
                var spoRsp = ServiceApplicationInfoCache.TryFetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope);
                if (spoRsp == -2) {
                    Log.Info($"T:{tenantId} SPO sync will not success as the SPO is disabled in the tenant");
                    return spoRsp;
                }

                var spoFilter = new SPOSitePropertiesEnumerableFilter { StartIndex = "0" };
                siteProperties = tenant.GetSitePropertiesFromSharePointByFilters(spoFilter);
                client.ExecuteQueryWithRetry((Action<ClientContext>)(c => {
                    c.Load(siteProperties);
                    client.Load(tenant, t => t.ResourceQuota, t => t.ResourceQuotaAllocated,
                        t => t.StorageQuota, t => t.StorageQuotaAllocated);
                }));

                foreach (var siteproperty in siteProperties)
                {
                    try
                    {
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
            catch (Exception e) {
                Log.Exception(e);
                Tracker.UpdateAppEvent($"T:{tenantId} SPO-DataCollection-{(nameof(TestSites))}-Err1", e.Message);

                return -1;
            }

            Log.Info($"T:{tenantId}, CSOM verification successfully done");

            return 0;
        }
        /// <summary>
        /// Returns the number of sites handled, and Collect treats 0 or less as failure. In include
        /// mode the count is the number of configured URLs. When paging, it is the sum of each
        /// page's site count, including sites that were skipped, excluded or already done. An
        /// exception while paging stops the loop but keeps the count from earlier pages.
        /// </summary>
        public int GetSites(bool isOneDriveSync) {
            ClientContext client = spoClientContext.GetTenantClientContext();
            Tenant tenant = new Tenant(client);
            int j = 0;
            SPOSitePropertiesEnumerable siteProperties = null;
            List<SiteProperties> sitePropertiesEnum = null;

            // A comma-separated URL setting with each entry trimmed. It is null when the setting
            // is absent. For example, "a, b ,a" gives the list [a, b, a] and the set {a, b}.
            List<string> includingSiteUrlList = AppConfig.siteurl?.Split(',').Select(item => item.Trim()).ToList();
            HashSet<string> includingSiteUrlEnuml = new HashSet<string>();

            // The de-duplicated set is used only in paging mode. There it works as an exclusion
            // list, because the check inside the page loop skips any listed URL whenever include
            // mode is off.
            if (includingSiteUrlList != null) {
                foreach (string item in includingSiteUrlList) {
                    if (!includingSiteUrlEnuml.Contains(item))
                        includingSiteUrlEnuml.Add(item);
                }
            }

            //including_sites
            if (AppConfig.isInclude) {
                foreach (var site in includingSiteUrlList) {
                    var siteprop = tenant.GetSitePropertiesByUrl(site, true);
                    int spoResp = client.ExecuteQueryWithRetry((Action<ClientContext>)(c => {
                        c.Load(siteprop);
                        c.Load(tenant, t => t.StorageQuota);
                    }));
                    // The first URL that fails to load makes GetSites return 0. Collect then keeps
                    // the old partitions, even though earlier URLs have already been written into
                    // the new ones.
                    if (spoResp == 0) {
                         GetSiteCollectionByChangeInSyncFlow(siteprop, client, tenant, GetAdminSiteURL(tenantId));
                    }
                    else {
                        Log.Info("Invaild site url or not valid for current tenant url = " + site);
                        return 0;
                    }
                }
                j = includingSiteUrlList.Count();
            }
            else {
                // The loop runs once unconditionally and then for as long as SharePoint returns a
                // next start index. The first request uses the saved NextStartIndexFromSharePoint,
                // which is "0" for a fresh sync and the stored page for a resumed one.
                while (siteProperties == null || siteProperties.NextStartIndexFromSharePoint != null) {
                    try {
                        Log.Info($"T:{tenantId} New Iteration...");
                        // Personal sites are always requested along with regular sites, and
                        // IncludeDetail is on, so each page carries full site properties.
                        var spoFilter = new SPOSitePropertiesEnumerableFilter { IncludePersonalSite = PersonalSiteFilter.Include, StartIndex = SharePointSyncProgressInfo.NextStartIndexFromSharePoint, IncludeDetail = true };
                        siteProperties = tenant.GetSitePropertiesFromSharePointByFilters(spoFilter);
                        int spoResp = client.ExecuteQueryWithRetry((Action<ClientContext>)(c => {
                            c.Load(siteProperties);
                            client.Load(tenant, t => t.ResourceQuota, t => t.ResourceQuotaAllocated,
                                    t => t.StorageQuota, t => t.StorageQuotaAllocated);
                        }));
                        // Only -1 aborts the whole run with 0. Other nonzero codes go on to read
                        // the page.
                        if (spoResp == -1) {
                            return 0;
                        }

                        // An empty map marks a fresh page, so every site is queued and marked not
                        // done. A non-empty map means a resume in the middle of a page. Sites
                        // marked true are skipped, and unseen URLs are added as false. Example: a
                        // saved map {a:true, b:false} with a page of a, b and c processes b and c
                        // and adds c:false. Duplicate URLs on a fresh page make ToDictionary
                        // throw, which the catch turns into a break.
                        if (SharePointSyncProgressInfo.SiteCollectionCompletionStatus.Count == 0) {
                            sitePropertiesEnum = siteProperties.ToList();
                            SharePointSyncProgressInfo.SiteCollectionCompletionStatus = siteProperties.Select(site => site.Url).ToDictionary(url => url, _ => false);
                        }
                        else {
                            sitePropertiesEnum = new List<SiteProperties>();
                            foreach (var site in siteProperties) {
                                if (SharePointSyncProgressInfo.SiteCollectionCompletionStatus.TryGetValue(site.Url, out var isDone)) {
                                    if (!isDone)
                                        sitePropertiesEnum.Add(site);
                                }
                                else {
                                    sitePropertiesEnum.Add(site);
                                    SharePointSyncProgressInfo.SiteCollectionCompletionStatus.Add(site.Url, false);
                                    Checkpoint();
                                }
                            }
                        }

                        // After each site, its URL is marked done, the updater is stored and the
                        // state is checkpointed. A resume therefore restarts after the last
                        // finished site. The key always matches, because every return of
                        // GetSiteCollectionByChangeInSyncFlow gives back the input URL.
                        for (int i = 0; i < sitePropertiesEnum.Count; i++){
                            var sitePropertiesInfo = sitePropertiesEnum[i];

                            // This branch only runs in paging mode, so isInclude is false here.
                            // Any URL in the configured set is left out and stays false in the
                            // map.
                            if (!AppConfig.isInclude && includingSiteUrlEnuml.Contains(sitePropertiesInfo.Url))
                                continue;

                            var url = GetSiteCollectionByChangeInSyncFlow(sitePropertiesInfo, client, tenant, GetAdminSiteURL(tenantId));
                            SharePointSyncProgressInfo.SiteCollectionCompletionStatus[url] = true;
                            SharePointSyncProgressInfo.DataUpdater = dataUpdater;
                            Checkpoint();
                        }

                        // Adds the whole page size, not the number of sites actually collected, so
                        // any non-empty page makes the result positive.
                        j += siteProperties.Count;
                    }
                    catch (Exception e) {
                        Log.Exception(e, $"T:{tenantId} SPO-DataCollection-Err1");
                        Tracker.UpdateAppEvent($"T:{tenantId} SPO-DataCollection-Err1", e.Message);

                        break;
                    }

                    // Moving to a new page clears the map and saves the new index before the
                    // checkpoint. A resume from here therefore takes the fresh-page path for that
                    // page.
                    if (siteProperties.NextStartIndexFromSharePoint != null) {
                        SharePointSyncProgressInfo.SiteCollectionCompletionStatus = new Dictionary<string, bool>();
                        SharePointSyncProgressInfo.NextStartIndexFromSharePoint = siteProperties.NextStartIndexFromSharePoint;
                        Checkpoint();
                    }
                    Log.Info($"T:{tenantId} SiteCollection NextPage> index:{j} nextStartIndex:{siteProperties.NextStartIndex} nextStartIndexFromSharePoint:{siteProperties.NextStartIndexFromSharePoint}");
                }

                // Once paging finishes or breaks, the state is reset to page "0" with an empty
                // map. This lets the next GetSites call, such as the next geo instance, start from
                // the beginning.
                SharePointSyncProgressInfo.SiteCollectionCompletionStatus = new Dictionary<string, bool>();
                SharePointSyncProgressInfo.NextStartIndexFromSharePoint = "0";
            }

            return j;
        }
        /// <summary>
        /// Chooses how to treat a site from AppConfig.spoSyncFlow and the site's lock state.
        /// NormalFlow collects every site that is not a redirect. UnlockedSite collects only
        /// "unlock" sites. ReadOnlySite collects only "readonly" sites, with reduced properties.
        /// NoAccessSites stores only site properties for "noaccess" sites. AllSites does all three
        /// and collects other sites normally. Any unknown flow value skips everything. Every return
        /// is the input URL.
        /// </summary>
        public string GetSiteCollectionByChangeInSyncFlow (SiteProperties sitePropertiesInfo, ClientContext client, Tenant tenant, string AdminSite) {
            bool readOnlyCollectionFlag = false;
            Log.Info($"{sitePropertiesInfo.Url} is under flow of {Enum.GetName(typeof(sharePointSyncType), AppConfig.spoSyncFlow)}, LockStatus = {sitePropertiesInfo.LockState}");

            //Skip parsing of Redirector site  
            if (sitePropertiesInfo.Template.ToLower().Equals("redirectsite#0")) {
                Log.Info(sitePropertiesInfo.Url + " is old name of the renamed site. So skipped.");
                return sitePropertiesInfo.Url;
            }

            if (AppConfig.spoSyncFlow == (int)sharePointSyncType.UnlockedSite) {
                if (!sitePropertiesInfo.LockState.ToLower().Equals("unlock")) {
                    Log.Info(" Skipped : " + sitePropertiesInfo.Url);
                    return sitePropertiesInfo.Url;
                }
                else {
                    Log.Info("UnLocked site Sync : " + sitePropertiesInfo.Url);
                }

            }
            else if (AppConfig.spoSyncFlow != (int)sharePointSyncType.NormalFlow) {
                if ((AppConfig.spoSyncFlow == (int)sharePointSyncType.NoAccessSites || AppConfig.spoSyncFlow == (int)sharePointSyncType.AllSites)
                    && sitePropertiesInfo.LockState.ToLower().Equals("noaccess")) {
                    Log.Info("NoAccess site Sync : " + sitePropertiesInfo.Url);
                    // A NoAccess site cannot be walked, so its properties are reloaded by URL on a
                    // new admin context. Only an SpoSite row with an empty geo location string is
                    // written, with no webs and no change tracking entry.
                    ClientContext adminClientContext = spoClientContext.GetTenantClientContext();
                    Tenant adminTenant = new Tenant(adminClientContext);
                    SiteProperties siteProp_temp = adminTenant.GetSitePropertiesByUrl(sitePropertiesInfo.Url, true);
                    int nonaccessResp = adminClientContext.ExecuteQueryWithRetry((Action<ClientContext>)(c => {
                        c.Load(siteProp_temp);
                    }));
                    // If the reload fails, nothing is written for this site, but it is still
                    // reported as done.
                    if (nonaccessResp != 0) {
                        Log.Info("NoAccess site properties are not loaded : " + sitePropertiesInfo.Url);
                        return sitePropertiesInfo.Url;
                    }
                    SpoSite siteTemp = new SpoSite();
                    siteTemp.UpdateSiteProperties(tenantId, siteProp_temp, string.Empty);
                    dataUpdater.UpdateSite(siteTemp);
                    return sitePropertiesInfo.Url;
                }

                if ((AppConfig.spoSyncFlow == (int)sharePointSyncType.ReadOnlySite || AppConfig.spoSyncFlow == (int)sharePointSyncType.AllSites)
                    && sitePropertiesInfo.LockState.ToLower().Equals("readonly")) {
                    Log.Info("ReadOnly Site Sync: " + sitePropertiesInfo.Url);
                    readOnlyCollectionFlag = true;
                }
                else if (AppConfig.spoSyncFlow != (int)sharePointSyncType.AllSites) {
                    Log.Info(" Skipped : " + sitePropertiesInfo.Url);
                    return sitePropertiesInfo.Url;
                }
            }
            return GetSiteCollection(sitePropertiesInfo, client, tenant, readOnlyCollectionFlag);
        }

        /// <summary>
        /// Aggregates that GetSubSites returns for one web. siteDepth is the deepest level reached
        /// at or below it, subsiteCount is the number of all its descendants, and
        /// immediateSubsiteCount is the number of its direct children.
        /// </summary>
        public class SiteStats {
            public int siteDepth;
            public int subsiteCount;
            public int immediateSubsiteCount;

            public SiteStats(int level) {
                siteDepth = level;
            }
        }

        /// <summary>
        /// Pairs a web with the code from its last ExecuteQueryWithRetry, where 0 means success.
        /// </summary>
        public class WebResponse {
            public int resp;
            public Microsoft.SharePoint.Client.Web web;

            public WebResponse(Microsoft.SharePoint.Client.Web web) {
                this.web = web;
            }
        }
        /// <summary>
        /// The enum values match the integers stored in AppConfig.spoSyncFlow, which the code
        /// compares by casting the enum to int.
        /// </summary>
        public enum sharePointSyncType {
            NormalFlow,         //0
            UnlockedSite,       //1 
            ReadOnlySite,       //2
            NoAccessSites,      //3
            AllSites            //4
        }

        /// <summary>
        /// Loads web properties, then lists, then site groups, then site users, as four separate
        /// round trips. Each step overwrites resp, so the returned code reflects the last step that
        /// completed. A step returns early only when it throws while resp still holds a nonzero
        /// code from an earlier step. Example: web properties return 1 and lists return 0, so resp
        /// ends as 0.
        /// </summary>
        public WebResponse LoadWebQuery(ClientContext client, Microsoft.SharePoint.Client.Web web, bool isReadOnly){
            WebResponse response = new WebResponse(web);
            response.resp = 0;

            try {
                Log.Enabled("Web properties Data Collection started");

                response.resp = client.ExecuteQueryWithRetry(c => {
                    c.Load(response.web, SpoWeb.Properties);
                });
            }
            catch (System.Net.WebException e) {
                Log.Enabled(e.Message);
                if (response.resp != 0)
                    return response;
            }
            catch (Exception e) {
                Log.Info("Web Properties are not loaded. Error message: " + e.Message);
                if (response.resp != 0)
                    return response;
            }

            if (!skipSpoList) {
                try {
                    Log.Enabled("List properties Data Collection started");

                    response.resp = client.ExecuteQueryWithRetry(c => {
                        // Read-only sites get the reduced list property set.
                        c.Load(response.web.Lists, isReadOnly ? SpoList.PropertiesForReadOnlySite : SpoList.Properties);
                    });
                }
                catch (System.Net.WebException e) {
                    Log.Enabled(e.Message);
                    if (response.resp != 0)
                        return response;
                }
                catch (Exception e) {
                    Log.Info("List Properties are not loaded. Error message: " + e.Message);
                    if (response.resp != 0)
                        return response;
                }
            }

            if (!skipSpoSiteGroup) {
                try {
                    Log.Enabled("SiteGroup properties Data Collection started");

                    response.resp = client.ExecuteQueryWithRetry(c => {
                        c.Load(response.web.SiteGroups, SpoSiteGroup.Properties);
                    });
                }
                catch (System.Net.WebException e) {
                    Log.Enabled(e.Message);
                    if (response.resp != 0)
                        return response;
                }
                catch (Exception e) {
                    Log.Info("Site Group are not loaded. Error message: " + e.Message);
                    if (response.resp != 0)
                        return response;
                }
            }

            if (!skipSpoSiteUser) {
                try {
                    Log.Enabled("Site Users properties Data Collection started");

                    response.resp = client.ExecuteQueryWithRetry(c => {
                        c.Load(response.web.SiteUsers, SpoSiteUser.Properties);
                    });
                }
                catch (System.Net.WebException e) {
                    Log.Enabled(e.Message);
                    if (response.resp != 0)
                        return response;
                }
                catch (Exception e) {
                    Log.Info("Site Users are not loaded. Error message: " + e.Message);
                    if (response.resp != 0)
                        return response;
                }
            }
            Log.Enabled("All Web related Properties are fetched");

            return response;
        }

        /// <summary>
        /// Collects one site collection: its properties, root web, compliance tags and the whole
        /// subsite tree. The redirect-template guard is repeated so the method can be called
        /// directly. Any exception is logged and the URL is still returned, so GetSites marks the
        /// site done and a resume does not retry it.
        /// </summary>
        public string GetSiteCollection(SiteProperties sitePropertiesInfo, ClientContext client, Tenant tenant,bool isReadOnly) {
            if (sitePropertiesInfo.Template.ToLower().Equals("redirectsite#0"))
                return sitePropertiesInfo.Url;

            try {
                // Uses a new admin context rather than the client parameter. The tenant parameter
                // is only read for StorageQuota, which GetSites has already loaded in both modes.
                ClientContext adminclient = spoClientContext.GetTenantClientContext();
                Tenant admintenant = new Tenant(adminclient);

                var site = admintenant.GetSiteByUrl(sitePropertiesInfo.Url);
                var siteProp = admintenant.GetSitePropertiesByUrl(sitePropertiesInfo.Url, true);
                var webRootWeb = site.RootWeb;
                // The tags are requested on the same admin context before the batch below runs.
                IList<ComplianceTag> complianceTags = SPPolicyStoreProxy.GetAvailableTagsForSite(adminclient, sitePropertiesInfo.Url);
                // Site and site properties load in one batch, and the code from that batch is
                // replaced by the code from LoadWebQuery just below.
                int spoResp = adminclient.ExecuteQueryWithRetry((Action<ClientContext>)(c => {
                    c.Load(siteProp);
                    c.Load(site, SpoSite.Properties);
                }));

                var response = LoadWebQuery(adminclient,webRootWeb,isReadOnly);
                spoResp = response.resp;
                webRootWeb = response.web;

                Log.Enabled($"GetSiteCollection Response Code - {spoResp}");
                // When loading fails, read-only sites retry once with the reduced site property
                // set and reload the root web. Any site that still fails is skipped but reported
                // as done.
                if (spoResp!=0) {
                    if (isReadOnly) {
                        Log.Info("retrying with limited properties for Read Only sites");
                        spoResp = adminclient.ExecuteQueryWithRetry(c => {
                            c.Load(siteProp);
                            c.Load(site, SpoSite.getPropertiesForReadOnly());
                        });
                        response = LoadWebQuery(adminclient, webRootWeb, isReadOnly);
                        spoResp = response.resp;
                        webRootWeb = response.web;
                    }
                    if (spoResp != 0) {
                        return sitePropertiesInfo.Url;
                    }
                }

                // The site row is built first, because its id, URL, type, sharing capability and
                // geo location are passed to the root SpoWeb.
                var spoSite = new SpoSite(tenantId, site);
                spoSite.UpdateSiteProperties(tenantId, siteProp,spoSite.geoLocation);

                // RootWeb
                var rootWeb = new SpoWeb(dataUpdater,tenantId,
                    spoSite.id, 
                    spoSite.url, 
                    spoSite.title,
                    spoSite.siteType,
                    webRootWeb, 
                    spoSite.sharingCapability, 
                    complianceTags.ToList(),
                    spoSite.geoLocation,
                    spoSite.isLocatedAtDefaultGeoLocation);

                rootWeb.rootWeb = true;
                // An empty site title falls back to the root web's title.
                if (spoSite.title.IsNullOrEmpty())
                    spoSite.title = rootWeb.title;

                // The subsite walk starts at level 0 from the root web's id. Its totals feed both
                // the site statistics, together with the tenant storage quota, and the root web
                // row. Both are written only after the whole tree has been processed.
                var stats = GetSubSites(spoSite, 0,rootWeb.id, rootWeb.url, rootWeb.title, isReadOnly);
                spoSite.UpdateStats(stats,0,tenant.StorageQuota);
                rootWeb.Update(spoSite.id, spoSite.url,spoSite.serverRelativeUrl,stats,0);
                bool siteId = dataUpdater.UpdateSite(spoSite);
                // The site is added to change tracking only when UpdateSite returns true. The root
                // web follows the same rule below.
                if (siteId) {
                    ChangeTrackPuRule.AddToChangeTrack(spoSite, typeof(SpoSite), AuditDataModule.SharePoint, true);
                }
                bool webId = dataUpdater.UpdateWeb(rootWeb);
                if (webId) {
                    ChangeTrackPuRule.AddToChangeTrack(rootWeb, typeof(SpoWeb), AuditDataModule.SharePoint, true);
                }
            }
            catch (Exception e) {
                Log.Exception(e, $"T:{tenantId} OuterLoop: {sitePropertiesInfo.Url}");
                Tracker.UpdateAppEvent($"T:{tenantId} SPO-DataCollection-Err2", e.Message);
            }

            return sitePropertiesInfo.Url;
        }

        /// <summary>
        /// Walks the subsite tree depth first, opening a new tenant context on each call that is
        /// disposed when the call ends. Example: a root with children A and B, where A has a child
        /// A1, returns siteDepth 2, subsiteCount 3 and immediateSubsiteCount 2. A call on a web
        /// with no children returns its own level as the depth.
        /// </summary>
        public SiteStats GetSubSites(SpoSite siteInfo, int siteLevel, Guid parentId, string parentUrl, string parentTitle, bool isReadOnly) {
            using (ClientContext client = spoClientContext.GetTenantClientContext()) {
                Tenant tenant = new Tenant(client);
                var site = tenant.GetSiteByUrl(siteInfo.url);
                var web = site.OpenWebById(parentId);
                // This load runs outside the try block. If it fails, the exception goes to the
                // caller: either the per-child catch of the parent call or the catch in
                // GetSiteCollection.
                client.ExecuteQueryWithRetry((Action<ClientContext>)(dpm => dpm.Load(web.Webs, webCollectionProperties)));
                WebCollection childWebcollection = web.Webs;
                SiteStats currStats = new SiteStats(siteLevel);

                try {
                    if (childWebcollection.Count > 0) {
                        // Raised once for all children, so every direct child is recorded at the
                        // parent's level plus one.
                        siteLevel++;
                        foreach (var childWeb in childWebcollection) {
                            ClientContext tempweb_context = null;
                            IList<ComplianceTag> complianceTagsTemp = null;

                            Log.Info($"T:{tenantId} Foreach for {childWeb.ServerRelativeUrl} started");

                            // The web is opened by id but not yet loaded. When reading its
                            // properties throws, the catch below loads it through LoadWebQuery on
                            // the shared client.
                            Microsoft.SharePoint.Client.Web tempWeb = site.OpenWebById(childWeb.Id);

                            try{
                                Log.Enabled($"T:{tenantId} {tempWeb.Id}-{tempWeb.Url}-{tempWeb.Title}");
                            }
                            catch (Exception e) {
                                Log.Info(e.Message);

                                Log.Info($"T:{tenantId} Level 1 Loading");
                                try {
                                    var reponse = LoadWebQuery(client, tempWeb, isReadOnly);
                                    tempWeb = reponse.web;
                                    string msg = $"T:{tenantId} {tempWeb.Id}-{tempWeb.Url}-{tempWeb.Title}";
                                }
                                catch (Exception e1) {
                                    Log.Info(e1.Message);

                                    // Fallback: a site-level context for the child's own URL loads
                                    // the web. For read-only sites that still fail, it runs the
                                    // full LoadWebQuery. Compliance tags are read against the
                                    // parent URL. Because tempweb_context is then non-null, the
                                    // tag block below is skipped.
                                    Log.Info($"T:{tenantId} Retrying with New Client Context");
                                    tempweb_context = spoClientContext.GetSiteClientContext(childWeb.Url);
                                    tempWeb = tempweb_context.Web;
                                    int tempWebResponseStatus = tempweb_context.ExecuteQueryWithRetry(c => c.Load(tempWeb, SpoWeb.Properties));
                                    if (tempWebResponseStatus != 0 & isReadOnly) {
                                        var response = LoadWebQuery(tempweb_context, tempWeb, isReadOnly);
                                        tempWebResponseStatus = response.resp;
                                        tempWeb = response.web;
                                    }
                                    complianceTagsTemp = SPPolicyStoreProxy.GetAvailableTagsForSite(tempweb_context, parentUrl);
                                    tempweb_context.ExecuteQueryWithRetry(c => {c.Load(tempWeb, SpoWeb.Properties); });

                                    tempweb_context.Dispose();
                                }
                            }

                            try{
                                // Reached when the shared client was used. The tags come from the
                                // shared client, and the empty batch sends the queued request. If
                                // this throws, complianceTagsTemp can stay null, so the ToList
                                // call below throws and this child's row is not written, although
                                // its descendants already were.
                                if (tempweb_context == null) {
                                    complianceTagsTemp = SPPolicyStoreProxy.GetAvailableTagsForSite(client, parentUrl);
                                    client.ExecuteQueryWithRetry(c => { });
                                    ClientContext tmp = spoClientContext.GetSiteClientContext(childWeb.Url);
                                    tmp.ExecuteQuery();
                                }
                            }
                            catch (Exception e){
                                Log.Info("Recycle Bin is not initilized. Error Message : " + e.Message);
                            }

                            try {
                                // The recursion runs before this child is built, so the child's
                                // SpoWeb can be updated with its descendants' statistics.
                                var respStats = GetSubSites(siteInfo, siteLevel, tempWeb.Id, tempWeb.Url, tempWeb.Title, isReadOnly);
                                var newSpoWeb = new SpoWeb(dataUpdater,tenantId,siteInfo.id, siteInfo.url, siteInfo.title, siteInfo.siteType,
                                    tempWeb, siteInfo.sharingCapability, complianceTagsTemp.ToList(),siteInfo.geoLocation, siteInfo.isLocatedAtDefaultGeoLocation);
                                // The child's row records the parent's id, URL and title along
                                // with its own level.
                                newSpoWeb.Update(parentId, parentUrl, parentTitle, respStats, siteLevel);

                                if (respStats.siteDepth > currStats.siteDepth)
                                    currStats.siteDepth = respStats.siteDepth;
                                // Only descendant counts are added here. The direct children are
                                // added once after the loop.
                                currStats.subsiteCount += respStats.subsiteCount;
                                bool id = dataUpdater.UpdateWeb(newSpoWeb);
                                if (id) {
                                    ChangeTrackPuRule.AddToChangeTrack(newSpoWeb, typeof(SpoWeb), AuditDataModule.SharePoint, true);
                                }
                                Log.Enabled($"T:{tenantId} {tempWeb.Url} s.child:{respStats.subsiteCount} child:{currStats.subsiteCount}");
                            }
                            catch (Exception e) {
                                Log.Exception(e, $"T:{tenantId} {tempWeb.Url}");
                            }

                            Log.Info($"T:{tenantId} Foreach for {childWeb.ServerRelativeUrl} ended");
                        }
                    }
                    Log.Enabled($"T:{tenantId} {parentUrl} wc:{childWebcollection.Count} child:{currStats.subsiteCount}");
                    // Example: two children reporting 1 and 0 descendants give 1 + 2 = 3.
                    currStats.subsiteCount += childWebcollection.Count;
                    currStats.immediateSubsiteCount = childWebcollection.Count;
                    
                }
                catch (Microsoft.SharePoint.Client.PropertyOrFieldNotInitializedException e) {
                    Log.Error($"T:{tenantId} E1 {siteInfo.url} - {e.Message}");
                }
                catch (Microsoft.SharePoint.Client.CollectionNotInitializedException e) {
                    Log.Error($"T:{tenantId} E2 {childWebcollection} - {e.Message}");
                }
                catch (Exception e) {
                    Log.Exception(e, $"T:{tenantId} {siteInfo.url}");
                }

                return currStats;
            }
        }

        /// <summary>
        /// A developer helper that builds a list of property names to exclude and passes it to
        /// DeveloperUtil together with the Site type.
        /// </summary>
        public static void GeneratePersistentClass() {
            var blockedMethods = new List<String> {
                "Alerts",
                "AllProperties",
                "AppTiles",
                "AssociatedMemberGroup",
                "AssociatedOwnerGroup",
                "AssociatedVisitorGroup",
                "Author", //User
                "AvailableContentTypes",
                "AvailableFields",
                "ContentTypes", // ContentTypeCollection
                "CurrentChangeToken", // ChangeQuery
                "DataLeakagePreventionStatusInfo",
                "DescriptionResource",
                "EffectiveBasePermissions",
                "EventReceivers",
                "Features", //FeatureCollection
                "Fields", // FieldCollection
                "Folders", //FolderCollection
                "ListTemplates",
                "Navigation",
                "ParentWeb", //Web
                "ResourcePath", //ResourcePath, parent web resource path
                "PushNotificationSubscribers", //PushNotificationSubscriberCollection
                "RecycleBin", // Recycle Bin is loaded under subweb
                "RegionalSettings",
                "RoleDefinitions",
                "RootFolder", //Folder
                "ServerRelativePath", //SPResourceProperty
                "SiteGroups",//SPGroup
                "SiteUserInfoList",
                "ThemeInfo",
                "TitleResource",
                "UserCustomActions",
                "WorkflowAssociations",
                "WorkflowTemplates",
            };

            var blockedMethodsList = new List<String> {
                "ContentTypes", // ContentTypeCollection
                "CustomActionElements", //CustomActionElementCollection
                "CurrentChangeToken", // ChangeQuery
                "CustomActionElementCollection", //CustomActionElementCollection
                "DataSource", // ListDataSource
                "DefaultView", //View
                "DefaultViewPath", //ResourcePath
                "DescriptionResource", 
                "EffectiveBasePermissions",
                "EffectiveBasePermissionsForUI",
                "EventReceivers",
                "Features", //FeatureCollection
                "Fields", // FieldCollection
                "Forms", //FormCollection
                "InformationRightsManagementSettings", //IRMSettings
                "ParentWeb", //Web
                "ParentWebPath", //ResourcePath, parent web resource path
                "RootFolder", //Folder
                "TitleResource",
                "UserCustomActions",
                "Views", //ViewCollection
                "WorkflowAssociations"
            };

            // Union removes the names that appear in both lists, such as ContentTypes, Features,
            // Fields and ParentWeb, keeping the first occurrence of each.
            var blockedMethodsAll = blockedMethodsList.Union(blockedMethods).ToList();

            DeveloperUtil.GeneratePersistantClass(typeof(Microsoft.SharePoint.Client.Site), true, "Site",blockedMethodsAll);
            DeveloperUtil.GenerateLamdaExpressionForAllProperties(typeof(Microsoft.SharePoint.Client.Site), true, "s", blockedMethodsAll);
        }

        /// <summary>
        /// Serializes the progress info, which includes the start index, the completion map and the
        /// stored updater. Resume reads the same JSON back.
        /// </summary>
        public override string GetTaskState() {
            return SharePointSyncProgressInfo.ToJsonString(false);
        }

        /// <summary>
        /// Logs go to the custom SPOD CSOM log for the whole resume. Resuming is on unless
        /// "spoResilience" is configured as false, in which case the task finishes with a failure
        /// result.
        /// </summary>
        public override void Resume(string taskState) {
            using (Log.LogContext.PrintLogsUsing(SharePointPermissionReporting.Main.SpodLogger.SpodCsomLog.CustomLog)) {
                try {
                    bool isSpoResilience = AppConfig.HasConfig("spoResilience")
                        ? AppConfig.ReadConfig<bool>("spoResilience")
                        : true;

                    if (isSpoResilience) {
                        SharePointSyncProgressInfo taskState1 = taskState.DeserializeFromJson<SharePointSyncProgressInfo>();
                        // Assigned before InitializeDataCollector runs, because the
                        // interrupted-sync path reads DataUpdater from this object.
                        SharePointSyncProgressInfo = taskState1;
                        InitializeDataCollector(taskState1.TenantId, true);
                        // Resumes as a non-OneDrive sync, and Collect's result is discarded.
                        // Exceptions are logged only, so the task state is left as it was.
                        Collect(false);
                    }
                    else {
                        TaskContext.GetCurrent().Finish(new TaskResult(false, "Sync interrupted due to product restart."));
                    }
                }
                catch (Exception e) {
                    Log.Exception(e);
                }
            }
        }
    }
}
