/*
 * Records one sync run for a tenant and source, and mirrors its state into a cached SyncStat that
 * is pushed to the browser on each change. The constructor loads or creates the cached stat, marks
 * it started and picks the next schedule. UpdateProgress may be called many times during the run.
 * The run ends through UpdateSucess, UpdateFailure or UpdateAuthRequired, each calling Update,
 * which refreshes the cache, inserts this object into the database and sends a tracking request in
 * the background.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Helpers;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Reporter;

namespace Zalmevan.Office365.Operations.Sync
{
    /// <summary>
    ///     The class to store details about an AzureSyncOperation
    /// </summary>
    public class AzureSyncOperation
    {
        /// <summary>
        /// Browser-facing snapshot for one source, kept in the cache between runs so that last sync
        /// times and historicCount carry over from earlier operations.
        /// </summary>
        public struct SyncStat
        {
            public string id;
            public int tenantId;
            public string type;
            public bool isAuthRequired;
            public DateTime lastSuccessfullSync;
            public DateTime lastFailedSync;
            public DateTime nextSchedule;
            public bool isStarted;
            public bool isManualSync;
            public bool isInitialSync;
            public int totalChanges;
            /// <summary>
            /// Running total across runs: UpdateProgress keeps it equal to earlier runs' total plus
            /// the current run's totalChanges.
            /// </summary>
            public int historicCount;
            public Object progressData;
        }

        public enum SyncType
        {
            unknown=0,
            azure=1,
            exch=2,
            audit=3
        }

        public static DataStore syncStatStoreInfo = DataStore.Initialize(DataStoreType.SyncStats, "syncstats");

        /// <summary>
        ///     Auto generated ID
        /// </summary>
        public virtual int syncId { get; set; }

        /// <summary>
        ///     Tenant ID
        /// </summary>
        public virtual int tenantId { get; set; }

        /// <summary>
        ///     Type of sync source
        /// </summary>
        public virtual int syncSource { get; set; }

        /// <summary>
        ///     Start time of the sync
        /// </summary>
        public virtual DateTime startTime { get; set; }

        /// <summary>
        ///     Time taken to complete the sync
        /// </summary>
        public virtual long timeTaken { get; set; }

        /// <summary>
        ///     Total number of changes made in a sync
        /// </summary>
        public virtual int totalChanges { get; set; }

        /// <summary>
        ///     Names of objects that are affected by sync separated by comma
        /// </summary>
        public virtual string objectChanges { get; set; }

        /// <summary>
        ///     Sync message if failed
        /// </summary>
        public virtual string message { get; set; }

        /// <summary>
        ///     Status of the sync
        /// </summary>
        public virtual bool operationStatus { get; set; }

        /// <summary>
        ///     Sync is triggered manually from the automation job window
        /// </summary>
        public virtual bool isManualSync { get; set; }

        /// <summary>
        ///     Sync is the first sync from the beginning
        /// </summary>
        public virtual bool isInitialSync { get; set; }

        /// <summary>
        ///     Sync is waiting for authentication
        /// </summary>
        public virtual bool isAuthRequired { get; set; }

        /// <summary>
        ///     Next sync time of the automation job
        /// </summary> 
        public virtual DateTime nextSchedule { get; set; }

        /// <summary>
        /// Holds the copy taken from the cache; since SyncStat is a struct, changes made here reach
        /// the cache only through the Put calls.
        /// </summary>
        private SyncStat syncStat = new SyncStat();

        public AzureSyncOperation()
        {
        }

        public AzureSyncOperation(int id, SyncType type, bool isManualSync, bool isInitialSync)
        {
            this.isManualSync = isManualSync;
            this.isInitialSync = isInitialSync;
            syncSource = (int)type;
            tenantId = id;
            startTime = DateTime.UtcNow;
            // Reuses the stat cached for this source so earlier sync times and historicCount
            // survive; when the lookup gives null, the empty default stays.
            var cachedStat = (SyncStat?) CacheManager.Get($"syncStat:{1}:{type}");
            syncStat = cachedStat ?? syncStat;
            syncStat.isStarted = true;
            syncStat.tenantId = id;
            syncStat.id = $"{id}:{type}";
            syncStat.type = type.ToString();
            syncStat.isManualSync = isManualSync;
            syncStat.isInitialSync = isInitialSync;
            // Reset so that the first UpdateProgress call subtracts nothing from historicCount
            // that belongs to an earlier run.
            syncStat.totalChanges = 0;
            CacheManager.Put($"syncStat:{1}:{type}", syncStat);
            // Azure and audit runs take their next time from the Quartz job in AzureSyncScheduler,
            // and Exchange runs from AutoReportUpdater; unknown leaves nextSchedule at DateTime's
            // default.
            if (type.EqualsAnyOf(SyncType.azure, SyncType.audit)) nextSchedule = AzureSyncScheduler.GetNextSyncTime();
            else if (type == SyncType.exch) nextSchedule = AutoReportUpdater.GetNextSyncTime();
            UpdateToBrowser();
        }

        public virtual void UpdateProgress(object progressData, int currentCount)
        {
            syncStat.progressData = progressData;
            // Swaps this run's previous contribution for the new count: with historicCount 100,
            // totalChanges 20 and currentCount 35, the result is 100 - 20 + 35 = 115.
            syncStat.historicCount -= syncStat.totalChanges;
            syncStat.totalChanges = currentCount;
            syncStat.historicCount += syncStat.totalChanges;
            UpdateToBrowser();
        }

        private void UpdateToBrowser()
        {
            if (syncSource == (int) SyncType.exch)
            {
                LogUtil.InfoWriter(Logger.Util, "Going to push exchStat to browser...");
                AutoReportUpdater.UpdateExchangeDataToBrowser(1);
            }
            var emberData = EmberDataModelHelper.GetGenericModel(syncStatStoreInfo.name, syncStat);
            DataSyncHub.Instance.Push(syncStatStoreInfo.id, syncStat.tenantId, emberData);
        }

        public virtual void UpdateSucess(int totalChanges, string objectChanges = "")
        {
            this.totalChanges = totalChanges;
            this.objectChanges = objectChanges;
            // Whole seconds since the constructor ran; the cast truncates, so 90.7 seconds is
            // stored as 90.
            timeTaken = (long) DateTime.UtcNow.Subtract(startTime).TotalSeconds;
            operationStatus = true;
            Update();
        }

        public virtual void UpdateFailure(int totalChanges, string errorMessage)
        {
            this.totalChanges = totalChanges;
            message = errorMessage;
            timeTaken = (long) DateTime.UtcNow.Subtract(startTime).TotalSeconds;
            operationStatus = false;
            Update();
        }

        public virtual void UpdateAuthRequired()
        {
            // Both flags are set before Update; the property goes into the database row, while
            // UpdateCache then recomputes the stat flag from the credential caches.
            syncStat.isAuthRequired = true;
            isAuthRequired = true;
            Update();
        }

        private void Update()
        {
            // Runs before the insert so the browser gets the final state even if the insert
            // throws; errors inside UpdateCache are logged there and do not stop the insert.
            UpdateCache();
            DBService.Insert(this);
            // Cleared after the insert, so the database row keeps the object list while the
            // tracking payload built below carries it empty for audit runs.
            if (syncSource == (int) SyncType.audit) objectChanges = "";
            // Not awaited: Update returns at once, and this object is serialized to JSON only when
            // the task runs.
            System.Threading.Tasks.Task.Run(() => HttpUtil.Get(WebSiteLink.installationLogUrl + "syncOperation",
                new Dictionary<string, string>
                {
                    {"id", Tracker.installationId},
                    {"info", this.ToJsonString(false)}
                }, null, AppConfig.IsDebugMode));
        }

        private void UpdateCache()
        {
            try
            {
                // Azure runs read the app authentication state; every other source reads the audit
                // service account state.
                syncStat.isAuthRequired = syncSource == (int) SyncType.azure
                    ? AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.DirectoryReadPermission.name).authenticationRequired
                    : ServiceAccountInfoCache.Get(CredentialId.AuditSvcAccount).updateRequired;
                if (operationStatus) syncStat.lastSuccessfullSync = startTime;
                else syncStat.lastFailedSync = startTime;
                syncStat.isStarted = false;
                syncStat.totalChanges = totalChanges;
                syncStat.nextSchedule = nextSchedule;
                UpdateToBrowser();
                // Cleared after the push, so the final browser update still shows the last
                // progress, but the cached copy does not carry it into the next run.
                syncStat.progressData = null;
                CacheManager.Put("syncStat:1:" + syncStat.type, syncStat, true);
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
            }
        }
    }
}
