/*
 * Coordinates per-tenant MSOnline directory data collection, and reads and writes the tenant
 * profile values that record when collection last ran. Start runs a full collection inside an
 * AzureSyncJob task context, under a lock shared across the process. ForceStart marks a pending
 * sync, backdates the last-collection time and queues an AzureSyncJob. CollectMsolSubscription
 * collects one object type through a single-entry config list. PerformPostCollectionActivities
 * refreshes views and counts for the collected types and stamps the last-collection time after a
 * full sync, which GetMsolLastSyncTime reads back.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.Office365.Azure.Msol.Operations.Reporting
{
    public class MsolDataCollector
    {
        /// <summary>
        /// Static, so it is shared by every tenant: only one Start call runs at a time in the
        /// process, even for different tenants.
        /// </summary>
        private static readonly object MsolSyncLockObject;

        static MsolDataCollector()
        {
            MsolSyncLockObject = new object();
        }

        public static void ForceStart(int tenantId)
        {
            Log.Info($"T:{tenantId} Force starting sync for {tenantId}...");
            ProfileTypeTenantManager.Put("MSOL-HasPendingSync", ModulesEnum.Core, true, tenantId);
            // Stores a time 33 minutes before now as the last collection, so GetMsolLastSyncTime
            // already returns a past value when the queued job starts.
            ProfileTypeTenantManager.Put("MSOL-LastDataCollection", ModulesEnum.Core, DateTime.Now.AddMinutes(-33), tenantId, true);
            TaskManager.Run<AzureSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId);
        }

        public static bool Start(int tenantId, bool isInitialSync = false, InitialSyncStatCalculator initialSyncStatCalculator = null)
        {
            Log.Info($"T:{tenantId} Entering MSOL Sync Start for: {tenantId}");
            // Further callers wait here rather than failing, so the two log lines around the lock
            // show how long a call waited.
            lock (MsolSyncLockObject)
            {
                Log.Info($"T:{tenantId} Entered MSOL Sync Start for: {tenantId}");
                try
                {
                    using (TaskContext.SetTaskContext<AzureSyncJob>(tenantId))
                    {
                        AutoReportUpdater.UpdateAzure(tenantId, true);

                        // The caller's calculator is used when one is given, so the caller can
                        // read the collected stats afterwards; otherwise a new one is created.
                        var initialStateController = initialSyncStatCalculator ?? new InitialSyncStatCalculator();

                        initialStateController.InitMsolData(true);

                        // Any exception from this call or the steps above is logged and turned
                        // into a false result, and the finally block logs the exit on both paths.
                        MsolPsHelper.GetNewMsolPsClient(tenantId).Collect(initialStateController, null);

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"T:{tenantId} Error when executing MsolDataCollector: {ex}");
                    return false;
                }
                finally
                {
                    Log.Info($"T:{tenantId} Exited MSOL Sync Start for: {tenantId}");
                }
            }
        }

        public static bool isInitalSync(int tenantId)
        {
            // Returns true only when nothing is stored under the key; any stored value, however
            // old, means the tenant is not on its initial sync.
            if (ProfileTypeTenantManager.Get("MSOL-DataCollection-" + MsolDirectoryObject.tablePrefix, ModulesEnum.Core, tenantId) == null)
                return true;
            else
                return false;
        }

        public static bool IsFirstSyncOfDay(int tenantId)
        {
            var lastSyncTime = ProfileTypeTenantManager.Get("MSOL-DataCollection-" + MsolDirectoryObject.tablePrefix, ModulesEnum.Core, tenantId);
            if (lastSyncTime == null)
            {
                return true;
            }

            var syncTime = (DateTime)lastSyncTime;
            // Compares calendar dates, not elapsed hours: a sync at 23:50 yesterday checked at
            // 00:10 today gives Days = 1, so the result is true.
            if ((DateTime.Now.Date - syncTime.Date).Days >= 1)
            {
                return true;
            }
            return false;
        }

        public static bool CollectMsolSubscription(int tenantId)
        {
            return CollectMsolObject(tenantId, "Get-MsolSubscription", typeof(MsolSubscription));
        }

        private static bool CollectMsolObject(int tenantId, string commandLet, Type objectType)
        {
            var initialStateController = new InitialSyncStatCalculator();

            List<MsolDataCollectionConfig> collectionConfig = new List<MsolDataCollectionConfig>()
            {
                MsolDataCollectionConfig.GetCollectionConfig(tenantId, MsolDataCollectionConfig.GetDataCollectionConfigItems(tenantId), commandLet, objectType)
            };

            var psClient = MsolPsHelper.GetNewMsolPsClient(tenantId);

            var collectionResult = psClient.Collect(initialStateController, collectionConfig);

            // A null result dictionary gives false instead of throwing.
            return collectionResult?[objectType] ?? false;
        }

        public static void PerformPostCollectionActivities(int tenantId, List<Type> collectedObjectTypes, Dictionary<string, object> moreInfo, bool updateStats)
        {
            Log.Info($"T:{tenantId} Performing Post collection activities for MSOnline based Objects. TenantID: {tenantId}");

            // moreInfo must contain this key, or the indexer throws before any post-collection
            // work is done.
            var initialStateController = (InitialSyncStatCalculator)moreInfo["InitialStateController"];

            if (collectedObjectTypes.Contains(typeof(MsolUser)))
            {
                MsolUserViewMap.CreateView(-1);

                if (updateStats)
                    initialStateController.UpdateMsolDataToBrowser(tenantId, false, true);
            }

            if (collectedObjectTypes.Contains(typeof(MsolPasswordPolicy)))
            {
                MsolPasswordPolicy.UpdatePolicyAppliedAndBypassedCount(tenantId);
            }

            // The time is stamped only when the flag is present and true, so partial collections
            // leave the last-collection time unchanged.
            if (moreInfo.ContainsKey("isFullSync") && (bool)moreInfo["isFullSync"])
            {
                ProfileTypeTenantManager.Put("MSOL-LastDataCollection", ModulesEnum.Core, DateTime.Now, tenantId, true);
            }
        }

        public static DateTime GetMsolLastSyncTime(int tenantId)
        {
            var last = (DateTime?)ProfileTypeTenantManager.Get("MSOL-LastDataCollection", ModulesEnum.Core, tenantId);

            // With no stored value this returns DateTime.MinValue, which is older than any real
            // sync time.
            return last ?? DateTime.MinValue;
        }
    }
}
