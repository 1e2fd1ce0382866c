/*
 * Loads PostCollectionConfig rows from an Excel sheet named after the class and indexes them two
 * ways: by stat class name and by sync source. The rest of the aggregation code queries these
 * indexes for scope types, live-sync checks, the stats to compute per sync job, and callbacks to
 * run after a stat is computed. Initialize has to run before any lookup, because every query reads
 * the static dictionaries it fills; they are plain dictionaries with no locking.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class PostCollectionConfig
    {
        /// <summary>
        /// Keyed by className; when two rows share a class name, the first row loaded is kept.
        /// </summary>
        static Dictionary<string, PostCollectionConfig> postCollectionConfigCache = new Dictionary<string, PostCollectionConfig>();

        /// <summary>
        /// Sync source name to the configs listing that source; a config naming several sources
        /// appears in each of their lists.
        /// </summary>
        static Dictionary<string, List<PostCollectionConfig>> syncWiseConfig = new Dictionary<string, List<PostCollectionConfig>>();
        /// <summary>
        /// Read by CheckPersistentForStats, keyed by sync job name, with the persistent names for
        /// that job as values.
        /// </summary>
        static Dictionary<string, List<string>> syncWiseStatsPersistent = new Dictionary<string, List<string>>();

        public string className { get; set; }
        /// <summary>
        /// Initialize replaces 0 with 1.
        /// </summary>
        public int updateInterval { get; set; }
        /// <summary>
        /// When true, CheckForLiveSync reports false for this class.
        /// </summary>
        public bool finalUpdateOnly { get; set; }
        public int persistInterval { get; set; }
        public Type callBackClassType { get; set; }
        public string callBackMethodName { get; set; }
        public List<int> updateCount { get; set; }
        public List<string> sourceClasses { get; set; }
        public List<string> syncSources { get; set; }
        /// <summary>
        /// CallBackService reads delegationProperties only when this is non-zero and that list is
        /// non-empty.
        /// </summary>
        public int delegationId { get; set; }
        public string delegationType { get; set; }
        public List<string> delegationProperties { get; set; }
        /// <summary>
        /// When true, a partial CallBackService call skips the reflective callback method.
        /// </summary>
        public bool callBackOnFinalOnly { get; set; }

        /// <summary>
        /// Each row is normalised, cached, registered with DashboardStatsCache, and then indexed
        /// per source class and per sync source; sourceClasses and syncSources must be non-null or
        /// the foreach throws. For source class "A" and className "B", the key written is "A:B".
        /// That key is assigned through the indexer, so unlike the class cache a later row with the
        /// same key overwrites an earlier one. The delegate returns true for every row.
        /// </summary>
        public static void Initialize(string fileLocation)
        {
            string sheetName = nameof(PostCollectionConfig);
            ExcelLoader.LoadExcelSheet1<PostCollectionConfig>(fileLocation, sheetName, postCollectionConfig => 
            {
                if(postCollectionConfig.updateInterval == 0) postCollectionConfig.updateInterval = 1;
                if(postCollectionConfigCache.NotContainsKey(postCollectionConfig.className)) postCollectionConfigCache.Add(postCollectionConfig.className, postCollectionConfig);
                DashboardStatsCache.LoadStatsByServiceId(postCollectionConfig.delegationType, postCollectionConfig.className);

                foreach(var item in postCollectionConfig.sourceClasses)
                {
                    var key = item + ":" + postCollectionConfig.className;
                    CrunchedStatSourceMapperProvider.sourceDelegationTypes[key] = postCollectionConfig.delegationType;
                }

                foreach(var item in postCollectionConfig.syncSources)
                {
                    if(syncWiseConfig.NotContainsKey(item)) syncWiseConfig.Add(item, new List<PostCollectionConfig>());
                    syncWiseConfig[item].Add(postCollectionConfig);
                }

                return true;
            }, null);
        }

        /// <summary>
        /// Returns null for a class name with no loaded config.
        /// </summary>
        public static PostCollectionConfig GetPostCollectionConfig(string className)
        {
            if(postCollectionConfigCache.ContainsKey(className))
            {
                return postCollectionConfigCache[className];
            }
            return null; 
        }

        /// <summary>
        /// The callback is looked up by name on callBackClassType and invoked as a static method
        /// with the stat as its only argument. It is skipped when isPartial is true and
        /// callBackOnFinalOnly is set; for example, a partial update on a final-only config runs no
        /// callback. Any exception, including a failed lookup or a throwing callback, is logged and
        /// not rethrown.
        /// </summary>
        public static void CallBackService(PostCollectionConfig postCollectionConfig, ICrunchedStat crunchedStat, bool isPartial = false)
        {
            try{
                if(postCollectionConfig.callBackClassType != null && postCollectionConfig.callBackMethodName != null && (!isPartial || !postCollectionConfig.callBackOnFinalOnly))
                {
                    var callBackMethod = postCollectionConfig.callBackClassType.GetMethod(postCollectionConfig.callBackMethodName);
                    var methodArgs = new object[] {crunchedStat};
                    callBackMethod.Invoke(null, methodArgs);
                }
                if(postCollectionConfig.delegationId != 0 && postCollectionConfig.delegationProperties?.Count > 0)
                {
                    int updateCount = 0;
                    var crStatObjType = crunchedStat.GetType();
                    foreach(var item in postCollectionConfig.delegationProperties)
                    {
                        var prop = crStatObjType.GetProperty(item);
                        // A property that is missing or holds null counts as 0, and a value whose
                        // text is not an integer makes int.Parse throw into the catch.
                        updateCount += int.Parse(prop?.GetValue(crunchedStat)?.ToString() ?? "0");
                    }
                }
            }catch(Exception ex){ Log.Exception(ex); }
        }

        /// <summary>
        /// Returns -1 when the stat class has no config or its delegation type has no delegation
        /// control; otherwise returns that control's id.
        /// </summary>
        public static int GetScopeType(string statsName)
        {
            int scopeType = -1;
            if(postCollectionConfigCache.ContainsKey(statsName))
            {
                var delegationType = postCollectionConfigCache[statsName].delegationType;
                scopeType = DelegationManager.GetDelegationControl(delegationType)?.id ?? -1;
            }
            return scopeType;
        }

        public static bool CheckForLiveSync(string targetClassName)
        {
            if(postCollectionConfigCache.ContainsKey(targetClassName) && !postCollectionConfigCache[targetClassName].finalUpdateOnly) return true;
            return false;
        }

        /// <summary>
        /// Runs ComputeForSyncJob for every registered sync source except those in
        /// syncSourceToSkip, which must not be null.
        /// </summary>
        public static void PrepareAllStatsForScopeId(int scopeId, bool deletePrevStats, List<string> syncSourceToSkip)
        {
            foreach(var item in syncWiseConfig)
            {
                if(syncSourceToSkip.Contains(item.Key)) continue;
                StatsComputationFinal.ComputeForSyncJob(scopeId, item.Key, deletePrevStats);
            }
        }

        public static List<PostCollectionConfig> GetStatsFromSyncJob(string syncJobName)
        {
            // Returns the cached list itself, so a caller that changes it changes the index; an
            // unknown job gets a new empty list.
            if(syncWiseConfig.ContainsKey(syncJobName)) return syncWiseConfig[syncJobName];
            return new List<PostCollectionConfig>();
        }

        public static bool CheckPersistentForStats(string syncJobName, string persistent)
        {
            if(syncWiseStatsPersistent.ContainsKey(syncJobName) && syncWiseStatsPersistent[syncJobName].Contains(persistent)) 
                return true;
            return false;
        }
    }
}
