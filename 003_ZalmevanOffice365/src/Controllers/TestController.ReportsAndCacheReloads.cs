/*
 * Provides localhost-only test and maintenance HTTP endpoints for the report and Office 365
 * modules, plus a few that allow anonymous callers. The endpoints delete a profile-settings key,
 * reload caches held in static managers, run XLS report-config tests and query sample values and
 * column values for report attributes. The largest path builds sidebar link catalogues: sidebar
 * entries are read from SidebarLinks, filtered to the Reports module, stripped of their nodeId
 * argument by UrlWithNodeId and grouped by workload name. IsRuleBasedInterLinkPresent and
 * IsInterLinkOverRideReport classify each report during that grouping. Several endpoints depend on
 * ReportConfigCache and ReportsAttributesCache already being loaded, and the reload endpoints
 * rebuild that shared state.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Essentials.Security;
using System.Linq;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using static Zalmevan.ProductCore.Essentials.ReportBoard.SidebarLinks;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Microsoft.Graph;
using Zalmevan.ProductCore.AppEnvironment;


namespace Zalmevan.Office365.Controllers
{
    public partial class TestController : ControllerBase
    {
        /// <summary>
        /// Removes one profile setting for the Reports module and reloads the settings cache.
        /// Results are reported as plain strings, so a refusal still reaches the caller as a
        /// successful response carrying the message text.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("deleteProfileSettingsCache")]
        [AllowLocalhostOnly]
        public string DeleteProfileSettingsCache(string key, string value, int profileId)
        {
            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) 
                return "Access Denied";
            
            // The key passes if it contains any allowed entry as a substring, not only if it
            // equals one. For example, an allowed entry "abc" also admits the key "xabcY". If
            // profileSettingsAllowedKeys is empty, nothing passes and the final refusal is
            // returned.
            bool canProceed = false;
            foreach (var k in profileSettingsAllowedKeys)
            {
                if (key.Contains(k))
                {
                    canProceed = true;
                    break;
                }
            }
            if (canProceed)
            {
                // Checking HasKey first lets a missing key be reported as its own message rather
                // than passed to Delete.
                if (ProfileTypeTenantManager.HasKey(key, ModulesEnum.Reports, profileId))
                {
                    ProfileTypeTenantManager.Delete(key, profileId, ModulesEnum.Reports);
                    // Initialize runs after Delete so that the in-memory profile settings are
                    // rebuilt without the removed key. Without this step, readers would keep
                    // seeing the old value until some later reload.
                    ProfileSettingsManager.Initialize(true);
                    return "Successfully Deleted the Config";
                }
                else
                {
                    return "Unable to find the specified key";
                }
            }
            return "Not authorized to delete this key.";
        }
        
        [AcceptVerbs("GET")]
        [Route("testReportXlsData")]
        [AllowLocalhostOnly]
        public string TestReportXlsData(string testCaseName)
        {
            // The log context is registered on the current thread before the test starts, so
            // StartTest's logging goes to the XLS test logger.
            Log.RegisterLogContextForCurrentThread(TestReportConfigXls.logger.CustomLog);
            
            TestReportConfigXls.StartTest(testCaseName);
            // The response carries only a pointer to the output file; the test results are not
            // part of the response.
            return "Check Results in webapp\\XlsTesting.txt"; 
        }
        [AcceptVerbs("GET")]
        [Route("GetReportGroupDetails")]
        [AllowLocalhostOnly]
        public object GetReportGroupDetails()
        {
            // On failure the caller gets a plain string instead of the group details object, so
            // clients must tell the two shapes apart.
            try
            {
                return TestReportConfigXls.LoadReportGroupDetails();
            } catch(Exception e)
            {
                Log.Exception(e);
                return "reportgroup details failed to load";
            }

        }

        /*
         *  based on the list of globalids this method will
         *  return back a sample value (some reasonable value) corresponding to that global id
         * 
         */
        
        [AcceptVerbs("POST")]
        [Route("GetSampleValueForGlobalId")]
        [AllowAnonymous]
        public Dictionary<string, string> GetSampleValueForGlobalId([FromBody]List<string> globalIds)
        {
            // Builds a map from each requested global id to its sample input value. Ids that are
            // not in ManagementObjectManager.ItemsByGlobalId, or whose sample value is null, are
            // left out, so the result can be smaller than the request. A repeated id writes the
            // same key again. An empty list gives an empty map. A null body makes the foreach
            // throw, and the catch turns that into a null response.
            try
            {
                Dictionary<string, string> globalIdSampleValueMap = new Dictionary<string, string>();
                foreach (var globalId in globalIds)
                {
                    if (ManagementObjectManager.ItemsByGlobalId.ContainsKey(globalId))
                    {
                        Attributes attribute = ManagementObjectManager.ItemsByGlobalId[globalId];
                        
                        if (attribute.sampleInputValueAsString != null)
                        {
                            globalIdSampleValueMap[globalId] = attribute.sampleInputValueAsString;
                        }
                    }
                    
                }
                return globalIdSampleValueMap;
            } catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        
        /// <summary>
        /// Returns one page of the distinct values of a report column (attributeId in reportId)
        /// under the given filters. By default this is page 0 with 500 rows per page.
        /// </summary>
        [AcceptVerbs(new[] { "GET", "POST" })]
        [Route("getAttributeData")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public object GetAttributeData(int reportId, int attributeId, [FromBody]List<ReportRule> filters = null, int pageNumber = 0, int pageSize = 500, string tenantName = null)
        {
            try
            {
                // A tenant name is resolved by domain, and an extra rule limiting results to that
                // tenant is appended to the caller's filters. If no tenant matches, an error
                // object is returned and no query runs.
                if (!string.IsNullOrEmpty(tenantName))
                {
                    TenantInfo tenantInfo = TenantInfo.GetUsingDomain(tenantName);
                    if (tenantInfo != null)
                    {
                        // The filter list is created when the body supplied none, so the tenant
                        // rule can still be added.
                        filters = filters ?? new List<ReportRule>();
                        // The rule value wraps the tenant id in brackets; a tenant id of abc gives
                        // "[abc]". The rule's other fields are fixed constants.
                        filters.Add(new ReportRule{id=132, condition=11, value=$"[{tenantInfo.TenantId}]",propertyName="tenantId",objectName="Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.UserMFADetailedView" });
                    }
                    else
                    {
                        return new {error = "Tenant not found: "+tenantName};
                    }
                }
                object result = ReportHelper.GetUniqueValueInColumn(pageNumber, pageSize, filters, attributeId, reportId);
                return result;

            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Any failure, including one inside GetUniqueValueInColumn, is returned as an
                // object with the exception message rather than as an error status.
                return new { error = e.Message };
            }

        }

        [AcceptVerbs("GET")]
        [Route("GetInterinkAttributesForReportId")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]

        public List<int> GetInterLinkAttributesForReportId(int reportId, bool includeSelectedColumn=false)
        {
            // Returns the ids of the report's attributes that carry interLinks. It first reads
            // them from the report's current persistent model, then, for override reports, adds
            // the ids listed in the report-based attribute config. It returns null when the report
            // is not cached or when any step throws.
            try
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                if (reportConfig==null)
                {
                    return null;
                }
                string defaultPersistentModel = reportConfig.persistentModel;
                ReportsController reportsController = new ReportsController();
                Dictionary<string, object> reportDetails = reportsController.GetSelectedColumnsList(reportId, null);
                // The model chosen for the report's selected columns takes priority; an empty
                // value falls back to the report's default persistent model.
                string currentPersistentModel = (string)reportDetails["persistentModel"];
                currentPersistentModel = StringExtensions.IsNullOrEmpty(currentPersistentModel) ? defaultPersistentModel : currentPersistentModel;
                // PersistentModels is serialized to JSON and parsed back into a typed map of model
                // name to attributes by id. If the chosen model is not a key of that map, a
                // KeyNotFoundException is thrown and the method returns null.
                var currentModelAttribute = ((reportDetails["PersistentModels"]).ToJsonString()).DeserializeFromJson<Dictionary<string, Dictionary<long, Attributes>>>()[currentPersistentModel];

                // For example, if attribute 5 has interLinks and attribute 7 has none, the list
                // starts as [5].
                var selectedColumns =  currentModelAttribute.Values.Where(attribute => !attribute.interLinks.IsNullOrEmpty()).Select(attribute => attribute.attributeId).ToList();
                if (IsInterLinkOverRideReport(reportId))

                {
                    // The report-based config is cast to a nested map and read at outer key 10. A
                    // different runtime type or a missing key throws, and the method then returns
                    // null.
                    var reportBasedAttributesConfig = ((Dictionary<int,Dictionary<int,Dictionary<int,Dictionary<string,dynamic>>>>)ReportsAttributesCache.reportBasedAttributesConfig)[10];
                    if (reportBasedAttributesConfig.ContainsKey(reportId))
                    {
                        var reportBasedAttributes = reportBasedAttributesConfig[reportId];
                        if (!reportBasedAttributes.IsNullOrEmpty())
                        {
                            foreach (KeyValuePair<int,Dictionary<string,dynamic>> item in reportBasedAttributes)
                            {
                                if (item.Value.ContainsKey("interLinks"))
                                {
                                    // Ids already present are skipped, so the list stays free of
                                    // duplicates. Continuing the example, an override entry for 7
                                    // that has "interLinks" turns [5] into [5, 7].
                                    if (selectedColumns.Contains(item.Key)==false)
                                    {
                                        selectedColumns.Add(item.Key);
                                    }
                                }
                            }
                        }
                    }   
                }
                return selectedColumns;
               
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        
        [AcceptVerbs("GET")]
        [Route("GetLHSLinksBasedOnPersistentModel")]
        [AllowAnonymous]
        public IActionResult GetLhsLinksForPersistentModel()
        {
            // Outer key is the workload name or "others"; inner keys are "{model}.pkModel",
            // "ruleBasedLink", "groupByLink", "OverRideReport" or "lhsLink", each mapping to a
            // list of sidebar URLs.
            Dictionary<string,Dictionary<string,List<string>>> persistentModelBasedLinks = new Dictionary<string, Dictionary<string, List<string>>>();
            Dictionary<string,List<string>> urlWithoutScope = new Dictionary<string, List<string>>();
            
            var linkWithCategory= new Dictionary<string, object>();
            

            
            try
            {
                Dictionary<string, LhsConfig> lhsConfig = SidebarLinks.GetLhsConfigCache();
                Dictionary<string,int> verifyBestReportDict = new Dictionary<string, int>();
                Dictionary<string, List<string>> perScopeRelatedLinks = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> linkWithoutScope = new Dictionary<string, List<string>>();
                if (lhsConfig != null)
                {  
                    foreach (KeyValuePair<string,LhsConfig> items in lhsConfig)
                    {
                        // Each sidebar entry has its own try, so a failing entry is logged with
                        // its key and the remaining entries are still processed.
                        try {
                            if (items.Value.urlModuleType == (int) ModulesEnum.Reports)
                            {
                                string urlWithOutNodeId = UrlWithNodeId(items.Value.urlWithoutScope);
                                if (items.Value.dynamicSegments.ContainsKey("reportId"))
                                {
                                    
                                    int reportId = (int)items.Value.dynamicSegments["reportId"];
                                    // Report links whose report has no interlinked attributes (an
                                    // empty list or null) are not added anywhere, unlike links
                                    // without a reportId, which go to "others".
                                    var interLinkAttributes =
                                        TestingHelper.GetInterLinkAttributesForReportId(reportId);
                                    if (!interLinkAttributes.IsNullOrEmpty())
                                    {
                                        var groupBy = ReportConfigCache.Get(reportId);
                                        // A report missing from ReportConfigCache makes groupBy
                                        // null. An undefined workloadType makes Enum.GetName
                                        // return null, which then fails as a dictionary key. Both
                                        // exceptions are caught by the per-entry handler, so the
                                        // link is skipped.
                                        string workLoadType = Enum.GetName(typeof(WorkloadType),
                                            groupBy.workloadType);
                                        if (persistentModelBasedLinks.NotContainsKey(workLoadType))
                                        {
                                            persistentModelBasedLinks[workLoadType] =
                                                new Dictionary<string, List<string>>();
                                        }

                                        string persistentModelName = groupBy.persistentModel;
                                        // For a report whose persistent model is User, the URL is
                                        // listed under "User.pkModel". The later pass relies on
                                        // that suffix to find these lists.
                                        string key = $"{persistentModelName}.pkModel";
                                        if (persistentModelBasedLinks[workLoadType].NotContainsKey(key))
                                        {
                                            persistentModelBasedLinks[workLoadType][key] = new List<string>();
                                        }

                                        persistentModelBasedLinks[workLoadType][key].Add(urlWithOutNodeId);

                                        // The same URL can also appear in the rule-based, group-by
                                        // and override lists, so one link may be counted under
                                        // several categories of its workload.
                                        if (IsRuleBasedInterLinkPresent(persistentModelName))
                                        {
                                            if (persistentModelBasedLinks[workLoadType].NotContainsKey("ruleBasedLink"))
                                                persistentModelBasedLinks[workLoadType]["ruleBasedLink"]
                                                    = new List<string>();
                                            persistentModelBasedLinks[workLoadType]["ruleBasedLink"]
                                                .Add(urlWithOutNodeId);
                                        }

                                        if (!groupBy.groupBy.IsNullOrEmpty())
                                        {
                                            if (persistentModelBasedLinks[workLoadType].NotContainsKey("groupByLink"))
                                                persistentModelBasedLinks[workLoadType]["groupByLink"]
                                                    = new List<string>();
                                            persistentModelBasedLinks[workLoadType]["groupByLink"]
                                                .Add(urlWithOutNodeId);
                                        }

                                        if (IsInterLinkOverRideReport(groupBy.reportId))
                                        {
                                            if (persistentModelBasedLinks[workLoadType]
                                                .NotContainsKey("OverRideReport"))
                                                persistentModelBasedLinks[workLoadType]["OverRideReport"]
                                                    = new List<string>();
                                            persistentModelBasedLinks[workLoadType]["OverRideReport"]
                                                .Add(urlWithOutNodeId);
                                        }
                                    }
                                }
                                else
                                {
                                    // The "others" bucket is created together with its single
                                    // "lhsLink" list, so the Add below always has a list to append
                                    // to.
                                    if (persistentModelBasedLinks.NotContainsKey("others"))
                                    {
                                        persistentModelBasedLinks["others"] = new Dictionary<string, List<string>>();
                                        persistentModelBasedLinks["others"]["lhsLink"] = new List<string>();
                                    }
                                    persistentModelBasedLinks["others"]["lhsLink"].Add(urlWithOutNodeId);
                                }


                            }
                            
                        }catch (Exception e) {
                            Log.Exception(e ,items.Key);
                        }
                    }

                    // Results are gathered in a separate map and written back only after the
                    // enumeration of persistentModelBasedLinks has finished.
                    var reportRelatedToKeyData = new Dictionary<string, Dictionary<string, List<string>>>();

                    // Based on the Dictionary we pass the list of Report Ids of which the url belongs to
                    // This will give us the best report Id based on attribute title for which the sidebar link belongs
                    foreach (KeyValuePair<string, Dictionary<string, List<string>>> exploringKeys in persistentModelBasedLinks)
                    {
                        foreach (KeyValuePair<string, List<string>> exploringSubKey in exploringKeys.Value)
                        {
                            if (exploringSubKey.Key.Contains(".pkModel"))
                            {
                                // "User.pkModel".Split(".pkModel")[0] gives "User", the model name
                                // passed to TestingHelper.
                                string persistentModelName = exploringSubKey.Key.Split(".pkModel")[0];
                                List<int> bestRelatedReportIdList = new List<int>();
                                List<string> columnNameRelatedToUrl = new List<string>();

                                // LoadBestReport fills bestRelatedReportIdList from the model's
                                // URLs. LoadReportBasedonReportId then uses those ids to fill
                                // columnNameRelatedToUrl, so the two calls must run in this order.
                                TestingHelper.LoadBestReport(persistentModelName, exploringSubKey.Value,
                                    ref bestRelatedReportIdList);

                                TestingHelper.LoadReportBasedonReportId(exploringSubKey.Value,
                                    bestRelatedReportIdList,
                                    ref columnNameRelatedToUrl);


                                if(reportRelatedToKeyData.NotContainsKey(exploringKeys.Key))
                                    reportRelatedToKeyData[exploringKeys.Key] =new Dictionary<string, List<string>>();
                                reportRelatedToKeyData[exploringKeys.Key][exploringSubKey.Key] =
                                    columnNameRelatedToUrl;
                            }


                        }
                    }

                    // Each "{model}.pkModel" list is replaced by the list produced by
                    // LoadReportBasedonReportId. From here on those entries hold that output
                    // instead of the collected URLs.
                    foreach (KeyValuePair<string, Dictionary<string, List<string>>>  toBeAddedReport in reportRelatedToKeyData)
                    {
                        foreach (KeyValuePair<string, List<string>>  toBeAddedSubKey in toBeAddedReport.Value)
                        {
                            if (persistentModelBasedLinks.ContainsKey(toBeAddedReport.Key) && persistentModelBasedLinks[toBeAddedReport.Key].ContainsKey(toBeAddedSubKey.Key))
                            {
                                persistentModelBasedLinks[toBeAddedReport.Key][toBeAddedSubKey.Key] = toBeAddedSubKey.Value;
                            }
                        }
                    }



                    // The "lhsUrl" view flattens every inner list of a workload into one list,
                    // keeping the order in which strings are first seen. Because of the
                    // replacement above, it includes the strings that LoadReportBasedonReportId
                    // produced.
                    foreach (KeyValuePair<string, Dictionary<string, List<string>>> workLoadDetails in persistentModelBasedLinks)
                    {
                        urlWithoutScope[workLoadDetails.Key] = new List<string>();
                        foreach (KeyValuePair<string, List<string>> modelBasedLinks in workLoadDetails.Value)
                        {
                            foreach (string  url in modelBasedLinks.Value)
                            {
                                if(!urlWithoutScope[workLoadDetails.Key].Contains(url))
                                    urlWithoutScope[workLoadDetails.Key].Add(url);
                            }
                        }
                    }

                    foreach (string key in urlWithoutScope.Keys.ToList())
                    {
                        urlWithoutScope[key] = urlWithoutScope[key].Distinct().ToList();
                    }
                }
                

            }catch (Exception e)
            {
                Log.Exception(e);
            }

            // Whatever was built before an exception in the outer try is still returned, so a
            // failure can yield partial data with status 200.
            linkWithCategory["linkWithCategory"] = persistentModelBasedLinks;
            linkWithCategory["lhsUrl"] = urlWithoutScope;
            // The payload is serialized to a JSON string first, so the response body is that
            // string rather than an object for the formatter to serialize.
            var linkWithCategoryString = $"{linkWithCategory.ToJsonString()}";
            return new ObjectResult(linkWithCategoryString)
            {
                StatusCode = 200
            };
        }

        public bool IsRuleBasedInterLinkPresent(string objectClass)
        {
            // For each attribute of the model, every interLink is converted through JSON into a
            // map of names to property maps. The method returns true at the first property map
            // that has a "rule" key; for example, {"X":{"rule":...}} gives true. Any exception,
            // including one for an unknown model, gives false without logging.
            try
            {
                Dictionary<string, Attributes> reportAttributesForThatModel = AttributesCache.GetAttributesesByNameMap(objectClass);
                foreach (KeyValuePair<string,Attributes> attributeInfo in reportAttributesForThatModel)
                {
                    var attributes = attributeInfo.Value.interLinks;
          
                        if (!attributes.IsNullOrEmpty())
                        {
                            foreach (var link in attributes)
                            {
                                Dictionary<string, Dictionary<string, dynamic>> interLink = link.ToJsonString().DeserializeFromJson<Dictionary<string, Dictionary<string, dynamic>>>();

                                foreach (KeyValuePair<string, Dictionary<string, object>> interLinks in interLink)
                                {
                                    if (interLinks.Value.ContainsKey("rule"))
                                        return true;
                                }
                            }


                        }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsInterLinkOverRideReport(int configTypeId)
        {
            // Returns true when the report-based attribute config at outer key 10 has an entry for
            // configTypeId in which at least one attribute's settings contain "interLinks". A
            // missing entry, an empty entry or any exception gives false. Exceptions are also
            // logged.
            try
            {
                var reportBasedAttributesConfig = ((Dictionary<int,Dictionary<int,Dictionary<int,Dictionary<string,dynamic>>>>)ReportsAttributesCache.reportBasedAttributesConfig)[10];
                if (reportBasedAttributesConfig.ContainsKey(configTypeId))
                {
                    var reportBasedAttributes = reportBasedAttributesConfig[configTypeId];
                    if (!reportBasedAttributes.IsNullOrEmpty())
                    {
                        foreach (KeyValuePair<int,Dictionary<string,dynamic>> item in reportBasedAttributes)
                        {
                            if (item.Value.ContainsKey("interLinks"))
                                return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        [AcceptVerbs("GET")]
        [Route("GetLhsLinksForTesting")]
        [AllowAnonymous]
        public IActionResult GetLhsLinks()
        {
            // Groups every Reports-module sidebar URL by its report's workload name, with the
            // nodeId argument removed. Entries without a reportId go to "others". Unlike
            // GetLhsLinksForPersistentModel, this applies no interlink filter.
            Dictionary<string, LhsConfig> lhsConfig = SidebarLinks.GetLhsConfigCache();
            Dictionary<string, List<string>> reportId_LhsLinks = new Dictionary<string, List<string>>();
            if (lhsConfig != null)
            { 
                foreach (KeyValuePair<string,LhsConfig> items in lhsConfig)
                {
                    // A report that is not in the cache or has an undefined workload type throws
                    // here. The handler logs it under the entry key and moves on to the next
                    // entry.
                    try {
                        if (items.Value.urlModuleType == (int) ModulesEnum.Reports)
                        {
                            if ((items.Value.dynamicSegments.ContainsKey("reportId")))
                            {
                                int reportId = (int)items.Value.dynamicSegments["reportId"];
                                ReportConfig groupBy= ReportConfigCache.Get(reportId);
                                string workLoadType = Enum.GetName(typeof(WorkloadType), groupBy.workloadType);
                                if(reportId_LhsLinks.NotContainsKey(workLoadType))
                                {
                                    reportId_LhsLinks[workLoadType] = new List<string>();
                                }

                                string urlWithOutNodeId  = UrlWithNodeId(items.Value.urlWithoutScope);                              
                                reportId_LhsLinks[workLoadType].Add(urlWithOutNodeId);
                            }
                            else
                            {
                                if (reportId_LhsLinks.NotContainsKey("others"))
                                    reportId_LhsLinks["others"] = new List<string>();
                                string urlWithOutNodeId  = UrlWithNodeId(items.Value.urlWithoutScope);
                                reportId_LhsLinks["others"].Add(urlWithOutNodeId);
                            }

                        }
                    }catch (Exception e) {
                        Log.Exception(e ,items.Key);
                    }
                }
            }
            var reportIdLhsLinks = $"{reportId_LhsLinks.ToJsonString()}";
            return new ObjectResult(reportIdLhsLinks)
            {
                StatusCode = 200
            };
        }

        public string UrlWithNodeId(string url)
        {
            // The input is returned unchanged if it cannot be split.
            string urlWithNodeId = url;
            try
            {
                // Only the text between the first and second '?' is treated as arguments. "a?b?c"
                // becomes "a?b", and a URL with no '?' throws at index 1, so the original URL is
                // returned. A null URL is returned as null after the exception is logged.
                string actionName = url.Split('?')[0];
                string arguments = url.Split('?')[1];
         
                var allowedArguments = new List<string>();
                foreach (var argument in arguments.Split('&'))
                {
                    // Any argument containing "nodeId" anywhere, in its name or its value, is
                    // dropped; the match is case-sensitive. For example,
                    // "report?reportId=5&nodeId=3" becomes "report?reportId=5". If every argument
                    // is dropped, the result ends in "?".
                    if (!argument.Contains("nodeId"))
                    {
                        allowedArguments.Add(argument);
                    }
                }

                string joinedArguments = allowedArguments.Join("&");
                urlWithNodeId = actionName+"?"+joinedArguments;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return urlWithNodeId;
        }

        [AcceptVerbs("GET")]
        [Route("LoadReportGroupConfig")]
        [AllowLocalhostOnly]

        public string LoadReportGroupConfig()
        {
            // This uses the default report group file name.
            string fileName = Plugin.Office365.configDirectory + "/reportGroup.xls";
            // The grouped report config is read from reportGroup.xls in the Office 365 plugin's
            // config directory.
            ReportConfigCache.LoadGroupedReportConfig(fileName);
            return "report groupConfig loaded";
        }
        [AcceptVerbs("GET")]
        [Route("reloadPersistentCache")]
        [AllowLocalhostOnly]
        public string ReloadPersistentCache()
        {
            // Initialize(true) rebuilds the persistent cache on request, so the other endpoints
            // see the reloaded data afterwards.
            CacheManager.Initialize(true);
            return "Successfully Reloaded PersistentCache";
            
        }
        
        [AcceptVerbs("GET")]
        [Route("recomputeDpmViews")]
        [AllowLocalhostOnly]
        public string RecomputeDpmViews(string persistentModelName)
        {
            // Blank input is rejected before any recomputation starts.
            if (string.IsNullOrWhiteSpace(persistentModelName))
            {
                return "Please provide at least one persistent model name.";
            }
            
            // Split by comma and trim whitespace
            List<string> persistentModelNames = persistentModelName
                .Split(',')
                .Select(name => name.Trim())
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToList();

            // For example, " A, B,,A " becomes ["A", "B"]. Input such as "," passes the blank
            // check but leaves an empty list, which is still handed to the helper. The helper's
            // boolean result chooses between the success and failure messages.
            bool res = DynamicPersistentModelHelper.CompleteRecomputationDpmViews(persistentModelNames);
            
            return res 
                ?
                    $"Successfully Recomputed DPM Views for: {string.Join(", ", persistentModelNames)}" 
                :
                    $"Failed to Recompute DPM Views. Check logs for details.";
        }

        [AcceptVerbs("GET")]
        [Route("reloadAzureAppAuthInfoCache")]
        [AllowLocalhostOnly]
        public string ReloadAzureAppAuthInfoCache()
        {
            // Rebuilds the Azure app auth info cache from its source.
            AzureAppAuthInfoCache.Initialize();
            return "Successfully Reloaded AzureAppAuthInfoCache";
        }

        [AcceptVerbs("GET")]
        [Route("reloadServiceAppAuthInfoCache")]
        [AllowLocalhostOnly]
        public string ReloadServiceAppAuthInfoCache()
        {
            // Rebuilds the service app auth info cache from its source.
            ServiceAppAuthInfoCache.Initialize();
            return "Successfully Reloaded ServiceAppAuthInfoCache";
        }

        [AcceptVerbs("GET")]
        [Route("reloadDelegatedServiceAppFunctionalityMapper")]
        [AllowLocalhostOnly]
        public string ReloadDelegatedServiceAppFunctionalityMapper()
        {
            // The functionality mapper is reloaded first, then ServiceApplicationInfoCache; both
            // are refreshed by this one request.
            DelegatedServiceAppFunctionalityMapper.InitializeCache();
            ServiceApplicationInfoCache.Initialize();
            return "Successfully Reloaded DelegatedServiceAppFunctionalityMapper cache";
        }

        [AcceptVerbs("GET")]
        [Route("reloadProfileSettingsCache")]
        [AllowLocalhostOnly]
        public string ReloadProfileSettingsCache()
        {
            // Performs the same settings reload that DeleteProfileSettingsCache runs after
            // removing a key.
            ProfileSettingsManager.Initialize(true);
            return "Successfully Reloaded PersistentCache";   
        }

        [AcceptVerbs("GET")]
        [Route("reloadDynamicColCache")]
        [AllowLocalhostOnly]
        public string ReloadDynamicColCache()
        {
            return "NOT Successfully Reloaded Dynamic columns Cache";   
        }
    }
}
