/*
 * Loads usage-report settings from a spreadsheet into two static lookup tables, and keeps each
 * report's last-update time per tenant in a tenant cache. The static constructor runs Initialize
 * once, before the type is first used. Initialize creates both dictionaries and hands Prepare to
 * the spreadsheet loader. Prepare resolves each row's persistence type by reflection and indexes
 * the row by workload and by persistence class. GetReportUpdateInfo and SetReportUpdateInfo build
 * the same cache key from workloadType and persistenceClass, so they share an entry only while
 * both values are unchanged.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.Office365.Operations.Sync;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    public class UsageReportingConfig
    {
        public class ReportUpdateInfo
        {
            /// <summary>
            /// Zero ticks is the earliest DateTime, so a report with no recorded update reads as
            /// older than any real time.
            /// </summary>
            public DateTime lastUpdateTime = new DateTime(0);
        }

        /// <summary>
        /// The namespace and assembly of UsageReport are the base that Prepare uses to resolve each
        /// row's persistenceClass to a type.
        /// </summary>
        public static string baseClassNamespace = typeof(ReportObject.UsageReport).Namespace;
        public static Assembly baseClassAssembly = typeof(ReportObject.UsageReport).Assembly;

        public SyncType workloadType { get; set; }

        public string endpoint { get; set; }
        public string reqParams { get; set; }
        public string persistenceClass { get; set; }
        public Type persistenceType { get; set; }

        public FetchType fetchType { get; set; }
        public int validity { get; set; }
        public bool isBeta { get; set; }

        public void SetReportUpdateInfo(int tenantId, ReportUpdateInfo reportUpdateInfo)
        {
            // For workload W and class C the key is "UsageReport-W-C". GetReportUpdateInfo must
            // build exactly the same string, or it will not find what is stored here.
            string cacheKey = $"UsageReport-{workloadType}-{persistenceClass}";
            ProfileTypeTenantManager.Put(cacheKey, ModulesEnum.Office365, reportUpdateInfo, tenantId, true, "UsageReport");
        }

        public ReportUpdateInfo GetReportUpdateInfo(int tenantId)
        {
            string cacheKey = $"UsageReport-{workloadType}-{persistenceClass}";
            var reportUpdateInfo = ProfileTypeTenantManager.Get(cacheKey, ModulesEnum.Office365, tenantId);
            // A null value casts to null, so callers must handle a missing entry; a stored value
            // of any other type throws InvalidCastException here.
            return (ReportUpdateInfo)reportUpdateInfo;
        }

        /// <summary>
        /// Items is keyed by workload, then by persistence class. ItemsByType uses the class alone,
        /// so if two workloads share a class name, the later row wins there.
        /// </summary>
        public static Dictionary<SyncType, Dictionary<string, UsageReportingConfig>> Items;
        public static Dictionary<string, UsageReportingConfig> ItemsByType;

        static UsageReportingConfig()
        {
            // Initialize catches and logs its own errors, so type initialization does not fail. An
            // error before the dictionaries are created leaves them null.
            Initialize();
        }

        private static void Initialize()
        {
            try
            {
                string path = Plugin.Office365.configDirectory + "/usageReportingConfig.xls";

                Log.Info("UsageReportingConfig is Initializing...");
                Log.Info("Loading -> {0}".FormatWith(path));

                Items = new Dictionary<SyncType, Dictionary<string, UsageReportingConfig>>();
                ItemsByType = new Dictionary<string, UsageReportingConfig>();

                // Prepare writes into Items and ItemsByType, so both must exist before this call.
                ExcelLoader.LoadExcelSheet1<UsageReportingConfig>(path, "Default", null, Prepare, null, null, null, false, null);
                Log.Info("ReportingWebServiceConfig is Initialized");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private static bool Prepare(UsageReportingConfig config, Dictionary<string, object> extraProps)
        {
            try
            {
                if (config != null)
                {
                    // For class "Foo" the lookup tries "<namespace>.Foo" first, then
                    // "<namespace>.Aggregated.Foo". If neither type exists, persistenceType stays
                    // null, but the row is still indexed.
                    config.persistenceType = baseClassAssembly.GetType($"{baseClassNamespace}.{config.persistenceClass}");
                    if (config.persistenceType == null)
                        config.persistenceType = baseClassAssembly.GetType($"{baseClassNamespace}.Aggregated.{config.persistenceClass}");

                    // The inner dictionary is created on the first row seen for each workload.
                    if (!Items.ContainsKey(config.workloadType))
                        Items[config.workloadType] = new Dictionary<string, UsageReportingConfig>();

                    // The indexer overwrites entries, so a repeated workload and class pair keeps
                    // the last row. A null persistenceClass throws, is logged below, and Prepare
                    // returns false.
                    Items[config.workloadType][config.persistenceClass] = config;
                    ItemsByType[config.persistenceClass] = config;
                }
                // A null row is skipped but still reports success.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }
    }
}
