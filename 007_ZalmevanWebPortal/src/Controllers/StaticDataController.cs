/*
 * Serves the web portal's static lookup data over HTTP: enum tables, cached configuration maps,
 * report configs and report counts. The static-data, enum and dummy-data payloads are built on
 * first use and kept in static fields, so every request reuses them. Static data and dummy data
 * are cached per product key, where the Active Directory product gets its own entry and other
 * product names share the entry under the empty string. Building these two payloads happens inside
 * a lock, so concurrent first requests build them once. The report endpoints hand the request body
 * to ReportConfigLoader, and the count endpoints filter ReportConfigCache for the product in the
 * current microservice context.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common; 
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.EnumSpecificConfig;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Akka.Actor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System; 
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common.Extensions;
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Settings.Config;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.Configurations.Entities;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.Office365.Operations.Activity.Configurations;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/staticData")]
    [ApiController]
    public class StaticDataController : ControllerBase
    {

        /// <summary>
        /// Method to get ordered enum configurations for the selected product
        /// </summary>
        /// <param name="appname">name of the product for which enum is to be </param>
        /// <returns>enum configurations as response</returns>
        [Route("enum")]
        public IActionResult GetEnumData(string appname)
        {
            // GetStaticData returns an already serialized JSON string, so the response body is
            // that string rather than an object serialized here.
            var res = StaticDataController.GetStaticData(appname);
            return new ObjectResult(res) { StatusCode = 200 };
        }

        /// <summary>
        /// Method to get enum configurations for the selected product
        /// </summary>
        /// <param name="appname">name of the product for which enum is to be </param>
        /// <returns>enum configurations as response</returns>
        [Route("enumsData")]
        public IActionResult GetEnums(string appname)
        {
            // Like GetEnumData, this returns a prebuilt JSON string, here with the enum tables and
            // enum-specific configuration.
            var res = StaticDataController.GetStaticEnumsData(appname);
            return new ObjectResult(res) { StatusCode = 200 };
        }

        /// <summary>
        /// Holds serialized static-data JSON keyed by the value from GetProductCacheKey, for
        /// example one entry for Active Directory and one empty-string entry for every other
        /// product.
        /// </summary>
        static Dictionary<string, string> data = new Dictionary<string, string>();
        /// <summary>
        /// Enum payload shared by all products; it has no product key and is filled once by
        /// GetStaticEnumsData.
        /// </summary>
        static Dictionary<string, object> enumsData = new Dictionary<string, object>();
        static string oldAppName = null;
        /// <summary>
        /// Guards reads and writes of data so the check-then-build in GetStaticData and the clear
        /// in ResetData don't interleave.
        /// </summary>
        private static readonly object dataLock = new object();

        /// <summary>
        /// Method to get the Node items selected in the Home Page
        /// </summary>
        /// <returns>map with Node and Node Item Details</returns>
        [Route("nodeItems")]
        public Dictionary<string, object> GetNodeItems()
        {
            // The values placed here are the ReportBoard caches themselves, and the response is
            // serialized from them after this method returns.
            Dictionary<string, object> toReturn = new Dictionary<string, object>();
            try
            {
                toReturn["parentNodeCahe"] = ReportBoard.parentNodesCache;
                toReturn["nodeIdForItem"] = ReportBoard.nodeIdForItems;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and whatever entries were already added are still
                // returned, possibly none.
                Log.Exception(ex);
            }
            return toReturn;
        }

        /// <summary>
        /// Only the static-data cache is cleared, so the next GetStaticData call rebuilds its JSON;
        /// the enum and dummy-data caches keep their contents.
        /// </summary>
        public static void ResetData() { lock (dataLock) data.Clear(); }

        /// <summary>
        /// The Active Directory product name maps to itself; any other non-null name maps to the
        /// empty string, so those products share one cache entry in data and dummyData.
        /// </summary>
        private static string GetProductCacheKey(string appName) =>
            appName == null || appName == ProductNameConstants.ProductNameActiveDirectory ? appName : string.Empty;

        public static void Initialize()
        {
            if (AppConfig.IsDevMode) Patch();
        }

        public static void Patch()
        {

        }

        /// <summary>
        /// Method to get the static data for the selected product
        /// </summary>
        /// <param name="AppName">name of the product for whom static data to be fetched</param>
        /// <returns>static data as Response</returns>
        public static string GetStaticData(string AppName)
        {
            try
            {
                // The key is computed outside the lock; only the lookup, build and store need the
                // lock.
                var cacheKey = GetProductCacheKey(AppName);
                lock (dataLock)
                {
                // A cached entry is returned as is, so changes to the underlying caches are not
                // seen until ResetData clears the entry.
                if (!data.ContainsKey(cacheKey) || data == null)
                {
                    Log.Info("Preparing Static Data...");

                    Dictionary<string, object> toParse = new Dictionary<string, object>();

                    // The "common" section is the same for every product; only the "office365"
                    // section below depends on the product.
                    toParse["common"] = GetData_Common();
                    if (AppName == ProductNameConstants.ProductNameActiveDirectory)
                    {
                        // Active Directory data is stored under the same "office365" key, so the
                        // client reads one key whatever the product.
                        toParse["office365"] = ADController.GetStaticData();
                    }
                    else
                    {
                        toParse["office365"] = O365Controller.GetStaticData();
                    }
                    
                    oldAppName = AppName;
                    // The dictionary is serialized once here, and the string is what gets cached
                    // and returned on later calls.
                    data[cacheKey] = $"{toParse.ToJsonString()}";
                }
                return data[cacheKey];
                }
            }
            catch (Exception ex)
            {
                // When building fails, nothing is stored for the key, so the next call tries to
                // build again; the caller gets the exception message instead of JSON.
                Log.Exception(ex);
                return ex.Message;
            }
        }

        public static string GetStaticEnumsData(string AppName)
        {
            try
            {
                // The payload is built only while the cache is empty and reused after that,
                // whatever AppName is passed.
                if (enumsData.IsNullOrEmpty())
                {
                    Dictionary<string, object> newObject = new Dictionary<string, object>();
                    newObject["enums"] = GetEnums();
                    newObject["enumSpecificConfiguration"] = EnumSpecificConfiguration.enumSepcificConfigCache;
                    enumsData = newObject;
                }
                // This runs on every call, including cache hits, and is given the cached
                // dictionary before it is serialized.
                Label.UpdateCustomLabelsInCache(enumsData);
                return $"{enumsData.ToJsonString()}";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Collects product-independent lookup tables: constant types turned into dictionaries by
        /// SerializationUtil, plus configuration caches owned by other components.
        /// </summary>
        private static object GetData_Common()
        {
            Dictionary<string, object> toReturn = new Dictionary<string, object>();
            try
            {
                toReturn["comparisonOperator"] = SerializationUtil.StaticTypeToDictinary(typeof(ComparisonOperator));
                toReturn["fileExtension"] = SerializationUtil.StaticTypeToDictinary(typeof(FileExtension));
                toReturn["scheduleType"] = SerializationUtil.StaticTypeToDictinary(typeof(PeriodType));
                toReturn["months"] = SerializationUtil.StaticTypeToDictinary(typeof(Months));
                toReturn["days"] = SerializationUtil.StaticTypeToDictinary(typeof(Days));
                toReturn["WebSiteLink"] = SerializationUtil.StaticTypeToDictinary(typeof(WebSiteLink));
                toReturn["datePeriod"] = SerializationUtil.StaticTypeToDictinary(typeof(DatePeriod));

                // Each type in this list is stored under its own type name, so adding a type here
                // adds a key of the same name to the payload.
                foreach (var type in new List<Type>
                {
                    typeof(SchedulerStatus),
                    typeof(Zalmevan.ProductCore.Essentials.Alerting.OnHoldReason),
                    typeof(ScheduleOnHoldReason),
                    typeof(LicenseActivationTypes),
                    typeof(Severity),
                    typeof(IntelligentFilterStatus),
                    typeof(ProfiledAttributesConfigTypes),
                    typeof(VisibilityType),
                    typeof(ConfigStatus),
                    typeof(FeatureType),
                    typeof(WorkloadType),
                    typeof(ReportViewMode)
                })
                {
                    toReturn[type.Name] = SerializationUtil.StaticTypeToDictinary(type);
                }

                // From here on the values are existing cache objects and configuration lookups,
                // not converted types.
                toReturn["PersistentModelToGlobalId"] = GlobalAttributeReference.persistentModelToGlobalId;
                toReturn["ManagementObjectByGlobalId"] = ManagementObjectManager.ItemsByGlobalId;
                toReturn["ManagementFunctionInfoById"] = ManagementFunctionInfo.ItemsById;
                toReturn["ManagementClassInfo"] = ManagementClassInfo.Items;
                toReturn["ManagementClassNameByPersistent"] = ManagementClassAndPersistentLinkCache.ManagementClassNameByPersistent;
                toReturn["ManagementAdditionalInfo"] = AdditionalInfo.additionalInfoConfig;
                toReturn["ConfigurationProfileCache"] = ConfigurationProfileCache.cacheByClassType;
                toReturn["ObjectPickerConfig"] = ObjectPickerConfig.pickerCache;
                toReturn["featuresConfig"] = FeatureConfig.GetAllFeatureConfig();
                toReturn["settingsConfig"] = SettingConfig.GetAllSettingConfig();
            }
            catch (Exception ex)
            {
                // A failure part way through leaves the earlier entries in place, and the partial
                // dictionary is still returned and cached by GetStaticData.
                Log.Exception(ex);
            }
            return toReturn;
        }

        /// <summary>
        /// Builds two sections, "enums" from enumsByEnumName and "enumsInfo" from
        /// enumsObjectByEnumName, each split into "office365" and "common".
        /// </summary>
        public static object GetEnums()
        {
            Dictionary<string, object> toParse = new Dictionary<string, object>();
            Dictionary<string, object> toReturn = new Dictionary<string, object>
            {
                ["office365"] = ReportEnums.enumsByEnumName,
                ["common"] = CommonEnums.enumsByEnumName
            };
            toParse["enums"] = toReturn;

            // Reassigning toReturn does not affect the first dictionary, which toParse still holds
            // under "enums".
            toReturn = new Dictionary<string, object>
            {
                ["office365"] = ReportEnums.enumsObjectByEnumName,
                ["common"] = CommonEnums.enumsObjectByEnumName

            };
            toParse["enumsInfo"] = toReturn;
            return toParse;
        }

        /// <summary>
        /// Returns the same layout as GetEnums but only the "common" part, limited to the listed
        /// enum names.
        /// </summary>
        public static object GetRequiredEnum()
        {
            List<string> commonEnumsList = new List<string>();
            commonEnumsList.AddMany(
                "AlertSettingsType",
                "AlertSettingsComparisonOperator",
                "AlertCompareToUnits",
                "AlertCompareToComparisonOperator",
                "AlertCompareTo",
                "AlertRaiseMethod",
                "AlertSeverity",
                "AlertDurationUnit",
                "AttributeTag",
                "NotificationType",
                "ConfigurationProfileType",
                "MailTemplateType"
            );
            Dictionary<string, object> toParse = new Dictionary<string, object>();
            // Only pairs whose key is in the list are kept; a listed name that CommonEnums lacks
            // is simply absent from the result.
            Dictionary<string, object> toReturn = new Dictionary<string, object>
            {
                ["common"] = CommonEnums.enumsByEnumName
                                        .Where(enumPair => commonEnumsList.Contains(enumPair.Key))
                                        .ToDictionary(pair => pair.Key, pair => pair.Value)
            };
            toParse["enums"] = toReturn;

            toReturn = new Dictionary<string, object>
            {
                ["common"] = CommonEnums.enumsObjectByEnumName
                                        .Where(enums => commonEnumsList.Contains(enums.Key))
                                        .ToDictionary(pair => pair.Key, pair => pair.Value)

            };
            toParse["enumsInfo"] = toReturn;
            return toParse;
        }


        [AcceptVerbs("GET", "POST")]
        [Route("reportConfigLoaderSettings")]
        public Object reportConfigLoaderSettings([FromBody] Dictionary<string, object> requiredParams)
        {
            // The body dictionary is passed through unchanged; choosing and filtering the configs
            // happens inside ReportConfigLoader.
            return ReportConfigLoader.GetAllConfigs(requiredParams);
        }

        [AcceptVerbs("POST")]
        [Route("getReportNames")]
        public Object getReportNames([FromBody] List<int> requiredParams)
        {
            // The body is a list of report ids, and the result comes from
            // ReportConfigLoader.GetReportNameAndDescription for those ids.
            return ReportConfigLoader.GetReportNameAndDescription(requiredParams);
        }

        [AcceptVerbs("GET", "POST")]
        [Route("getDashboardConfig")]
        public Object getDashboardConfig([FromBody]List<int> dashboardIds)
        {
            // The body is a list of dashboard ids, forwarded to
            // ReportConfigLoader.GetDashboardConfig.
            return ReportConfigLoader.GetDashboardConfig(dashboardIds);
        }

        [AcceptVerbs("GET", "POST")]
        [Route("GetDashboardConfigWithoutProductCheck")]
        public Object GetDashboardConfigWithoutProductCheck([FromBody] List<int> dashboardIds)
        {
            // Same dashboard ids as getDashboardConfig, but this calls the loader method named as
            // skipping the product check.
            return ReportConfigLoader.GetDashboardConfigWithoutProductCheck(dashboardIds);
        }

        /// <summary>
        /// Method to get the total reports available in the product
        /// </summary>
        /// <param name="appname">name of the product to get total reports available</param>
        /// <param name="deprecatedReports">reports id of the reports which is depricated</param>
        /// <returns></returns>
        [AcceptVerbs("GET", "POST")]
        [Route("getTotalReportsCount")]
        public object GetTotalReportsCount(string appname, [FromBody] List<int> deprecatedReports)
        {
            try
            { 
                // Both counts are computed for the same product, one with deprecated reports
                // excluded and one counting every non-internal report.
                Dictionary<string, int> reports = new Dictionary<string, int>();
                reports["totalReportsWithoutDepricated"] = GetTotalReportsWithoutDepricated(appname, deprecatedReports);
                reports["totalReportsWithoutInternal"] = GetTotalReportsWithoutInternal(appname);

                return reports;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                // Any failure is logged and null is returned in place of the counts.
                return null;
            }
        }

        public int GetTotalReportsWithoutInternal(string appName)
        {
            // The product id is read from the current microservice context.
            int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            // A report counts when its packName is non-empty and not "internal" in any letter
            // case; for example packName "Internal" or "" is not counted, while "Audit" is.
            return ReportConfigCache.GetAllReports(productId).Count(keyValuePair =>  !keyValuePair.Value.packName.IsNullOrEmpty() && keyValuePair.Value.packName.ToLower() != "internal");
        }

        public int GetTotalReportsWithoutDepricated(string appName, List<int> deprecatedReports)
        {
            var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            // This applies the same pack rules as GetTotalReportsWithoutInternal, and also leaves
            // out reports flagged isDeprecated and reports whose reportId appears in
            // deprecatedReports.
            return ReportConfigCache.GetAllReports(productId).Count(keyValuePair => !keyValuePair.Value.packName.IsNullOrEmpty() 
            && !keyValuePair.Value.isDeprecated && keyValuePair.Value.packName.ToLower() != "internal" 
            && !deprecatedReports.Contains(keyValuePair.Value.reportId));


        }

        #region dummy data

        /// <summary>
        /// Caches one metadata dictionary per product key from GetProductCacheKey; dummyDataLock
        /// guards each check, build and store.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> dummyData  = new Dictionary<string, Dictionary<string, object>>();
        private static readonly object dummyDataLock = new object();


        /// <summary>
        /// Method to get the dummy data for Configuration Management 
        /// </summary>
        /// <param name="appname">name of the product whom dummy data to be fetched</param>
        /// <returns>dummy data as Response</returns>
        [AcceptVerbs("GET", "POST")]
        [Route("getDummyEnumData")]
        public object GetDummyEnumData(string appname)
        {
            try
            {
                // The dictionary goes into an ObjectResult with status 200; if building throws,
                // the exception is logged and its message is returned instead.
                var res = GetDummyData(appname);
                return new ObjectResult(res) { StatusCode = 200 };
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ex.Message;
            }
        }

        public static object GetDummyData(string AppName)
        {
            var cacheKey = GetProductCacheKey(AppName);
            lock (dummyDataLock)
            {
            // NotContainsKey is checked first, so the indexer is only used for a key that exists;
            // an entry that exists but is empty is rebuilt too.
            if (dummyData.NotContainsKey(cacheKey) || dummyData[cacheKey].IsNullOrEmpty())
            {
                Dictionary<string, object> val = new Dictionary<string, object>();
                // These are report and attribute metadata caches collected for configuration
                // management.
                val["reportBasedAttributesConfig"] = ReportsAttributesCache.reportBasedAttributesConfig;
                val["reportsAttributesDisplayNames"] = ReportsAttributesCache.reportsAttributesDisplayNames;
                val["reportBasedTransformerNames"] = ProfiledReportAttributesCache.GetReportBasedAttributesObject(true);
                val["excludeAttributesToReports"] = ReportAttributesConstraintCache.items;
                val["includedFromDefaultColumns"] = ReportsAttributesCache.includedFromDefaultColumns;
                val["geoAttributesList"] = AttributesCache.geoAttributeDetails;
                val["globaIdentifiers"] = GlobalAttributeReference.persistentModelToGlobalId;
                // Only the property-group classification is taken from the group mapping list.
                val["propGroupList"] = AttributesCache.attributesGroupMappingList[GroupClassificationType.PropGroup];
                val["persistentModelInfo"] = PersistentModelInfo.Items;
                // The audit operation table depends on the product: Active Directory uses its own,
                // and every other product uses AuditOperationInfo.
                if (AppName == ProductNameConstants.ProductNameActiveDirectory)
                {
                    val["auditEventsById"] = ActiveDirectoryAuditOperationInfo.ItemsById;
                }
                else
                {
                    val["auditEventsById"] = AuditOperationInfo.ItemsById;
                }
                // The stored dictionary is returned to every later caller with the same key.
                dummyData[cacheKey] = val;
            }
            return dummyData[cacheKey];
            }
        }
        #endregion
    }
}
