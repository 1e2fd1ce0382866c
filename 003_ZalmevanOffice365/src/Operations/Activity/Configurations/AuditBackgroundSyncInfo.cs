/*
 * Keeps, per tenant, an in-memory list of pending audit background sync jobs and copies every
 * change into the tenant cache under CacheKey. Each job is a date range for one workload and one
 * record type. Initialize must run first: it creates the shared static dictionary and loads each
 * tenant's cached list, keeping only the entries that Office365DelegatedFeaturesLookup allows.
 * CreateMultipleAuditBackgroundSyncs splits a request into one job per workload and record type
 * through CreateAuditBackgroundSync. Jobs are then read by tenant and sync id, replaced by
 * UpdateAuditBackGroundSync and removed by MarkAuditBackgroundSyncAsCompleted, and each of these
 * ends by writing or deleting the tenant's cached list. A separate cached flag per tenant decides
 * whether the background sync banner is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Office365Microservices;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    /// <summary>
    /// One instance describes one background sync job. The static members hold and persist the jobs
    /// of every tenant.
    /// </summary>
    public class AuditBackgroundSyncInfo
    {
        /// <summary>
        /// The same key is read in Initialize and written or deleted in
        /// PersistAuditBackgroundSyncCache, so all three must agree on it.
        /// </summary>
        public const string CacheKey = "AuditBackGroundSyncInfo";
        /// <summary>
        /// Also used as the key of the banner flag in the dictionary returned by
        /// GetAuditCollectionDates.
        /// </summary>
        private static string backgroundSyncBannerKey = "ShowAuditBackgroundSyncBanner";
        /// <summary>
        /// Maps tenant id to that tenant's pending jobs. It stays null until Initialize runs, and
        /// MarkAuditBackgroundSyncAsCompleted removes a tenant once its list becomes empty.
        /// </summary>
        private static Dictionary<int, List<AuditBackgroundSyncInfo>> auditBackgroundSyncInfoByTenantId;

        /// <summary>
        /// Assigned by CreateAuditBackgroundSync. It is unique within one tenant's list and starts
        /// at 1. A value of 0 means the job was never registered.
        /// </summary>
        public int SyncId { get; set; }
        public int TenantId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public AuditLogWorkloadType WorkloadType { get; set; }
        public AuditLogRecordType RecordType { get; set; }
        public AuditBackgroundSyncType SyncType { get; set; }

        /// <summary>
        /// SyncId is left at 0 here and is set only when the job is passed to
        /// CreateAuditBackgroundSync.
        /// </summary>
        public AuditBackgroundSyncInfo(int tenantId, DateTime startDate, DateTime endDate, AuditLogWorkloadType workloadType, AuditLogRecordType recordType, AuditBackgroundSyncType syncType)
        {
            TenantId = tenantId;
            StartDate = startDate;
            EndDate = endDate;
            WorkloadType = workloadType;
            RecordType = recordType;
            SyncType = syncType;
        }

        /// <summary>
        /// Passing 0 loads every tenant returned by TenantInfo.GetAllTenantIds(true); any other
        /// value loads only that tenant. Calling it again keeps the existing dictionary and
        /// overwrites only the tenants that have cached jobs.
        /// </summary>
        public static void Initialize(int tenantIdInt = 0)
        {
            Log.Info("Initializing audit background sync...");
            if (auditBackgroundSyncInfoByTenantId == null)
                auditBackgroundSyncInfoByTenantId = new Dictionary<int, List<AuditBackgroundSyncInfo>>();
            var tenantIds = TenantInfo.GetAllTenantIds(true);

            // The full tenant list has already been fetched at this point; it is replaced here by
            // the single requested id.
            if (tenantIdInt != 0)
                tenantIds = new List<int> { tenantIdInt };

            foreach (var tenantId in tenantIds)
            {
                var cacheKey = AuditBackgroundSyncInfo.CacheKey;
                var auditBackgroundSyncInfoCached = ProfileTypeTenantManager.Get<List<AuditBackgroundSyncInfo>>(cacheKey, ModulesEnum.OFFICE_365_RELATED, tenantId);

                // A tenant with no cached jobs keeps whatever entry it already had in memory,
                // because nothing is removed here.
                if (auditBackgroundSyncInfoCached != null && auditBackgroundSyncInfoCached.Count > 0)
                {
                    Log.Info($"Audit background sync found. T:{tenantId}, Count:{auditBackgroundSyncInfoCached.Count}");
                    // The cached list is filtered before it is stored, so jobs that are not
                    // allowed for the tenant never reach memory. They stay in the cache until the
                    // next persist overwrites it.
                    auditBackgroundSyncInfoByTenantId[tenantId] = Office365DelegatedFeaturesLookup.GetAllowedAuditBackgroundSyncInfosForTenant(tenantId, auditBackgroundSyncInfoCached);
                }
                else
                    Log.Info($"Audit background sync not found. T:{tenantId}");
            }
        }

        /// <summary>
        /// Returns the list object held in the dictionary, so a caller that changes it changes the
        /// shared state. Returns a new empty list when the tenant has no jobs, or when the
        /// dictionary is still null, because that exception is caught.
        /// </summary>
        public static List<AuditBackgroundSyncInfo> GetAllAuditBackgroundSyncInfos(int tenantId)
        {
            try
            {
                if (auditBackgroundSyncInfoByTenantId.TryGetValue(tenantId, out var auditBackgroundSyncInfos))
                {
                    return auditBackgroundSyncInfos;
                }
                else
                {
                    Log.Info($"Audit background sync not found for the tenant_{tenantId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new List<AuditBackgroundSyncInfo>();
        }

        /// <summary>
        /// Returns the first job with a matching SyncId, or null when the tenant or the id is
        /// unknown. Both cases are logged as errors.
        /// </summary>
        public static AuditBackgroundSyncInfo GetAuditBackgroundSyncInfo(int tenantId, int syncId)
        {
            try
            {
                if (auditBackgroundSyncInfoByTenantId.TryGetValue(tenantId, out var auditBackgroundSyncInfos))
                {
                    var auditBackgroundSyncInfo = auditBackgroundSyncInfos.FirstOrDefault(syncInfo => syncInfo.SyncId == syncId);
                    if (auditBackgroundSyncInfo != null)
                    {
                        return auditBackgroundSyncInfo;
                    }
                    else
                    {
                        Log.Error($"Audit back ground sync info not found for the syncId_{syncId}, TenantId:{tenantId}");
                    }
                }
                else
                {
                    Log.Error($"Audit background sync not found for the tenant_{tenantId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }


        /// <summary>
        /// A new id is the highest existing id plus 1. For example, with ids 1 and 3 left after id
        /// 2 completed, the new job gets 4. Returns the assigned id, or 0 on failure.
        /// </summary>
        public static int CreateAuditBackgroundSync(AuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            try
            {
                int tenantId = auditBackgroundSyncInfo.TenantId;

                if (auditBackgroundSyncInfoByTenantId.ContainsKey(tenantId))
                {
                    var existingSyncInfoList = auditBackgroundSyncInfoByTenantId[tenantId];
                    // A tenant can be present with no jobs left; its ids then start again from 1.
                    auditBackgroundSyncInfo.SyncId = existingSyncInfoList.Select(x => x.SyncId).DefaultIfEmpty(0).Max() + 1;
                    existingSyncInfoList.Add(auditBackgroundSyncInfo);
                    Log.Info($"Audit background sync count:{existingSyncInfoList.Count}, TenantId:{tenantId}");
                }
                else
                {
                    // The first job for a tenant that has no dictionary entry always gets id 1.
                    auditBackgroundSyncInfo.SyncId = 1;
                    auditBackgroundSyncInfoByTenantId.Add(tenantId, new List<AuditBackgroundSyncInfo> { auditBackgroundSyncInfo });
                    Log.Info($"Audit background sync not found, Creating... audit background sync for tenant_{tenantId}");
                }

                return auditBackgroundSyncInfo.SyncId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Callers treat 0 as failure; CreateMultipleAuditBackgroundSyncs checks for it.
                return 0;
            }
            finally
            {
                // Runs on both success and failure, so after every call the cache reflects the
                // current in-memory list.
                PersistAuditBackgroundSyncCache(auditBackgroundSyncInfo.TenantId);
            }
        }

        /// <summary>
        /// Replaces the stored job that has the same SyncId with the object passed in. If no job
        /// matches, nothing changes, but the tenant's list is still persisted.
        /// </summary>
        public static void UpdateAuditBackGroundSync(AuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            try
            {
                int tenantId = auditBackgroundSyncInfo.TenantId;
                int syncId = auditBackgroundSyncInfo.SyncId;

                if (auditBackgroundSyncInfoByTenantId.ContainsKey(tenantId))
                {
                    var syncInfoList = auditBackgroundSyncInfoByTenantId[tenantId];
                    var syncInfoToUpdate = syncInfoList.FirstOrDefault(s => s.SyncId == syncId);

                    if (syncInfoToUpdate != null)
                    {
                        syncInfoToUpdate = auditBackgroundSyncInfo;
                        // The index is looked up again because FirstOrDefault returns the element,
                        // not its position in the list.
                        var syncInfoToUpdateIndex = syncInfoList.FindIndex(s => s.SyncId == syncInfoToUpdate.SyncId);
                        syncInfoList[syncInfoToUpdateIndex] = syncInfoToUpdate;
                    }
                }
                else
                    Log.Error($"Error while updating the audit background sync info, Sync not found for tenant_{tenantId}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                PersistAuditBackgroundSyncCache(auditBackgroundSyncInfo.TenantId);
            }
        }

        /// <summary>
        /// Removes the job with this syncId. When it was the tenant's last job, the tenant entry
        /// and its cached list are removed as well.
        /// </summary>
        public static void MarkAuditBackgroundSyncAsCompleted(int tenantId, int syncId)
        {
            bool isSyncCompleted = false;

            try
            {
                // Retrieve the list of AuditBackgroundSyncInfo objects for the given tenantId
                if (auditBackgroundSyncInfoByTenantId.TryGetValue(tenantId, out var auditBackgroundSyncInfos))
                {
                    Log.Info($"Marking the audit background sync completion, TenantId:{tenantId}, SyncId:{syncId}");
                    // Remove every AuditBackgroundSyncInfo object with the given syncId
                    auditBackgroundSyncInfos.RemoveAll(x => x.SyncId == syncId);

                    // If the list is empty now, remove the entry from the dictionary
                    if (auditBackgroundSyncInfos.Count == 0)
                    {
                        // Tells the persist step below to delete the cache entry rather than write
                        // an empty list.
                        isSyncCompleted = true;
                        auditBackgroundSyncInfoByTenantId.Remove(tenantId);
                        Log.Info($"Removed tenant_{tenantId} from audit background sync, All the background sync are completed.");
                    }
                }
                else
                {
                    Log.Error($"Error while marking audit background sync as completed, TenantId:{tenantId}, SyncId:{syncId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // If the tenant was not found, GetAllAuditBackgroundSyncInfos returns an empty
                // list, and that empty list is what gets written to the cache.
                PersistAuditBackgroundSyncCache(tenantId, isSyncCompleted);
            }
        }

        /// <summary>
        /// Writes the tenant's current in-memory list under CacheKey, or deletes that key when
        /// deleteCache is true. Errors are logged and not rethrown.
        /// </summary>
        private static void PersistAuditBackgroundSyncCache(int tenantId, bool deleteCache = false)
        {
            try
            {
                var cacheKey = CacheKey;
                if (!deleteCache)
                {
                    var auditBackgroundSyncInfos = GetAllAuditBackgroundSyncInfos(tenantId);
                    ProfileTypeTenantManager.Put(cacheKey, ModulesEnum.OFFICE_365_RELATED, auditBackgroundSyncInfos, tenantId, true);
                }
                else
                {
                    ProfileTypeTenantManager.Delete(cacheKey, tenantId, ModulesEnum.OFFICE_365_RELATED);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Creates one job for each record type of each workload, all sharing the same dates and
        /// sync type. When no end date is given, it uses the oldest audit record creation time;
        /// when no workloads are given, it uses the workloads from audit collection progress.
        /// Returns a message string instead of a status code.
        /// </summary>
        public static string CreateMultipleAuditBackgroundSyncs(AuditBackgroundSyncType syncType, int tenantId, DateTime startDate, DateTime endDate = default, List<string> auditWorkLoads = null)
        {
            try
            {
                bool allCreated = true;
                // A default end date means the caller gave none, so the range ends at the oldest
                // audit record already collected.
                if (endDate == default)
                    endDate = AuditRecord.GetOldestCreationTime(tenantId);

                if (auditWorkLoads == null)
                {
                    auditWorkLoads = Statistics.AuditCollectionProgress.GetAuditWorkLoads(tenantId);
                }

                foreach (var auditWorkLoad in auditWorkLoads)
                {
                    var auditLogWorkLoadType = GetAuditLogWorkLoad.GetAuditWorkLoadTypeByName(auditWorkLoad);
                    var auditLogRecordTypes = Statistics.AuditCollectionProgress.GetAuditLogRecordTypesListByWorkLoad(tenantId, auditWorkLoad);

                    foreach (var auditLogRecordType in auditLogRecordTypes)
                    {
                        var auditBackgroundSyncInfo = new AuditBackgroundSyncInfo(
                            tenantId,
                            startDate,
                            endDate,
                            auditLogWorkLoadType,
                            auditLogRecordType,
                            syncType
                        );

                        // Every create also persists the cache, so the cache is written once per
                        // job.
                        if (CreateAuditBackgroundSync(auditBackgroundSyncInfo) == 0)
                            allCreated = false;
                    }
                }

                // Jobs created before the failure stay registered and persisted; only the returned
                // message reports the failure.
                if (!allCreated)
                    return "Unexpected error occur.";

                // The banner is hidden only after an Initial sync whose jobs were all created;
                // CPanel syncs leave it unchanged.
                if(syncType == AuditBackgroundSyncType.Initial)
                {
                    UpdateShowAuditBackgroundSyncBannerStatus(tenantId, false);
                }

                return "Audit background sync created successfully.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Unexpected error occur.";
            }
        }

        /// <summary>
        /// Returns eligibleAuditDate, auditCollectedFromDate and the banner flag only for
        /// AdvancedReporting tenants whose eligible date is older than 30 days before service
        /// account configuration. Otherwise it returns only the flag set to false, and on error an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<string, object> GetAuditCollectionDates(int tenantId)
        {
            try
            {
                var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

                var response = new Dictionary<string, object>();
                if (tenantInfo.AdvancedReporting)
                {
                    // The retention window comes from the auditRetentionDays config value when it
                    // is present; otherwise it is 90 days.
                    int auditRetentionDays = ProductCore.AppEnvironment.AppConfig.HasConfig("auditRetentionDays") ? ProductCore.AppEnvironment.AppConfig.ReadConfig<int>("auditRetentionDays") : 90;
                    // One day before the audit opt-in time, as a UTC date.
                    var oldestEligibleAuditDate = AuditStatusInfo.GetAuditStatus(tenantId).optInTime.ToUniversalTime().Date.AddDays(-1);
                    var currentRetentionDate = DateTime.UtcNow.Date.AddDays(-auditRetentionDays);
                    // Takes the earlier of the two dates. With retention at today minus 90 days
                    // and opt-in 200 days ago, the opt-in date minus 1 (201 days ago) is earlier
                    // and is used.
                    var auditCollectedFromDate = currentRetentionDate < oldestEligibleAuditDate ? currentRetentionDate : oldestEligibleAuditDate;

                    // Continuing the example with configuration 10 days ago, the limit is 40 days
                    // ago. Since 201 days ago is earlier, the dates are returned.
                    if (auditCollectedFromDate < tenantInfo.ServiceAccConfigureTime.Date.AddDays(-30))
                    {
                        response.Add("eligibleAuditDate", auditCollectedFromDate);
                        response.Add("auditCollectedFromDate", tenantInfo.ServiceAccConfigureTime.Date.AddDays(-30));

                        var showAuditBackgroundSyncBanner = ProfileTypeTenantManager.Get(backgroundSyncBannerKey, ModulesEnum.OFFICE_365_RELATED, tenantId);
                        // When the tenant has no stored banner flag, the flag is stored as true
                        // and returned as true. Afterwards the stored value is returned, which
                        // becomes false after an Initial sync is created.
                        if (showAuditBackgroundSyncBanner == null)
                        {
                            UpdateShowAuditBackgroundSyncBannerStatus(tenantId, true);
                            response.Add(backgroundSyncBannerKey, true);
                        }
                        else
                            response.Add(backgroundSyncBannerKey, showAuditBackgroundSyncBanner);

                        return response;
                    }
                }
                
                response.Add(backgroundSyncBannerKey, false);
                return response;
            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Logs the whole dictionary for all tenants as indented JSON and returns a status message,
        /// not the data.
        /// </summary>
        public static string PrintAuditBackgroundSyncInfoDetails()
        {
            try
            {
                if (auditBackgroundSyncInfoByTenantId != null && auditBackgroundSyncInfoByTenantId.Count != 0)
                {
                    Log.Info("Audit background sync details: " + auditBackgroundSyncInfoByTenantId.ToJsonString(true));
                    return "Audit background sync details printed on logs.";
                }

                return "Audit background sync not found.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Unexpected error occur while printing the audit background sync details.";
            }
        }

        /// <summary>
        /// Runs only when some tenant has jobs. It then removes this tenant and deletes its cache
        /// key, and reports the syncs as cleared even if this tenant had none.
        /// </summary>
        public static string ClearAllAuditBackgroundSync(int tenantId)
        {
            try
            {
                if (auditBackgroundSyncInfoByTenantId != null && auditBackgroundSyncInfoByTenantId.Count != 0)
                {
                    auditBackgroundSyncInfoByTenantId.Remove(tenantId);
                    PersistAuditBackgroundSyncCache(tenantId, true);

                    return "Audit background syncs cleared for tenant:" + ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId) + ".";
                }

                return "Audit background syncs not found for tenant:" + ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId) + ".";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Unexpected error occur while clearing the audit background syncs.";
            }
        }

        /// <summary>
        /// Stores the flag that GetAuditCollectionDates reads back under backgroundSyncBannerKey.
        /// </summary>
        public static void UpdateShowAuditBackgroundSyncBannerStatus(int tenantId, bool status)
        {
            ProfileTypeTenantManager.Put(backgroundSyncBannerKey, ModulesEnum.OFFICE_365_RELATED, status, tenantId, true);
        }

        /// <summary>
        /// Initial is the only value that clears the banner when its jobs are created.
        /// </summary>
        public enum AuditBackgroundSyncType
        {
            Initial,
            CPanel
        }

        /// <summary>
        /// Returns each workload name once, in the order first seen among the tenant's jobs, and
        /// skips workloads that have no name. Returns an empty list for a tenant with no jobs.
        /// </summary>
        public static List<string> GetWorkLoadFromAuditBackgroundSyncInfo(int tenantId)
        {
            var auditWorkLoad = new List<string>();

            if (auditBackgroundSyncInfoByTenantId.ContainsKey(tenantId))
            {
                var auditBackgroundSyncInfoList = auditBackgroundSyncInfoByTenantId[tenantId];

                foreach (var auditBackgroundSyncInfo in auditBackgroundSyncInfoList)
                {
                    var auditWorkLoadName = GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(auditBackgroundSyncInfo.WorkloadType);

                    if (!string.IsNullOrEmpty(auditWorkLoadName) && !auditWorkLoad.Contains(auditWorkLoadName))
                    {
                        auditWorkLoad.Add(auditWorkLoadName);
                    }
                }
            }
            
            return auditWorkLoad;
        }

        /// <summary>
        /// Returns the record type of every job for the given workload. Duplicates are kept if
        /// several jobs share a record type.
        /// </summary>
        public static List<AuditLogRecordType> GetRecordTypesByTenantAndWorkload(int tenantId, AuditLogWorkloadType workloadType)
        {
            var recordTypeList = new List<AuditLogRecordType>();

            if (auditBackgroundSyncInfoByTenantId.ContainsKey(tenantId))
            {
                var auditBackgroundSyncInfoList = auditBackgroundSyncInfoByTenantId[tenantId];

                foreach (var auditBackgroundSyncInfo in auditBackgroundSyncInfoList)
                {
                    if (auditBackgroundSyncInfo.WorkloadType == workloadType)
                    {
                        recordTypeList.Add(auditBackgroundSyncInfo.RecordType);
                    }
                }
            }

            return recordTypeList;
        }
    }
}
