using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.NewDbperformace;
using Zalmevan.ProductCore.Essentials.Alerting;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.Transform;
using NHibernate.Type;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Zalmevan.Common.Extensions;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    /// <summary>
    /// All members are static and the class keeps no per-request state; the only shared state is
    /// the static fields below, which are set at type initialization.
    /// </summary>
    public class ReportHelper
    {
        /// <summary>
        /// Resolved by name when the type is initialized. GetMethod throws on an ambiguous match,
        /// so GetPagedList must stay a single public static method with that name. Both GetReport
        /// overloads close it over the report's model type with MakeGenericMethod, and pass
        /// positional argument arrays that must follow its parameter order.
        /// </summary>
        public static readonly MethodInfo GetPagedListMethodInfo = typeof(ReportHelper).GetMethod("GetPagedList");
        /// <summary>
        /// Used by the GetReport overload that takes a ReportDetails and a ProjectionList to call
        /// GetReportResult&lt;T&gt; for a model type known only at run time. Overloading
        /// GetReportResult would make this lookup throw during type initialization.
        /// </summary>
        public static readonly MethodInfo GetReportResultMethodInfo = typeof(ReportHelper).GetMethod("GetReportResult");
        /// <summary>
        /// Input types whose rule values UpdateFilterValue expects as a JSON array. An IN or NOT_IN
        /// rule on one of these that carries a bare scalar value is rewritten as a one-element JSON
        /// array.
        /// </summary>
        public static string[] ArrayBasedInputTypes = new string[] { "localization","reports-filter", "msolicence-dropdown", "roleId", "label-list", "display-name-id","ps-enums","enums","groups","office365-product-dropdown","reports-dropdown","resource-mailboxes","isAdmin","autoMappingUser","resourceType","identityType","privateObjectChoice" };
        /// <summary>
        /// Read by GetCount, which passes it to GenericUtil.InvokeGenericMethod together with the
        /// report's model type, so GetCountOf&lt;T&gt; can run without a compile-time type.
        /// </summary>
        public static MethodInfo GetCountMethodInfo = typeof(ReportHelper).GetMethod("GetCountOf");
        /// <summary>
        /// Operators that take no operand. GetFilterCriteria leaves the converted value null for
        /// these and never reads the slot after the operator, although it still steps two slots
        /// forward in the operator/value list.
        /// </summary>
        public static readonly ComparisonOperator[] NonValueOperators = {
            ComparisonOperator.NULL, ComparisonOperator.NOT_NULL,
            ComparisonOperator.EMPTY, ComparisonOperator.NOT_EMPTY,
            ComparisonOperator.NOT_SPECIFIED, ComparisonOperator.SPECIFIED,
            ComparisonOperator.NEVER_RESET, ComparisonOperator.WAS_RESET,
            ComparisonOperator.IS_FALSE, ComparisonOperator.IS_TRUE,
            ComparisonOperator.EMPTY_JSON_ARRAY, ComparisonOperator.NOT_EMPTY_JSON_ARRAY
        };
        /// <summary>
        /// Builds a map from attribute name to sort direction out of view-column dictionaries. Only
        /// columns whose sortByPriority is above zero count, and they are added in ascending
        /// priority order. Example: column A {sortByPriority 2, attributeId 7, sortBy -1} and
        /// column B {sortByPriority 1, attributeId 3, sortBy 1} add B's attribute name with 1
        /// first, then A's with -1. Errors are logged, and the entries built so far are returned.
        /// </summary>
        public static Dictionary<string, int> GetSortedOptionFromColumns(List<Dictionary<string, object>> reportAttrInfo, string persistentModel = "")
        {
            Dictionary<string, int> sortedOptions = new Dictionary<string, int>();
            SortedList<int, Dictionary<string, object>> priorityToReportAttrInfo = new SortedList<int, Dictionary<string, object>>();
            // Attribute definitions of the given persistent model, keyed by id. Columns whose
            // attribute id is missing here are dropped without a log entry.
            Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attrIdToAttributeMap = AttributesCache.GetAttributesesByIdMap(persistentModel);
            Dictionary<string, int> sortedOption = new Dictionary<string, int>();
            try
            {
                foreach (Dictionary<string, object> reportAttrInfoDict in reportAttrInfo)
                {
                    object priorityNumber;
                    // A missing key leaves priorityNumber null, and Convert.ToInt32(null) returns
                    // 0, so columns without sortByPriority never reach the sorted list.
                    reportAttrInfoDict.TryGetValue("sortByPriority", out priorityNumber);
                    int priority = Convert.ToInt32(priorityNumber);
                    if (priority > 0)
                    {
                        try
                        {
                            // SortedList rejects duplicate keys, and the empty catch swallows
                            // that. The first column seen with a given priority wins, and later
                            // columns with the same priority are ignored.
                            priorityToReportAttrInfo.Add(priority, reportAttrInfoDict);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
                // SortedList enumerates keys in ascending order, so priority 1 is handled before
                // priority 2 regardless of the input order.
                foreach (KeyValuePair<int, Dictionary<string, object>> pair in priorityToReportAttrInfo)
                {
                    Dictionary<string, object> reportAttrInfoDict = pair.Value;
                    object attrId;
                    reportAttrInfoDict.TryGetValue("attributeId", out attrId);
                    // This is an unboxing cast, so attributeId must be a boxed long. A boxed int
                    // or a missing key throws here, and the outer catch logs it and returns
                    // whatever entries were already added.
                    long attributeId = (long)attrId;
                    object sortingDirectionObj;
                    reportAttrInfoDict.TryGetValue("sortBy", out sortingDirectionObj);
                    int sortingDirection = Convert.ToInt32(sortingDirectionObj);
                    // A direction of 0 means the column is not sorted. Other values pass through
                    // unchanged; UpdateCriteria later sorts ascending when the value is above zero
                    // and descending otherwise.
                    if (sortingDirection != 0)
                    {
                        if (attrIdToAttributeMap.ContainsKey(attributeId))
                        {
                            // Uses indexer assignment, so two columns mapping to the same
                            // attribute name keep the direction of the later one instead of
                            // throwing.
                            sortedOption[attrIdToAttributeMap[attributeId].attributeName] = sortingDirection;
                        }
                    }


                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
            return sortedOption;
        }

        /// <summary>
        /// Gives the same output shape as GetSortedOptionFromColumns but ignores sortByPriority.
        /// Every column with a non-zero sortBy contributes, in list order. Attribute ids unknown to
        /// the model are logged instead of being dropped silently.
        /// </summary>
        public static Dictionary<string, int> GetSortedOptionFromViewColumns(List<Dictionary<string, object>> reportAttrInfo, string persistentModel = "")
        {
            Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attrIdToAttributeMap = AttributesCache.GetAttributesesByIdMap(persistentModel);
            Dictionary<string, int> sortedOption = new Dictionary<string, int>();
            try
            {
                foreach (Dictionary<string, object> reportAttrInfoDict in reportAttrInfo)
                {
                    object attrId;
                    reportAttrInfoDict.TryGetValue("attributeId", out attrId);
                    long attributeId = (long)attrId;
                    object sortingDirectionObj;
                    reportAttrInfoDict.TryGetValue("sortBy", out sortingDirectionObj);
                    int sortingDirection;
                  // sortBy is parsed from its string form, so a string "-1" works as well as a
                  // number. A non-numeric value is skipped. A missing sortBy leaves the object
                  // null; ToString then throws, and the catch ends the whole loop.
                  if (Int32.TryParse(sortingDirectionObj.ToString(), out sortingDirection) && sortingDirection != 0)
                    {
                        if (attrIdToAttributeMap.ContainsKey(attributeId))
                        {
                            sortedOption[attrIdToAttributeMap[attributeId].attributeName] = sortingDirection;
                        }
                     else Log.Error($"{attributeId} AttributeID is not Available in {persistentModel} persistentModel");
                    }
                }


            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
            return sortedOption;
        }

        /// <summary>
        /// Older entry point that takes filter sources separately. It combines the stored filter's
        /// rules, the unsaved rules cached for the browser tab, and customFilters, then runs
        /// GetPagedList&lt;T&gt; for the report's model type with the intermediate view skipped. On
        /// return, pageSize holds the query's total record count, not the page size that was
        /// requested.
        /// </summary>
        public static Object GetReport(int reportId, int pageNumber, ref long pageSize,
            Dictionary<string, int> sortOptions, bool isAscending, List<ReportRule> customFilters, string filterId, string unSavedFilterId, string tabGUID, string searchStr, bool transform, bool returnPagedListAlone = false, bool getCompactData = true, long profileId = 0,bool getCount = false,bool sendCountInResponse=false)
        {
            List<ReportRule> filterRules = new List<ReportRule>();
            List<ReportRule> unsavedFilterRules = null;
            try
            {
                // A stored filter keeps its rules as a JSON list of ReportRule in
                // ReportsFilter.filters. A non-numeric filterId fails in Convert.ToInt32 and is
                // logged, which leaves the rule list empty instead of failing the request.
                if (!filterId.IsNullOrEmpty()) //stored filter
                {
                    int filterIdInt;
                    try
                    {
                        filterIdInt = Convert.ToInt32(filterId);
                        ReportsFilter reportFilter = GetFilter(filterIdInt);
                        if (reportFilter != null)
                        {
                            filterRules = reportFilter.filters.DeserializeFromJson<List<ReportRule>>();
                        }
                        else
                        {
                            Log.Error($"{reportId}/{pageNumber}/{pageSize} > ReportsFilter does not exist for this filterId {filterIdInt}");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e,$"{reportId}/{pageNumber}/{pageSize} > User provided filterId '{filterId}' which supposed to be integer");
                    }

                }
                // Unsaved rules are looked up only when both the unsaved filter id and the tab
                // GUID are present. They are appended after the stored filter's rules, and also
                // kept on their own for the response's unsavedFilters.
                if (!unSavedFilterId.IsNullOrEmpty() && !tabGUID.IsNullOrEmpty()) //unstored Filter
                {
                    List<ReportRule> unsavedFilterList = BrowserTabCache.Get<List<ReportRule>>(tabGUID,unSavedFilterId);
                    if (unsavedFilterList != null)
                    {
                        unsavedFilterRules = unsavedFilterList;
                        filterRules.AddRange(unsavedFilterList);
                    }
                    else Log.Enabled($" filter is null for tabGUID {tabGUID} and filterId {unSavedFilterId} - This should not happen");

                }
                // Copied so that appending customFilters leaves filterRules unchanged. The
                // response reports this combined list as its filters.
                var customFilterRules = filterRules.DeepCopy();
                if (customFilters != null && customFilters.Count > 0)
                {
                    customFilterRules.AddRange(customFilters);
                }
                ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                // An empty sort map from the caller is treated like null and replaced by the
                // report configuration's default sortBy.
                if (sortOptions == null || sortOptions.Count == 0)
                {
                    sortOptions = reportConfig.sortBy;
                }
                MethodInfo pagedListInfo = GetPagedListMethodInfo.MakeGenericMethod(reportConfig.classType);
                // Positional arguments for GetPagedList: uniqueResultForAttributeId -1 selects
                // normal paging, isStartWithArrayCondition is false, skipIntermediateView is true,
                // filterId is 0 and optionType is "row". Any change to GetPagedList's parameter
                // list must be mirrored here, because reflection only checks it at run time.
                object[] arguments = {
                    pageNumber, (int)pageSize, reportConfig, new ReportDetails { reportId = reportId, sortOptions = sortOptions, searchStr = searchStr }, customFilterRules,
                    new ResultFormatSettings { transform = transform, returnPagedListAlone = returnPagedListAlone, getCompactData = getCompactData },
                    new ResultCountSettings { getCount = getCount, sendCountInResponse = sendCountInResponse }, -1, false, true, 0, "row"
                };
                // With returnPagedListAlone the bare PagedList goes back to the caller. Otherwise
                // it is wrapped in a ReportsResult that also carries filters, sort options and the
                // filters available to the client.
                if (returnPagedListAlone)
                {
                    var result = pagedListInfo.Invoke(null, arguments);
                    // TotalCount is read through reflection because the PagedList's generic
                    // argument is known only at run time. The unboxing cast requires that property
                    // to be a long.
                    pageSize = (long)result.GetType().GetProperty("TotalCount").GetValue(result, null);
                    return result;
                }
                else
                {
                    ReportsResult reportData = new ReportsResult();
                    reportData.reportId = reportId;
                    // A null search string is sent back to the client as an empty string.
                    if (searchStr == null)
                    {
                        searchStr = "";
                    }
                    reportData.searchStr = searchStr;
                    // Uses the given profileId (0 by default) and includeAllFilters true, so
                    // filters flagged hideInClient are listed as well.
                    reportData.reportsToFiltersForClient = GetReportsToFilters(profileId, reportId ,"", true);
                    reportData.filters = customFilterRules;
                    reportData.unsavedFilters = unsavedFilterRules;
                    reportData.sortOptions = sortOptions;
                    reportData.pagedList = pagedListInfo.Invoke(null, arguments);
                    pageSize = (long) reportData.pagedList.GetType().GetProperty("TotalCount").GetValue(reportData.pagedList, null);
                    return  reportData;
                }
            }
            catch (Exception e)
            {
                // Logged with report, page and size context and then rethrown, so callers see the
                // failure.
                Log.Exception(e, $"{reportId}/{pageNumber}/{pageSize}");
                throw;
            }
        }

        /// <summary>
        /// Runs the newer GetReport overload with the current delegation context's user as profile
        /// id and default format settings. Any exception, including a missing delegation context,
        /// is logged with the serialized details and null is returned.
        /// </summary>
        public static Object QuickReport(int reportId, int pageNumber, long pageSize, ReportDetails reportDetails)
        {
            try
            {
                long pageSizeInOut = pageSize;
                // The total count that GetReport writes back into pageSizeInOut is not returned to
                // the caller.
                return GetReport(pageNumber, ref pageSizeInOut, reportId, null, DelegationContext.GetCurrentContext().user.id, reportDetails, ResultFormatSettings.Default);
            }
            catch (Exception e)
            {
                Log.Exception(e, "searchStr:" +  (reportDetails != null ? reportDetails.ToJsonString(): null));
                return null;
            }

        }
        /// <summary>
        /// Main report entry point. It fills in default format and count settings, computes rules
        /// from reportDetails, decides whether an intermediate view model replaces the report's own
        /// model, settles the sort options, and expands START_WITH array rules. It then runs
        /// GetPagedList&lt;T&gt; through reflection. Like the older overload, it writes the query's
        /// total count back into pageSize. Errors are logged with context and rethrown.
        /// </summary>
        public static Object GetReport(int pageNumber, ref long pageSize, int reportId = 0, Type classType = null,
            long profileId = 0, ReportDetails reportDetails = null, ResultFormatSettings resultFormatSettings = null, ResultCountSettings resultCountSettings=null, int attributeId = -1 ,bool addUserDetail = true, bool skipIntermediateView = false,string optionType = "row")
        {
            List<ReportRule> reportRules = new List<ReportRule>();
            string searchStr = "";
            QueryRule unsavedQueryRules = new QueryRule();

            //This variables used to lock the get report request when get report is called on service and aggrgate report generation is triggered parallely
            bool objectLocked = false;
            // Set by the intermediate view preparation. When objectLocked is also set, the finally
            // block releases this thread's monitor on it.
            Object intermediateViewObj = null;
            try
            {
                // The report feature context covers the whole call, including the reflective
                // GetPagedList invocation and every cache lookup below.
                using (FeatureContext.Create(FeatureType.Report, reportId))
                {
                    if (resultFormatSettings == null)
                    {
                     resultFormatSettings = new ResultFormatSettings()
                        {
                            returnPagedListAlone = false
                        };
                    }
                    if (resultCountSettings == null)
                    {
                        resultCountSettings = new ResultCountSettings()
                        {
                            getCount = false,
                            sendCountInResponse = false
                        };

                    }
                    if (reportDetails != null)
                    {
                        // The reportId argument overrides whatever id the details carried.
                        // GetComputedReportRules then supplies the rule list used for filtering.
                        reportDetails.reportId = reportId;
                        reportRules = reportDetails.GetComputedReportRules();
                        unsavedQueryRules = reportDetails.unsavedQueryRules;
                    }
                    else
                    {
                        Log.Error("ReportDetails can't be null. Since this method can be used only when there is ReportDetails data. Except reportAPI call from client for viewing reports, other places(SendMail,Download,scheduler export) we are using this.  ");
                    }

                    ReportConfig reportInfo = null;
                    // With reportId 0, the configuration lookup, intermediate view handling and
                    // sort resolution are all skipped. reportInfo then stays null, so the caller
                    // must supply classType.
                    if (reportId != 0)
                    {
                        bool removeIntermediateParentView = false;
                        // An attributeId other than -1 is a distinct-value request for one column.
                        // The intermediate parent view is dropped in three cases: when the given
                        // type is a dynamic aggregate model and one of its intermediate parents
                        // owns the attribute, when it is a non-dynamic aggregate model, or when
                        // the type is not an aggregate model but the report is grouped.
                        if (attributeId != -1)
                        {
                            if (classType != null && IntermediateViewTrackerCache.IsAggregatePersistentModel(classType.FullName))
                            {
                                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(classType.FullName))
                                {
                                    foreach (var parentPersistentModel in PersistentModelRelationCache.GetParentPersistentModels(classType.FullName))
                                    {
                                        if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(parentPersistentModel))
                                        {
                                            if (AttributesCache.GetAttributesesByIdMap(parentPersistentModel).ContainsKey(attributeId))
                                            {
                                                removeIntermediateParentView = true;
                                                break;
                                            }
                                        }
                                    }

                                }
                                else removeIntermediateParentView = true;

                            }
                            else if (ReportConfigCache.Get(reportId).groupBy != null) removeIntermediateParentView = true;
                        }
                        // Grouped reports whose license lacks the AggrReportCustomize feature
                        // never use an intermediate view.
                        if (ReportConfigCache.Get(reportId).groupBy != null &&  !LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize)) skipIntermediateView = true;
                        // A dropped parent view forces skipping. Otherwise the value from the
                        // argument or the license check stands.
                        skipIntermediateView = removeIntermediateParentView ? removeIntermediateParentView : skipIntermediateView ;
                        if (!skipIntermediateView)
                        {
                            // Prepares the intermediate view for this report and these details,
                            // and may take a lock on intermediateViewObj. It can set
                            // reportDetails.tempPeristentModel, which is read on the next line, so
                            // the order matters.
                            IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(reportId,reportDetails, out objectLocked,out intermediateViewObj,addUserDetail);
                            // The temporary model comes from the details, or else from the stored
                            // filter's model when a filterId is set. If neither gives a type the
                            // cache can resolve, the view is skipped and the temporary model
                            // cleared, so GetByReportDetails falls back to the report's own model.
                            var tempPeristentModel = !reportDetails.tempPeristentModel.IsNullOrEmpty() ? reportDetails.tempPeristentModel : reportDetails.filterId != 0 ? GetFilter(reportDetails.filterId).persistentModel: null;
                            if (tempPeristentModel.IsNullOrEmpty() || ReportConfigCache.GetPersistentModelTypeForFullName(tempPeristentModel, true) == null)
                            {
                                skipIntermediateView = true;
                                reportDetails.tempPeristentModel = null;
                            }
                        }

                        // Resolved after the temporary model is settled, because
                        // GetByReportDetails chooses the configuration from reportDetails.
                        reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, reportId);
                        // & binds tighter than ||, so this reads classType == null || (attributeId
                        // != -1 & removeIntermediateParentView). The resolved model is used when
                        // no type was given, or when a distinct-value request dropped the
                        // intermediate parent view.
                        if(classType == null || attributeId != -1 & removeIntermediateParentView)classType = reportInfo.classType;

                        // Reports with customReportInfo keep whatever sort options the details
                        // already carry.
                        if (reportDetails.customReportInfo == null)
                        {
                            // This is a fallback chain; each step runs only while the map is still
                            // null or empty. The order is: priority-ordered view columns from the
                            // request, then the profiled columns of the saved filter, then
                            // profiled columns when a filter id list is present (every column with
                            // a non-zero sortBy), and finally the configured default sortBy.
                            if (reportDetails.sortOptions == null || reportDetails.sortOptions.Count == 0)
                            {
                                if ((reportDetails.sortOptions == null || reportDetails.sortOptions.Count == 0) && reportDetails.viewColumns != null)
                                {
                                  reportDetails.sortOptions = GetSortedOptionFromColumns(reportDetails.viewColumns, classType.FullName);
                                }
                                if ((reportDetails.sortOptions == null || reportDetails.sortOptions.Count == 0) && reportDetails.filterId != 0)
                                {
                                  reportDetails.sortOptions = GetSortedOptionFromColumns(ProfiledReportAttributesCache.GetProfiledAttributes(profileId, (int)DefaultModules.Reports, reportId, reportDetails, false), classType.FullName);
                                }
                                if ((reportDetails.sortOptions == null || reportDetails.sortOptions.Count == 0) &&  ( !(reportDetails.filterIdList.IsNullOrEmpty())&& reportDetails.filterIdList.Count != 0))
                                {
                                  reportDetails.sortOptions = GetSortedOptionFromViewColumns(ProfiledReportAttributesCache.GetProfiledAttributes(profileId, (int)DefaultModules.Reports, reportId, reportDetails, false), classType.FullName);
                                }
                                if (reportDetails.sortOptions == null || reportDetails.sortOptions.Count == 0)
                                {
                                  reportDetails.sortOptions = reportInfo.sortBy;
                                }
                            }
                        }
                    }
                    Log.Enabled(reportRules.ToJsonString(true));
                    // Closed over classType, which may have been replaced above by the resolved
                    // report model.
                    MethodInfo pagedListInfo = GetPagedListMethodInfo.MakeGenericMethod(classType);
                    List<ReportRule> processedReportRules = new List<ReportRule>();
                    bool isStartWithArrayCondition = false;
                    if(reportRules != null)
                    {
                        foreach(var report in reportRules)
                        {
                            // A START_WITH rule whose value is a JSON array is split into one copy
                            // per element, and UpdateCriteria ORs all START_WITH rules together.
                            // Example: value ["ab","cd"] on a name column becomes two rules with
                            // values "ab" and "cd", which turn into name LIKE 'ab%' OR name LIKE
                            // 'cd%'.
                            if (report.condition == (int)ComparisonOperator.START_WITH)
                            {
                                try
                                {
                                    JArray listOfValues = JsonConvert.DeserializeObject<JArray>(report.value);
                                    foreach (var v in listOfValues)
                                    {
                                        var str = (string)v;
                                        var newReportRule = report.DeepCopy();
                                        newReportRule.value = str;
                                        processedReportRules.Add(newReportRule);
                                    }
                                    isStartWithArrayCondition = true;
                                }
                                catch (Exception)
                                {
                                    // A value that is not a JSON array fails to parse, and the
                                    // rule is kept as written.
                                    processedReportRules.Add(report);
                                }
                            }
                            else
                            {
                                // The flag is set by an expanded START_WITH rule and cleared by
                                // every other rule, so it reflects the last rule processed.
                                isStartWithArrayCondition = false;
                                processedReportRules.Add(report);
                            }

                        }
                    }
                    // The order must match GetPagedList's parameters. The expanded rules go to the
                    // query, while the response's filters field below keeps the unexpanded
                    // reportRules.
                    int filterId = reportDetails.filterId;
                    object[] arguments = {
                        pageNumber, (int)pageSize, reportInfo, reportDetails, processedReportRules, resultFormatSettings, resultCountSettings, attributeId,isStartWithArrayCondition, skipIntermediateView,  filterId, optionType
                    };
                    if (resultFormatSettings.returnPagedListAlone)
                    {
                        var result = pagedListInfo.Invoke(null, arguments);
                        pageSize = (long)result.GetType().GetProperty("TotalCount").GetValue(result, null);
                        return result;
                    }
                    else
                    {
                        ReportsResult reportData = new ReportsResult();
                        reportData.reportId = reportId;
                        reportData.searchStr = reportDetails?.searchStr;
                        // Besides the page, the response carries the profile's selected columns,
                        // the dynamic and merged columns, the default column set (an empty list
                        // when none), the filters visible to the profile, and the resolved sort
                        // options.
                        reportData.selectedColumnList = ProfiledReportAttributesCache.GetProfiledAttributes(profileId, (int)DefaultModules.Reports, reportId, reportDetails, false);
                        reportData.dynamicColumnList = DynamicColumnsCache.GetDynamicColumnsByReportId(reportId);
                        reportData.mergedColumnList = MergedHeadersCache.GetMergedColumnsByReportId(reportId);
                        reportData.defaultSelectedColumnList = ProfiledReportAttributesCache.GetDefaultSelectedColumnsList((int)DefaultModules.Reports, ProfiledAttributesConfigTypes.Report, reportId) ?? new List<ProfiledReportAttributes>();
                        reportData.reportsToFiltersForClient = GetReportsToFilters(profileId, reportId, "", true);
                        reportData.reportDetails = reportDetails;
                        reportData.filters = reportRules;
                        reportData.sortOptions = reportDetails.sortOptions;
                        reportData.pagedList = pagedListInfo.Invoke(null, arguments);
                        pageSize = (long) reportData.pagedList.GetType().GetProperty("TotalCount").GetValue(reportData.pagedList, null);
                        return reportData;
                    }
                }
            }
            catch (Exception e)
            {
                // classType in the message shows which model the query ran against after any
                // intermediate view substitution.
                Log.Exception(e, $"{reportId}/{classType}/{pageNumber}/{pageSize}");
                throw;
            }
            finally
            {
                // Monitor locks are re-entrant, so the loop calls Exit until this thread no longer
                // holds the object. That releases every nested acquisition made during the view
                // preparation. Because this runs in finally, a failed query cannot leave the view
                // object locked.
                if (objectLocked && intermediateViewObj != null)
                {
                    while (Monitor.IsEntered(intermediateViewObj)) Monitor.Exit(intermediateViewObj);
                }
            }
        }


        /// <summary>
        /// Dispatches to GetReportResult&lt;T&gt; with the model type chosen by GetByReportDetails,
        /// passing the extra projections, page window and optional order through unchanged.
        /// </summary>
        public static Object GetReport(ReportDetails reportDetails, ProjectionList projectionListArgs,
            int pageIndex = 0, int pageSize = -1, Order order = null)
        {
            ReportConfig reportConfig = ReportConfigCache.GetByReportDetails(reportDetails, reportDetails.reportId);
            MethodInfo getReportResult = GetReportResultMethodInfo.MakeGenericMethod(reportConfig.classType);
            return getReportResult.Invoke(null, new object[] { reportDetails, projectionListArgs, pageIndex, pageSize, order });
        }

        /// <summary>
        /// Runs a report query with the report's group and aggregate projections plus any
        /// projections from the caller. With caller projections it returns the projected rows as
        /// IList&lt;object&gt;; without them it returns a PagedList&lt;T&gt; of entities.
        /// Exceptions are logged, and null is returned in both modes.
        /// </summary>
        public static Object GetReportResult<T>(ReportDetails reportDetails, ProjectionList projectionListArgs,
            int pageIndex, int pageSize = -1, Order order = null) where T : class
        {
            IList<Object> matchRecords = null;
            try
            {

                ReportConfig reportConfig = ReportConfigCache.GetByReportDetails(reportDetails, reportDetails.reportId);
                List<ReportRule> reportRules = reportDetails.GetComputedReportRules();
                using (ISession sessionFactory = DBService.GetSession())
                {
                    ICriteria subQuery = sessionFactory.CreateCriteria<T>();
                    var subQueryClassType = typeof(T);
                    ProjectionList reportProjectionList = GetProjectionList(reportConfig);
                    // How the projections are merged: when both exist, the caller's list is nested
                    // inside the report's list; when only the caller's exists, it is used alone;
                    // when neither exists, no projection is set and whole entities come back.
                    if (reportProjectionList != null && projectionListArgs != null)
                    {
                        reportProjectionList.Add(projectionListArgs);
                    }
                    else if (reportProjectionList == null && projectionListArgs != null)
                    {
                        reportProjectionList = projectionListArgs;
                    }
                    if (order != null)
                    {
                        // Added before UpdateCriteria, so the caller's order comes ahead of the
                        // report's sort orders in the ORDER BY.
                        subQuery.AddOrder(order);
                    }
                    // Called with the default flags: START_WITH array handling off and
                    // intermediate-view mode on. For grouped or aggregate models this applies only
                    // the tenant filter out of the mandatory filters.
                    UpdateCriteria<T>(subQuery, reportConfig, reportDetails, reportRules);
                    if (reportProjectionList != null)
                    {
                        subQuery.SetProjection(reportProjectionList);
                    }

                    // Passing the projection list tells PagingExtension to return projected rows,
                    // which are cast to IList<object>.
                    if (projectionListArgs != null)
                    {
                        matchRecords = (IList<Object>)PagingExtension.GetResultList<T>(subQuery, sessionFactory, reportConfig.reportId, pageIndex, pageSize, reportProjectionList);
                        return matchRecords;
                    }
                    else
                    {
                        var resultList = new PagedList<T>();
                        resultList = (PagedList<T>) PagingExtension.GetResultList<T>(subQuery, sessionFactory, reportConfig.reportId, pageIndex, pageSize);
                        return resultList;
                    }

                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return matchRecords;
        }

        /// <summary>
        /// Executes one page of a report query for model T. It normalizes paging, builds criteria
        /// through UpdateCriteria, and applies grouping projections from either the intermediate
        /// view generator or GetProjectionList. It then either pages rows, optionally with a count,
        /// or fetches the distinct values of one column when a unique-value attribute is requested
        /// or no report config is given. Any exception is logged and an empty PagedList is
        /// returned.
        /// </summary>
        public static PagedList<T> GetPagedList<T>(int pageNumber, int pageSize, ReportConfig reportInfo,
            ReportDetails reportDetails, List<ReportRule> allReportRules, ResultFormatSettings resultFormatSettings, ResultCountSettings resultCountSettings, int uniqueResultForAttributeId = -1 , bool isStartWithArrayCondition = false, bool skipIntermediateView = false, int filterId = 0, string optionType = "row")
            where T : class
        {
            ISession dbSession = null;
            try
            {
                // Negative page numbers become 0. A negative page size means export and uses
                // GetPageSizeForExport. Any size above 100 is replaced by 500, so a request for 50
                // stays 50 while 250 becomes 500.
                if (pageNumber < 0) pageNumber = 0;
                if (pageSize < 0) pageSize = GetPageSizeForExport();
                else if (pageSize > 100) pageSize = 500;
                Stopwatch watch = null;
                // The timing and performance statistics are attached to the result only in dev
                // mode.
                if (AppConfig.IsDevMode)
                {
                    watch = new Stopwatch();
                    watch.Start();
                }
                using (dbSession = DBService.GetSession())
                {
                    var rowCount = 0;
                    var subQuery = dbSession.CreateCriteria<T>();
                    // For custom reports a row-count projection is set first. A projection list
                    // set further down replaces it.
                    if (reportDetails.customReportInfo != null)
                        subQuery = subQuery.SetProjection(NHibernate.Criterion.Projections.RowCount());
                    Conjunction conjunction = new Conjunction();
                    var resClassType = typeof(T);
                    ProjectionList uniqueResultForPropertyProjectionList = null;
                    var resClassTypeDescriptorCollection = PropertyDescriptorCollectionCache.Get(resClassType);
                    // Deep copy, so clearing its filters below leaves the cached configuration
                    // unchanged.
                    var reportInfoCopy = reportInfo != null ? reportInfo.DeepCopy() : null;
                    List<ReportRule> filtersToUpdate = new List<ReportRule>();
                    // A working copy of the rules, so group-by column rules can be removed without
                    // touching the caller's list.
                    filtersToUpdate.AddRange(allReportRules);
                    // Resolved the same way as in GetReport: the details' temporary model first,
                    // then the stored filter's model.
                    string tempPeristentModel = !reportDetails.tempPeristentModel.IsNullOrEmpty() ? reportDetails.tempPeristentModel : reportDetails.filterId != 0 ? GetFilter(reportDetails.filterId).persistentModel: null;

                    if (!skipIntermediateView)
                    {
                        // && binds tighter than ||, so either a grouped report or an aggregate
                        // temporary model qualifies. In intermediate-view mode, the rules that
                        // RemoveGroupByColumns returns are not applied by UpdateCriteria here.
                        if (reportInfo != null && reportInfo.groupBy != null || (!tempPeristentModel.IsNullOrEmpty() && IntermediateViewTrackerCache.IsAggregatePersistentModel(tempPeristentModel)))
                        {
                            foreach (ReportRule rule in IntermediateViewTrackerCache.RemoveGroupByColumns(allReportRules, reportInfo, true))
                            {
                                filtersToUpdate.Remove(rule);
                            }
                        }
                    }
                    // With a custom search configuration, the report's mandatory filters are
                    // removed from the copy before the criteria are built.
                    if (reportDetails.customReportInfo?.SearchConfig != null)reportInfoCopy.filters = null;
                    UpdateCriteria<T>(subQuery, reportInfoCopy, reportDetails, filtersToUpdate, isStartWithArrayCondition, skipIntermediateView);

                    if (reportInfoCopy != null)
                    {
                        if (!skipIntermediateView)
                        {
                            rowCount = reportInfoCopy.reportId;
                            uniqueResultForPropertyProjectionList = IntermediateViewGenerator.GetProjectionList(reportInfoCopy);
                        }
                        else
                        {
                            uniqueResultForPropertyProjectionList = GetProjectionList(reportInfoCopy, reportDetails);
                        }
                    }

                    // AliasToBean fills T's properties from the projection aliases, so every alias
                    // produced must name a property of T.
                    if(uniqueResultForPropertyProjectionList != null)
                        subQuery.SetProjection(uniqueResultForPropertyProjectionList)
                            .SetResultTransformer(Transformers.AliasToBean<T>());

                    PagedList<T> filteredResult = new PagedList<T>();
                    // Normal paging needs a report config and no unique-value attribute.
                    // sendCountInResponse uses the synchronous PagedList call. Otherwise
                    // AsyncPagedList runs, and getCount decides whether a count is requested.
                    if (uniqueResultForAttributeId == -1 && reportInfoCopy != null)
                    {
                        if(resultCountSettings.sendCountInResponse)
                            filteredResult = subQuery.PagedList<T>(dbSession, reportInfoCopy.reportId, pageNumber, pageSize, resultFormatSettings.transform, 0, null, filterId, reportDetails);
                        else filteredResult = subQuery.AsyncPagedList<T>(dbSession, reportInfoCopy.reportId, pageNumber, pageSize, resultFormatSettings.transform, resultCountSettings.getCount, reportDetails.customReportInfo, filterId, reportDetails);
                    }
                    else
                    {
                        // Orders from UpdateCriteria are removed before the distinct-value query.
                        // optionType is passed through to GetUniqueValuesInColumn.
                        subQuery.ClearOrders();
                        // rowCount is set only when reportInfoCopy exists, so this fallback always
                        // passes 0.
                        filteredResult = subQuery.GetUniqueValuesInColumn<T>(dbSession,reportInfoCopy != null ? reportInfoCopy.reportId : rowCount,uniqueResultForAttributeId, pageNumber,pageSize,optionType);
                    }

                    if (AppConfig.IsDevMode)
                    {
                        watch?.Stop();
                        filteredResult.timeTakenInMs = watch?.ElapsedMilliseconds;
                        // Performance statistics are skipped when there is no config or the report
                        // id is 0.
                        if(reportInfoCopy != null && reportInfoCopy.reportId != 0) filteredResult.performanceStats = DbPerformance.getPerformancScore(reportInfoCopy.reportId,reportDetails);
                    }
                    return filteredResult;
                }
            }
            catch (Exception e)
            {
                // A query cancelled through the custom session is logged as a cancellation instead
                // of an exception. Both paths fall through to the empty result below.
                if (isCancelQueryException(dbSession))
                {
                    Log.Enabled($"Query is Canceled for " + $"pageNumber:{pageNumber} pageSize:{pageSize} " + $"sortBy:{reportDetails?.sortOptions?.ToJsonString()} " + $"reportMandatoryFilters:{reportInfo?.filters?.ToJsonString()} " + $"customFilters:{allReportRules?.ToJsonString()}");
                }
                else
                    Log.Exception(e, $"pageNumber:{pageNumber} pageSize:{pageSize} " + $"sortBy:{reportDetails?.sortOptions?.ToJsonString()} " + $"reportMandatoryFilters:{reportInfo?.filters?.ToJsonString()} " + $"customFilters:{allReportRules?.ToJsonString()}");
            }
            // Callers cannot tell a failed or cancelled query from one with no rows; both give an
            // empty PagedList.
            return new PagedList<T>();
        }

        /// <summary>
        /// True only for the custom session implementation with its cancel flag set; a null or any
        /// other session counts as not cancelled. The reference assigned by the using block is
        /// still readable after disposal, which is when this is called.
        /// </summary>
        private static bool isCancelQueryException(ISession session)
        {
            return session != null && session is CustomISessionImpl&& ((CustomISessionImpl)session).isCancelTrigered;
        }
        /// <summary>
        /// Lazily streams every matching entity, page by page, with a new session opened and closed
        /// for each page. Because it is an iterator, nothing runs until enumeration starts. Paging
        /// stops when a page returns fewer rows than pageSize: with 1000 and 2500 rows it reads
        /// 1000, 1000 and 500; with exactly 2000 rows a third, empty query ends it.
        /// </summary>
        public static IEnumerable<T> GetReportRawData<T>(ReportDetails reportDetails, int pageSize = 1000)
            where T : class
        {
            int pageIndex = 0;
            ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);
            // Null or empty sort options take the configured default, so every page query uses the
            // same ORDER BY.
            if (reportDetails.sortOptions.IsNullOrEmpty())
            {
                reportDetails.sortOptions = reportConfig.sortBy;
            }
            List<ReportRule> reportRules = reportDetails.GetComputedReportRules();

            IList<T> data;
            do
            {
                using (ISession sessionFactory = DBService.GetSession())
                {
                    ICriteria query = sessionFactory.CreateCriteria<T>();
                    UpdateCriteria<T>(query, reportConfig, reportDetails, reportRules);
                    DelegationRuleManager.UpdateDelegationRules(query);

                    // The offset is pageIndex * pageSize, so page 2 with size 1000 starts at row
                    // 2000.
                    data = query.SetFirstResult(pageIndex * pageSize)
                    .SetMaxResults(pageSize)
                    .List<T>();
                }

                foreach (T item in data)
                {
                    yield return item;
                }

                pageIndex++;

            } while (data.Count == pageSize);
        }

        /// <summary>
        /// Fetches a single page starting at pageIndex * pageSize with delegation rules applied,
        /// and logs the generated SQL at info level. Errors are logged and an empty list is
        /// returned.
        /// </summary>
        public static IList<T> GetReportRawData<T>(ReportDetails reportDetails, int pageSize, int pageIndex)
            where T : class
        {
            try
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);

                List<ReportRule> reportRules = reportDetails.GetComputedReportRules();

                // Only a null sort map is replaced, first by the configured default and then by an
                // empty map. An empty map from the caller stays empty.
                reportDetails.sortOptions = reportDetails.sortOptions ?? reportConfig.sortBy ?? new Dictionary<string, int>();

                using (ISession sessionFactory = DBService.GetSession())
                {
                    ICriteria query = sessionFactory.CreateCriteria<T>();
                    UpdateCriteria<T>(query, reportConfig, reportDetails, reportRules);
                    DelegationRuleManager.UpdateDelegationRules(query);
                    Log.Info("The custom enum value query is " + query.GetSql());
                    return query.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<T>();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new List<T>();
        }

        /// <summary>
        /// Looks up the report's model type and calls GetCountOf&lt;T&gt; through reflection.
        /// Exceptions from the count propagate to the caller.
        /// </summary>
        public static long GetCount(ReportDetails reportDetails)
        {
            Type reportModelType = ReportConfigCache.Get(reportDetails.reportId).classType;
            return (long) GenericUtil.InvokeGenericMethod(GetCountMethodInfo, reportModelType, null,
                new object[] { reportDetails });
        }

        /// <summary>
        /// Counts the rows matching a report under its feature context. Partitioned models are
        /// limited to the current partition id, criteria are built with isSkipIntermediateView
        /// true, and delegation rules are added. Grouped reports return the number of groups; other
        /// reports return a single COUNT(*).
        /// </summary>
        public static long GetCountOf<T>(ReportDetails reportDetails) where T : class
        {
            using (FeatureContext.Create(FeatureType.Report,reportDetails.reportId))
            {
                IList<T> matchRecords = null;
                int totalRecordCount = 0;
                ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);
                List<ReportRule> reportRules = reportDetails.GetComputedReportRules();
                using (ISession sessionFactory = DBService.GetSession())
                {
                    ICriteria subQuery = sessionFactory.CreateCriteria<T>();

                    // Only models implementing IPartitionRecord get the partition restriction.
                    if (typeof(IPartitionRecord).IsAssignableFrom(typeof(T)))
                        subQuery.Add(Restrictions.Eq("partitionId",
                            PartitionRecordManager.GetUpdatedPartitionId<T>()));

                    UpdateCriteria<T>(subQuery, reportConfig, reportDetails, reportRules, false, true);
                    DelegationRuleManager.UpdateDelegationRules(subQuery);
                    // UpdateCriteria adds sort orders, which a count does not use, so they are
                    // removed.
                    subQuery.ClearOrders();
                    // Every group row is loaded and counted in memory. For example, three distinct
                    // department values give 3.
                    if (reportConfig.groupBy != null)
                    {
                        subQuery.SetProjection(GetProjectionList(reportConfig));
                        return subQuery.List().Count;
                    }
                    else
                    {
                        subQuery.SetProjection(Projections.RowCountInt64());
                        return subQuery.List<long>()[0];
                    }
                }
            }
        }

        /// <summary>
        /// Adds every restriction and order for a report query to criteria. Rules collect in one
        /// conjunction: START_WITH rules are ORed inside a disjunction, other rules are ANDed, and
        /// then the saved-filter, unsaved, mandatory and sub-scope query rules are added. With a
        /// config it also adds sort orders, mandatory filters, default query-rule filters, search
        /// text and a multi-column IN sub-query. A failure adds the SQL condition 1=0, so the query
        /// returns no rows.
        /// </summary>
        public static void UpdateCriteria<T>(ICriteria criteria, ReportConfig reportInfo, ReportDetails reportDetails,
            List<ReportRule> allReportRules, bool isStartWithArrayCondition= false, bool isSkipIntermediateView = false) where T : class
        {
            try
            {
                // Without a config, the generic type decides which property descriptors are used.
                Type classType = reportInfo?.classType ?? typeof(T);
                Conjunction conjunction = new Conjunction();
                Disjunction disjunction = new Disjunction();
                PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(classType);
                try
                {
                    if (allReportRules != null && allReportRules.Count > 0)
                    {
                        List<ReportRule> filterRules = new List<ReportRule>();
                        List<ReportRule> queryRules = new List<ReportRule>();
                        // START_WITH rules are routed to the disjunction; all other rules are
                        // ANDed directly.
                        foreach (ReportRule eachRule in allReportRules)
                        {
                            if (eachRule.condition == (int)ComparisonOperator.START_WITH)
                            {
                                filterRules.Add(eachRule);
                            }
                            else
                            {
                                queryRules.Add(eachRule);
                            }
                        }


                        // The disjunction goes into the conjunction as a single AND term. Rules r1
                        // and r2 with START_WITH plus r3 with EQ give (r1 OR r2) AND r3.
                        if (filterRules != null && filterRules.Count > 0)
                        {
                            CustomFilterHelper.SetCustomFilterCriteria(filterRules, propertyDescriptorCollection, disjunction,
                                                                   classType);
                            conjunction.Add(disjunction);
                        }
                        if (queryRules != null && queryRules.Count > 0)
                        {
                            CustomFilterHelper.SetCustomFilterCriteria(queryRules, propertyDescriptorCollection, conjunction,
                                classType);
                        }
                    }
                    // The saved filter's query rule arrives as a JSON string and is deserialized
                    // into a QueryRule before being added.
                    var savedFilterQueryRuleString = reportDetails.GetSavedFilterQueryRule();
                    if (!savedFilterQueryRuleString.IsNullOrEmpty())
                    {
                        QueryRule queryRule= savedFilterQueryRuleString.DeserializeFromJson<QueryRule>();
                        CustomFilterHelper.SetCustomFilterCriteria(null, propertyDescriptorCollection, conjunction,
                            classType, queryRule);
                    }

                    if (reportDetails.unsavedQueryRules != null)
                    {
                        CustomFilterHelper.SetCustomFilterCriteria(null, propertyDescriptorCollection,
                            conjunction, classType, reportDetails.unsavedQueryRules);
                    }
                    if (reportDetails.mandatoryQueryRules != null)
                    {
                        CustomFilterHelper.SetCustomFilterCriteria(null, propertyDescriptorCollection,conjunction, classType,reportDetails.mandatoryQueryRules);
                    }

                    if (reportDetails.subScopeFilters != null)
                    {
                        CustomFilterHelper.SetCustomFilterCriteria(null, propertyDescriptorCollection, conjunction,
                            classType, reportDetails.subScopeFilters);
                    }
                }
                catch (Exception)
                {
                    // A failure while turning rules into criteria adds 1=0, but the method keeps
                    // going, so sorting and the remaining clauses are still added.
                    criteria.Add(Expression.Sql("1=0"));
                }
                // Without a config, only the rule conjunction is added: no sort, mandatory
                // filters, search or sub-query.
                if (reportInfo == null)
                {
                    criteria.Add(conjunction);
                    return;
                }
                //Sorting
                if (reportDetails.sortOptions?.Count > 0)
                {
                    foreach (var eachField in reportDetails.sortOptions)
                    {
                        // PropertyDescriptorCollection's string indexer returns null for an
                        // unknown name. The else branch then logs the key instead of sorting by
                        // it.
                        PropertyDescriptor propDescriptor = reportInfo.propertyInfo[eachField.Key];
                        if (propDescriptor != null)
                        {
                            var key = eachField.Key;
                            Order sortOrder = null;
                            // When the intermediate view is skipped, an aggregate column is sorted
                            // by its aggregate, using the type before the comma. For example,
                            // aggreagateColumns["total"] = "sum,amount" sorts by sum(total).
                            if (isSkipIntermediateView && reportInfo.aggreagateColumns!= null && reportInfo.aggreagateColumns.ContainsKey(key))
                            {
                                var projections = GetProjection(reportInfo.aggreagateColumns[key].Split(',')[0],key);
                                sortOrder = eachField.Value > 0 ? Order.Asc(projections) : Order.Desc(projections);
                            }
                            else if (isSkipIntermediateView && (reportInfo.groupBy != null || reportDetails.groupBy != null))
                            {
                              // In a grouped query, group columns are sorted through a projection,
                              // with lower() for strings. Other columns use a plain property
                              // order, made case-insensitive for strings.
                              if ((reportInfo.groupBy != null && reportInfo.groupBy.Contains(key)) || (reportDetails.groupBy != null && reportDetails.groupBy.Contains(key)))
                                {
                                    IProjection projections;
                                    if (propDescriptor.PropertyType == typeof(string))
                                        projections = NHibernate.Criterion.Projections.SqlFunction(
                                            "lower", NHibernateUtil.String, NHibernate.Criterion.Projections.Property(key));
                                    else
                                        projections = NHibernate.Criterion.Projections.Property(key);
                                    sortOrder = eachField.Value > 0 ? Order.Asc(projections) : Order.Desc(projections);
                                }
                                else
                                {
                                    sortOrder = eachField.Value > 0 ? Order.Asc(key) : Order.Desc(key);
                                    if (propDescriptor.PropertyType == typeof(string))
                                        sortOrder = sortOrder.IgnoreCase();
                                }
                            }
                            else if(reportInfo.groupBy != null || reportDetails.groupBy != null)
                            {
                                IProjection projections;
                                if (propDescriptor.PropertyType == typeof(string))
                                    projections = NHibernate.Criterion.Projections.SqlFunction(
                                        "lower", NHibernateUtil.String, NHibernate.Criterion.Projections.Property(key));
                                else
                                    projections = NHibernate.Criterion.Projections.Property(key);
                                sortOrder = eachField.Value > 0 ? Order.Asc(projections) : Order.Desc(projections);
                            }
                            else
                            {
                                // Direction rule: values above 0 sort ascending and all other
                                // values descending. Sort options with 0 are normally dropped
                                // earlier.
                                sortOrder = eachField.Value > 0 ? Order.Asc(key) : Order.Desc(key);

                                if (propDescriptor.PropertyType == typeof(string))
                                    sortOrder = sortOrder.IgnoreCase();
                                else if (propDescriptor.PropertyType.IsGenericType && propDescriptor.PropertyType.BaseType == typeof(BitArrayX))
                                {
                                    var porjectionProp = new CustomSqlProjection(key, NHibernate.Criterion.Projections.SqlProjection(
                                      $"case when length({key.CamelCaseToUnderscroreCase()}) is null then -1 else {Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(propDescriptor.PropertyType.AssemblyQualifiedName)}-length(replace({key.CamelCaseToUnderscroreCase()}::text ,'1', ''))-({Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(propDescriptor.PropertyType.AssemblyQualifiedName)}-length({key.CamelCaseToUnderscroreCase()})) end"
                                      , new[] { "prop_col_length" }, new IType[] { NHibernateUtil.Int32 }));
                                    sortOrder = eachField.Value > 0 ? Order.Asc(porjectionProp) : Order.Desc(porjectionProp);
                                }
                            }

                            // Orders are appended in the enumeration order of sortOptions, so
                            // earlier entries take precedence.
                            criteria.AddOrder(sortOrder);
                        }
                        else
                        {
                            Log.Enabled(
                                string.Format("Sort Error : property '{0}' not found in type '{1}'", eachField.Key,
                                              classType));
                        }
                    }
                }
                //Filters
                if (reportInfo.filters != null && reportInfo.filters.Count > 0)
                {
                    Dictionary<string, List<object>> updatedFilterForTanentId = null;
                    // In intermediate-view mode for a grouped or aggregate model, only the
                    // mandatory filter on the tenant delegation attribute is kept. If the model
                    // has no such attribute, the map is null and no mandatory filter applies.
                    // Otherwise all mandatory filters apply.
                    if (!isSkipIntermediateView && (reportInfo.groupBy != null || IntermediateViewTrackerCache.IsAggregatePersistentModel(reportInfo.persistentModel)))
                    {
                        var tenantAttributeInfo = GlobalAttributeReference.Get(reportInfo.classType, AppSettings.DelegationControlNameForTenant(classType));

                        updatedFilterForTanentId = tenantAttributeInfo != null ?
                        reportInfo.filters.Where(dict => dict.Key.Equals(tenantAttributeInfo.attributeName))
                            .ToDictionary(dict => dict.Key, dict => dict.Value) : null;
                    }
                    else updatedFilterForTanentId = reportInfo.filters;
                    if (reportInfo.filters.Count > 0)
                        ReportHelper.GetFilterCriteria(reportInfo, conjunction, updatedFilterForTanentId);
                }
                //Query Rule Filters
                if (reportInfo.queryRuleDefaultFilters != null)
                {
                    // Default query-rule filters from the configuration are ANDed into the same
                    // conjunction.
                    ReportHelper.GetFilterCriteria(reportInfo, conjunction, null, reportInfo.queryRuleDefaultFilters);
                }
                //Search
                var searchProperties = reportInfo.searchColumns;
                // Search columns from the request replace the configured ones when the list is not
                // empty.
                if (reportDetails.searchColumns != null && reportDetails.searchColumns.Count > 0)
                {
                    searchProperties = reportDetails.searchColumns;
                }
                // Each search column becomes a case-insensitive contains condition, and the
                // columns are ORed together. Example: searchStr "ann" on name and email gives
                // (name ILIKE '%ann%' OR email ILIKE '%ann%'), ANDed with all other filters.
                if (!reportDetails.searchStr.IsNullOrEmpty() && reportInfo != null && searchProperties != null && searchProperties.Count > 0)
                {
                    Dictionary<string, List<object>> defaultFilters = new Dictionary<string, List<object>>();
                    foreach (string searchProp in searchProperties)
                    {
                        string conditionOperator = null;
                        // A non-string column gets no operator; the error is logged, but the entry
                        // is still added with a null operator.
                        if (reportInfo.propertyInfo[searchProp] != null)
                        {
                            if (reportInfo.propertyInfo[searchProp].PropertyType == typeof(string))
                                conditionOperator = ((int)ComparisonOperator.CONTAIN_IC).ToString("D");
                            else
                                Log.Error($"No Condition Operator Genarated for Default Filter '{searchProp}(type:{reportInfo.propertyInfo[searchProp].PropertyType})' in report '{reportInfo.reportName}' ");

                            List<object> operatorAndValue = new List<object>();
                            operatorAndValue.Add(conditionOperator);
                            operatorAndValue.Add(reportDetails.searchStr);

                            defaultFilters.Add(searchProp, operatorAndValue);
                        }
                        else
                            Log.Error($"Default Filter Generation: Property '{searchProp}' not found in type '{reportInfo.persistentModel}' ");
                    }

                    // A disjunction here, so a match in any one search column is enough.
                    Disjunction searchDisjunction = new Disjunction();
                    GetFilterCriteria(reportInfo, searchDisjunction, defaultFilters);

                    criteria.Add(conjunction.Add(searchDisjunction));
                }
                else
                {
                    // Without search text, the conjunction is added alone. Either way it is added
                    // exactly once.
                    criteria.Add(conjunction);
                }
                //Sub Query
                if (reportInfo.subQuery != null && reportInfo.subQuery.Count > 0)
                {
                    List<string> searchProps = new List<string>();
                    var subQueryProjtections = Projections.ProjectionList();
                    foreach (KeyValuePair<string, List<object>> subQueryDict in reportInfo.subQuery)
                    {
                        var subqueryProp = subQueryDict.Key;
                        searchProps.Add(subqueryProp);
                        subQueryProjtections.Add(GetProjection(subQueryDict.Value[0].ToString(),
                            subQueryDict.Value[1].ToString()));
                    }
                    var subQuery = DetachedCriteria.For(classType).SetProjection(subQueryProjtections);
                    // The sub-query gets its own deep copy of the filter conjunction, so the outer
                    // and inner queries do not share criterion objects, while both filter on the
                    // same conditions.
                    var subQueryConjunction = GenericExtension.DeepCopy(conjunction);
                    subQuery.Add(subQueryConjunction);
                    // The properties and the projections are matched position by position, so
                    // searchProps and the projection list are built in the same loop and must stay
                    // in step.
                    var multiPropertiesExpression = new MultiPropertiesSubqueryExpression(searchProps.ToArray(), "in",
                        subQuery, false);
                    // A short-lived session is used only to apply the partition id and delegation
                    // rules to an executable form of the sub-query. It is disposed before the
                    // expression is added to criteria.
                    using (ISession backupSession = DBService.GetSession())
                    {
                        var executableBackupSubQuery = subQuery.GetExecutableCriteria(backupSession);

                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(executableBackupSubQuery);
                        DelegationRuleManager.UpdateDelegationRules(executableBackupSubQuery);
                    }

                    criteria.Add(multiPropertiesExpression);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Any other failure also adds 1=0, so the query returns nothing instead of rows
                // without their filters.
                criteria.Add(Expression.Sql("1=0"));
            }
        }

        /// <summary>
        /// Lists the distinct values of one attribute. customFilters become the details'
        /// easy-filter rules, and the optional persistent model name picks the model type.
        /// GetReport is called with attributeId, so GetPagedList takes its unique-value branch. The
        /// current logged-in user is used as the profile.
        /// </summary>
        public static object GetUniqueValueInColumn(int pageNumber, long pageSize, List<ReportRule> customFilters,
            int attributeId, int reportId = 0, string persistentModel = "", string optionType = "row")
        {
            ReportDetails reportDetails = new ReportDetails();
            reportDetails.easyFilterForServer = customFilters;
            reportDetails.reportId = reportId;
            var currentUserId = AppAuthenticator.GetLoggedInUserId();
            Type objectClass = !persistentModel.IsNullOrEmpty() ? ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel, true) : null;
            var list = GetReport(pageNumber, ref pageSize, reportId, objectClass, currentUserId, reportDetails,
                ResultFormatSettings.Default, null, attributeId, true, false,optionType);
            return list;
        }

        /// <summary>
        /// Adds restrictions from a map of property name to an operator/value list, plus an
        /// optional query rule. Each list holds pairs [op1, value1, op2, value2, ...], so one
        /// property can carry several conditions, all added to the same junction. Values are
        /// converted to the property's type with the invariant culture. A failing property is
        /// logged and skipped while the others still apply.
        /// </summary>
        public static Junction GetFilterCriteria(ReportConfig reportInfo,
                                            Junction criterion, Dictionary<string, List<object>> filters = null, QueryRule queryRuleFilters = null)
        {
            if (filters != null)
            {
                foreach (KeyValuePair<string, List<object>> filterDict in filters)
                {
                    try
                    {
                        string propertyName = filterDict.Key;
                        PropertyDescriptor propDescriptor = reportInfo.propertyInfo[propertyName];
                        // If the name is unknown, its first letter's case is flipped and looked up
                        // again: "Name" tries "name" and "userId" tries "UserId". The restriction
                        // is still built with the key as given.
                        if (propDescriptor == null && !propertyName.IsNullOrEmpty())
                        {
                            string camelCasedTenantControlName = Char.IsUpper(propertyName[0]) ?
                            String.Concat(Char.ToLower(propertyName[0]).ToString(), propertyName.Substring(1)) : (char.ToUpper(propertyName[0]) + propertyName.Substring(1));
                            propDescriptor = reportInfo.propertyInfo[camelCasedTenantControlName];
                        }
                        if(propDescriptor != null)
      {
                        // Nullable types are unwrapped first, so an int? column converts values
                        // with the int converter.
                        Type propertyType = Nullable.GetUnderlyingType(propDescriptor.PropertyType) ?? propDescriptor.PropertyType;
                        var value = filterDict.Value;
                        // Steps two slots at a time, one operator and one value; the operator slot
                        // holds the operator's integer code.
                        for (int index = 0; index < value.Count; index += 2)
                        {
                            ComparisonOperator eachFilter = (ComparisonOperator)Convert.ToInt32(value[index]);
                            object convertedVal = null;
                            // Operators from NonValueOperators keep convertedVal null and never
                            // touch the value slot.
                            if (!NonValueOperators.Contains(eachFilter))
                            {
                                if(eachFilter == ComparisonOperator.IN || eachFilter == ComparisonOperator.NOT_IN)
                                {
                                    // For IN and NOT_IN the value slot must be enumerable, and
                                    // each element is converted on its own. Example: ["1","2"] for
                                    // an int column becomes object[] {1, 2}, which GetRestriction
                                    // casts to object[].
                                    convertedVal = ((IEnumerable)value[index+1]).Cast<object>().Select(x => TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(x.ToString())).ToArray();
                                }
                                else
                                {
                                     // For bit-array columns the value is an Int64 string expanded
                                     // into a bit string of the column's length. Plain BitArray
                                     // gets its length from the property name, the fixed 128, 256
                                     // and 512 types use their Length, and the generic enum and
                                     // dynamic types use their static GetLength.
                                     if (propertyType == typeof(BitArray))
                                    {
                                        convertedVal = BitArrayUtil.Int64StringToBitString(value[index + 1].ToString(), Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(propertyName)).StrToBitArray();
                                    }
                                    else if (propertyType == typeof(BitArray128))
                                    {
                                        convertedVal = BitArrayUtil.Int64StringToBitString(value[index + 1].ToString(), BitArray128.Length).StrToBitArray();
                                    }
                                    else if (propertyType == typeof(BitArray256))
                                    {
                                        convertedVal = BitArrayUtil.Int64StringToBitString(value[index + 1].ToString(), BitArray256.Length).StrToBitArray();
                                    }
                                    else if (propertyType == typeof(BitArray512))
                                    {
                                        convertedVal = BitArrayUtil.Int64StringToBitString(value[index + 1].ToString(), BitArray512.Length).StrToBitArray();
                                    }
                                    else if (propertyType.IsGenericType && (propertyType.GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
                                    {
                                        int length = (int)propertyType.GetMethod("GetLength").Invoke(null, null);
                                        convertedVal = BitArrayUtil.Int64StringToBitString(value[index + 1].ToString(), length).StrToBitArray();
                                    }
                                    else
                                    {
                                        convertedVal = TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(value[index + 1].ToString());
                                    }
                                }
                               
                            }
                            // GetRestriction returns null for operators it does not handle, and
                            // those conditions are skipped.
                            var restriction = GetRestriction(propertyName, eachFilter, convertedVal);
                            if (restriction != null)
                                criterion.Add(restriction);
                        }
                     }
                     else
                        {
                            Log.Enabled($"Filter Error : property '{filterDict.Key}' not found in type '{reportInfo.persistentModel}'");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, filterDict.ToJsonString());
                    }
                }
            }
            if (queryRuleFilters != null)
            {

                // The query rule is added through QueryGenerator on the same junction, after any
                // map-based filters.
                QueryGenerator.GenerateCriterionFromQueryRule(queryRuleFilters, reportInfo, criterion, true);

            }
            return criterion;
        }

        /// <summary>
        /// Returns null when neither the config nor the details define grouping or aggregation.
        /// Otherwise it builds group-by projections followed by aggregate projections; the aliases
        /// become the result property names. idPropertyConvertToLowerCase lower-cases only the
        /// group aliases.
        /// </summary>
        public static ProjectionList GetProjectionList(ReportConfig reportInfo, ReportDetails reportDetails = null, bool idPropertyConvertToLowerCase = false)
        {
           
            if (reportInfo.groupBy == null && reportInfo.aggreagateColumns == null && reportDetails?.aggreagateColumns == null && reportDetails?.groupBy == null )
            {
                return null;
            }
            ProjectionList projectionList = Projections.ProjectionList();
            // Group fields from the request replace the configured ones when the request list is
            // not empty.
            List<string> projectionFields = reportDetails != null && reportDetails.groupBy != null && reportDetails.groupBy.Count() > 0 ? reportDetails.groupBy: reportInfo.groupBy;
            if (projectionFields != null)
            {
                foreach (string eachField in projectionFields)
                {
                    // Field syntax is property[:granularity][-alias]. Example:
                    // "createdAt:daily-day" gives property createdAt, granularity daily and alias
                    // day. "name-userName" gives name aliased userName, and "createdAt:hourly" has
                    // no alias and keeps createdAt.
                    string propValue = eachField.Split('-')[0];
                    string propId = eachField;
                    var dateTimePick = string.Empty;
                    if (propValue.Contains(":"))
                    {
                        var splitVal = propValue.Split(':');
                        propValue = splitVal[0];
                        dateTimePick = splitVal[1].Split('-')[0].ToLower();
                    }
                    // When there is a granularity, the alias is taken from the part after the
                    // colon, so a dash inside the property part does not shift it.
                    if (eachField.Contains("-"))
                    {
                        if (eachField.Contains(':')) propId = eachField.Split(':')[1];
                        propId = propId.Split('-')[1];
                    }
                    else
                    {
                        propId = propValue;
                    }
                    // Only the group alias is lower-cased, not the grouped property.
                    if (idPropertyConvertToLowerCase) propId = propId.ToLower();
                    // daily groups on the SQL date() of the property, while hourly and monthly use
                    // date_trunc. Any other granularity adds no projection for that field.
                    if (dateTimePick == string.Empty)
                    projectionList.Add(Projections.Alias(Projections.GroupProperty(propValue), propId));
                    else if (dateTimePick == "daily")
                        projectionList.Add(
                            Projections.Alias(
                                Projections.GroupProperty(Projections.SqlFunction(
                                    "date", NHibernateUtil.Date, Projections.GroupProperty(propValue))),
                                propId));
                    else if (dateTimePick == "hourly")
                        projectionList.Add(
                            Projections.Alias(
                                Projections.GroupProperty(Projections.SqlFunction(
                                    new SQLFunctionTemplate(NHibernateUtil.Timestamp,
                                        "date_trunc('hour',?1)"),
                                    NHibernateUtil.Date,
                                    Projections.GroupProperty(propValue))),
                                propId));
                    else if (dateTimePick == "monthly")
                        projectionList.Add(
                            Projections.Alias(
                                Projections.GroupProperty(Projections.SqlFunction(
                                    new SQLFunctionTemplate(NHibernateUtil.Timestamp,
                                        "date_trunc('month',?1)"),
                                    NHibernateUtil.Date,
                                    Projections.GroupProperty(propValue))),
                                propId));
                }
                
            }
            // Aggregates from the request replace the configured ones when not empty. The value is
            // "type" or "type,alias". Example: {"total":"sum,totalAmount"} gives sum(total) AS
            // totalAmount, and {"total":"max"} gives max(total) AS total.
            var aggreagateColumns = reportDetails != null && reportDetails.aggreagateColumns != null && reportDetails.aggreagateColumns.Count > 0 ? reportDetails.aggreagateColumns: reportInfo.aggreagateColumns;
            if ( aggreagateColumns != null )
            {
                 foreach (string key in aggreagateColumns.Keys )
                 {
                     var propId = key;
                     var projectionValue = aggreagateColumns[key];
                     // Only the part before the comma is passed to GetProjection as the aggregate
                     // type; the part after it becomes the alias.
                     if(projectionValue.Contains(','))
                     {
                         var projValue =projectionValue.Split(',');
                         projectionValue = projValue[0];
                         propId = projValue[1];
                     }
                     projectionList.Add(Projections.Alias(GetProjection(projectionValue, key, reportInfo), propId));
                 }
            }
            return projectionList;
        }

        /// <summary>
        /// Converts a filter value to long with the invariant culture so it can be written directly
        /// into bitwise SQL. Values that cannot be converted become 0.
        /// </summary>
        private static long ToSqlInteger(object value)
        {
            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps one operator to an NHibernate criterion on property. When valueProperty is given,
        /// the equality and ordering operators compare against that property instead of a constant.
        /// Several cases emit raw SQL that uses the property name converted from camel case to
        /// underscore case as the column name. Unhandled operators log an error and return null.
        /// </summary>
        public static AbstractCriterion GetRestriction(string property, ComparisonOperator operation, object value, string valueProperty = null)
        {
            switch (operation)
            {
                case ComparisonOperator.Equal:
                case ComparisonOperator.EQ:

                    // SQL equality never matches NULL, so a null value becomes IS NULL.
                    if (value == null && valueProperty == null)
                    {
                        return Restrictions.IsNull(property);
                    }
                    else
                    {
                        // For a BitArray value it builds an SQL equality between the column
                        // shifted right by one bit and the column itself, through bit-array
                        // user-type projections.
                        if (typeof(BitArray) == value.GetType())
                        {
                            var camelCasedProperty = property.CamelCaseToUnderscroreCase();
                            return Restrictions.EqProperty(new CustomSqlProjection(property,
                                Projections.SqlProjection(
                                    $"({camelCasedProperty} >> 1) as bitwiseShiftResult", new[] { "bitwiseShiftResult" },
                                    new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), new CustomSqlProjection(property, Projections.SqlProjection(
                                    $"{camelCasedProperty} as bitNum", new[] { "bitNum" }, new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })));
                        }
                        else if (valueProperty != null)
                            return Restrictions.EqProperty(property, valueProperty);
                        else
                            return Restrictions.Eq(property, value);
                    }
                case ComparisonOperator.ILIKE:
                    return Restrictions.InsensitiveLike(property, value);
                // CONTAIN wraps the value in %...%, START_WITH appends %, and END_WITH puts % in
                // front. The _IC variants use a case-insensitive like.
                case ComparisonOperator.CONTAIN:
                    return Restrictions.Like(property, "%" + value + "%");
                case ComparisonOperator.CONTAIN_IC:
                    return Restrictions.InsensitiveLike(property, "%" + value + "%");
                case ComparisonOperator.START_WITH:
                    return Restrictions.Like(property, value + "%");
                case ComparisonOperator.END_WITH:
                    return Restrictions.Like(property, "%" + value);
                case ComparisonOperator.NOT_ENDWITH:
                    return Restrictions.Not(Restrictions.Like(property, "%" + value));
                case ComparisonOperator.START_WITH_IC:
                    return Restrictions.InsensitiveLike(property, value + "%");
                case ComparisonOperator.END_WITH_IC:
                    return Restrictions.InsensitiveLike(property, "%" + value);
                case ComparisonOperator.GT:
                case ComparisonOperator.GreaterThan:
                    // GT on a BitArray is the negation of the shifted-column equality used by EQ.
                    if (typeof(BitArray) == value.GetType())
                    {
                        var camelCasedProperty = property.CamelCaseToUnderscroreCase();
                        return Restrictions.Not(Restrictions.EqProperty(new CustomSqlProjection(property,
                             Projections.SqlProjection(
                                 $"({camelCasedProperty} >> 1) as bitwiseShiftResult", new[] { "bitwiseShiftResult" },
                                 new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), new CustomSqlProjection(property, Projections.SqlProjection(
                                 $"{camelCasedProperty} as bitNum", new[] { "bitNum" }, new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) }))));
                    }
                    else if (valueProperty != null)
                        return Restrictions.GtProperty(property, valueProperty);
                    else
                        return Restrictions.Gt(property, value);
                case ComparisonOperator.GE:
                case ComparisonOperator.GreaterThanEqualTo:
                case ComparisonOperator.GreaterThanOrEqualTo:
                    if (valueProperty != null)
                        return Restrictions.GeProperty(property, valueProperty);
                    else
                        return Restrictions.Ge(property, value);
                case ComparisonOperator.LT:
                case ComparisonOperator.LesserThan:
                    if (valueProperty != null)
                        return Restrictions.LtProperty(property, valueProperty);
                    else
                        return Restrictions.Lt(property, value);
                case ComparisonOperator.LE:
                case ComparisonOperator.LesserThanOrEqualTo:
                    if (valueProperty != null)
                        return Restrictions.LeProperty(property, valueProperty);
                    else
                        return Restrictions.Le(property, value);
                case ComparisonOperator.NotEqual:
                case ComparisonOperator.NE:
                    // With a null value, NE means NOT NULL, or a property-to-property inequality
                    // when valueProperty is set.
                    if (value == null)
                    {
                        if (valueProperty != null)
                            return Restrictions.NotEqProperty(property, valueProperty);
                        return Restrictions.IsNotNull(property);
                    }
                    else
                    {
                        // NULL rows are ORed in because SQL <> is never true for NULL, and without
                        // that branch they would vanish from a not-equal filter.
                        if (typeof(BitArray) == value.GetType())
                        {
                            return
                                Restrictions.Or(
                                    Restrictions.Not(
                                        Restrictions.Eq(property, (System.Collections.BitArray)value)),
                                    Restrictions.IsNull(property));
                        }
                        else
                            return
                            Restrictions.Or(
                                Restrictions.Not(
                                    Restrictions.Eq(property, value)),
                                Restrictions.IsNull(property));
                    }
                // The value is used as the pattern exactly as given; no % is added here.
                case ComparisonOperator.NOT_CONTAIN_IC:
                    return Restrictions.Not(Restrictions.InsensitiveLike(property, value));
                // For integers, (column & value) = value matches rows that have every bit of the
                // value set. Example: value 6 matches column 7 (7 & 6 = 6) but not column 4 (4 & 6
                // = 4).
                case ComparisonOperator.BitwiseAnd:
                case ComparisonOperator.HasAny:
                    var propertyAsType = property.CamelCaseToUnderscroreCase();
                    Log.Enabled("And check value type: " + value.GetType().ToString());
                    if (typeof(BitArray) == value.GetType())
                    {
                        // For a BitArray value, the column is cast to bit(n), shifted to
                        // right-align its stored bits within n positions, ANDed with the value,
                        // and compared as text with the value's bit string.
                        return Restrictions.Eq(
                            new CustomSqlProjection(property,
                                Projections.SqlProjection(
                                    $"cast (((cast (({propertyAsType}) as bit({((BitArray)value).Length}))>>({((BitArray)value).Length} - length({propertyAsType}))) & {((BitArray)value).ToVarbit()}) as text) as bitWiseAndResult", new[] { "bitWiseAndResult" },
                                    new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })),
                            ((BitArray)value).ToBitString());
                    }
                    return Restrictions.Eq(
                        new CustomSqlProjection(property,
                            Projections.SqlProjection("({{alias}}.{0} & {1}) as bitWiseAndResult".FormatWith(propertyAsType, ToSqlInteger(value)),
                                                      new[] { "bitWiseAndResult" }, new[] { NHibernateUtil.Int64 })), value);

                // (column | value) = value matches rows whose set bits all lie inside the value.
                // Example: value 6 matches column 2 (2 | 6 = 6) but not column 1 (1 | 6 = 7).
                case ComparisonOperator.BitwiseOr:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    return Restrictions.Eq(
                        new CustomSqlProjection(property,
                            Projections.SqlProjection(
                                "({{alias}}.{0} | {1}) as bitWiseOrResult".FormatWith(propertyAsType, ToSqlInteger(value)),
                                new[] { "bitWiseOrResult" }, new[] { NHibernateUtil.Int64 })), value);
                case ComparisonOperator.IN:
                case ComparisonOperator.In:
                    // The value must already be an object[], as GetFilterCriteria produces for IN.
                    return Restrictions.In(property, (object[])value);
                case ComparisonOperator.NOT_START_WITH:
                    return Restrictions.Not((Restrictions.Like(property, value + "%")));
                case ComparisonOperator.NOT_START_WITH_IC:
                    return Restrictions.Not(Restrictions.InsensitiveLike(property, value + "%"));
                // NULL also matches strings that are empty after trimming, so "   " counts as
                // null. NOT_NULL below is the exact complement.
                case ComparisonOperator.NULL:
                  return Restrictions.Or(Restrictions.IsNull(property), Restrictions.Eq(
                      Projections.SqlFunction("trim", NHibernateUtil.String, Projections.Property(property)),
                      string.Empty));

                case ComparisonOperator.NOT_NULL:
                    return 
                    Restrictions.And(Restrictions.IsNotNull(property), !(Restrictions.Eq(
                      Projections.SqlFunction("trim", NHibernateUtil.String, Projections.Property(property)),
                      string.Empty)));

                // EMPTY, unlike NULL, matches only SQL NULL.
                case ComparisonOperator.EMPTY:
                    return Restrictions.IsNull(property);

                case ComparisonOperator.NOT_EMPTY:
                    return Restrictions.IsNotNull(property);

                // NULL rows are added for the same reason as in NE: NOT IN is never true for NULL.
                case ComparisonOperator.NOT_IN:
                    return Restrictions.Or((Restrictions.Not(Restrictions.In(property, (object[])value))),
                        Restrictions.IsNull(property));

                // A null value means IS NULL. An integer value of 0 becomes column = 0. Otherwise
                // the restriction is built from the bitwise AND with the value.
                case ComparisonOperator.HAS_NO_ANY:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    if (value == null)
                    {
                        return Restrictions.IsNull(property);
                    }
                    else if (typeof(BitArray) == value.GetType())
                    {
                        // A fresh BitArray of the same length is all zeros. When the value is all
                        // zeros too, the shifted-column equality is used; otherwise the
                        // right-aligned AND must not equal the all-zero bit string.
                        var val = new BitArray(((BitArray)value).Length);
                        if (val.CheckBitArrayEquality((BitArray)value))
                            return Restrictions.EqProperty(new CustomSqlProjection(property,
                                    Projections.SqlProjection(
                                        $"({propertyAsType} >> 1) as bitwiseShiftResult", new[] { "bitwiseShiftResult" },
                                        new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), new CustomSqlProjection(property, Projections.SqlProjection(
                                        $"{propertyAsType} as bitNum", new[] { "bitNum" }, new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })));
                        else
                        return Restrictions.Not(Restrictions.Eq(
                            new CustomSqlProjection(property, Projections.SqlProjection(
                                $"cast (((cast (({propertyAsType}) as bit({((BitArray)value).Length}))>>({((BitArray)value).Length} - length({propertyAsType}))) & {((BitArray)value).ToVarbit()}) as text) as bitWiseAndResult",
                                new[] { "bitWiseAndResult" },
                                new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), val.ToBitString()));
                    }
                    else if (long.Parse(value.ToString()) == 0)
                        return Restrictions.Eq(
                            property, value);
                    else
                        return Restrictions.Ge(
                            new CustomSqlProjection(property,
                                Projections.SqlProjection("({0} & {1}) as bitWiseAndResult".FormatWith(propertyAsType, ToSqlInteger(value)),
                                                          new[] { "bitWiseAndResult" }, new[] { NHibernateUtil.Int64 })), 1);

                // Integer case: NOT((column & value) = value) keeps rows missing at least one bit
                // of the value. Example: value 6 keeps column 2 (2 & 6 = 2) and excludes column 7.
                // The BitArray case compares the right-aligned AND as text, less than the value's
                // bit string.
                case ComparisonOperator.HAS_NO_ANY_FROM:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    if (typeof(BitArray) == value.GetType())
                        return
                        Restrictions.Lt(new CustomSqlProjection(property,
                                    Projections.SqlProjection(
                                        $"cast (((cast (({propertyAsType}) as bit({((BitArray)value).Length}))>>({((BitArray)value).Length} - length({propertyAsType}))) & {((BitArray)value).ToVarbit()}) as text) as bitWiseAndResult",
                                        new[] { "bitWiseAndResult" },
                                        new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), ((BitArray)value).ToBitString());
                    else
                        return Restrictions.Not(Restrictions.Eq((new CustomSqlProjection(property,
                                                        Projections.SqlProjection(
                                                            "({0} & {1}) as bitWiseAndResult".FormatWith(propertyAsType, ToSqlInteger(value)),
                                                            new[] { "bitWiseAndResult" }, new[] { NHibernateUtil.Int64 }))), value));
                // Integer case: NOT((column & value) >= 1) keeps rows sharing no bit with the
                // value. Example: value 6 keeps column 1 (1 & 6 = 0) and excludes column 2. The
                // BitArray case requires the right-aligned AND to equal the all-zero bit string.
                case ComparisonOperator.HAS_NO_ANY_FROM_IGNORE_APPENDING:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    if (typeof(BitArray) == value.GetType())
                    {
                        var val = new BitArray(((BitArray)value).Length);
                        return
                            Restrictions.Eq(new CustomSqlProjection(property,
                                        Projections.SqlProjection(
                                            $"cast (((cast (({propertyAsType}) as bit({((BitArray)value).Length}))>>({((BitArray)value).Length} - length({propertyAsType}))) & {((BitArray)value).ToVarbit()}) as text) as bitWiseAndResult",
                                            new[] { "bitWiseAndResult" },
                                            new[] { NHibernateUtil.Custom(typeof(Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType)) })), val.ToBitString());
                    }
                    else
                        return Restrictions.Not(Restrictions.Ge((new CustomSqlProjection(property,
                                               Projections.SqlProjection(
                                                   "({0} & {1}) as bitWiseAndResult".FormatWith(propertyAsType, ToSqlInteger(value)),
                                                   new[] { "bitWiseAndResult" }, new[] { NHibernateUtil.Int64 }))), 1));
                // DateTime.MinValue counts as empty together with NULL. The NOT_EMPTY variants
                // below exclude both.
                case ComparisonOperator.DATE_EMPTY:
                    return Restrictions.Or(Restrictions.IsNull(property), Restrictions.Eq(property, DateTime.MinValue));

                case ComparisonOperator.DATE_NOT_EMPTY:
                    return Restrictions.And(Restrictions.IsNotNull(property), Restrictions.Not(Restrictions.Eq(property, DateTime.MinValue)));

                // DateTime.UtcNow is captured when the criterion is built, not when the query
                // runs.
                case ComparisonOperator.DATE_NOT_EMPTY_AND_IS_PAST:
                    return Restrictions.And(Restrictions.Not(Restrictions.Eq(property, DateTime.MinValue)), Restrictions.Lt(property, DateTime.UtcNow));

                case ComparisonOperator.DATE_NOT_EMPTY_AND_IS_FUTURE:
                    return Restrictions.And(Restrictions.Not(Restrictions.Eq(property, DateTime.MinValue)), Restrictions.Gt(property, DateTime.UtcNow));

                // Matches any listed value, and NULL rows as well.
                case ComparisonOperator.IN_JSON:
                    return Restrictions.Or(Restrictions.In(property, (object[])value), Restrictions.IsNull(property));

                // Lower-cases both the column, through SQL lower(), and each value, so every
                // element of the value array must be a string.
                case ComparisonOperator.IN_JSON_IC:
                    string[] lowerCaseArray = ((object[])value).Select(x => ((string)x).ToLower()).ToArray();
                    return Restrictions.In(NHibernate.Criterion.Projections.SqlFunction(
                        "lower", NHibernateUtil.String, NHibernate.Criterion.Projections.Property(property)), lowerCaseArray);

                case ComparisonOperator.NOT_IN_JSON_IC:
                     lowerCaseArray = ((object[])value).Select(x => ((string)x).ToLower()).ToArray();
                    return Restrictions.Or(Restrictions.Not(Restrictions.In(NHibernate.Criterion.Projections.SqlFunction(
                        "lower", NHibernateUtil.String, NHibernate.Criterion.Projections.Property(property)), lowerCaseArray)), Restrictions.IsNull(property));

                // IS_FALSE matches the value exactly. IS_TRUE matches every other value, including
                // NULL.
                case ComparisonOperator.IS_FALSE:
                    return Restrictions.Eq(property, value);

                case ComparisonOperator.IS_TRUE:
                    return Restrictions.Or(Restrictions.Not(Restrictions.Eq(property, value)), Restrictions.IsNull(property));

                // Matches a quoted element in a compact JSON array written without spaces. For
                // value x it matches ["x"], ["x","y"], ["y","x"] and ["y","x","z"] through the
                // only, first, last and middle patterns.
                case ComparisonOperator.CONTAINS_JSON:
                    return Restrictions.Disjunction().Add(Restrictions.Like(property, $"%,\"{value}\",%"))
                        .Add(Restrictions.Like(property, $"[\"{value}\",%"))
                        .Add(Restrictions.Like(property, $"%,\"{value}\"]"))
                        .Add(Restrictions.Like(property, $"[\"{value}\"]"));

                // Matches rows that have a bit outside the value. Example: value 6 matches column
                // 1 ((1 & 6) = 0, which is not 1) and excludes column 2.
                case ComparisonOperator.NOT_IN_ANY:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    return Expression.Sql($"({propertyAsType} & ?) != {propertyAsType}", value, NHibernateUtil.Int64);

                // Parses the column as JSON and ORs one EXISTS test per value over its text
                // elements, so a row matches if any listed value is an element. Each value is
                // bound as a string parameter.
                case ComparisonOperator.IN_JSON_STRING:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    var orCompjson = Restrictions.Disjunction();
                    foreach (var val in (object[])value)
                    {
                        var geExpression = Expression.Sql(
                            $"EXISTS (SELECT 1 FROM json_array_elements_text({propertyAsType}::json) AS elem(value) WHERE elem.value = ?)",
                            val, NHibernateUtil.String);
                        orCompjson.Add(geExpression);
                    }
                    return orCompjson;

                // The same EXISTS tests under one NOT, so a row matches only when none of the
                // listed values is an element.
                case ComparisonOperator.NOT_IN_JSON_STRING:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    var orCompjsonForNotIn = Restrictions.Disjunction();
                    foreach (var val in (object[])value)
                    {
                        var geExpression = Expression.Sql(
                            $"EXISTS (SELECT 1 FROM json_array_elements_text({propertyAsType}::json) AS elem(value) WHERE elem.value = ?)",
                            val, NHibernateUtil.String);
                        orCompjsonForNotIn.Add(geExpression);
                    }
                    return Restrictions.Not(orCompjsonForNotIn);

                // Case-insensitive variant: both the JSON elements and the values are lower-cased
                // before comparing. The NOT_ variant below negates it.
                case ComparisonOperator.IN_JSON_STRING_IC:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    var orCompjsonForIc = Restrictions.Disjunction();
                    lowerCaseArray = ((object[])value).Select(x => ((string)x).ToLower()).ToArray();
                    foreach (var val in lowerCaseArray)
                    {
                        var geExpression = Expression.Sql(
                            $"EXISTS (SELECT 1 FROM json_array_elements_text({propertyAsType}::json) AS elem(value) WHERE lower(elem.value) = ?)",
                            val, NHibernateUtil.String);
                        orCompjsonForIc.Add(geExpression);
                    }
                    return orCompjsonForIc;

                case ComparisonOperator.NOT_IN_JSON_STRING_IC:
                    propertyAsType = property.CamelCaseToUnderscroreCase();
                    var orCompjsonForNotInIc = Restrictions.Disjunction();
                    lowerCaseArray = ((object[])value).Select(x => ((string)x).ToLower()).ToArray();
                    foreach (var val in lowerCaseArray)
                    {
                        var geExpression = Expression.Sql(
                            $"EXISTS (SELECT 1 FROM json_array_elements_text({propertyAsType}::json) AS elem(value) WHERE lower(elem.value) = ?)",
                            val, NHibernateUtil.String);
                        orCompjsonForNotInIc.Add(geExpression);
                    }
                    return Restrictions.Not(orCompjsonForNotInIc);

                // An empty array is the literal string "[]" or NULL. NOT_EMPTY_JSON_ARRAY is its
                // exact negation.
                case ComparisonOperator.EMPTY_JSON_ARRAY:
                    return Restrictions.Or(Restrictions.Eq(property, "[]"), Restrictions.IsNull(property));
                case ComparisonOperator.NOT_EMPTY_JSON_ARRAY:
                    return Restrictions.Not(Restrictions.Or(Restrictions.Eq(property, "[]"), Restrictions.IsNull(property)));

                // Returning null lets GetFilterCriteria skip the condition instead of failing the
                // whole filter.
                default:
                    Log.Error("No handler for the operation {0} for property '{1}' on type '{2}'".FormatWith(operation, property, value));
                    return null;
            }
        }

        /// <summary>
        /// Maps a projection type name to an NHibernate projection on property. "" and "groupby"
        /// group, and the usual aggregates, "select" and "distinct" are supported. Unknown names
        /// log an error and return null.
        /// </summary>
        public static IProjection GetProjection(string projectionType, string property, ReportConfig reportInfo = null)
        {
            if (projectionType.Equals("") || projectionType.Equals("groupby"))
                return Projections.GroupProperty(property);
            if (projectionType.Equals("max"))
                return Projections.Max(property);
            if (projectionType.Equals("sum"))
                return Projections.Sum(property);
            // With a config, an average over a long or int attribute is cast back to that integer
            // type. Other types, or no config, keep the plain database average.
            if (projectionType.Equals("avg"))
            {
                if (reportInfo != null)
                {
                    switch (AttributesCache.GetAttributeInfoByName(reportInfo.persistentModel, property).dataType)
                    {
                        case "long":
                            return NHibernate.Criterion.Projections.Cast(NHibernateUtil.Int64, Projections.Avg(property));
                        case "int":
                            return NHibernate.Criterion.Projections.Cast(NHibernateUtil.Int32, Projections.Avg(property));
                    }
                }
                return Projections.Avg(property);
            }
            if (projectionType.Equals("min"))
                return Projections.Min(property);
            if (projectionType.Equals("select"))
                return Projections.Property(property);
            // Only countdistinct, count and distinct are compared case-insensitively; the earlier
            // names must be lower case.
            if (projectionType.ToLower().Equals("countdistinct"))
                return Projections.CountDistinct(property);
            if (projectionType.ToLower().Equals("count"))
                return Projections.Count(property);
            if (projectionType.ToLower().Equals("distinct"))
                return Projections.Distinct(Projections.Property(property));
            // Callers get null for an unsupported type, and GetProjectionList aliases that null.
            Log.Error("No projection type is handled for '" + projectionType + "'");
            return null;
        }
        /// <summary>
        /// Collects the saved filters linked to a report or a persistent model that the profile can
        /// see. Filter ids come from both report links and object-class links; the report's own
        /// model is used when objectClass is empty. The result is then trimmed by
        /// RestrictReportFiltersList, and grouped reports also drop filters that carry query rules.
        /// </summary>
        public static ReportsToFilterForClient GetReportsToFilters(long profileId, int reportId = 0, string objectClass = "", bool includeAllFilters =true)
        {
            bool hasGroupBy = false;
            if (reportId != 0)
            { 
                if (objectClass.IsNullOrEmpty()) objectClass = ReportConfigCache.Get(reportId).persistentModel;
                hasGroupBy = ReportConfigCache.Get(reportId).groupBy != null;               
            }
            ReportsToFilterForClient reportsToFilterList = new ReportsToFilterForClient(reportId, objectClass);

            // With neither a report nor a model there is nothing to look up, and an empty result
            // is returned.
            if (reportId == 0 && objectClass.IsNullOrEmpty())
                return reportsToFilterList;

            // A set, so a filter linked both to the report and to its model is loaded once.
            var filterIds = new HashSet<int>();
            
            if (reportId != 0)
            {
                IList<ReportsToFilter> existingFiltersForReports;
                // Each lookup runs in its own session and transaction, committed right after the
                // read.
                using (ISession session = DBService.GetSession())
                using (ITransaction txn = session.BeginTransaction())
                {
                    existingFiltersForReports = session.CreateCriteria<ReportsToFilter>()
                        .Add(Restrictions.Eq("reportId", reportId)).List<ReportsToFilter>();
                    txn.Commit();
                }
                if (existingFiltersForReports.Count > 0)
                {
                    foreach (ReportsToFilter filter in existingFiltersForReports)
                    {
                        filterIds.Add(filter.filterId);
                    }
                }
            }

            if (!objectClass.IsNullOrEmpty())
            {
                IList<ObjectClassToFilter> existingFiltersForClass;
                using (ISession session = DBService.GetSession())
                using (ITransaction txn = session.BeginTransaction())
                {
                    existingFiltersForClass = session.CreateCriteria<ObjectClassToFilter>()
                        .Add(Restrictions.Eq("objectClass", objectClass)).List<ObjectClassToFilter>();
                    txn.Commit();
                }
                if (existingFiltersForClass.Count > 0)
                {
                    foreach (ObjectClassToFilter filter in existingFiltersForClass)
                    {
                        filterIds.Add(filter.filterId);
                    }

                }
            }
            if (filterIds.Count > 0)
            {
                // Only filters added by profileId or not marked private are loaded.
                List<ReportsFilter> reportFilter = GetReportFilterByIds(profileId, filterIds.ToList());
                // includeAllFilters false leaves out filters flagged hideInClient.
                if (includeAllFilters)
                {
                    reportsToFilterList.reportFilters = reportFilter;
                }
                else
                {
                    foreach (ReportsFilter filter in reportFilter)
                    {
                        if  (!filter.hideInClient) reportsToFilterList.reportFilters.Add(filter);
                    }
                }

               // Drops filters that RestrictReportFiltersList rejects for this report, for example
               // those tied to another report's intermediate view.
               reportsToFilterList.reportFilters = reportsToFilterList.reportFilters.Where(reportFilters => RestrictReportFiltersList(reportFilters, reportId)).ToList();

               // Grouped reports never offer filters that carry query-rule filters.
               if (hasGroupBy){
                   reportsToFilterList.reportFilters = reportsToFilterList.reportFilters.Where(reportFilters => reportFilters.queryRuleFilters.IsNullOrWhiteSpace()).ToList();
                   }

            }

            return reportsToFilterList;
        }

        /// <summary>
        /// Decides whether a saved filter may be offered for a report. Without the
        /// AggrReportCustomize feature, a grouped report rejects filters on attributes that it
        /// aggregates with sum, count or avg. A filter without a persistent model is then accepted.
        /// A filter on an intermediate model, directly or through a dynamic model's parent, is
        /// accepted only if that view tracks this report and the feature is licensed.
        /// </summary>
        public static bool RestrictReportFiltersList(ReportsFilter reportFilters, int reportId)
        {
           
            bool isIntermediateModel = false;
            List<ReportRule> filterRules = reportFilters.filters.DeserializeFromJson<List<ReportRule>>();
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);
            // Only for grouped reports without the license feature; each rule's attribute is
            // checked against every aggregate column.
            if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && reportConfig.groupBy != null && filterRules != null)
            {
                 foreach(var filter in filterRules)
                 {
                     var attributeRule = AttributesCache.GetAttributeByAttributeId(filter.id);
                     if(reportConfig.aggreagateColumns != null)
                     {
                       foreach(var aggregateColumn in reportConfig.aggreagateColumns)
                       {
                          // An aggregate value "sum,amount" names attribute amount and aggregate
                          // sum; a value "count" names the entry's key and aggregate count. A
                          // match is case-insensitive on the attribute name.
                          var intermediateAttribute = aggregateColumn.Value.Contains(",") ? aggregateColumn.Value.Split(',')[1] : aggregateColumn.Key;
                          var aggregateValue =  aggregateColumn.Value.Contains(",") ? aggregateColumn.Value.Split(',')[0] : aggregateColumn.Value;
                          if( intermediateAttribute.Equals(attributeRule.attributeName,StringComparison.OrdinalIgnoreCase) && aggregateValue.EqualsAnyOf("sum","count","avg"))
                          return false;   

                       }
                     }
                 }
            }
            
            string persistentModel = reportFilters?.persistentModel;
            // A filter not tied to any persistent model is always allowed past this point.
            if (!persistentModel.IsNullOrEmpty())
            {
                // An intermediate model allows the filter only when its tracker lists this report
                // and the feature is licensed. Otherwise the model is noted as intermediate, which
                // forces false below.
                if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(persistentModel))
                {
                    IntermediateViewTracker intermediateViewTracker = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(persistentModel);
                    if (intermediateViewTracker.reports.Contains(reportId) &&  LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize))
                        return true;
                    else isIntermediateModel = true;
                }
                else if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel))
                {
                    // For a dynamic model, its parents are checked the same way, and the first
                    // qualifying parent accepts the filter.
                    List<string> parentPersistentModels = PersistentModelRelationCache.persistentModelToParentPersistentModels[persistentModel];
                    foreach (string parentPersistentModel in parentPersistentModels)
                    {
                        if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(parentPersistentModel))
                        {
                            IntermediateViewTracker intermediateViewTracker = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(parentPersistentModel);
                            if (intermediateViewTracker.reports.Contains(reportId) && LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize))
                                return true;
                            else isIntermediateModel = true;
                        }
                    }

                }
            }
            else
                return true;
            
            // The remaining filters pass only for non-grouped reports whose model is not an
            // intermediate view.
            if (ReportConfigCache.Get(reportId).groupBy == null && !isIntermediateModel)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Loads the listed filters that the user either added or that are not private.
        /// </summary>
        public static List<ReportsFilter> GetReportFilterByIds(long userId, List<int> filterIds)
        {
            using (ISession session = DBService.GetSession())
            using (ITransaction txn = session.BeginTransaction())
            {
                // A filter passes either condition alone, so a private filter is returned only to
                // the user who added it.
                ICriterion firstCondition = Restrictions.Eq("addedBy", userId);
                ICriterion secondCondition = Restrictions.Not(Restrictions.Eq("visibility", (int)ReportFilterVisibility.Private));

                List<ReportsFilter> reportFilter = session.CreateCriteria<ReportsFilter>()
                    .Add(Restrictions.In("filterId", filterIds))
                    .Add(Restrictions.Or(firstCondition, secondCondition)).List<ReportsFilter>().ToList();
                txn.Commit();

                return reportFilter;
            }
        }

        /// <summary>
        /// Loads the filters whose defaultFilterUniqueId is in the list; an empty list gives an
        /// empty IN.
        /// </summary>
        public static List<ReportsFilter> GetReportFiltersFromDefaultFilterUniqueIds(List<int> defaultFilterUniqueIds)
        {
            return DBService.FetchDatabaseItems<ReportsFilter>(Restrictions.In("defaultFilterUniqueId", defaultFilterUniqueIds)).ToList();
        }
        public static List<ReportsFilter> GetReportFiltersFromFilterIds(List<int> filterIds)
        {
            return DBService.FetchDatabaseItems<ReportsFilter>(Restrictions.In("filterId", filterIds)).ToList();
        }

        /// <summary>
        /// Returns every filter whose defaultFilterUniqueId is not 0.
        /// </summary>
        public static IList<ReportsFilter> GetDefaultFilters()
        {
            ReportsFilter filterValues = null;
            IList<ReportsFilter> filterList = DBService.GetSession().CreateCriteria<ReportsFilter>()
                .Add(Restrictions.Not(Restrictions.Eq("defaultFilterUniqueId", 0)))
                .List<ReportsFilter>();
            return filterList;
        }

        public static List<ReportsFilter> GetReportFilters(List<int> filterIds)
        {
            AbstractCriterion filterCondition = Restrictions.In("filterId", filterIds);
            List<ReportsFilter> filterList = DBService.FetchDatabaseItems<ReportsFilter>(filterCondition).ToList();
            return filterList;

        }

        /// <summary>
        /// Finds the filter id stored for a default filter unique id. It returns 0 when no filter
        /// matches.
        /// </summary>
        public static int GetFilterIdForDefaultFilterId(int defaultFilterUniqueId)
        {
            int filterId = 0;
            try
            {
                SimpleExpression defaultFilterIdFromListCriteria = Restrictions.Eq("defaultFilterUniqueId", defaultFilterUniqueId);
                ReportsFilter reportFilter = DBService.FetchDatabaseFirstItem<ReportsFilter>(defaultFilterIdFromListCriteria);
                if (reportFilter != null)
                {
                    filterId = reportFilter.filterId;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // On a lookup exception, the default unique id itself is returned as the filter
                // id.
                filterId = defaultFilterUniqueId;
            }

            return filterId;
        }

        /// <summary>
        /// Returns the first filter with this id, or null when none exists; the session is closed
        /// before the result is checked.
        /// </summary>
        public static ReportsFilter GetFilter(int filterId)
        {
            ReportsFilter filterValues = null;
            IList<ReportsFilter> filterList;
            using (ISession session = DBService.GetSession())
            {
                filterList = session.CreateCriteria<ReportsFilter>()
                    .Add(Restrictions.Eq("filterId", filterId)).List<ReportsFilter>();
            }
            if (filterList != null && filterList.Count > 0)
            {
                filterValues = filterList.First();
            }
            return filterValues;
        }

        /// <summary>
        /// Returns the distinct report ids linked to any of the given filters. Errors are logged
        /// and give an empty list.
        /// </summary>
        public static List<int> GetDistinctReportIdsForFilterIds(List<int> filterIds)
        {
            try
            {
                AbstractCriterion filterCondition = Restrictions.In("filterId", filterIds);
                ProjectionList projections = Projections.ProjectionList().Add(Projections.Distinct(Projections.Property("reportId")));
                List<object> reportIds = DBService.FetchDatabaseItemsByProjection<ReportsToFilter>(filterCondition, projections).ToList();

                if (reportIds != null)
                {
                    return reportIds.ConvertAll<int>((reportId) => Convert.ToInt32(reportId));
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new List<int>();
        }

        /// <summary>
        /// Deserializes a filter's JSON rule list; a missing filter gives an empty list instead of
        /// null.
        /// </summary>
        public static List<ReportRule> GetFilterRules(int filterId)
        {
            ReportsFilter filter = GetFilter(filterId);
            if (filter != null)
            {
                return filter.filters.DeserializeFromJson<List<ReportRule>>();
            }
            return new List<ReportRule>();
        }

        /// <summary>
        /// String version of GetFilter: a non-numeric id is logged and gives null.
        /// </summary>
        public static ReportsFilter GetFilter(string filterIdStr)
        {
            try
            {
                int filterId = Convert.ToInt32(filterIdStr);
                var reportFilter = GetFilter(filterId);
                return reportFilter;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"FilterId {{}} is not proper int value");
            }

            return null;
        }
        /// <summary>
        /// Creates a saved filter and its link rows. For grouped reports with the license feature,
        /// a dynamic model is replaced by a newly generated intermediate model, and an intermediate
        /// model is cleared. The filter is then linked to a model when saveToOtherReports is set,
        /// and otherwise to the report. Usage of the stored model is recorded. Errors are logged
        /// and rethrown.
        /// </summary>
        public static ReportsFilter createReportFilter(string filterName, string description, string filters,
                                                       long addedBy, int reportId, string objectClass,
                                                       bool saveToOtherReports, int visibility, int defaultFilterUniqueId = 0, string persistentModel = "", string queryRuleFilters = "", bool hideInClient = false, bool checkDynamicAndIntermedidateClass = true)
        {
            ReportsFilter filterToBeSaved = new ReportsFilter();
            filterToBeSaved.filterName = filterName;
            filterToBeSaved.description = description;
            filterToBeSaved.filters = filters;
            filterToBeSaved.addedBy = addedBy;
            filterToBeSaved.defaultFilterUniqueId = defaultFilterUniqueId;
            filterToBeSaved.visibility = visibility;
            filterToBeSaved.saveToOtherReports = saveToOtherReports;
            filterToBeSaved.persistentModel = persistentModel;
            filterToBeSaved.queryRuleFilters = queryRuleFilters;
            filterToBeSaved.hideInClient = hideInClient;
            try
            {

                // & on two bools evaluates both sides, which is harmless here. The model handling
                // runs only for a real report id with checkDynamicAndIntermedidateClass set.
                if (reportId != 0 & checkDynamicAndIntermedidateClass)
                {
                    ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                    if (reportConfig.groupBy != null && LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && !filterToBeSaved.persistentModel.IsNullOrEmpty())
                    {
                        if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(filterToBeSaved.persistentModel) && IntermediateViewGenerator.CheckToGetIntermediatePersistentModel(filterToBeSaved.persistentModel,0))
                            filterToBeSaved.persistentModel = IntermediateViewGenerator.GenerateIntermediatePersistentModel(new List<int>() { reportId }, filters.DeserializeFromJson<List<ReportRule>>(), "view",true,null);
                        else if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(filterToBeSaved.persistentModel))
                            filterToBeSaved.persistentModel = null;
                    }
                }
                // Inserted first, because the link rows below take filterToBeSaved.filterId after
                // this insert.
                DBService.Insert(filterToBeSaved,false);
                // A shared filter is linked to the given object class, or to the report's
                // persistent model when none is given. A report-only filter gets a report link
                // instead.
                if (saveToOtherReports)
                {
                    if (!objectClass.IsNullOrEmpty())
                    {
                        ObjectClassToFilter objectClassToFilter = new ObjectClassToFilter();
                        objectClassToFilter.objectClass = objectClass;
                        objectClassToFilter.filterId = filterToBeSaved.filterId;
                        DBService.Insert(objectClassToFilter,false);
                    }
                    else if (reportId != 0)
                    {
                        string persistentModelFromReportConfig = ReportConfigCache.Get(reportId).persistentModel;
                        ObjectClassToFilter objectClassToFilter = new ObjectClassToFilter();
                        objectClassToFilter.objectClass = persistentModelFromReportConfig;
                        objectClassToFilter.filterId = filterToBeSaved.filterId;
                        DBService.Insert(objectClassToFilter,false);
                    }
                }
                else
                {
                    if (reportId != 0)
                    {
                        ReportsToFilter reportFilter = new ReportsToFilter();
                        reportFilter.reportId = reportId;
                        reportFilter.filterId = filterToBeSaved.filterId;
                        DBService.Insert(reportFilter,false);
                    }
                }

                // A dynamic model is tracked with DynamicPersistentModelUsageTracker and any other
                // model with the intermediate view tracker, both keyed as "filterId:<id>".
                if(!filterToBeSaved.persistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(filterToBeSaved.persistentModel)) DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + filterToBeSaved.filterId.ToString(), null, filterToBeSaved.persistentModel);
                else if(!filterToBeSaved.persistentModel.IsNullOrEmpty()) IntermediateViewTrackerCache.InsertUsageInfo(filterToBeSaved.persistentModel, "filterId:" + filterToBeSaved.filterId.ToString(), true);


            }
            catch (Exception e)
            {
                Log.Exception(e, " Exception on saving filters.");
                // Rethrown, so a failed link insert reaches the caller even though the filter row
                // may already exist.
                throw;
            }

            return filterToBeSaved;
        }

        /// <summary>
        /// Updates a saved filter. It keeps the original owner, and lets only the owner change
        /// visibility and saveToOtherReports. It moves the filter's rules into other users'
        /// schedulers and alerts when sharing is narrowed, and switches the link rows between
        /// report and object class. Errors are logged and the filter object is returned as passed.
        /// </summary>
        public static ReportsFilter updateReportFilter(ReportsFilter reportsFilter, int reportId = 0, string objectClass = "")
        {
            try
            {
                // The stored model is read before any change so the usage tracker can move usage
                // from the old model to the new one.
                string existingPersistentModel = GetFilter(reportsFilter.filterId).persistentModel;
                ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                if (reportConfig.groupBy != null && LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && !reportsFilter.persistentModel.IsNullOrEmpty())
                {
                    if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportsFilter.persistentModel))
                    {
                        DynamicPersistentModelUsageTracker.removeExistingValue("filterId:" + reportsFilter.filterId.ToString(), new List<string>() { reportsFilter.persistentModel });
                        if (IntermediateViewGenerator.CheckToGetIntermediatePersistentModel(reportsFilter.persistentModel,0))
                            reportsFilter.persistentModel = IntermediateViewGenerator.GenerateIntermediatePersistentModel(new List<int>() { reportId }, reportsFilter.filters.DeserializeFromJson<List<ReportRule>>(), "view", true, null);
                    }
                    else if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(reportsFilter.persistentModel))
                        reportsFilter.persistentModel = null;
                }
                ReportsFilter existingFilter = GetFilter(reportsFilter.filterId);
                bool deleteReportFilter = false;
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                //only addedBy person can modify visibility and saveToOtherReports for filter
                reportsFilter.addedBy = existingFilter.addedBy;
                // Non-owners keep the stored visibility and sharing flag whatever the request
                // says.
                if (existingFilter.addedBy != loggedInUserId)
                {
                    reportsFilter.visibility = existingFilter.visibility;
                    reportsFilter.saveToOtherReports = existingFilter.saveToOtherReports;
                }
                // Sharing counts as narrowed when saveToOtherReports is switched off, or when a
                // public or shared filter becomes private.
                if (existingFilter.saveToOtherReports && !reportsFilter.saveToOtherReports)
                {
                    deleteReportFilter = true;
                }
                if ((existingFilter.visibility == (int)ReportFilterVisibility.Public || existingFilter.visibility == (int)ReportFilterVisibility.Shared) && reportsFilter.visibility == (int)ReportFilterVisibility.Private)
                {
                    deleteReportFilter = true;
                }

                DBService.Update(reportsFilter);
                if (deleteReportFilter)
                {
                    // Runs with isFilterDelete false, so only schedulers and alert policies added
                    // by other users lose the reference and receive the rules inline.
                    MoveFiltersToUnSavedFilters(new List<ReportsFilter>() { reportsFilter },false);
                    DelegationProfileManager.ManageFilterRelation(reportsFilter.filterId, true, false);
                }
                // A shared filter loses its report link and gains an object-class link, using the
                // report's model when objectClass is empty. A non-shared filter gets the reverse.
                if (reportsFilter.saveToOtherReports)
                {
                    if (reportId != 0)
                    {
                        ReportsToFilter reportFilter = new ReportsToFilter();
                        reportFilter.reportId = reportId;
                        reportFilter.filterId = reportsFilter.filterId;
                        DBService.Delete(reportFilter);
                    }
                    if (objectClass.IsNullOrEmpty())
                    {
                        objectClass = ReportConfigCache.Get(reportId).persistentModel;
                    }

                    ObjectClassToFilter objectClassFilter = new ObjectClassToFilter();
                    objectClassFilter.objectClass = objectClass;
                    objectClassFilter.filterId = reportsFilter.filterId;
                    DBService.TryInsertOrUpdate(objectClassFilter);
                }
                else
                {
                    // The object-class link is deleted by building a row with the same class and
                    // filter id.
                    if (objectClass.IsNullOrEmpty())
                    {
                        objectClass = ReportConfigCache.Get(reportId).persistentModel;
                    }

                    ObjectClassToFilter objectClassFilter = new ObjectClassToFilter();
                    objectClassFilter.objectClass = objectClass;
                    objectClassFilter.filterId = reportsFilter.filterId;
                    DBService.Delete(objectClassFilter);

                    if (reportId != 0)
                    {
                        ReportsToFilter reportFilter = new ReportsToFilter();
                        reportFilter.reportId = reportId;
                        reportFilter.filterId = reportsFilter.filterId;

                        DBService.TryInsertOrUpdate(reportFilter);
                    }
                    else
                    {
                        Log.Error(" ReportId not come from client");
                    }

                }

                // Moves dynamic model usage from the model stored before the update to the current
                // one.
                if (!reportsFilter.persistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportsFilter.persistentModel)) DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + reportsFilter.filterId.ToString(), existingPersistentModel, reportsFilter.persistentModel);

            }
            catch (Exception e)
            {
                // Unlike createReportFilter, failures here are swallowed, and the caller gets the
                // filter back unchanged from its point of view.
                Log.Exception(e, " Exception on saving filters.");
            }

            return reportsFilter;
        }

        /// <summary>
        /// Upserts by defaultFilterUniqueId: an existing filter has its name, description, rules
        /// and object class replaced and goes through updateReportFilter; otherwise a new filter is
        /// created with all arguments.
        /// </summary>
        public static ReportsFilter CreateOrUpdateReportFilterByDefaultId(string filterName, string description, string filters, long addedBy, int reportId,
        string objectClass, bool saveToOtherReports, int visibility, int defaultFilterUniqueId = 0, string persistentModel = "", string queryRuleFilters = "")
        {
            ReportsFilter existingFilter = null;
            IList<ReportsFilter> filterList = DBService.GetSession().CreateCriteria<ReportsFilter>()
                .Add(Restrictions.Eq("defaultFilterUniqueId", defaultFilterUniqueId))
                .List<ReportsFilter>();
            if (filterList != null && filterList.Count > 0)
            {
                // On the update path, the visibility, sharing flag, persistent model and
                // query-rule arguments are not applied; the stored values stay.
                ReportsFilter reportsFilter = filterList.First();
                reportsFilter.filterName = filterName;
                reportsFilter.description = description;
                reportsFilter.filters = filters;
                reportsFilter.objectClass = objectClass;
                existingFilter = updateReportFilter(reportsFilter, reportId, objectClass);
            }
            else
            {
                existingFilter = createReportFilter(filterName, description, filters, addedBy, reportId, objectClass,
                    saveToOtherReports, visibility, defaultFilterUniqueId, persistentModel, queryRuleFilters);
            }
            return existingFilter;
        }


        /// <summary>
        /// Deletes a saved filter and everything tied to it. It needs a report id or a non-empty
        /// object class, and returns 1 on success and 0 on refusal or failure. Profile relations
        /// are removed first, then the filter row. Its rules are then moved into every referencing
        /// scheduler and alert, and the links, view config and usage records are removed.
        /// </summary>
        public static int deleteReportFilter(int filterId, int reportId, string objectClass)
        {
            try
            {
                if (reportId == 0 && objectClass == "")
                {
                    Log.Error(" Delete report filter requires reportId or objectClass ");
                    return 0;
                }
                //deleting relation between profile and filter
                DelegationProfileManager.ManageFilterRelation(filterId, true, true);

                // The filter is loaded before deletion so its rules and model can still be used
                // after the row is gone.
                ReportsFilter reportsFilter = GetFilter(filterId);
                DBService.Delete(reportsFilter);

                // isFilterDelete true, so every scheduler and alert policy referencing the filter
                // gets its rules inline, including the owner's.
                MoveFiltersToUnSavedFilters(new List<ReportsFilter>() { reportsFilter },true);


                // Link rows are deleted by building rows with the matching keys; only the link
                // types identified by the arguments are removed.
                if (reportId != 0)
                {
                    ReportsToFilter reportFilter = new ReportsToFilter();
                    reportFilter.reportId = reportId;
                    reportFilter.filterId = reportsFilter.filterId;
                    DBService.Delete(reportFilter);
                }
                if (objectClass != "")
                {
                    ObjectClassToFilter objectClassFilter = new ObjectClassToFilter();
                    objectClassFilter.objectClass = objectClass;
                    objectClassFilter.filterId = reportsFilter.filterId;
                    DBService.Delete(objectClassFilter);
                }
                // Removes the filter's stored view column configuration.
                ProfiledReportAttributesCache.RemoveViewConfig((int)DefaultModules.Reports, reportsFilter.filterId,
                    ProfiledAttributesConfigTypes.View, false);
                // Non-dynamic models are removed from the intermediate view tracker; dynamic
                // models have their usage moved from the model to null.
                if(!reportsFilter.persistentModel.IsNullOrEmpty() && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportsFilter.persistentModel))IntermediateViewTrackerCache.RemoveUsageInfo(new List<string>() {"filterId:" + filterId.ToString()});

                if(!reportsFilter.persistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportsFilter.persistentModel))DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + reportsFilter.filterId.ToString(), reportsFilter.persistentModel, null);

                return 1;
            }
            catch (Exception e)
            {
                Log.Exception(e, $" Exception on deleteing filter.${filterId}");
                return 0;
            }
        }

        /// <summary>
        /// Page size used when a caller asks for a negative size. A cached "config-exportpagesize"
        /// value takes priority; otherwise machines with 16 GB or more of RAM get 5000 and smaller
        /// ones 2000.
        /// </summary>
        public static int GetPageSizeForExport()
        {
            if (CacheManager.HasKey("config-exportpagesize"))
            {
                Log.Enabled("Forcing the export page size to : " + CacheManager.Get<int>("config-exportpagesize"));
                return CacheManager.Get<int>("config-exportpagesize");
            }
            else
            {
                return WindowsUtil.SystemRAMSizeInGB >= 16 ? 5000 : 2000;
            }
        }

        /// <summary>
        /// Lists the scheduled reports whose report details reference the filter, scanning every
        /// scheduler under the application delegation context. Errors are logged, and the
        /// schedulers found so far are returned.
        /// </summary>
        public static List<ScheduledReportInfo> VerifyUsage(int filterId)
        {
            List<ScheduledReportInfo> schedulersList = new List<ScheduledReportInfo>();
            try
            {
                using (DelegationContext.App)
                {
                    foreach (var scheduler in DBService.FetchDatabaseItems<ScheduledReportInfo>())
                    {
                        bool filterExistsInScheduler = false;
                        // One matching report is enough, and each scheduler is added at most once.
                        foreach (var reportHavingFilter in scheduler.reportsDetailsObject)
                        {
                            if (reportHavingFilter.Value.filterId == filterId)
                            {
                                filterExistsInScheduler = true;
                                break;
                            }
                        }

                        if (filterExistsInScheduler)
                        {
                            schedulersList.Add(scheduler);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in finding the usage of the filter");
                return schedulersList;
            }

            return schedulersList;
        }

        /// <summary>
        /// Lists the alert policies whose report details reference the filter, under the
        /// application delegation context. Errors return the policies found so far.
        /// </summary>
        public static List<AlertPolicy> VerifyUsageFromAlertPolicy(int filterId)
        {
            List<AlertPolicy> alertPolicyList = new List<AlertPolicy>();
            try
            {
                using (DelegationContext.App)
                {
                    var alertPolicies = AlertPolicyHandler.GetAlertPolicies();
                    foreach (var alertPolicy in alertPolicies)
                    {
                            if (alertPolicy.reportDetails.filterId == filterId)
                            {
                                alertPolicyList.Add(alertPolicy);
                            }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in finding the usage of the filter from alert policy");
                return alertPolicyList;
            }

            return alertPolicyList;
        }

        /// <summary>
        /// Checks whether any filter has this name using a case-insensitive like with no wildcards
        /// added. Errors are logged and give false.
        /// </summary>
        public static bool isFilterNameExist(string filterName)
        {
            try
            {
                using (DelegationContext.App)
                {
                    var filters = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.InsensitiveLike("filterName", filterName));
                    return filters != null;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Filter Name " + filterName);
            }
            return false;
        }
        /// <summary>
        /// Replaces references to saved filters in schedulers and alert policies with inline
        /// unsaved rules. Each matching report detail has its filterId set to 0, the filter's rules
        /// appended, the current user's view columns and the filter's model filled where missing,
        /// and usage trackers updated. Touched schedulers and policies are saved in bulk at the
        /// end, so an exception before that skips the bulk writes.
        /// </summary>
        public static void MoveFiltersToUnSavedFilters(List<ReportsFilter> reportsFilterList,bool isFilterDelete)
        {
            try
            {
                using (DelegationContext.App)
                {
                    Dictionary<int, ScheduledReportInfo> schedulerMap = new Dictionary<int, ScheduledReportInfo>();
                    List<AlertPolicy> alertPolicyList = new List<AlertPolicy>();

                    foreach (var reportsFilter in reportsFilterList)
                    {
                        // Deserialized once per filter; the same list object is assigned to every
                        // detail that had no unsaved rules of its own.
                        var unSavedFilterRules =
                            JsonConvert.DeserializeObject<List<ReportRule>>(reportsFilter.filters);
                        var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                        // The view configuration comes from the logged-in user's profiled
                        // attributes for this filter.
                        var viewConfig = ProfiledReportAttributesCache.GetRawProfiledAttributes(
                            loggedInUserId,
                            (int)DefaultModules.Reports,
                            ProfiledAttributesConfigTypes.View,
                            reportsFilter.filterId);
                        var tempPeristentModel = reportsFilter.persistentModel;
                        foreach (var scheduler in DBService.FetchDatabaseItems<ScheduledReportInfo>())
                        {
                            bool keyExists = false;
                            // On delete every scheduler is processed. When only narrowing sharing,
                            // schedulers added by the filter's owner keep their reference, and
                            // only those added by other users are detached.
                            if (isFilterDelete || (!isFilterDelete && scheduler.addedBy != reportsFilter.addedBy))
                            {
                                foreach (var report in scheduler.reportsDetailsObject)
                                {
                                    var reportDetails = report.Value;
                                    if (reportDetails.filterId == reportsFilter.filterId)
                                    {
                                        keyExists = true;
                                        // Setting filterId to 0 detaches the saved filter, and the
                                        // rules appended next keep the same filtering.
                                        reportDetails.filterId= 0;

                                        if (reportDetails.unSavedFilterRules != null)
                                        {
                                            // Existing unsaved rules are kept, and the filter's
                                            // rules are added after them.
                                            reportDetails.unSavedFilterRules.AddRange(unSavedFilterRules);
                                        }
                                        else
                                        {
                                            reportDetails.unSavedFilterRules = unSavedFilterRules;
                                        }

                                        // View columns are copied only when the details have none,
                                        // so a scheduler's own column choice wins.
                                        if(reportDetails.viewColumns == null) reportDetails.viewColumns = viewConfig;
                                        // The temporary model and usage records are set only when
                                        // the details had no model, with usage keyed as
                                        // "scheduleId:<id>".
                                        if(reportDetails.tempPeristentModel == null){
                                            reportDetails.tempPeristentModel = tempPeristentModel;
                                            IntermediateViewTrackerCache.InsertUsageInfo(new List<ReportDetails>() { report.Value }, "scheduleId:" + scheduler.id.ToString());
                                            DynamicPersistentModelUsageTracker.updateUsageInfo("scheduleId:" + scheduler.id.ToString(), new ReportDetails(), report.Value);
                                         }

                                        Log.Info("UnSavedFilterRules added to the scheduler " +scheduler.name + " and updated UnSavedFilterRules : " + reportDetails.unSavedFilterRules.ToJsonString());
                                    }
                                }

                                if (keyExists)
                                {               
                                    // Keyed by scheduler id, so a scheduler touched by several
                                    // filters is written once.
                                    schedulerMap[scheduler.id] = scheduler;
                                }
                            }
                        }

                        foreach (var alertPolicy in AlertPolicyHandler.GetAlertPolicies())
                        {
                            // Same owner rule as for schedulers. Alert policies are fetched again
                            // for each filter, and each match is queued for the bulk write.
                            if (isFilterDelete || (!isFilterDelete && alertPolicy.addedBy != reportsFilter.addedBy))
                            {
                                var reportDetails = alertPolicy.reportDetails;
                                if (reportDetails.filterId == reportsFilter.filterId)
                                {
                                    reportDetails.filterId = 0;
                                    if (reportDetails.unSavedFilterRules != null)
                                    {
                                        reportDetails.unSavedFilterRules.AddRange(unSavedFilterRules);
                                    }
                                    else
                                    {
                                        reportDetails.unSavedFilterRules = unSavedFilterRules;
                                    }

                                    if(reportDetails.viewColumns == null) reportDetails.viewColumns = viewConfig;

                                    if(reportDetails.tempPeristentModel == null){
                                        reportDetails.tempPeristentModel = tempPeristentModel;
                                        DynamicPersistentModelUsageTracker.updateUsageInfo("alertId:" + alertPolicy.id.ToString(), new ReportDetails(), alertPolicy.reportDetails);
                                    }

                                    alertPolicyList.Add(alertPolicy);
                                    Log.Info("UnSavedFilterRules added to the Alert Policy " + alertPolicy.name + " and updated UnSavedFilterRules : " + reportDetails.unSavedFilterRules.ToJsonString());
                                }
                            }
                        }


                    }

                    // Written only when something changed, through bulk insert-or-update.
                    if (schedulerMap.Count > 0)
                    {
                        DBService.BulkInsertOrUpdate(schedulerMap.Values.ToList());
                    }

                    if (alertPolicyList.Count > 0)
                    {
                        DBService.BulkInsertOrUpdate(alertPolicyList);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in finding the usage of the filter");
            }
        }
        /// <summary>
        /// Normalizes easy-filter values for a report, using the configuration's "easyFilter" query
        /// parameter when none are given. Values for some input types are wrapped into
        /// single-element arrays, other known properties become strings, and unknown properties
        /// pass through unchanged. Any error returns an empty map.
        /// </summary>
        public static Dictionary<string, object> UpdateDefaulEasyFilterValue(int reportId, Dictionary<string, object> easyFilters)
        {
            try
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                Dictionary<string, object> defualtEasyFilter = new Dictionary<string, object>();
                if (easyFilters == null || easyFilters.Count == 0)
                {
                    // The query parameter is cast directly to a dictionary, so it must already
                    // have that type.
                    easyFilters = reportConfig.queryParams.ContainsKey("easyFilter") ? (Dictionary<string, object>)reportConfig.queryParams["easyFilter"] : new Dictionary<string, object>();
                }
                foreach (var item in easyFilters)
                {
                    var keyPropertyName = item.Key;
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attributeInfo = AttributesCache.GetAttributeInfo(reportConfig.reportId, keyPropertyName, false);
                    var propDescriptor = reportConfig.propertyInfo[keyPropertyName];
                    object replaceValueFromJArray = item.Value;
                    if (propDescriptor != null)
                    {
                        // The condition reduces to this: the value's string contains a comma, or
                        // the input type is ps-enums, ps-ds, boolean-button or tenant-dropdown.
                        // Example: a tenant-dropdown value "t1" becomes a one-element array
                        // holding "t1".
                        if (!(!item.Value.ToString().Contains(",") && !(attributeInfo.inputType == "ps-enums") && !(attributeInfo.inputType == "ps-ds") && !(attributeInfo.inputType == "boolean-button")) || attributeInfo.inputType == "tenant-dropdown")
                        {
                            //value may come as "abc" instead of array of string
                            if (item.Value.ToJsonString().Contains(","))
                            {
                                replaceValueFromJArray = item.Value;
                            }
                            else replaceValueFromJArray = new object[] { item.Value };
                        }
                        else
                        {
                            // Any other known property gets its value's string form, so a text
                            // value "abc" stays "abc".
                            replaceValueFromJArray = item.Value?.ToString();
                        }
                    }
                    // A null result is left out of the returned map.
                    if (replaceValueFromJArray != null)
                    {
                        defualtEasyFilter.Add(item.Key, replaceValueFromJArray);
                    }
                }
                return defualtEasyFilter;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Rewrites rule values in place and returns the same list. An IN or NOT_IN rule on an
        /// array-based input type whose value is not wrapped in brackets becomes a one-element JSON
        /// array. Example: value abc becomes ["abc"], while ["a","b"] is left alone.
        /// </summary>
        public static List<ReportRule> UpdateFilterValue(List<ReportRule> reportFilters, ReportDetails reportDetails)
        {
            try
            {
                ReportConfig reportInfo = ReportConfigCache.GetByReportDetails(reportDetails);
                foreach (var reportRule in reportFilters)
                {
                    int attributeId = reportRule.id;
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attributeInfo =
                        AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attributeId);
                    var propDescriptor = reportInfo.propertyInfo[attributeInfo.attributeName];

                    if (propDescriptor != null && reportRule.value != null && !reportRule.value.IsNullOrEmpty())
                    {
                        // Only input types listed in ArrayBasedInputTypes are touched, and only
                        // rules with a non-empty value on a known property.
                        if (ArrayBasedInputTypes.Contains(attributeInfo.inputType))
                        {
                            var regexPattern = @"^\[.*\]$";
                            // The bracket test trims the value first, so " [1] " counts as already
                            // an array.
                            if (!(Regex.IsMatch(reportRule.value.ToString().Trim(), regexPattern)) && ((ComparisonOperator)reportRule.condition).EqualsAnyOf(ComparisonOperator.IN, ComparisonOperator.NOT_IN))
                            {
                                reportRule.value = new object[]{reportRule.value}.ToJsonString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // On error, the rules processed before the failure keep their rewritten values.
            return reportFilters;
        }

        /// <summary>
        /// Tells whether a grouped report request uses anything beyond its configured aggregate
        /// model. Any one of these is enough: a dynamic temporary model (unless skipDpmCheck), a
        /// stored filter on a dynamic model, a prioritized view column from another model or with
        /// an unknown attribute, or a rule on an unknown attribute or on a sum, count or avg
        /// aggregate column. Null details and non-grouped reports give false.
        /// </summary>
        public static bool IsAggregateDpmFunctionalityUsed(ReportDetails reportDetails, bool skipDpmCheck = false)
        {
            if (reportDetails != null)
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);
                // Non-grouped reports return false before any other check.
                if (reportConfig.groupBy == null) return false;
                List<ReportRule> filterRules = new List<ReportRule>();

                // skipDpmCheck skips only this temporary-model check; the stored filter's model is
                // still checked below.
                if (!skipDpmCheck && !reportDetails.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetails.tempPeristentModel)) return true;

                // A stored filter on a dynamic model returns true at once. Otherwise its rules
                // join the rule checks below.
                if (reportDetails.filterId > 0)
                {
                    ReportsFilter reportFilter = GetFilter(reportDetails.filterId);
                    if (reportFilter != null)
                    {
                        if (!reportFilter.persistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportFilter.persistentModel)) return true;
                        else filterRules = reportFilter.filters.DeserializeFromJson<List<ReportRule>>();
                    }
                }
                // Only view columns with a priority or sort priority above zero are inspected.
                if (reportDetails.viewColumns != null && reportDetails.viewColumns.Count > 0)
                {
                    foreach (Dictionary<string, object> viewConfig in reportDetails.viewColumns)
                    {
                        // && binds tighter than ||, so this reads (has priority && priority > 0)
                        // || (has sortByPriority && sortByPriority > 0). Both values are unboxed
                        // as long.
                        if (viewConfig.ContainsKey("priority") && (long)viewConfig["priority"] > 0 || (viewConfig.ContainsKey("sortByPriority") && (long)viewConfig["sortByPriority"] > 0))
                        {
                            if (viewConfig.ContainsKey("persistentModel"))
                            {
                                if (!viewConfig["persistentModel"].Equals(reportConfig.persistentModel)) return true;
                            }
                            else if (viewConfig.ContainsKey("attributeId"))
                            {
                                var attributeInfo = AttributesCache.GetAttributeInfo(reportDetails.reportId, Convert.ToInt32(viewConfig["attributeId"]));
                                if (attributeInfo == null)
                                    return true;
                            }
                        }

                    }
                }

                // Unsaved rules are checked together with the stored filter's rules.
                if (reportDetails.unSavedFilterRules != null && reportDetails.unSavedFilterRules.Count > 0)
                {
                    filterRules.AddRange(reportDetails.unSavedFilterRules);
                }
                // A rule whose attribute the report does not know counts as outside the aggregate
                // model.
                foreach (ReportRule rule in filterRules)
                {
                    var attributeInfo = AttributesCache.GetAttributeInfo(reportDetails.reportId, rule.id);
                    if (attributeInfo == null)
                        return true;
                    if (reportConfig.aggreagateColumns == null)
                        continue;
                    foreach (var intermediateViewAggregateColumn in reportConfig.aggreagateColumns)
                    {
                        // Same parsing as RestrictReportFiltersList: "sum,amount" names attribute
                        // amount and aggregate sum, and a value without a comma uses the entry's
                        // key as the attribute.
                        var intermediateAttribute = intermediateViewAggregateColumn.Value.Contains(",") ? intermediateViewAggregateColumn.Value.Split(',')[1] : intermediateViewAggregateColumn.Key;
                        var aggregateValue = intermediateViewAggregateColumn.Value.Contains(",") ? intermediateViewAggregateColumn.Value.Split(',')[0] : intermediateViewAggregateColumn.Value;
                        if (intermediateAttribute.Equals(attributeInfo.attributeName, StringComparison.OrdinalIgnoreCase) && aggregateValue.EqualsAnyOf("sum", "count", "avg"))
                            return true;
                    }


                }
            }

            // Reached when the details are null or no check found anything outside the aggregate
            // model.
            return false;

        }
    }
}
