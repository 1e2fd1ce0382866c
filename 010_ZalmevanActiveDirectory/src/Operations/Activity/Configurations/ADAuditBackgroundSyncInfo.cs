using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.ActiveDirectory.Operations.Activity.Statistics;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    public class ADAuditBackgroundSyncInfo
    {
        /// <summary>
        /// Audit background sync cache key
        /// </summary>
        static string backgroundSyncKeyFormat = "ADAuditBackGroundSyncInfo";

        /// <summary>
        /// AD Audit background sync banner visibility cache key
        /// </summary>
        static string backgroundSyncBannerKey = "ShowAuditBackgroundSyncBanner";

        /// <summary>
        /// Store multiple Background sync details in dictionary by machineId as a key
        /// </summary>
        private static Dictionary<int, List<ADAuditBackgroundSyncInfo>> adAuditBackgroundSyncInfoByMachineId;

        /// <summary>
        /// Sync Id
        /// </summary>
        public int SyncId { get; set; }

        /// <summary>
        /// Machine Id
        /// </summary>
        public int MachineId { get; set; }

        /// <summary>
        /// Start date
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// End date
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Workload type
        /// </summary>
        public string WorkloadType { get; set; }

        /// <summary>
        /// RecordType
        /// </summary>
        public string RecordType { get; set; }

        /// <summary>
        /// Background sync type
        /// </summary>
        public enum ADAuditBackgroundSyncType
        {
            Initial,
            CPanel,
        }

        /// <summary>
        /// Default constructor which accepts parameters
        /// </summary>
        /// <param name="machineId">AD Domain machine id</param>
        /// <param name="startDate">Audit sync start date</param>
        /// <param name="endDate">Audit sync end date</param>
        /// <param name="workloadType">Audit work load type</param>
        /// <param name="recordType">Audit record type</param>
        public ADAuditBackgroundSyncInfo(int machineId, DateTime startDate, DateTime endDate, string workloadType, string recordType)
        {
            MachineId = machineId;
            StartDate = startDate;
            EndDate = endDate;
            WorkloadType = workloadType;
            RecordType = recordType;
        }

        /// <summary>
        /// Load the audit background syncs of every AD domain machine from cache
        /// </summary>
        public static void Initialize()
        {
            Log.Info("Initializing ad audit background sync...");
            // Every other method reads this dictionary without a null check, so Initialize must
            // run before jobs are created, updated or completed.
            if (adAuditBackgroundSyncInfoByMachineId == null)
                adAuditBackgroundSyncInfoByMachineId = new Dictionary<int, List<ADAuditBackgroundSyncInfo>>();

            // Only machines present in ADComputersEntity are loaded; cached jobs of other ids stay
            // in the cache but never reach memory.
            var adDomainMachineIds = DBService.GetSession().CreateCriteria<ADComputersEntity>()
                .SetProjection(Projections.ProjectionList().Add(Projections.Property("MachineId"))).List<int>().ToList();

            foreach (int machineId in adDomainMachineIds)
            {
                // The key is the same for every machine; entries are kept apart by passing
                // machineId to the cache call.
                string auditBackgroundSyncCacheKey = backgroundSyncKeyFormat;
                List<ADAuditBackgroundSyncInfo> auditBackgroundSyncInfosFromCache = ProfileTypeTenantManager.Get<List<ADAuditBackgroundSyncInfo>>(auditBackgroundSyncCacheKey, ModulesEnum.ActiveDirectory, machineId);

                // A null or empty cached list leaves no entry, so the machine has no pending jobs
                // in memory.
                if (auditBackgroundSyncInfosFromCache != null && auditBackgroundSyncInfosFromCache.Count > 0)
                {
                    Log.Info($"Audit background sync found. T:{machineId}, Count:{auditBackgroundSyncInfosFromCache.Count}");
                    // Overwrites any list already held for the machine, so calling Initialize
                    // again replaces in-memory jobs with the cached copy.
                    adAuditBackgroundSyncInfoByMachineId[machineId] = auditBackgroundSyncInfosFromCache;
                }
                else
                    Log.Info($"Audit background sync not found. T:{machineId}");
            }
        }

        /// <summary>
        /// Create multiple audit background syncs for each work loads and its record types
        /// </summary>
        /// <param name="syncType">Background sync type is used to show banner on UI</param>
        /// <param name="machineId">AD Domain machine id</param>
        /// <param name="startDate">Audit sync start date</param>
        /// <param name="endDate">Audit sync end date</param>
        /// <param name="auditWorkLoads">AD machine audit work loads</param>
        /// <returns></returns>
        public static string CreateMultipleAuditBackgroundSyncs(ADAuditBackgroundSyncType syncType, int machineId, DateTime startDate, DateTime endDate = default, List<string> auditWorkLoads = null)
        {
            try
            {
                bool allCreated = true;
                //get AD domain audit creation date
                if (endDate == default)
                    endDate = ActiveDirectoryAuditRecord.GetOldestCreationTime(machineId);

                //Get all work loads from machine
                if (auditWorkLoads == null)
                {
                    auditWorkLoads = ActiveDirectoryAuditCollectionProgress.GetAuditWorkLoads(machineId);
                }

                foreach (string auditWorkLoad in auditWorkLoads)
                {
                    //get audit record types by work load
                    List<ActiveDirectoryAuditLogRecordType> auditrecordTypes = ActiveDirectoryAuditCollectionProgress.GetAuditLogRecordTypesListByWorkLoad(machineId, auditWorkLoad);

                    foreach (ActiveDirectoryAuditLogRecordType auditrecordType in auditrecordTypes)
                    {
                        /// Note: Calling cmdlet to get events for each record type takes so much time.(Ex: 1 day) so splitting by record type
                        string recordType = auditrecordType.TaskCategoryName ?? (auditrecordType.ProviderName ?? auditrecordType.ClassName);

                        ADAuditBackgroundSyncInfo auditBackgroundSyncInfo = new ADAuditBackgroundSyncInfo(machineId, startDate, endDate, auditWorkLoad, recordType);
                        // Each call writes the machine's whole list to the cache, so a workload
                        // with many record types causes that many cache writes.
                        if (CreateAuditBackgroundSync(auditBackgroundSyncInfo) == 0)
                            allCreated = false;
                    }
                }

                if (!allCreated)
                    return "Unexpected error occur.";

                // Only an initial sync clears the dashboard banner flag; CPanel syncs leave it as
                // is.
                if (syncType == ADAuditBackgroundSyncType.Initial)
                {
                    // Runs only after every job is created; an exception in any earlier step skips
                    // it and returns the error message, with the jobs already created kept.
                    UpdateShowAuditBackgroundSyncBannerStatus(machineId, false);
                }

                return "Audit background sync created successfully.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Failures are reported through the returned text, never as an exception, so
                // callers must check the message.
                return "Unexpected error occur.";
            }
        }

        /// <summary>
        /// Persist the audit background sync
        /// </summary>
        /// <param name="auditBackgroundSyncInfo">Background sync info</param>
        /// <returns></returns>
        public static int CreateAuditBackgroundSync(ADAuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            try
            {
                int machineId = auditBackgroundSyncInfo.MachineId;
                if (adAuditBackgroundSyncInfoByMachineId.ContainsKey(machineId))
                {
                    List<ADAuditBackgroundSyncInfo> auditBackgroundSyncInfos = adAuditBackgroundSyncInfoByMachineId[machineId];
                    // The next id is one above the highest id still pending, not a running
                    // counter, so after completions an id can be reused; with ids 1, 2 and 3
                    // pending and 3 completed, the next job gets 3 again.
                    auditBackgroundSyncInfo.SyncId = auditBackgroundSyncInfos.Max(x => x.SyncId) + 1;
                    auditBackgroundSyncInfos.Add(auditBackgroundSyncInfo);
                    Log.Info($"Audit background sync count:{auditBackgroundSyncInfos.Count}, MachineId:{machineId}");
                }
                else
                {
                    auditBackgroundSyncInfo.SyncId = 1;
                    adAuditBackgroundSyncInfoByMachineId.Add(machineId, new List<ADAuditBackgroundSyncInfo>() { auditBackgroundSyncInfo });
                    Log.Info($"Audit background sync not found, Creating... audit background sync for machine_{machineId}");
                }
                return auditBackgroundSyncInfo.SyncId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Zero marks failure; real ids start at 1.
                return 0;
            }
            finally
            {
                // Runs in finally, so the machine's cache entry is rewritten even when adding
                // failed; the in-memory list is the only source written back.
                PersistAuditBackgroundSyncCache(auditBackgroundSyncInfo.MachineId);
            }
        }


        /// <summary>
        /// Persist the audit background sync infos to cache
        /// </summary>
        /// <param name="machineId">AD Domain machine id</param>
        private static void PersistAuditBackgroundSyncCache(int machineId, bool deleteCache = false)
        {
            try
            {
                string auditBackgroundSyncCacheKey = backgroundSyncKeyFormat;

                if (!deleteCache)
                {
                    //Get all background sync from machine
                    List<ADAuditBackgroundSyncInfo> allAuditBackgroundSyncInfos = GetAllAuditBackgroundSyncInfos(machineId);

                    //Persist
                    ProfileTypeTenantManager.Put(auditBackgroundSyncCacheKey, ModulesEnum.ActiveDirectory, allAuditBackgroundSyncInfos, machineId, true);
                }
                else
                {
                    ProfileTypeTenantManager.Delete(auditBackgroundSyncCacheKey, machineId, ModulesEnum.ActiveDirectory);
                }

            }
            catch (Exception ex)
            {
                // Cache failures are only logged, so memory and cache can drift apart until the
                // next successful persist.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Get audit background sync infos
        /// </summary>
        /// <param name="machineId">Machine id</param>
        /// <returns></returns>
        public static List<ADAuditBackgroundSyncInfo> GetAllAuditBackgroundSyncInfos(int machineId)
        {
            try
            {
                //Returns background sync info from memory
                if (adAuditBackgroundSyncInfoByMachineId.TryGetValue(machineId, out List<ADAuditBackgroundSyncInfo> auditbackgroundSyncInfos))
                {
                    // Returns the live list, not a copy; changes the caller makes show up in
                    // memory and in the next persist.
                    return auditbackgroundSyncInfos;
                }

                Log.Info($"Audit background sync not found for the machine_{machineId}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // An unknown machine gives a new empty list, which PersistAuditBackgroundSyncCache
            // then writes to the cache.
            return new List<ADAuditBackgroundSyncInfo>();
        }

        /// <summary>
        /// Update show audit background sync banner on dashboard status
        /// </summary>
        /// <param name="machineId">AD Domain machine id</param>
        /// <param name="status">status</param>
        public static void UpdateShowAuditBackgroundSyncBannerStatus(int machineId, bool status)
        {
            // Takes the first matching computer row and writes the flag under its ScopeId, so the
            // banner is stored per tenant, not per machine; with no matching row, indexing [0]
            // throws and nothing here catches it.
            int tenantId = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", machineId)).List<ADComputersEntity>()[0].ScopeId;
            ProfileTypeTenantManager.Put(backgroundSyncBannerKey, ModulesEnum.ActiveDirectory, status, tenantId, true);
        }

        /// <summary>
        /// Print the background sync details - Zalmevan inquirer adding ad audit background sync details
        /// </summary>
        /// <returns></returns>
        public static string PrintAuditBackgroundSyncInfoDetails()
        {
            try
            {
                if (adAuditBackgroundSyncInfoByMachineId != null && adAuditBackgroundSyncInfoByMachineId.Count > 0)
                {
                    Log.Info("AD Audit background sync details: " + adAuditBackgroundSyncInfoByMachineId.ToJsonString(true));
                    return "AD Audit background sync details printed on logs.";
                }
                return "AD Audit background sync not found.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Unexpected error occur while printing the ad audit background sync details.";
            }
        }

        /// <summary>
        /// Clear Audit background sync for a particular machine
        /// </summary>
        /// <param name="machineId">Machine id</param>
        /// <returns></returns>
        public static string ClearAllAuditBackgroundSync(int machineId)
        {
            try
            {
                // If no machine has pending jobs the cache is left untouched, even if it still
                // holds an entry for this machine.
                if (adAuditBackgroundSyncInfoByMachineId != null && adAuditBackgroundSyncInfoByMachineId.Count > 0)
                {
                    // Removing an absent machine is harmless; the cache delete still runs and the
                    // success message is returned.
                    adAuditBackgroundSyncInfoByMachineId.Remove(machineId);
                    PersistAuditBackgroundSyncCache(machineId, true);
                    return $"Audit background syncs cleared for machine:{machineId}.";
                }
                return $"Audit background syncs not found for machine:{machineId}.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Unexpected error occur while clearing the audit background syncs.";
            }
        }

        /// <summary>
        /// Update Audit background sync
        /// </summary>
        /// <param name="auditBackgroundSyncInfo">Background sync info</param>
        public static void UpdateAuditBackGroundSync(ADAuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            try
            {
                int machineId = auditBackgroundSyncInfo.MachineId;
                int syncId = auditBackgroundSyncInfo.SyncId;

                if (adAuditBackgroundSyncInfoByMachineId.ContainsKey(machineId))
                {
                    List<ADAuditBackgroundSyncInfo> auditBackgroundSyncInfos = adAuditBackgroundSyncInfoByMachineId[machineId];
                    var syncInfoToUpdate = auditBackgroundSyncInfos.FirstOrDefault(s => s.SyncId == syncId);
                    if (syncInfoToUpdate != null)
                    {
                        // This only rebinds the local variable; the list changes through the index
                        // assignment below, which swaps in the caller's object in place of the
                        // stored one.
                        syncInfoToUpdate = auditBackgroundSyncInfo;
                        // Finds the first job with this id, the same one FirstOrDefault matched;
                        // with duplicate ids only that first entry is replaced.
                        int indexOfSyncToUpdate = auditBackgroundSyncInfos.FindIndex(s => s.SyncId == syncInfoToUpdate.SyncId);
                        auditBackgroundSyncInfos[indexOfSyncToUpdate] = syncInfoToUpdate;
                    }
                }
                else
                    Log.Error($"Error while updating the audit background sync info, Sync not found for machine_{machineId}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                PersistAuditBackgroundSyncCache(auditBackgroundSyncInfo.MachineId);
            }
        }

        /// <summary>
        /// Remove the sync from the Audit background syncs
        /// </summary>
        /// <param name="machineId">Machine id</param>
        /// <param name="syncId">Sync id</param>
        public static void MarkAuditBackgroundSyncAsCompleted(int machineId, int syncId)
        {
            bool autoClear = false;
            try
            {
                if (adAuditBackgroundSyncInfoByMachineId.TryGetValue(machineId, out List<ADAuditBackgroundSyncInfo> auditBackgroundSyncInfos))
                {
                    Log.Info($"Marking the audit background sync completion, Machine:{machineId}, SyncId:{syncId}");
                    // Removes every job with this id, which matters because ids can repeat after
                    // reuse; an unknown id removes nothing and the list is still persisted.
                    auditBackgroundSyncInfos.RemoveAll(x => x.SyncId == syncId);

                    // Reaching zero drops the machine from the dictionary, so the next created job
                    // starts again at id 1.
                    if (auditBackgroundSyncInfos.Count == 0)
                    {
                        autoClear = true;
                        //All audit background syncs are completed
                        adAuditBackgroundSyncInfoByMachineId.Remove(machineId);
                        Log.Info($"Removed machine_{machineId} from audit background sync, All the background sync are completed.");
                    }
                }
                else
                {
                    Log.Error($"Error while marking audit background sync as completed, MachineId:{machineId}, SyncId:{syncId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // When the last job of a machine completes, autoClear deletes the cache entry
                // instead of writing an empty list, so Initialize later finds nothing for that
                // machine.
                PersistAuditBackgroundSyncCache(machineId, autoClear);
            }
        }

        /// <summary>
        /// Get Dates list for domain audit collection
        /// </summary>
        /// <param name="tenantId">AD Tenant id</param>
        /// <returns></returns>
        public static Dictionary<string, object> GetAuditCollectionDates(int tenantId)
        {
            return new Dictionary<string, object>();
        }
    }
}
