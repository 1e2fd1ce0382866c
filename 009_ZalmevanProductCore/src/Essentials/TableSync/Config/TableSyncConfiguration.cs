/*
 * Describes how one persistent table type is synced: its table name, the NHibernate criterion that
 * selects rows, the sync method and type, and whether rows are deleted afterwards. The last sync
 * time for each type is read from CacheManager under a key built from the type name. The default
 * criterion and SyncNow both depend on that time. The single-argument constructor fills in the
 * defaults: add-or-update, delete after sync, and async.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;

namespace Zalmevan.ProductCore.Essentials.TableSync.Config
{
    public class TableSyncConfiguration
    {
        public Type TableType { get; set; }
        public string TableName { get; set; }
        public ICriterion Criterion { get; set; }
        public SyncMethod SyncMethod { get; set; }
        public bool DeleteAfterSync { get; set; }
        public SyncType SyncType { get; set; }
        public bool SyncNow
        {
            get
            {
                var syncedTime = GetLastSyncedTime(TableType);
                // True when no time is stored (the default DateTime) or when the last sync is more
                // than a day old. For example, last synced yesterday at 10:00 and now 10:01 today:
                // 10:00 today is earlier than now, so the result is true.
                return syncedTime == default(DateTime) || GetLastSyncedTime(this.TableType).AddDays(1) < DateTime.UtcNow;
            }
        }

        public DateTime SyncedTime { get; set; }
        public TableSyncConfiguration(Type tableType)
        {
            TableType = tableType;
            TableName = tableType.Name.ToString();
            // The criterion is built once, at construction, so its date bounds come from the
            // stored sync time and the day on which the config was created.
            Criterion = GetDefaultSyncCriterion(TableType);
            SyncMethod = SyncMethod.AddOrUpdateData;
            DeleteAfterSync = true;
            SyncType = SyncType.Async;
            // SyncedTime is the construction time. It is separate from the cached time that
            // SyncNow and the criterion read.
            SyncedTime = DateTime.UtcNow;
        }

        public TableSyncConfiguration(Type tableType, ICriterion criterion, SyncMethod syncMethod, bool deleteAfterSync, SyncType syncType)
        {
            TableType = tableType;
            Criterion = criterion;
            SyncMethod = syncMethod;
            DeleteAfterSync = deleteAfterSync;
            SyncType = syncType;
            TableName = tableType.Name.ToString();
            SyncedTime = DateTime.UtcNow;
        }
        public static ICriterion GetDefaultSyncCriterion(Type tableType)
        {
            try
            {
                // Selects global-data rows dated from the start of the last synced day up to, but
                // not including, today in UTC. For example, a last sync on day D at any hour and
                // today being D+2 gives rows dated D and D+1. With no stored time, the lower bound
                // is DateTime.MinValue, so every earlier day matches.
                return Restrictions.Eq("isGlobalData", true) & Restrictions.Ge("date", GetLastSyncedTime(tableType).Date) & Restrictions.Lt("date", DateTime.UtcNow.Date);
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        public static DateTime GetLastSyncedTime(Type tableType)
        {
            // SyncNow treats a default DateTime returned here as never synced.
            return CacheManager.Get<DateTime>("LastAnalyticsSyncedTime-" + tableType.Name);
        }
        public static TableSyncConfiguration GetDefaultSyncConfig(Type tableType)
        {
            var tableSyncConfig = new TableSyncConfiguration(tableType);
            return tableSyncConfig;
        }

    }
}
