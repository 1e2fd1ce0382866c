/*
 * Loads report definitions from Excel sheets or a database table into static caches and answers
 * lookups on them. Each sheet row is built in a private constructor, normalised in Prepare and
 * passed to CommonPart, which resolves the persistent model type and calls Put. Put files every
 * config in reportsById under its profile id, where profile 0 holds the shared definitions. It
 * also files shared configs in reportsByAppName under the product name left by the last Load. Get
 * and its variants prefer a per-profile copy and fall back to profile 0. They deep-copy a config
 * before swapping in a filter's persistent model, so the cached entry is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.NewDbperformace;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using System.Runtime.Caching;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public partial class ReportConfigCache : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
    {
        /// <summary>
        /// Carries Load's arguments through an on-demand initializer context; Initialize casts
        /// context.data to this type.
        /// </summary>
        public class LoadParameters
        {
            public ModulesEnum module { get; set; }
            public int scopeType { get; set; }
            public string reportsFileName, sheetName;
            public List<Type> baseTypes;
            public string productName;
            public Assembly assembly;
            /// <summary>
            /// A value of -1 makes Prepare derive the workload from the sheet name.
            /// </summary>
            public int workloadType;

            public LoadParameters(ModulesEnum module, int scopeType, string reportsFileName, string sheetName,
                List<Type> baseTypes = null, string productName = null, Assembly assembly = null,
                int workloadType = -1)
            {
                this.module = module;
                this.scopeType = scopeType;
                this.reportsFileName = reportsFileName;
                this.sheetName = sheetName;
                this.baseTypes = baseTypes;
                this.productName = productName;
                this.assembly = assembly;
                this.workloadType = workloadType;
            }
        }

        /// <summary>
        /// Maps profile id to report id to config. Key 0 holds the definitions loaded from sheets;
        /// other keys hold per-user copies written by UpdatePersistentModel or read from the table.
        /// </summary>
        public static readonly Dictionary<long, Dictionary<int, ReportConfig>> reportsById;
        /// <summary>
        /// Maps product name to report id to shared (profile 0) configs. GetAllReports merges one
        /// product's entries with the common product's.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<int, ReportConfig>> reportsByAppName;

        /// <summary>
        /// Maps a persistent model name, as written in a config or passed to a lookup, to its
        /// resolved Type. CommonPart and AddPersitentModelType fill it, and entries are never
        /// removed.
        /// </summary>
        public static readonly Dictionary<string, Type> persistentModelTypes;

        private static readonly string excludeAttributesToReportsFileName;

        /// <summary>
        /// The sheet constructor sets this before rows load, and Prepare reads it to derive
        /// workloadType and set sidebar links.
        /// </summary>
        public string activeSheetName { get; set; }

        /// <summary>
        /// Creates every static cache except reportIdsOfReportGroup, which PrepareGroupConfigCache
        /// creates on demand.
        /// </summary>
        static ReportConfigCache()
        {
            try
            {
                reportsById = new Dictionary<long, Dictionary<int, ReportConfig>>();
                reportsByAppName = new Dictionary<string, Dictionary<int, ReportConfig>>();
                persistentModelTypes = new Dictionary<string, Type>();

                reportGroupItemsCache = new Dictionary<int, ReportGroupTab>();
                reportGroupTabsConfigCache = new Dictionary<int, GroupConfig>();
                defaultFilterCache = new Dictionary<int, ReportsFilter>();

                subReportIdCache = new Dictionary<int, List<int>>();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public ReportConfigCache()
        {
        }

        void IOnDemandInitializer.StaticInitializer()
        {
        }

        /// <summary>
        /// Loads with isFromEssential false, so Put files shared reports under ProductName rather
        /// than under the common product.
        /// </summary>
        void IOnDemandInitializer.Initialize(OnDemandInitializerContextProfile context)
        {
            var data = (LoadParameters)context.data;
            Load(data.module, data.scopeType, data.reportsFileName, data.sheetName, data.baseTypes, data.productName, data.assembly, false, data.workloadType);
        }

        /// <summary>
        /// Sets isFromEssentialXls and ProductName first, because Put reads them for each row, and
        /// a later Load changes them for every later Put. With neither assembly nor baseTypes, it
        /// returns after setting them and loads nothing. Otherwise the assembly defaults to that of
        /// the first base type, and the constructor does the loading.
        /// </summary>
        public static void Load(ModulesEnum module, int scopeType, string reportsFileName, string sheetName,
            List<Type> baseTypes = null, string productName = null, Assembly assembly = null, bool isFromEssential = false, int workloadType=-1)
        {
            try
            {
                isFromEssentialXls = isFromEssential;

                ProductName = productName;
                Log.Info("ReportsCache is Initializing [" + sheetName + "]... ");
                if (assembly == null && baseTypes == null)
                    return;

                if (assembly == null)
                    assembly = baseTypes[0].Assembly;

                if (baseTypes == null)
                    baseTypes = new List<Type>();

                new ReportConfigCache(module, scopeType, reportsFileName, sheetName, assembly, baseTypes, workloadType);
            }
            catch (Exception e)
            {
                Log.Exception(e, "ERROR while initializing ReportsConfig Cache");
            }
        }

        /// <summary>
        /// Get all the available reports for the profile (logged in profile)
        /// </summary>
        public static Dictionary<int, ReportConfig> GetAllReports(int serviceID)
        {
            // A nonzero service id maps to its root product name. If that product has shared
            // reports, a new dictionary is built from them and from the common product's reports,
            // so the caller gets a merged copy rather than a cached dictionary.
            if (serviceID != 0)
            {
                var productName = MicroserviceConfigCache.GetMicroserviceById(serviceID).RootProductNameIdentifier;
                if (reportsByAppName.ContainsKey(productName))
                {
                    var mergedReports = new Dictionary<int, ReportConfig>();
                    mergedReports.Add(reportsByAppName[productName]);
                    mergedReports.Add(reportsByAppName[ProductNameConstants.ProductNameCommon]);
                    return mergedReports;
                }
                else
                {
                    // Otherwise the service id itself is used as a profile key in reportsById.
                    return reportsById[serviceID];
                }
                
            }
            else
            {
                // For service id 0, the shared profile-0 dictionary is returned as it is, or null
                // when nothing has been loaded.
                if (reportsById.ContainsKey(serviceID))
                    return reportsById[serviceID];
                Log.Info("no customized reports present for profile id {0}".FormatWith(serviceID));
                return null;
            }
        }

        /// <summary>
        /// profileId 0 stands for the logged-in user. If user 42 has its own copy of report 1005,
        /// that copy is returned; otherwise reportsById[0][1005] is. A report missing from both
        /// throws KeyNotFoundException, which is logged as a warning (except for report 0) and
        /// returns null.
        /// </summary>
        public static ReportConfig Get(int reportId, long profileId = 0)
        {
            try
            {
                if (profileId == 0)
                    profileId = AppAuthenticator.GetLoggedInUserId();

                if (reportsById.ContainsKey(profileId) && reportsById[profileId].ContainsKey(reportId))
                    return reportsById[profileId][reportId];

                return reportsById[0][reportId];
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                if (reportId != 0)
                    Log.Warn($"Report not found for reportId:{reportId} profileId:{profileId}");
            }
            catch (Exception e)
            {
                Log.Exception(e, $"reportId:{reportId} profileId:{profileId}");
            }

            return null;
        }

        /// <summary>
        /// Filter 0, or a filter without a model, returns the shared config as it is. Otherwise a
        /// deep copy carries the filter's model, leaving the shared entry unchanged. There is no
        /// catch here, so a missing report id throws to the caller.
        /// </summary>
        public static ReportConfig GetByFilterId(int reportId, int filterId = 0)
        {
            if (filterId == 0)
                return reportsById[0][reportId];
            var persistentModel = ReportHelper.GetFilter(filterId).persistentModel;
            if (persistentModel.IsNullOrEmpty()) return reportsById[0][reportId];
            var reportConfig = reportsById[0][reportId].DeepCopy();
            reportConfig.persistentModel = persistentModel;
            return reportConfig;
        }

        public static ReportConfig GetByReportDetails(ReportDetails reportDetails, int reportId = -1)
        {
            try
            {
                // With no details, the report is taken from reportId alone. Null details with the
                // default reportId -1 throw on the next line, and the catch returns null.
                if (reportDetails == null && reportId != -1)
                    return reportsById[0][reportId];
                // A temporary persistent model on the details takes precedence over the filter's
                // model.
                var persistentModel = !reportDetails.tempPeristentModel.IsNullOrEmpty() ? reportDetails.tempPeristentModel : ReportHelper.GetFilter(reportDetails.filterId)?.persistentModel;
                if (persistentModel.IsNullOrEmpty()) return reportsById[0][reportDetails.reportId];
                var reportConfig = reportsById[0][reportDetails.reportId].DeepCopy();
                reportConfig.persistentModel = persistentModel;
                return reportConfig;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"reportId:{reportId} ");
                return null;
            }
        }

        /// <summary>
        /// Returns tempPersistentModel if set, else the filter's model, else the report's own
        /// model. Any failure, such as a reportId left at -1, is logged and returns null.
        /// </summary>
        public static string GetPersistentModelByReportBaseDetails(string tempPersistentModel = "", int filterId = 0, int reportId = -1)
        {
            try
            {
                var persistentModel = !tempPersistentModel.IsNullOrEmpty() ? tempPersistentModel : ReportHelper.GetFilter(filterId)?.persistentModel;
                if (persistentModel.IsNullOrEmpty()) return reportsById[0][reportId].persistentModel;
                var reportConfig = reportsById[0][reportId].DeepCopy();
                reportConfig.persistentModel = persistentModel;
                return reportConfig.persistentModel;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"filterId:{filterId} reportId:{reportId} ");
                return null;
            }
        }

        /// <summary>
        /// Dotted names go to GetPersistentModelTypeForFullName. A short name logs an error with
        /// the current stack trace, is looked up in persistentModelTypes and then, if allowed, in
        /// each loaded plugin assembly. The first hit is cached under the short name.
        /// </summary>
        public static Type GetPersistentModelType(string persistentModel, bool searchInAllAssemblyIfNotFoundInCache = true)
        {
            try
            {
                if (persistentModel.Contains('.'))
                    return GetPersistentModelTypeForFullName(persistentModel, searchInAllAssemblyIfNotFoundInCache);
                else
                {
                    PersistentModelInfo.fullnameErr.Error("Use Full name of the persistent model: " + persistentModel +" to retrieve persistent model type");
                    PersistentModelInfo.fullnameErr.Error(Environment.StackTrace);

                    if (persistentModelTypes.ContainsKey(persistentModel))
                        return persistentModelTypes[persistentModel];

                    if (searchInAllAssemblyIfNotFoundInCache)
                    {
                        foreach (var assembly in PluginManager.LoadedAssemblies)
                        {
                            var type = DotNetUtil.LoadType(assembly, persistentModel);
                            if (type != null)
                            {
                                AddPersitentModelType(persistentModel, type);
                                return type;
                            }
                        }
                        Log.Error("Unable to load type " + persistentModel +" from any loaded assemblies");
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Checks the cache first, then each loaded assembly by full name, caching a hit. An
        /// undotted name that no assembly resolves falls back to GetPersistentModelType, which
        /// never calls back here for undotted names, so the two cannot loop. With raiseException
        /// false, every failure returns null.
        /// </summary>
        public static Type GetPersistentModelTypeForFullName(string persistentfullName, bool searchInAllAssemblyIfNotFoundInCache = true, bool raiseException = false)
        {
            try
            {
                if (!persistentfullName.IsNullOrEmpty() && persistentModelTypes.ContainsKey(persistentfullName))
                    return persistentModelTypes[persistentfullName];

                if (searchInAllAssemblyIfNotFoundInCache)
                {
                    foreach (var assembly in PluginManager.LoadedAssemblies)
                    {
                        Type type = null;
                        if (!persistentfullName.IsNullOrEmpty())
                            type = DotNetUtil.LoadType(assembly, "", persistentfullName);

                        if (type != null)
                        {
                            AddPersitentModelType(persistentfullName, type);
                            return type;
                        }
                    }
                    Log.Error("Unable to load type " + persistentfullName +" from any loaded assemblies");
                }

                // This is also reached when searching is turned off, so an undotted name always
                // gets the short-name lookup.
                if (!persistentfullName.IsNullOrEmpty() && !persistentfullName.Contains('.') )
                {
                    Log.Warn("Use Full name of the persistent model: " + persistentfullName + " to retrieve persistent model type");

                    return GetPersistentModelType(persistentfullName, true);
                }
                
            }
            catch (Exception e)
            {
                Log.Exception(e);
                if (raiseException) throw;
                return null;
            }

            // raiseException makes a name that no assembly holds an error for the caller.
            if (raiseException) throw new TypeLoadException("Unable to load persistent model type " + persistentfullName);
            return null;
        }

        /// <summary>
        /// Uses the same profile precedence as Get, but always for the logged-in user. Any failure,
        /// including a missing report, returns null.
        /// </summary>
        public static string GetPersistentModel(int reportId)
        {
            try
            {
                long profileId = AppAuthenticator.GetLoggedInUserId();

                if (reportsById.ContainsKey(profileId) && reportsById[profileId].ContainsKey(reportId))
                    return reportsById[profileId][reportId].persistentModel;

                return reportsById[0][reportId].persistentModel;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores a deep copy under the logged-in user's profile, so that user gets an override
        /// while the shared profile-0 config stays the same. Put leaves reportsByAppName alone
        /// because the copy's profileId is not 0.
        /// </summary>
        public static void UpdatePersistentModel(int reportId, string newPersistentModel)
        {
            var reportConfig = Get(reportId).DeepCopy();
            reportConfig.persistentModel = newPersistentModel;
            reportConfig.profileId = AppAuthenticator.GetLoggedInUserId();

            Put(reportConfig);
        }

        public static bool GetIsAuditMonitoringReport(int reportId)
        {
            var config = Get(reportId);

            // Compares against two fixed model type names; the second match also needs aggregate
            // columns.
            bool isSecurityEventsReport = config.persistentModel == "Zalmevan.Office365.Operations.Activity.Schema.SecurityComplianceAlerts";
            bool isAuditMonitoringReport = config.persistentModel == "Zalmevan.Office365.Operations.Activity.Schema.AggregatedAuditOperationWithUserDetail" && config.aggreagateColumns != null;

            if (isSecurityEventsReport || isAuditMonitoringReport)
                return true;
            else
                return false;
        }
        /// <summary>
        /// The three ranges join into [90000, 110000) and [120000, 130000). For example, 95000 and
        /// 105000 give true, while 115000 and 130000 give false.
        /// </summary>
        public static bool GetIsMonitoringRestrictedReport(int reportId)
        {
            if (reportId >= 90000 && reportId < 100000)
                return true;
            else if (reportId >= 100000 && reportId < 110000)
                return true;
            else if (reportId >= 120000 && reportId < 130000)
                return true;
            else
                return false;
        }
        public static bool GetIsAlertEnabledReportOld(int reportId)
        {
            var config = Get(reportId);
            bool isAuditLogsReport = GetIsAuditMonitoringReport(reportId);
            // All of these must hold: a filter column other than "", no aggregate columns, an
            // empty serialised groupBy, not an audit monitoring report, a workload other than
            // Exchange, and a pack name other than "internal" in any letter case.
            if ((config.intelligentFilterColumnName != "" && config.aggreagateColumns == null && config.groupBy.ToJsonString().IsNullOrEmpty() && !isAuditLogsReport && config.workloadType != (int)WorkloadType.Exchange) && config.packName.ToLower() != "internal")
            {
                var configSyncTypes = new List<String>() { 
                                    "EmailATPSyncJob", "SignInSyncJob", "AuditSyncJob", "ExchangeUsageSyncJob", "O365UsageSyncJob", "ActiveDirectoryAuditSyncJob" };
                var persistentModel = ReportConfigCache.GetPersistentModel(reportId);
                // Sync sources are matched first by persistent model, where any listed job name
                // gives true. Only when the model has no entry is the workload's single sync
                // source compared.
                if (SyncSourceConfig.ItemsByPersistentModel.ContainsKey(persistentModel))
                {
                    foreach (var syncSource in SyncSourceConfig.ItemsByPersistentModel[persistentModel])
                        if (configSyncTypes.Contains(syncSource)) return true;
                }else if(SyncSourceConfig.ItemsByWorkLoad.ContainsKey(config.workloadType))
                {
                    return configSyncTypes.Contains(SyncSourceConfig.ItemsByWorkLoad[config.workloadType]);
                }

                return false;
            }

            return false;

        }

        /// <summary>
        /// Returns true when any primary key attribute has a date or time type, or when the
        /// intelligent filter column has one and is indexed.
        /// </summary>
        public static bool GetIsReportHasPrimaryAndFilterAsDate(ReportConfig reportInfo, bool skipIndex = false)
        {
            if (reportInfo == null)
                return false;
            var primaryKeysList = AttributesCache.GetPrimaryKeyAttributeList(reportInfo.persistentModel);

            // The type is lower-cased before matching, so "DateTime" matches on "date".
            var dataTypeList = primaryKeysList.Where(x => x.dataType.ToLower().ContainsAnyOf("date", "time")).ToList();
            if (!reportInfo.intelligentFilterColumnName.IsNullOrEmpty())
            {
                var attributeInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, reportInfo.intelligentFilterColumnName, false);
                // Models under the dynamic classes namespace skip the index check.
                if(reportInfo.persistentModel.StartsWith(AutomatedDataCollection.Constants.DynamicClassesNamespace ?? "")) skipIndex = true;
                var isIndexed = skipIndex || DbPerformance.isColumnIndexed(reportInfo.reportId, attributeInfo.attributeName);
                if (attributeInfo.dataType.ToLower().ContainsAnyOf("date", "time") && isIndexed)
                {
                    dataTypeList.Add(attributeInfo);
                }
            }

            return dataTypeList.Count > 0;
        }

        public static void LoadFromTable()
        {
            Log.Info("inside load from table");
            try
            {
                Log.Info("Initializing reportconfigcache from table...");
                // Each database row goes through CommonPart. The constructor used here sets no
                // loadingNamespaces or loadingAssembly, so a row adds no type to
                // persistentModelTypes.
                var databaseItems = DBService.FetchDatabaseItems<ReportConfig>();
                foreach (var reportConfig in databaseItems)
                {
                    // Database rows keep their own profileId, since only the sheet Prepare sets it
                    // to 0, so per-user copies return to their profile in reportsById.
                    new ReportConfigCache(reportConfig);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Error while initializing reportconfigcache from table");
            }
        }

        /// <summary>
        /// Duplicates are kept: adding the same pair twice lists the sub-report twice. Failures are
        /// logged with the message only.
        /// </summary>
        public static void AddSubReportId(int baseReportId, int subReportId)
        {
            try{
                if(subReportIdCache == null)
                    subReportIdCache = new Dictionary<int,List<int>>();
                    
                if(!subReportIdCache.ContainsKey(baseReportId))
                    subReportIdCache[baseReportId] = new List<int>();

                subReportIdCache[baseReportId].Add(subReportId);
            }
            catch(Exception e)
            {
                Log.Error($"{e.Message} subReportId:{subReportId}");
            }
        }

        /// <summary>
        /// Set by Load. When true, Put files shared reports under the common product name instead
        /// of ProductName.
        /// </summary>
        static bool isFromEssentialXls = false;

        /// <summary>
        /// Product of the most recent Load; Put reads it for every shared config.
        /// </summary>
        public static string ProductName;

        /// <summary>
        /// The persist parameter is never read in this method. Every call only updates the
        /// in-memory dictionaries. Only shared (profile 0) reports are filed by product name;
        /// per-user copies stay under their profile id.
        /// </summary>
        public static void Put(ReportConfig info, bool persist = true)
        {
            try
            {
                if (!ProductName.IsNullOrEmpty() && info.profileId == 0)
                {
                    var productName = ProductName;
                    // The installation's Office 365 name is mapped to the constant used as the
                    // reportsByAppName key.
                    if (productName == InstallationConfig.ProductNameOffice365)
                        productName = ProductNameConstants.ProductNameOffice365;

                    // Essential sheets override that mapping and land under the common product,
                    // which GetAllReports merges into each product's list.
                    if (isFromEssentialXls)
                        productName = ProductNameConstants.ProductNameCommon;

                    if (!reportsByAppName.ContainsKey(productName))
                    {
                        reportsByAppName[productName] = new Dictionary<int, ReportConfig>();
                    }
                    if (!reportsByAppName[productName].ContainsKey(info.reportId))
                    {
                        reportsByAppName[productName][info.reportId] = info;
                    }
                    else
                    {
                        reportsByAppName[productName][info.reportId] = info;
                    }
                }

                if (!reportsById.ContainsKey(info.profileId))
                    reportsById[info.profileId] = new Dictionary<int, ReportConfig>();

                // This only logs sort keys whose attribute has sorting disabled; the config is
                // stored unchanged.
                CheckSortByWithAttributeCache(info);
                // Stores the reference itself, so later changes to info show in the cache, such as
                // the defaults Prepare sets after CommonPart. A repeated report id replaces the
                // earlier config.
                reportsById[info.profileId][info.reportId] = info;
            }
            catch (Exception e)
            {
                Log.Error(e.Message + " Data:" + info?.ToJsonString());               
            }
        }

        /// <summary>
        /// Logs one error for each sort key whose attribute disables sorting. Attributes that
        /// cannot be found are skipped, and nothing is changed.
        /// </summary>
        public static void CheckSortByWithAttributeCache(ReportConfig reportConfig)
        {
            try{
                 if(reportConfig != null && reportConfig.sortBy != null)
                    {
                        foreach(var sort in reportConfig.sortBy)
                        {
                            var attributeInfo = AttributesCache.GetAttributeInfo(reportConfig.persistentModel,sort.Key);
                            if(attributeInfo != null && attributeInfo.isSortingDisabled){
                                Log.Error($"Sorting is disabled for attribute of {sort.Key} at reportId={reportConfig.reportId}");
                            }
                                
                        }
                    }

            }catch(Exception e){
                Log.Error(e.Message??"");
            }
        }

        /// <summary>
        /// Overwrites any existing entry for the name.
        /// </summary>
        public static void AddPersitentModelType(string persistentModelName, Type persistentModelType)
        {
            persistentModelTypes[persistentModelName] = persistentModelType;
        }

        /// <summary>
        /// Only the sheet constructor sets this; CommonPart resolves types only when it is
        /// non-null.
        /// </summary>
        private Assembly loadingAssembly;
        /// <summary>
        /// Namespaces of the base types, tried as prefixes for short model names.
        /// </summary>
        private List<string> loadingNamespaces;

#region Constructors

        /// <summary>
        /// Each row gets the module, a scope type only where the row has none, and then Prepare,
        /// which ends in Put. The callback returns true even when Prepare returns false, so one bad
        /// row does not stop the load.
        /// </summary>
        private ReportConfigCache(ModulesEnum module, int scopeType, string file, string sheetName, Assembly assembly, List<Type> baseTypes, int workloadType = -1)
        {
            loadingNamespaces = new List<string>();
            loadingAssembly = assembly;
            foreach (var baseType in baseTypes)
            {
                loadingNamespaces.Add(baseType.Namespace);
            }
            // Set before loading because Prepare reads it for each row.
            activeSheetName = sheetName.ToString();
            ExcelLoader.LoadExcelSheet1<ReportConfig>(file, sheetName,
                null,
                (reportConfig, metaProps) =>
                {
                    reportConfig.module = module;
                    reportConfig.scopeType = reportConfig.scopeType ?? scopeType;
                    Prepare(reportConfig, metaProps, workloadType);
                    return true; 
                }
            );
        }

        /// <summary>
        /// Leaves loadingAssembly null, so CommonPart only sets the intelligent filter column and
        /// calls Put.
        /// </summary>
        private ReportConfigCache(ReportConfig reportConfig)
        {
            CommonPart(reportConfig);
        }

#endregion

#region Prepare

        /// <summary>
        /// Fields that CommonPart and Put read (easy filter ids, workload, profile 0) are set
        /// before CommonPart. Inline actions, keywords, labels, constraints and management classes
        /// are set afterwards, on the same object that is already cached.
        /// </summary>
        private bool Prepare(ReportConfig reportConfig, Dictionary<string, object>? metaProps, int workloadType)
        {
            try
            {

                // The pattern matches an em dash or a run of en dashes, and each match becomes one
                // hyphen: "Mail –– Usage" becomes "Mail - Usage".
                if (Regex.IsMatch(reportConfig.reportName, @"\u2014|\u2013+"))
                {
                    var reportName = Regex.Replace(reportConfig.reportName, @"\u2014|\u2013+", "-");
                    Log.Warn($"FIX THIS : Unicode Charater is found in ReportName of reportId  {reportConfig.reportId} Before ReportName: {reportConfig.reportName} and AfterReplacing Unicode : {reportName}");
                    reportConfig.reportName = reportName;
                }

                // Adds a trailing period unless the text is empty or already ends with one after
                // trimming: "Lists users" becomes "Lists users.".
                reportConfig.reportDescription = reportConfig.reportDescription.IsNullOrEmpty() || reportConfig.reportDescription.TrimEnd().EndsWith(".") ? reportConfig.reportDescription : reportConfig.reportDescription.TrimEnd() + ".";
                // Sync types come from SyncSourceConfig only when the row gives none. The deep
                // copy keeps the shared list separate.
                if (reportConfig.syncTypes.IsNullOrEmpty() && SyncSourceConfig.ItemsByPersistentModel.ContainsKey(reportConfig.persistentModel))
                    reportConfig.syncTypes = SyncSourceConfig.ItemsByPersistentModel[reportConfig.persistentModel].DeepCopy();

                UpdateEasyFilterConfig(reportConfig);
                reportConfig.packName = reportConfig.packName.IsNullOrEmpty() ? "Premium" : reportConfig.packName;
                // A links value starting with "{" is parsed and serialised again, which normalises
                // its JSON text; other values are kept as they are.
                reportConfig.reportLinks = (reportConfig.reportLinks != null && reportConfig.reportLinks.StartsWith("{")) ? ((reportConfig.reportLinks) as string).DeserializeFromJson<Dictionary<string, object>>().ToJsonString()?.ToString() : reportConfig.reportLinks;

                try
                {
                    // quickActionsName is a comma list of function names, each resolved to its
                    // function id. A name that fails is logged and skipped without dropping the
                    // others.
                    if (metaProps != null && metaProps.ContainsKey("quickActionsName"))
                    {
                        var qaString = metaProps["quickActionsName"]?.ToString();
                        if (!qaString.IsNullOrEmpty())
                        {
                            reportConfig.quickActions = new List<int>();
                            var quickActionsList = qaString.Split(',');
                            foreach (var item in quickActionsList)
                            {
                                try
                                {
                                    var info = ManagementFunctionInfo.Get(item);
                                    reportConfig.quickActions.Add(info.functionId);
                                }
                                catch (Exception e)
                                {
                                    Log.Exception(e, "ReportName:" + reportConfig.reportName + " " + item);
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }

                // An explicit workload wins. Otherwise the sheet name with its first letter
                // upper-cased is parsed as a WorkloadType name, so "exchange" becomes "Exchange".
                // "lync" and "spo" map directly, while "accountAudit" and "Alerts" keep the row's
                // value.
                if (workloadType != -1)
                    reportConfig.workloadType = workloadType;
                else
                {
                    if (activeSheetName != "lync" && activeSheetName != "spo" && activeSheetName != "accountAudit" && activeSheetName != "Alerts")
                        reportConfig.workloadType = ExceptionUtil.JustTry(() =>
                            (int)Enum.Parse(typeof(WorkloadType),
                                char.ToUpper(activeSheetName[0]) + activeSheetName.Substring(1)));
                    else if(activeSheetName == "lync")
                        reportConfig.workloadType = (int)WorkloadType.SkypeForBusiness;
                    else if(activeSheetName == "spo")
                        reportConfig.workloadType = (int)WorkloadType.SharepointOnline;
                }

                // Sheet rows are always stored as shared definitions.
                reportConfig.profileId = 0;
                CommonPart(reportConfig);
                if (reportConfig.inlineActions == null) reportConfig.inlineActions = new Dictionary<string, object>();
                if (reportConfig.keywords == null) reportConfig.keywords = new Dictionary<string, int>();
                if (reportConfig.labels == null) reportConfig.labels = new List<string>();

                SidebarLinks.SetReportLink(reportConfig, activeSheetName, ProductName);

                var puRule = PuRule.CheckIsPuRulePersitentModel(reportConfig.persistentModel);
                // Reports on a PU rule model that group rows are added to the M365 interlink list,
                // but only when that list exists.
                if (puRule != null && reportConfig.groupBy != null && reportConfig.groupBy.Count > 0 && PuRulesCache.interlinkUpdateReportConfigs.ContainsKey(AuditDataModule.M365))
                {
                    PuRulesCache.interlinkUpdateReportConfigs[AuditDataModule.M365].Add(reportConfig.reportId);
                }

                if (metaProps != null && metaProps.ContainsKey("aggregateColumns") && metaProps["aggregateColumns"] != null)
                {
                    // Read before the group-by block, so the constraints include aggregate
                    // columns.
                    reportConfig.aggreagateColumns = metaProps["aggregateColumns"]?.ToString().DeserializeFromJson<Dictionary<string, string>>();
                }

                // The report's existing constraints are removed first, so reloading a report
                // rebuilds them instead of adding to them.
                if (reportConfig.groupBy != null)
                {
                    if (ReportAttributesConstraintCache.items.ContainsKey(reportConfig.reportId))
                        ReportAttributesConstraintCache.items.TryRemove(reportConfig.reportId, out _);
                    AddAttributesConstraintForGroupByReports(reportConfig);
                }

                // Names are trimmed and lower-cased, so " Users " becomes "users"; a null or empty
                // list becomes an empty list.
                if (reportConfig.managementClassList != null && !reportConfig.managementClassList.IsNullOrEmpty())
                    reportConfig.managementClassList = reportConfig.managementClassList.Select(p => p.Trim().ToLower()).ToList();
                else
                    reportConfig.managementClassList = new List<string>();
                
            }
            catch (Exception e)
            {
                Log.Error("reportId :" + reportConfig.reportId);
                Log.Exception(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marks each attribute used to group or aggregate in ReportAttributesConstraintCache. A
        /// group-by entry "name:x" uses the part before the colon. An aggregate value with a comma
        /// uses its second part ("count,userId" gives userId); otherwise the key is used. An
        /// attribute that cannot be found throws, and the calling Prepare catches it and rejects
        /// the row.
        /// </summary>
        public static void AddAttributesConstraintForGroupByReports(ReportConfig reportConfig)
        {
            foreach (var groupBy in reportConfig.groupBy)
            {
                var attributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, (groupBy.Contains(':') ? groupBy.Split(':')[0] : groupBy)).attributeId;
                ReportAttributesConstraintCache.Add(reportConfig.reportId, attributeId, true);
            }
            if (reportConfig.aggreagateColumns != null && reportConfig.aggreagateColumns.Any())
            {
                foreach (var item in reportConfig.aggreagateColumns)
                {
                    int attributeId;
                    if (item.Value.Contains(','))
                    {
                        attributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, item.Value.Split(',')[1]).attributeId;
                        ReportAttributesConstraintCache.Add(reportConfig.reportId, attributeId, true);
                    }
                    else
                    {
                        attributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, item.Key).attributeId;
                        ReportAttributesConstraintCache.Add(reportConfig.reportId, attributeId, true);
                    }

                    
                }
            }
        }

        /// <summary>
        /// Builds a config from a row with a fixed layout: cell 0 name, 1 id, 2 description, 3
        /// sortBy, 4 search columns, 5 filters, 6 model, 7 subquery, 8 group-by, 9 aggregates, 10
        /// easy filters, 11 pack, 12 route, 14 extra query params, 15-17 facets, keywords and
        /// labels, 18-19 display names, 20 links, 21 quick actions, 22 primary filter column, 23
        /// inline actions. Any exception rejects the row and logs its number.
        /// </summary>
        private bool Prepare(IRow row)
        {
            try
            {
                var reportConfig = new ReportConfig();
                reportConfig.reportId = (int)row.GetCell(1).NumericCellValue;
                var description = row.GetCell(0).StringCellValue;
                if(Regex.IsMatch(description, @"\u2014|\u2013+"))
                {
                    Log.Warn($"FIX THIS : Unicode Charater is found in Report description of reportId  {reportConfig.reportId}");
                    description = Regex.Replace(description, @"\u2014|\u2013+", "-");
                    Log.Info("ReportName : "+description);

                }
                reportConfig.reportName = description;
                var desc = row.GetCell(2)?.StringCellValue;
                reportConfig.reportDescription = desc.IsNullOrEmpty() || desc.TrimEnd().EndsWith(".") ? desc : desc.TrimEnd() + ".";
                var sortBy = row.GetCell(3)?.StringCellValue;
                if (!sortBy.IsNullOrEmpty())
                    reportConfig.sortBy = sortBy.DeserializeFromJson<Dictionary<string, int>>();

                var searchColumns = row.GetCell(4)?.StringCellValue;
                if (!searchColumns.IsNullOrEmpty())
                {
                    reportConfig.searchColumns = searchColumns.Split(',').ToList();
                }
                else
                {
                    reportConfig.searchColumns = null;
                }
                var defaultFilters = row.GetCell(5)?.StringCellValue;
                if (!defaultFilters.IsNullOrEmpty())
                    reportConfig.filters = defaultFilters.DeserializeFromJson<Dictionary<string, List<object>>>();
                reportConfig.persistentModel = row.GetCell(6).StringCellValue.Trim();
                var subQuery = row.GetCell(7)?.StringCellValue;
                if (!subQuery.IsNullOrEmpty())
                    reportConfig.subQuery = subQuery.DeserializeFromJson<Dictionary<string, List<object>>>();
                var groupBy = row.GetCell(8)?.StringCellValue.Trim();
                if (!groupBy.IsNullOrEmpty())
                    reportConfig.groupBy = groupBy.Split(',').ToList();
                var aggregateColumns = row.GetCell(9)?.StringCellValue;
                if (!aggregateColumns.IsNullOrEmpty())
                    reportConfig.aggreagateColumns = aggregateColumns.DeserializeFromJson<Dictionary<string, string>>();

                var easyFilter = row.GetCell(10)?.StringCellValue;
                if (!easyFilter.IsNullOrEmpty())
                {
                    // Splitting on commas also splits list values, and a bracketed entry is merged
                    // back. For example, b:["x", "y"] splits into b:["x" and "y"], is joined as
                    // b:["x,y"], and the consumed part is removed.
                    var configValues = easyFilter.Split(',').ToList().Select(p => p.Trim()).ToList();

                    if (easyFilter.Contains('['))
                    {
                        for (int j = 0; j < configValues.Count; j++)
                            if (configValues[j].Contains('['))
                            {
                                int k = j;
                                do
                                {
                                    configValues[j] = configValues[j].TrimEnd('"') + "," + configValues[k + 1].TrimStart('"');
                                    k++;
                                } while (!configValues[k].Contains(']'));
                                configValues.RemoveRange(j + 1, k - j);
                            }
                    }

                    var attributesConfigIds = new List<string>();
                    var extraConfigAttrs = new Dictionary<string, object>();

                    if(configValues != null && !configValues[0].IsNullOrEmpty())
                    {
                        for (var i = 0; i < configValues.Count; i++)
                        {
                            // The text before the first colon is the attribute id. An entry that
                            // has a colon is wrapped in braces and parsed as an object, and its
                            // first entry goes into queryParams["easyFilter"].
                            var configAttributeValues = configValues[i].Split(':');
                            attributesConfigIds.Add(configAttributeValues[0]);

                            if (configAttributeValues.Length > 1)
                            {
                                var configAttriArray = "{" + configValues[i] + "}";
                                var configAttributes = configAttriArray.DeserializeFromJson<Dictionary<string, object>>();
                                extraConfigAttrs.Add(configAttributes.ElementAt(0).Key, configAttributes.ElementAt(0).Value);
                            }
                        }
                    }

                    reportConfig.queryParams = (extraConfigAttrs.Count > 0) ? new Dictionary<string, object> { { "easyFilter", extraConfigAttrs } } : null;
                    reportConfig.easyFilterConfigIds = attributesConfigIds.Count > 0 ? attributesConfigIds : null;

                }
                var packName = row.GetCell(11)?.StringCellValue.Trim();
                reportConfig.packName = packName.IsNullOrEmpty() ? "Premium" : packName;
                var routeName = row.GetCell(12)?.StringCellValue.Trim();
                reportConfig.routeName = routeName.IsNullOrEmpty() ? "" : routeName;
                var query_params = row.GetCell(13)?.StringCellValue.Trim();
                var query_params2 = row.GetCell(14)?.StringCellValue.Trim();
                // The extra params are merged with Add. A key already present, such as easyFilter
                // from the cell above, throws, and the whole row is rejected.
                if (!query_params2.IsNullOrEmpty())
                {
                    var queryParams2 = JsonConvert.DeserializeObject<Dictionary<string, object>>(query_params2);

                    if (reportConfig.queryParams == null)
                    {
                        reportConfig.queryParams = queryParams2;
                    }
                    else
                    {
                        foreach (var kvp in queryParams2)
                        {
                            reportConfig.queryParams.Add(kvp.Key, kvp.Value);
                        }
                    }
                }

                var facets = row.GetCell(15)?.StringCellValue;
                // Empty facets, keywords and labels become empty collections, not null.
                if (facets.IsNullOrEmpty())
                {
                    reportConfig.facets = new Dictionary<string, List<string>>();
                }
                else
                {
                    reportConfig.facets = facets.DeserializeFromJson<Dictionary<string, List<string>>>();
                }

                var keywords = row.GetCell(16)?.StringCellValue;
                if (keywords.IsNullOrEmpty())
                {
                    reportConfig.keywords = new Dictionary<string, int>();
                }
                else
                {
                    reportConfig.keywords = keywords.DeserializeFromJson<Dictionary<string, int>>();
                }

                var labels = row.GetCell(17)?.StringCellValue;
                if (labels.IsNullOrEmpty())
                {
                    reportConfig.labels = new List<string>();
                }
                else
                {
                    reportConfig.labels = labels.DeserializeFromJson<List<string>>();
                }

                var displayPersistentModelName = row.GetCell(18)?.StringCellValue;
                reportConfig.displayPersistentModelName = displayPersistentModelName.IsNullOrEmpty() ? "" : displayPersistentModelName;

                reportConfig.displayPersistentModelNameSingular = row.GetCell(19)?.StringCellValue;
                var reportLinks = row.GetCell(20)?.StringCellValue.Trim();
                reportConfig.reportLinks = (reportLinks != null && reportLinks.StartsWith("{")) ? (reportLinks as string).DeserializeFromJson<Dictionary<string, object>>().ToJsonString()?.ToString() : reportLinks;

                try
                {
                    var qaString = row.GetCell(21)?.StringCellValue.Trim();
                    if (!qaString.IsNullOrEmpty())
                    {
                        reportConfig.quickActions = new List<int>();
                        var quickActionsList = qaString.Split(',');
                        foreach (var cfg in quickActionsList)
                        {
                            try
                            {
                                var cmd = ManagementFunctionInfo.Get(cfg);
                                reportConfig.quickActions.Add(cmd.functionId);
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e, "ReportName:" + reportConfig.reportName + " " + cfg);
                            }
                        }
                    }


                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }

                var primaryFilterColumn = row.GetCell(22)?.StringCellValue.Trim();
                reportConfig.primaryFilterColumn = primaryFilterColumn.IsNullOrEmpty() ? "" : primaryFilterColumn;

                var inlineActions = row.GetCell(23)?.StringCellValue.Trim();
                reportConfig.inlineActions = new Dictionary<string, object>();
                if(!inlineActions.IsNullOrEmpty())
                    reportConfig.inlineActions = inlineActions.DeserializeFromJson<Dictionary<string, object>>();

                // The same sheet-name rule as the other Prepare, except that no explicit workload
                // can be passed here.
                if (activeSheetName != "lync" && activeSheetName != "spo" && activeSheetName!="accountAudit" && activeSheetName != "Alerts")
                    reportConfig.workloadType = ExceptionUtil.JustTry(() =>
                        (int)Enum.Parse(typeof(WorkloadType),
                            char.ToUpper(activeSheetName[0]) + activeSheetName.Substring(1)));
                else if(activeSheetName == "lync")
                    reportConfig.workloadType = (int)WorkloadType.SkypeForBusiness;
                else if(activeSheetName == "spo")
                    reportConfig.workloadType = (int)WorkloadType.SharepointOnline;

                reportConfig.profileId = 0;
                CommonPart(reportConfig);

                SidebarLinks.SetReportLink(reportConfig, activeSheetName, ProductName);

                // Constraints are added only when the report has aggregate columns and no
                // constraints recorded yet. Group-by names are used whole here, without splitting
                // at a colon.
                if (reportConfig.aggreagateColumns != null && reportConfig.aggreagateColumns.Any() && !ReportAttributesConstraintCache.items.ContainsKey(reportConfig.reportId))
                {
                    if (reportConfig.groupBy != null)
                    {
                        foreach (var groupByColumn in reportConfig.groupBy)
                        {
                            var attributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, groupByColumn).attributeId;
                            ReportAttributesConstraintCache.Add(reportConfig.reportId, attributeId, true);
                        }
                    }

                    foreach (var columnName in reportConfig.aggreagateColumns.Keys)
                    {

                        var attributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, columnName).attributeId;
                        ReportAttributesConstraintCache.Add(reportConfig.reportId, attributeId, true);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Exception(e, row.RowNum.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses only the first easy filter id. A datetime or datetime-local attribute becomes the
        /// intelligent filter column, and anything else sets it to "". With no easy filter ids, the
        /// column is left as it is.
        /// </summary>
        public static void UpdateIntelligentFilterColumn(ReportConfig reportConfig)
        {
            if (reportConfig.easyFilterConfigIds != null && reportConfig.easyFilterConfigIds.Count > 0)
            {
                var attribute = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, reportConfig.easyFilterConfigIds.First());
                if (attribute != null && !attribute.dataType.IsNullOrEmpty() &&
                    (attribute.dataType.ToLower() == "datetime" || attribute.dataType.ToLower() == "datetime-local"))
                {
                    reportConfig.intelligentFilterColumnName = attribute.attributeName;
                }
                else
                {
                    reportConfig.intelligentFilterColumnName = "";
                }
            }
        }

        /// <summary>
        /// Resolves the model type once per name: first by namespace prefixes, then by a full-name
        /// lookup in the loading assembly. An unresolved name is not cached, so it is tried again
        /// next time. Without a loading assembly (a database row) nothing is resolved.
        /// </summary>
        public void CommonPart(ReportConfig reportConfig)
        {
            Type persistentModelType = null;
            
            if (loadingAssembly != null && !persistentModelTypes.ContainsKey(reportConfig.persistentModel))
            {
                foreach (var localNamespace in loadingNamespaces)
                {
                    // Namespace "A.B" and model "User" give "A.B.User"; the first namespace with a
                    // hit wins.
                    Type? persistentModelType_Temp = loadingAssembly.GetType(localNamespace + "." + reportConfig.persistentModel);
                    if (persistentModelType_Temp != null)
                    {
                        persistentModelType = persistentModelType_Temp;
                        break;
                    }
                }
                if (persistentModelType == null)
                {
                    persistentModelType = DotNetUtil.LoadType(loadingAssembly, "", reportConfig.persistentModel, true);
                }

                if (persistentModelType != null)
                    persistentModelTypes[reportConfig.persistentModel] = persistentModelType;
            }

            UpdateIntelligentFilterColumn(reportConfig);

            Put(reportConfig, false);
        }

        /// <summary>
        /// Returns true for every attribute id.
        /// </summary>
        public static bool IsAvailableInColumnList(int attributeId)
        {
            return true;
        }
#endregion

        /// <summary>
        /// Applies the same bracket merge and id parsing as Prepare(IRow) to an easyFilterConfigIds
        /// list that is already loaded. Unlike the row version, it keeps existing queryParams: an
        /// easyFilter entry is replaced, other keys stay, and a null queryParams becomes an empty
        /// dictionary.
        /// </summary>
        public static void UpdateEasyFilterConfig(ReportConfig reportConfig)
        {
            try
            {
                if (!reportConfig.easyFilterConfigIds.IsNullOrEmpty())
                {
                    var configValues = reportConfig.easyFilterConfigIds.Select(p => p.Trim()).ToList();
                    for (var i = 0; i < configValues.Count; i++)
                        if (configValues[i].Contains('['))
                        {
                            var j = i;
                            do
                            {
                                configValues[i] = configValues[i].TrimEnd('"') + "," + configValues[j + 1].TrimStart('"');
                                j++;
                            } while (!configValues[j].Contains(']'));
                            configValues.RemoveRange(i + 1, j - i);
                        }

                    var attributesConfigIds = new List<string>();
                    var extraConfigAttrs = new Dictionary<string, object>();

                    if(configValues != null && !configValues[0].IsNullOrEmpty())
                    {
                        for (var i = 0; i < configValues.Count; i++)
                        {
                            var configAttributeValues = configValues[i].Split(':');
                            attributesConfigIds.Add(configAttributeValues[0]);

                            if (configAttributeValues.Length > 1)
                            {
                                string configAttriArray = "{" + configValues[i] + "}";
                                var configAttributes = configAttriArray.DeserializeFromJson<Dictionary<string, object>>();
                                extraConfigAttrs.Add(configAttributes.ElementAt(0).Key, configAttributes.ElementAt(0).Value);
                            }
                        }
                    }

                    Dictionary<string, object> queryParams2 = (extraConfigAttrs.Count > 0) ? new Dictionary<string, object> { { "easyFilter", extraConfigAttrs } } : null;
                    if (reportConfig.queryParams == null)
                        reportConfig.queryParams = new Dictionary<string, object>();

                    if (queryParams2 != null)
                    {
                        if (reportConfig.queryParams.ContainsKey("easyFilter"))
                        {
                            reportConfig.queryParams["easyFilter"] = extraConfigAttrs;
                        }
                        else
                        {
                            reportConfig.queryParams.Add(queryParams2);
                        }
                    }
                    
                    // Ids are kept without their value part, so "days:7" leaves "days".
                    reportConfig.easyFilterConfigIds = attributesConfigIds.Count > 0 ? attributesConfigIds : null;
                }

            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }


    }
}
