/*
 * Keeps an in-memory registry of sync settings, keyed first by table name and then by feature
 * name. AddConfiguration builds a TableSyncConfiguration and stores it only when the pair is new.
 * A repeat add for the same pair is logged as an error, and the first entry stays. Get returns the
 * registered entry, or a fresh configuration built with the two-argument constructor's defaults
 * when the pair is missing.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TableSync
{
    public class TableSyncSettings
    {
        /// <summary>
        /// The registry is static, so all callers in the process share it. Keys use the default
        /// string comparer, so "Orders" and "orders" are different tables.
        /// </summary>
        public static Dictionary<string, Dictionary<string, TableSyncConfiguration>> config = null;

        // Features
        public static string ProductLinksUsage = "ProductSearch";

        static TableSyncSettings()
        {
            config = new Dictionary<string, Dictionary<string, TableSyncConfiguration>>();
        }

        /// <summary>
        /// Add a new configuration for table and feature.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="featureName"></param>
        /// <param name="lastUpdateTime"></param>
        /// <param name="rowCount"></param>
        /// <param name="isGlobalData"></param>
        /// <param name="computeTrendingLink"></param>
        /// <param name="cleanUpAfterSync"></param>
        public static void AddConfiguration(string tableName, string featureName, DateTime lastUpdateTime, int rowCount, bool isGlobalData, bool computeTrendingLink, bool cleanUpAfterSync)
        {
            TableSyncConfiguration configuration = new TableSyncConfiguration(tableName, featureName, lastUpdateTime, rowCount, isGlobalData, computeTrendingLink, cleanUpAfterSync);

            // The inner dictionary is created when a table's first feature is added.
            if (!config.ContainsKey(tableName))
            {
                config[tableName] = new Dictionary<string, TableSyncConfiguration>();
            }

            if (!config[tableName].ContainsKey(featureName))
            {
                config[tableName][featureName] = configuration;
            }
            else
            {
                Log.Error($"Already TableSyncSettings configuration exists for table {tableName} and feaureName {featureName}");
            }
        }

        public static TableSyncConfiguration Get(string tableName, string featureName)
        {
            try
            {
                try
                {
                    // A missing table and a missing feature both raise KeyNotFoundException, which
                    // is handled below.
                    return config[tableName][featureName];
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    Log.Dev($"Returning default settings as, {tableName} and {featureName} does not registered in TableSyncSettings ");
                    // The default has rowCount 100, global data, no trending links, clean-up after
                    // sync and lastUpdateTime DateTime.MinValue. It is not stored, so each miss
                    // builds a new instance.
                    return new TableSyncConfiguration(tableName, featureName);
                }
            }
            catch (System.Exception exp) 
            {
                // Other failures reach this handler, such as the ArgumentNullException from a null
                // tableName or featureName. They are logged, and the method then returns null.
                Log.Exception(exp);
            }

            return null;
        }
    }
}
