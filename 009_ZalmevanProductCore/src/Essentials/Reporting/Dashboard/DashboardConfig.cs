/*
 * Loads dashboard definitions from the "DashboardConfig" sheet of an Excel file and indexes them
 * in static maps shared by the whole process. Initialize passes each row to LoadDashboard.
 * LoadDashboard stamps the row with module and scope type, registers its sidebar link and stores
 * it under its service id and dashboard id. It also records which persistent classes, delegation
 * controls and reports point back to the dashboard. Each loaded config then persists its
 * dashboard-to-report dependents through BoardItemDependentBuilder. Lookups resolve a dashboard by
 * service and id, and UpdateDependentReportItemsFromCustomDashboard refreshes the report links of
 * a dashboard that is already loaded.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    /// <summary>
    /// Each instance is filled from one spreadsheet row. LoadDashboard overwrites module and
    /// scopeType, whatever the sheet holds.
    /// </summary>
    public class DashboardConfig : IFeatureType
    {
        #region Properties

        public ModulesEnum module { get; set; }
        public virtual int? scopeType { get; set; }
        public int id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string linkName { get; set; }
        public int workloadType { get; set; }
        public string packName { get; set; }
        public string iconClassName { get; set; }
        public Dictionary<string, object> dynamicSegments { get; set; }
        public Dictionary<string, object> queryParams { get; set; }
        public Dictionary<string, List<string>> facets { get; set; }
        public Dictionary<string, int> keywords { get; set; }
        public List<string> persistentClasses { get; set; }
        public List<string> delegationControls { get; set; }
        public List<int> reportsUsed { get; set; }
        public string syncSource { get; set; }
        public int searchTypes { get; set; }

        #endregion

        /// <summary>
        /// Maps a source key to the set of dependent keys; the set type drops repeated dependents.
        /// </summary>
        public static Dictionary<string, HashSet<string>> DependentStatsOnDelegation = new();

        #region Constructors
        public DashboardConfig()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// The first call for a source creates its set. Adding the same pair twice leaves one
        /// entry.
        /// </summary>
        public static void AddDependentStatsOnDelegation(string source, string dependent)
        {
            if (DependentStatsOnDelegation.NotContainsKey(source))
                DependentStatsOnDelegation[source] = new();
            Log.Info("Adding " + source + " : " + dependent);
            DependentStatsOnDelegation[source].Add(dependent);
        }

        /// <summary>
        /// Does nothing when reportsUsed is null or empty. Otherwise it persists one dependency
        /// from this dashboard to its distinct report ids for the given partition.
        /// </summary>
        public virtual void ComputeDependentItems(BoardItemPartitionType partitionType)
        {
            if (reportsUsed == null)
                return;

            // Copies into a set to drop repeats, so reportsUsed [3, 3, 5] becomes {3, 5}.
            var reportIds = new HashSet<int>();
            foreach (var reportId in reportsUsed)
            {
                reportIds.Add(reportId);
            }

            if (reportIds.Count < 1)
                return;

            var dependents = new Dictionary<FeatureType, HashSet<int>>()
            {
                [FeatureType.Report] = reportIds
            };
            BoardItemDependentBuilder.CreateForPartition(partitionType).ForSource(FeatureType.Dashboard, id).SetDependents(dependents).Persist(false);
        }

        public virtual FeatureType GetFeatureType() => FeatureType.Dashboard;

        #endregion
    }

    public class DashboardConfigCache
    {
        /// <summary>
        /// Keyed first by service id, then by dashboard id. The same dashboard id may appear under
        /// several services.
        /// </summary>
        public static Dictionary<int, Dictionary<int, DashboardConfig>> dashboards = new();

        /// <summary>
        /// Maps a persistent class name to the ids of the dashboards that list it.
        /// </summary>
        public static Dictionary<string, HashSet<int>> persistentModelToDashboards = new();

        public static HashSet<string> boardItemsPersistentDashboard = new();

        /// <summary>
        /// Maps a report id to the ids of the dashboards that use it.
        /// </summary>
        public static Dictionary<int, HashSet<int>> reportsToDashboards = new();

        /// <summary>
        /// Maps a persistent class name to the delegation control ids of the dashboards that list
        /// it. It is created together with the matching persistentModelToDashboards entry.
        /// </summary>
        public static Dictionary<string, HashSet<int>> DelegationMap = new();


        #region Initialization

        public static string ProductName;

        /// <summary>
        /// ProductName must be set before the rows load, because LoadDashboard reads it when it
        /// registers sidebar links.
        /// </summary>
        public static void Initialize(ModulesEnum module, int scopeType, string fileLocation, string productName, int serviceId)
        {
            ProductName = productName;
            Log.Info("Initializing -> dashboards cache " + productName);

            ExcelLoader.LoadExcelSheet1<DashboardConfig>(fileLocation, "DashboardConfig", (DashboardConfig dashboardConfig) => LoadDashboard(dashboardConfig, module, scopeType, serviceId));

        }


        /// <summary>
        /// The result is true in every case, even after a logged exception.
        /// </summary>
        public static bool LoadDashboard(DashboardConfig config, ModulesEnum module, int scopeType, int serviceId)
        {
            try
            {
                config.module = module;
                config.scopeType = scopeType;
                SidebarLinks.SetDashboardLink(config, ProductName);
                if (!dashboards.ContainsKey(serviceId))
                {
                    dashboards[serviceId] = new Dictionary<int, DashboardConfig>();
                }
                // Add throws on a dashboard id that is already loaded for the service. The catch
                // logs it, and the rest of that config, including its indexes and dependents, is
                // skipped.
                dashboards[serviceId].Add(config.id, config);
               
                if (config.persistentClasses != null)
                {
                    foreach (var persistent in config.persistentClasses)
                    {

                        // The delegation set is only created here, so both maps gain the class at
                        // the same time. The lookups below rely on that.
                        if (!persistentModelToDashboards.ContainsKey(persistent))
                        {
                            persistentModelToDashboards[persistent] = new();
                            DelegationMap[persistent] = new();
                        }

                        persistentModelToDashboards[persistent].Add(config.id);
                        // A null delegationControls adds no delegation ids for this class.
                        foreach (var delegationControl in config.delegationControls ?? new List<string>())
                        {
                            // Control names are lowercased before the lookup. Unknown names return
                            // null and are skipped, and ids already present are not added again.
                            DelegationControl delegation = DelegationManager.GetDelegationControl(delegationControl.ToLower());
                            if(delegation != null && !DelegationMap[persistent].Contains(delegation.id)) 
                                DelegationMap[persistent].Add(delegation.id);
                        }

                       
                        boardItemsPersistentDashboard.Add(persistent);

                    }
                }


                if (config.reportsUsed != null)
                {
                    foreach (var reportId in config.reportsUsed)
                    {
                        if (!reportsToDashboards.ContainsKey(reportId))
                        {
                            reportsToDashboards[reportId] = new();
                        }

                        reportsToDashboards[reportId].Add(config.id);
                    }
                }


                
                // Runs after the indexes are built. An exception earlier in this block skips it.
                config.ComputeDependentItems(BoardItemPartitionType.Default);
            }
            catch (Exception ex)
            {

                Log.Exception(ex, "Error at loading dashboard - " + config?.ToJsonString() + " - " + ex.Message);
            }

            return true;
        }


        /// <summary>
        /// Acts only when the helper reports success and the dashboard is already loaded for the
        /// service. It then replaces reportsUsed with the helper's ids, links each report back to
        /// the dashboard and persists the dependents again.
        /// </summary>
        public static void UpdateDependentReportItemsFromCustomDashboard(int dashboardId, int serviceId)
        {
            var report = global::Zalmevan.ProductCore.Essentials.Dashboard.DashboardHelper.GetReportIdsFromDashboard(dashboardId);
            var status = report.Item1;
            var reportsIdsToDashboard = report.Item2;
            if (status && dashboards.ContainsKey(serviceId) && dashboards[serviceId].ContainsKey(dashboardId))
            {
                var reportIds = reportsIdsToDashboard.ToList();
                dashboards[serviceId][dashboardId].reportsUsed = reportIds;
                foreach (var reportId in reportIds)
                {
                    if (!reportsToDashboards.ContainsKey(reportId))
                    {
                        reportsToDashboards[reportId] = new();
                    }

                    reportsToDashboards[reportId].Add(dashboardId);
                }

                dashboards[serviceId][dashboardId].ComputeDependentItems(BoardItemPartitionType.Default);
            }
        }

        public static DashboardConfig Get(int dashboardId, int serviceId = 0)
        {

            try
            {
                // A service id of 0 means the current or default installation product id from
                // MicroserviceContext.
                if(serviceId == 0)
                {
                    serviceId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                }
                // An unknown service or dashboard id throws a missing-key exception, which the
                // bare catch turns into null.
                return dashboards[serviceId][dashboardId];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the config from the first service map, in enumeration order, that holds the id,
        /// or null when no map holds it.
        /// </summary>
        public static DashboardConfig GetConfigIrrespectiveOfServiceId(int dashboardId)
        {
            try
            {
                foreach(var dict in dashboards)
                {
                    if (dict.Value.ContainsKey(dashboardId))
                    {
                        return dict.Value.GetValueOrDefault(dashboardId);    
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Service maps that share an id add it only once, so id 4 loaded under services 1 and 2
        /// appears once in the list.
        /// </summary>
        public static List<int> GetAllDashboardIdsIrrespectiveOfServiceId()
        {
            HashSet<int> dashboardIds = new HashSet<int>();
            foreach (var dict in dashboards)
            {
                foreach (var internalDict in dict.Value)
                {
                    dashboardIds.Add(internalDict.Key);
                }
            }
            return dashboardIds.ToList();
        }


        #endregion

        public static void Print()
        {
        }
    }
}
