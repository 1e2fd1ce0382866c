/*
 * Holds the static table of sync configurations, keyed by names that SyncServer.Sync matches
 * against the keys of its incoming data. LoadSyncConfiguration builds the whole table first and
 * assigns it only after every entry is created. If building fails, the previous table, or null,
 * stays in place. Two entries use immediate sync with their own criterion and no delete
 * afterwards; the other three use the defaults.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.TableSync.Config
{
    public class TableSyncSettings
    {
        /// <summary>
        /// LoadSyncConfiguration must succeed before GetSyncTablesKeys or UnLoadSyncConfig are
        /// called, because both use this field without a null check.
        /// </summary>
        static Dictionary<string, TableSyncConfiguration> tableSyncConfig = null;

        #region LoadSyncConfiguration
        public static void LoadSyncConfiguration() 
        {
            try
            {
                var tableList = new Dictionary<string, TableSyncConfiguration>();

                tableList.Add("one", new TableSyncConfiguration(typeof(TopProductLinks), TableSyncConfiguration.GetDefaultSyncCriterion(typeof(TopProductLinks)), SyncMethod.AddOrUpdateData, false, SyncType.ImmediateSync));
                tableList.Add("two", TableSyncConfiguration.GetDefaultSyncConfig(typeof(LinkNotClickDetails)));
                tableList.Add("three", TableSyncConfiguration.GetDefaultSyncConfig(typeof(LinkClickDetails)));
                tableList.Add("four", TableSyncConfiguration.GetDefaultSyncConfig(typeof(TextHitCount)));
                // This table supplies its own criterion and uses AddData, which inserts rows
                // without looking for existing ones.
                tableList.Add("five", new TableSyncConfiguration(typeof(DataDiscovery), DataDiscovery.GetSyncCriterion(), SyncMethod.AddData, false, SyncType.ImmediateSync));

                tableSyncConfig = tableList;

                Log.Info("Sync configuarion loaded successfully.");
            }
            catch (Exception e) 
            {
                Log.Exception(e, "Error occur while loading the sync config.");
            }
        }
        #endregion

        #region UnLoadSyncConfig

        public static void UnLoadSyncConfig() 
        {
            // Clears the dictionary in place, so until the next load there are no keys and every
            // lookup returns null.
            tableSyncConfig.Clear();
            Log.Info("Sync configuarion unloaded successfully.");
        }
        #endregion

        #region GetTableSyncConfig
        public static TableSyncConfiguration GetTableSyncConfig(string keyName)
        {
            try
            {
                // An unknown key is turned into null. SyncServer only asks for keys it got from
                // GetSyncTablesKeys.
                return tableSyncConfig[keyName];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }
        #endregion

        #region GetSyncTablesKeys
        public static string[] GetSyncTablesKeys()
        {
            var syncList = tableSyncConfig.Keys.ToArray();
            return syncList;
        }
        #endregion
    }
}
