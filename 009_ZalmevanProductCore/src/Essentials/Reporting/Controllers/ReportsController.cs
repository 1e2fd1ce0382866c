/*
 * Serves the report pages over HTTP: row data, counts, column layouts, saved views, exports,
 * emails and custom query reports. Endpoints resolve the caller through AppAuthenticator and read
 * report settings from ReportConfigCache, then hand the work to ReportHelper and the attribute
 * caches. Per-tab state lives in BrowserTabCache, keyed by a reportDetailsId or a
 * usId/unSavedFilterId pair, so those entries must be stored before the endpoints that read them
 * are called. Many endpoints catch exceptions, log them and return null, 0, -1 or "error" instead.
 * Downloads and emails are built as callbacks that DataSyncHub runs under a temporary TaskInfo.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

using System.Text.RegularExpressions;
using System.Linq;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;
using System.Threading.Tasks;
using Zalmevan.Configurations.Enums;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using System.Web;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;

using Zalmevan.ProductCore.AI;

using Zalmevan.ProductCore.Cursor;

using Zalmevan.ProductCore.Cursor.Interface;


using Zalmevan.ProductCore.Essentials.Caching;

using Zalmevan.ProductCore.Essentials.DataSync;

using Zalmevan.ProductCore.Essentials.License;


using Zalmevan.ProductCore.Essentials.Notification.Config;

using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;

using Zalmevan.ProductCore.Essentials.ReportBoard;

using Zalmevan.ProductCore.Essentials.Tracking;

using System.Collections;

using System.Diagnostics.CodeAnalysis;


using Zalmevan.ProductCore.Essentials.CallContext;

using Zalmevan.ProductCore.Filters.Encode;

using Zalmevan.ProductCore.Essentials.QueryBuilder;



using Zalmevan.ProductCore.Essentials.QuickCard;

using Zalmevan.ProductCore.AutomatedDataCollection;

using ZalmeVan.Essentials.Core;

using PdfSharp.Pdf;


using DotLiquid;

using System.ComponentModel.DataAnnotations;

namespace Zalmevan.ProductCore.Essentials.Reporting.Controllers
{
    /// <summary>
    /// Every route below is relative to api/reports. ApiController makes ASP.NET Core infer body
    /// binding for complex parameters such as ReportDetails or ScheduledReportInfo. It also answers
    /// invalid model state with an automatic 400.
    /// </summary>
    [Route("api/reports")]
    [ApiController]
    public class ReportsController : ControllerBase
    {


        /// <summary>
        /// Clears the caller's stored preference for the report, or for the saved view when
        /// filterId is nonzero, and then returns the rebuilt column list. sortingAlone is passed
        /// unchanged to ResetUserPreference. A failed reset is only logged, so the caller still
        /// receives the current columns.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("resetReportColums")]
        [ReportAccessVerifier(Id = "reportId")]
        public object resetReportColums(int reportId, int filterId = 0, int scheduledReportId = 0, bool sortingAlone = false)
        {
            try
            {
                // The preference being reset belongs to this logged-in profile.
                long profileId = AppAuthenticator.GetLoggedInUserId();
                ProfiledAttributesConfigTypes type = ProfiledAttributesConfigTypes.Report;
                int typeId = reportId;

                // A nonzero filterId switches the target from the report to the view. For example,
                // reportId 12 with filterId 40 resets the View preference keyed 40, while filterId
                // 0 resets the Report preference keyed 12.
                if (filterId != 0)
                {
                    type = ProfiledAttributesConfigTypes.View;
                    typeId = filterId;
                    ProfiledReportAttributesCache.ResetUserPreference(profileId, (int)DefaultModules.Reports, type, typeId, sortingAlone);
                }
                else
                {
                    ProfiledReportAttributesCache.ResetUserPreference(profileId, (int)DefaultModules.Reports, type, typeId, sortingAlone);
                }
            }
            catch (Exception ex)
            {
                // The reset error is swallowed here, so execution still reaches the column lookup
                // below.
                Zalmevan.Common.Utils.Log.Exception(ex, "Error while reset columns");
            }

            // Passes null for filterIdList, so any filter list must come from the tab's cached
            // report details inside GetSelectedColumnsListWrap.
            return GetSelectedColumnsList(reportId, null, filterId, scheduledReportId);
        }

        /// <summary>
        /// When columnAlone is set, calls resetReportColums with sortingAlone false. When
        /// sortingAlone is set, calls it again with sortingAlone true. The returned value comes
        /// from the last call made. The defaults (true, true) run both resets, and with both flags
        /// false nothing is reset and null is returned.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("resetReportColumsAndSorting")]
        [ReportAccessVerifier(Id = "reportId")]
        public object resetReportColumsAndSorting(int reportId, int filterId = 0, int scheduledReportId = 0, bool sortingAlone = true, bool columnAlone = true)
        {
            object value = null;

            if (columnAlone)
            {
                // This call omits the flag, so it takes resetReportColums' default of false for
                // sortingAlone.
                value = resetReportColums(reportId, filterId, scheduledReportId);
            }
            if (sortingAlone)
            {
                // Overwrites the value from the first call, so the response reflects the state
                // after both resets.
                value = resetReportColums(reportId, filterId, scheduledReportId, sortingAlone);
            }
            return value;
        }

        /// <summary>
        /// HTTP entry point that reads filterIdList from the request body and forwards every
        /// argument unchanged to the static GetSelectedColumnsListWrap, which other code can call
        /// without a controller instance.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("getSelectedColumnsList")]
        public Dictionary<string, object> GetSelectedColumnsList(int reportId, [FromBody] List<int> filterIdList, int filterId = 0, int scheduledReportId = 0, string usId = "", string unSavedFilterId = "", string tempPersistentModel = "", Guid customId = default(Guid), bool includeReportAllConfigs = false, string reportDetailsId = "") {
            return GetSelectedColumnsListWrap(reportId, filterIdList, filterId, scheduledReportId, usId, unSavedFilterId, tempPersistentModel, customId, includeReportAllConfigs, reportDetailsId);
        }

        /// <summary>
        /// Builds the column dictionary for a report view in stages. It resolves the filter id,
        /// persistent model and view columns from the tab's cached ReportDetails or anonymous
        /// filter, then chooses the model the view reads from: none, an intermediate view or a
        /// merged model. Missing database views are recreated. ProfiledReportAttributesCache
        /// supplies the attributes, and the resolved model and flags are added. Any exception is
        /// logged and the method returns whatever attributesList held at that point, usually null.
        /// </summary>
        public static Dictionary<string, object> GetSelectedColumnsListWrap(int reportId, List<int> filterIdList, int filterId = 0, int scheduledReportId = 0, string usId = "", string unSavedFilterId = "", string tempPersistentModel = "", Guid customId = default(Guid), bool includeReportAllConfigs = false, string reportDetailsId = "")
        {
            Dictionary<string, object> attributesList = null;
            long profileId = 0;
            string persistentModel = null;

            // Starts true only when the AggrReportCustomize feature is licensed and either demo
            // mode is on or ReportAccessVerifier.Verify(1) passes. Every later assignment can only
            // turn it off, never back on.
            bool isCustomizable = LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && (AppConfig.IsDemoMode || ReportAccessVerifier.Verify(1));

            try
            {
                // The report config must load first, because its persistent model decides whether
                // the PuRule interlink step runs.
                var reportConfig = ReportConfigCache.Get(reportId, 0);

                // A non-null result marks the report's model as PuRule-backed and is the key
                // PuRuleTableCreator works with.
                var universalColumnNamePersistentModel = PuRule.CheckIsPuRulePersitentModel(reportConfig.persistentModel);

                if (universalColumnNamePersistentModel != null)
                {
                    // The flag is set after the interlink update, so later requests that see the
                    // same config object skip the update.
                    if (!reportConfig.puRuleInterLinkProcess)
                    {
                        PuRuleTableCreator.updateRuleBasedReportInterlinksForPuRule(reportConfig, universalColumnNamePersistentModel);
                        reportConfig.puRuleInterLinkProcess = true;
                    }
                }

                // Read after the PuRule step; an earlier failure leaves profileId at 0 when the
                // catch runs.
                profileId = AppAuthenticator.GetLoggedInUserId();

                var savedColumsInfo = new List<ProfiledReportAttributes>();

                List<Dictionary<string, object>> columns = null;

                // Values from the cached ReportDetails replace the filterId argument and, when
                // present, the posted filterIdList. ExceptionUtil.Try with a null default means an
                // unknown or expired id simply skips this block.
                if (!reportDetailsId.IsNullOrEmpty())
                {
                    //extracting filter id from report details to avoid sending duplicate filter id in multiple request params
                    var tempReportDetails = ExceptionUtil.Try(() => BrowserTabCache.Get<ReportDetails>(reportDetailsId, BrowserTabCache.REPORT_DETAILS), null);
                    if (tempReportDetails != null)
                    {
                        filterId = tempReportDetails.filterId;

                        // These cached view columns later drive the ordering lookup instead of a
                        // database read.
                        columns = tempReportDetails.viewColumns;

                        if (!tempReportDetails.tempPeristentModel.IsNullOrEmpty())
                        {
                            persistentModel = tempReportDetails.tempPeristentModel;// Note: If unsaved filter container persistentModel, then priority goes to unsaved persistentModel
                        }

                        if (!tempReportDetails.filterIdList.IsNullOrEmpty())
                        {
                            // Round-trips through JSON to turn the cached list into a fresh
                            // List<int>.
                            filterIdList = tempReportDetails.filterIdList.ToJsonString().DeserializeFromJson<List<int>>();
                        }
                    }
                }

                // If it is an anonmyous call (We are using unsaved filter then we would need persistent model stored in cache using the usId(UnSavedFilterId))
                if (!usId.IsNullOrEmpty() && !unSavedFilterId.IsNullOrEmpty())
                {
                    // This block runs after the report-details block, so anonymous params override
                    // any persistentModel and columns taken from there.
                    AnonymousFilterParams anonymousFilterParams = BrowserTabCache.Get<AnonymousFilterParams>(usId, unSavedFilterId);
                    if (anonymousFilterParams != null)
                    {
                        persistentModel = anonymousFilterParams.persistentModel;
                        columns = anonymousFilterParams.viewColumns;
                    }

                    // If not anonymous or if persistentmodel is not found in cache
                    isCustomizable = isCustomizable ? (anonymousFilterParams == null || !persistentModel.IsNullOrEmpty()) : isCustomizable;
                }

                // If we get viewcolumns to display, then do not lookup db instead update ordering
                if (columns != null && columns.Count() > 0)
                {
                    // When no columns were found, savedColumsInfo stays an empty list, and that
                    // empty list is what the attribute lookup receives.
                    savedColumsInfo = ProfiledReportAttributesCache.GetprofiledAttributesByViewColumn(columns, profileId, reportId, filterId, scheduledReportId);
                }

                #region Setting the persistent model for NEW reports page


                // The model the view will query. Empty means none; null appears when a later check
                // rejects the model.
                string persistentModelQR = "";

                // Set only when a cached model differs from the model saved on the filter, meaning
                // it was created by unsaved changes. Returned to the client under
                // isDpmCreatedInUnsavedChanges.
                bool isDpmCreatedInUnsavedChanges = false;

                // Stays 0 unless intermediate view info is found. A nonzero value means attributes
                // are read for another report that shares that view.
                int aggregateReportIdToUse = 0;

                // Priority order: a model from the tab cache, then the tempPersistentModel
                // argument, then the saved filter's model when filterId > 0, else empty.
                if (persistentModel != null)
                {
                    persistentModelQR = persistentModel;

                    // A missing filter yields null here, which never equals the non-null cached
                    // model, so the flag is set in that case too.
                    if (ReportHelper.GetFilter(filterId)?.persistentModel != persistentModelQR)
                        isDpmCreatedInUnsavedChanges = true;
                }
                else if (!tempPersistentModel.IsNullOrEmpty())
                    persistentModelQR = tempPersistentModel;
                else
                    persistentModelQR = filterId > 0 ? ReportHelper.GetFilter(filterId)?.persistentModel : "";

                // Runs only for licensed grouped reports (groupBy set) with no model chosen yet
                // and no saved view. It picks the merged model when customizable and one exists,
                // otherwise the intermediate view name, otherwise null.
                if (LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && ReportConfigCache.Get(reportId).groupBy != null && persistentModelQR.IsNullOrEmpty() && filterId == 0)
                {
                    // Existing merged view or intermediate view for the reportId
                    persistentModelQR = IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportId) && isCustomizable
                        ? IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportId]
                        : IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportId) ? IntermediateViewTrackerCache.intermediateViewNames[reportId] : null;

                    // Generates a model when nothing was found, or when Verify(1) passes and no
                    // merged model exists for the report. In the second case a found intermediate
                    // name is replaced by a freshly generated one.
                    if (persistentModelQR.IsNullOrEmpty() || (ReportAccessVerifier.Verify(1) && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.NotContainsKey(reportId)))
                    {
                        // To avoid multiple threads try creating same table in case of multi pane
                        lock (LockUtil.GetLockObject(reportId.ToString()))
                        {
                            // The lock object comes from LockUtil keyed by the report id's string,
                            // so concurrent requests for the same report generate the view one at
                            // a time.
                            persistentModelQR = IntermediateViewGenerator.GenerateIntermediatePersistentModel(new List<int> { reportId }, null); // create intermediate view for record fetch
                        }
                    }
                }

                // Maps the chosen model to its intermediate view, then confirms that each database
                // view it depends on exists before the model is returned.
                if (!persistentModelQR.IsNullOrEmpty())
                {
                    // viewToUse equals persistentModelQR when the chosen model is itself the
                    // intermediate view. It differs when the chosen model is a merged model built
                    // on top of that view.
                    string viewToUse = IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(persistentModelQR);

                    var tableInfo = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(viewToUse);

                    if (tableInfo != null)
                    {
                        // tableInfo.reports lists the reports the view serves. First throws on an
                        // empty list, which the outer catch turns into a null result.
                        if (!tableInfo.reports.Contains(reportId))
                            aggregateReportIdToUse = tableInfo.reports.First(); // Eg: Users login times, managers here will be all but reportId will only have users assigned to administrator1, so use any one of other reports' aggregate view (ie reportId here will be any one of parent reports, like userslogintimes for admin1 so use the table of all users), since anyway permission is checked at the time of record fetch
                        else
                            aggregateReportIdToUse = reportId;

                        // When the view's type resolves, a missing database view is recreated.
                        // When it does not resolve, the method drops the model and turns
                        // customization off.
                        if (ReportConfigCache.GetPersistentModelType(viewToUse, true) != null)
                        {
                            var tableNameInDb = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(viewToUse, true));

                            if (!DBService.CheckViewExists(tableNameInDb))
                                IntermediateViewGenerator.RecreateViewOfIntermediatePersistentModel(viewToUse);
                        }
                        else
                        {
                            persistentModelQR = null;
                            isCustomizable = false;
                        }

                        // Skipped when the fallback above has just set the model to null.
                        if (!persistentModelQR.IsNullOrEmpty())
                        {
                            if (!persistentModelQR.Equals(viewToUse, StringComparison.OrdinalIgnoreCase)) // Merged View of dpm found!
                            {
                                // A merged model gets the same existence check, and a missing
                                // database view is rebuilt with a left outer join. If its type is
                                // unknown, the intermediate view is used instead and customization
                                // is turned off.
                                if (ReportConfigCache.GetPersistentModelType(persistentModelQR, true) != null)
                                {
                                    var tableNameInDb = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(persistentModelQR, true));
                                    if (!DBService.CheckViewExists(tableNameInDb))
                                        DynamicPersistentModelHelper.RecreateViewOfMergePersistentModel(persistentModelQR, SqlJoinsEnum.leftOuterJoin);
                                }
                                else
                                {
                                    persistentModelQR = viewToUse;
                                    isCustomizable = false;
                                }
                            }
                            else
                            {
                                // The model is the intermediate view itself (compared
                                // case-insensitively), so there is no merged model to customize.
                                isCustomizable = false;
                            }
                        }
                    }
                    else if (ReportConfigCache.Get(reportId).groupBy != null)
                    {                    // This is the case where the intermediate persistent model with the given PM is not found in iview cache, so eg; UserMailbox in its normal pages won't have any intermediate view persistent model. and we shouldn't segregate whether or not to use it here
                        persistentModelQR = null;
                        isCustomizable = false;
                    }
                }

                #endregion

                #region Setting the persistent model for Custom Report


                // For a custom report registered by GetReportDetails, an aggregating composer
                // supplies its dynamic type's full name as the model, replacing whatever was
                // chosen above.
                if (!customId.Equals(Guid.Empty))
                {
                    var sqlComposer = IntelligentSqlComposer.cache[customId];
                    if (sqlComposer.hasAggregateFunc)
                        persistentModelQR = sqlComposer.DynamicType.FullName;
                    // Attributes are then looked up under the shifted profile id; for example,
                    // profile 7 reads them as 107.
                    profileId += 100;
                }
                #endregion

                // Uses the aggregate report id when one was picked, so the shared view's
                // attributes come back. tempPersistentModel is passed as received, not the
                // resolved model.
                attributesList = ProfiledReportAttributesCache.GetProfiledAttributesWithLockedStatus(profileId, (int)DefaultModules.Reports, aggregateReportIdToUse != 0 ? aggregateReportIdToUse : reportId, filterId, scheduledReportId, savedColumsInfo, filterIdList, isCustomizable, tempPersistentModel);

                // The resolved model may be empty or null after the checks above, and the client
                // receives it as is.
                attributesList.Add("persistentModel", persistentModelQR);
                attributesList.Add("isDpmCreatedInUnsavedChanges", isDpmCreatedInUnsavedChanges);

                // Added only when another report's aggregate view was chosen.
                if (aggregateReportIdToUse != 0)
                    attributesList.Add("reportIdForAggregatePersistentModel", aggregateReportIdToUse);

                // Full configs are loaded when the caller asks for them or whenever a model was
                // resolved, and they are loaded for the resolved model rather than the report's
                // own.
                if (includeReportAllConfigs || !persistentModelQR.IsNullOrEmpty())
                {
                    ReportConfigLoader.LoadForSelectedColumnList(attributesList, reportId, persistentModelQR, filterId, filterIdList);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Either profileId retrieval caused or reportsFilter selected columns string to object conversion caused this exception");
            }

            return attributesList;
        }

        /// <summary>
        /// An explicit persistentModel wins over reportId, and with neither, null is returned. For
        /// example, reportId 5 with an empty model looks up dynamic columns for report 5's
        /// configured persistent model.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("getDynamicColumnsList")]
        public object GetDynamicColumns(int reportId = 0, string persistentModel = "")
        {
            if (!persistentModel.IsNullOrEmpty())
            {
                return DynamicColumnsCache.GetDynamicColumnsByObjectType(persistentModel);
            }
            else if (reportId != 0)
            {

                return DynamicColumnsCache.GetDynamicColumnsByObjectType(ReportConfigCache.GetPersistentModel(reportId));
            }
            return null;
        }

        [AcceptVerbsAttribute("GET", "POST")]
        [Route("getColumnsList")]
        public object GetColumnsList(int reportId)
        {
            try
            {
                // Passes reportId both as the config type id and as the report id, so the
                // Report-level defaults of that report are returned.
                return ProfiledReportAttributesCache.GetDefaultSelectedColumnsList((int)DefaultModules.Reports, ProfiledAttributesConfigTypes.Report, reportId, reportId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Returns the logged-in user's client transformer for the given module and config, or null
        /// after a logged failure.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("getUserBasedClientTransformer")]
        public object GetUserBasedClientTransformer(int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            try
            {
                var profileID = AppAuthenticator.GetLoggedInUserId();
                return ProfiledReportAttributesCache.TryGetUserBasedClientTransformer(profileID, moduleId, configType, configTypeId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Counts rows either directly from a persistent model type or through the report's own
        /// count logic. A model name missing from persistentModelTypes gives -1, as does any
        /// exception, so the return value does not distinguish the two.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("getCount")]
        [CancelableQuery]
        [ReportAccessVerifier(Id = "reportId")]
        public long GetCount(int? reportId, string persistentModel, [FromBody] List<ReportRule> filter) {
            try {
                if (persistentModel != null) {
                    if (ReportConfigCache.persistentModelTypes.ContainsKey(persistentModel)) {
                        var type = ReportConfigCache.persistentModelTypes[persistentModel];
                        return DBService.GetCount(type, filter);
                    }
                    else {
                        // The unknown name is logged at info level rather than as an exception.
                        Log.Info("Unable to find persistentModel type map for " + persistentModel);
                        return -1;
                    }
                }
                else {
                    // reportId.Value throws when reportId is absent; the catch turns that into -1.
                    var reportDetails = new ReportDetails() { reportId = reportId.Value, easyFilterForServer = filter };
                    return ReportHelper.GetCount(reportDetails);
                }
            }
            catch (Exception e) {
                Log.Exception(e, "");
            }
            return -1;
        }

        /// <summary>
        /// Same flow as getCount, but takes simple filters and query-rule filters separately.
        /// Without a model, these become the report's unsaved filter rules and unsaved query rules.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("getCountV2")]
        [CancelableQuery]
        [ReportAccessVerifier(Id = "reportId")]
        public long GetCount(int? reportId, string persistentModel, [FromBody] SimpleAndQueryRuleFilters filterObj) {
            try {
                if (persistentModel != null) {
                    if (ReportConfigCache.persistentModelTypes.ContainsKey(persistentModel)) {
                        var type = ReportConfigCache.persistentModelTypes[persistentModel];
                        // Both filter kinds go to DBService together, so a count honours the
                        // simple and query-rule filters at once.
                        return DBService.GetCount(type, filterObj.simpleFilters, filterObj.queryRuleFilters);
                    }
                    else {
                        Log.Info("Unable to find persistentModel type map for " + persistentModel);
                        return -1;
                    }
                }
                else {
                    var reportDetails = new ReportDetails() { reportId = reportId.Value, unsavedQueryRules = filterObj.queryRuleFilters, unSavedFilterRules = filterObj.simpleFilters };

                    return ReportHelper.GetCount(reportDetails);
                }
            }
            catch (Exception e) {
                Log.Exception(e, "");
            }
            return -1;
        }



        /// <summary>
        /// Returns result of list projection query 
        /// </summary>
        /// <param name="reportDetails">posted report info includes filter rules, sortoptions and searchStr(denotes plain text)</param>
        /// <param name="reportId">report requested to get from</param>
        /// <param name="pageIndex">current page number</param>
        /// <param name="pageSize">entries per page, set 0 to get all rows</param>
        /// <param name="filterId">applied filter id(in query string)</param>
        /// <param name="unSavedFilterId">recently created filter id which is not stored in db (in query string)</param>
        /// <param name="usId">uniqueID of user in a tab (in query string)</param>
        /// <returns>array of entities with selected fields</returns>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("default")]
        [ReportAccessVerifier(Id = "reportId")]
        [CancelableQuery]
        [SkipResponseTransform]
        public object reports(int reportId, int pageIndex, long pageSize, ReportDetails reportDetails, string filterId = "",
        string unSavedFilterId = "", string usId = "", string sortOptions = null, bool getCount = false,
        bool sendCountInResponse = false, string reportDetailsId = "", bool transform = true, string source = "", bool skipIntermediateView = false)
        {
            // A missing body becomes empty details. The query-string filterId is parsed through
            // ExceptionUtil.JustTry, so a non-numeric value does not throw here.
            reportDetails = reportDetails ?? new ReportDetails();
            TaskInfo taskInfo = null;
            if (!filterId.IsNullOrEmpty())
            {
                reportDetails.filterId = ExceptionUtil.JustTry(() => int.Parse(filterId));
            }

            try
            {

                // With a tab id, the cached ReportDetails replace both the posted details and the
                // filterId just parsed. The cached TaskInfo is used below to report export
                // progress.
                if (!reportDetailsId.IsNullOrEmpty())
                {
                    reportDetails = BrowserTabCache.Get<ReportDetails>(reportDetailsId, BrowserTabCache.REPORT_DETAILS);
                    taskInfo = BrowserTabCache.Get<TaskInfo>(reportDetailsId, BrowserTabCache.TASK_INFO);

                    // Guid.Parse throws on a malformed id, which ends in the catch and a null
                    // result.
                    var reportsDetailsId = Guid.Parse(reportDetailsId); //entity ID in cache(browserTabCache)

                    // Installs the tab's cursor context only when the tab entry holds a CURSOR
                    // item. The lookup does not throw when the tab itself is absent from the
                    // cache.
                    var contextHasCursor = BrowserTabCache.browserTabCache.ContainsKey(reportsDetailsId) ? BrowserTabCache.browserTabCache[reportsDetailsId].ContainsKey(BrowserTabCache.CURSOR) : false; if (contextHasCursor) { 
                    setCursorContextForPdforHtml(reportDetailsId);
                }
                }

               

                // Pages are 1-based here, and GetReport later receives pageIndex - 1. For example,
                // page 3 becomes index 2, and 0 or a negative value becomes index 0.
                if (!(pageIndex > 0))
                {//If pageindex is not valid.ie<0 then set pageindex as 1
                    pageIndex = 1;
                }
                // The JSON is deserialized as a string-to-int map and replaces any sort options
                // already on the details.
                if (sortOptions != null)
                {
                    reportDetails.sortOptions = sortOptions.DeserializeFromJson<Dictionary<string, int>>();
                }

                // Stays true unless a cached anonymous filter exists with an empty
                // persistentModel.
                bool skipRulesValidation = true;
                // If it is an anonmyous call (We are using unsaved filter)
                if (!usId.IsNullOrEmpty() && !unSavedFilterId.IsNullOrEmpty())
                {
                    var filterParams = BrowserTabCache.Get<AnonymousFilterParams>(usId, unSavedFilterId);
                    skipRulesValidation = filterParams == null || !filterParams.persistentModel.IsNullOrEmpty();// we must send manageAccess parameter as true if the verification is not needed eg: in the case of the persistentmodel present. In other cases we may not skip the validation
                }

                // Check if the new unsaved filters are being applied, then override existing filters.
                reportDetails.UpdateNotSavedFilter(unSavedFilterId, usId);

                // Read before the custom-report check so the composer's owner can be compared with
                // the caller.
                var profileId = AppAuthenticator.GetLoggedInUserId();

                // Custom report details always bypass the intermediate view. If the id is in the
                // composer cache, the composer must belong to the caller; a different owner
                // throws, which is logged and yields null. An id that is not cached passes this
                // check.
                if (reportDetails.customReportInfo != null)
                {
                    skipIntermediateView = true;

                    if (IntelligentSqlComposer.cache.TryGetValue(reportDetails.customReportInfo.Id, out IntelligentSqlComposer sqlComposer))
                    {
                        if (sqlComposer.profileId != profileId)
                            throw new Exception("You don't have permission to access...");
                    }
                }


                // Without a logged-in user (0), the profile stored for the tab is used instead.
                if (profileId == 0)
                {
                    profileId = (int)BrowserTabCache.Get<long>(reportDetailsId, BrowserTabCache.PROFILE_ID);
                }

                // getCount and sendCountInResponse pass through untouched. transform follows the
                // query flag, while returnPagedListAlone is always off for this endpoint.
                var countSettings = new ResultCountSettings { getCount = getCount, sendCountInResponse = sendCountInResponse };
                var formatSettings = new ResultFormatSettings();

                formatSettings.transform = transform;
                formatSettings.returnPagedListAlone = false;

                // pageSize is passed by ref, so GetReport may change it, and the adjusted value is
                // what the error log prints.
                var res = ReportHelper.GetReport(pageIndex - 1, ref pageSize, reportId, null, profileId, reportDetails, formatSettings, countSettings, skipIntermediateView: skipIntermediateView);

                // With a cached task, progress is updated inside that task's context. For exports
                // other than CSV, the current page's row count is recorded as an estimate and
                // pushed to clients.
                if (taskInfo != null)
                {
                    using (var context = TaskContext.SetTaskContext(taskInfo))
                    {
                        // Not set if called from report board
                        var reportExportLog = ReportExportLog.GetCurrentLog();
                        if (reportExportLog != null)
                        {
                            if (reportExportLog.FileExtension != FileExtension.CSV)
                            {
                                ReportsResult result = (ReportsResult)res;
                                // The count is 0 when the result or its paged list is null or is
                                // not an IPagedList.
                                ReportExportLog.UpdateExportDataCountOnCurrentlyRunningLog((result?.pagedList as IPagedList)?.CompactItems.Count ?? 0); // Estimation
                                taskInfo.UpdateClients(reportExportLog.ToString());
                            }
                        }
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{reportId}, {pageIndex}, {pageSize}, {reportDetails.easyFilterForServer?.ToJsonString()}, {reportDetails.searchStr}, {reportDetails.sortOptions}");
                // Errors also post a Report-Error app event holding the report name and the
                // exception message; the method then returns null.
                Tracker.UpdateAppEvent("Report-Error", "{0}-{1}".FormatWith(ReportConfigCache.Get(reportId).reportName, ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Tab-driven variant of the default endpoint. Everything comes from the ReportDetails
        /// cached under reportDetailsId, with no query-string filters, sort or count settings, and
        /// the result is cast to ReportsResult.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("view")]
        [ReportAccessVerifier(Id = "reportId")]
        [CancelableQuery]
        public object view(int reportId, int pageIndex, long pageSize, string reportDetailsId)
        {
            ReportDetails reportDetails = null;
            TaskInfo taskInfo = null;

            try
            {
                if (!(pageIndex > 0))
                {//If pageindex is not valid.ie<0 then set pageindex as 1
                    pageIndex = 1;
                }

                if (!reportDetailsId.IsNullOrEmpty())
                {
                    // With an empty reportDetailsId, reportDetails stays null and GetReport
                    // receives null details.
                    reportDetails = BrowserTabCache.Get<ReportDetails>(reportDetailsId, BrowserTabCache.REPORT_DETAILS);
                    taskInfo = BrowserTabCache.Get<TaskInfo>(reportDetailsId, BrowserTabCache.TASK_INFO);
                }

                //get login info
                var profileId = AppAuthenticator.GetLoggedInUserId();

                if (profileId == 0)
                {
                    // Same tab-profile fallback as the default endpoint.
                    profileId = (int)BrowserTabCache.Get<long>(reportDetailsId, BrowserTabCache.PROFILE_ID);
                }
                ReportsResult res = (ReportsResult)ReportHelper.GetReport(pageIndex - 1, ref pageSize, reportId, null, profileId, reportDetails);

                // Any cached task triggers the progress estimate here, without the file-type check
                // the default endpoint applies.
                if (taskInfo != null)
                {
                    ReportExportLog.UpdateExportDataCountOnCurrentlyRunningLog((res?.pagedList as IPagedList)?.CompactItems.Count ?? 0); // Estimation
                }
                return res;
            }
            catch (Exception ex)
            {

                Log.Exception(ex, $"{reportId}, {pageIndex}, {pageSize}, {reportDetails.ToJsonString()}");
                Tracker.UpdateAppEvent("Report-Error", "{0}-{1}".FormatWith(ReportConfigCache.Get(reportId).reportName, ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Records a Viewed audit entry and a Report-View user event for the caller with the report
        /// name and url, then returns "ok". Nothing is caught here.
        /// </summary>
        [AcceptVerbsAttribute("POST")]
        [Route("auditReportAccess")]
        [ReportAccessVerifier(Id = "reportId")]
        public object AuditReportAccess(int reportId, string url, string source = "")
        {
            //get login info
            var profileId = AppAuthenticator.GetLoggedInUserId();
            AccountAuditTracker.AddReportOperationAuditTrack(profileId, ModulesEnum.REPORTS, SubModulesEnum.Common, ActionName.Viewed, reportId, url, source: source);
            Tracker.UpdateUserEvent("Report-View", "{0}-{1}".FormatWith(ReportConfigCache.Get(reportId).reportName, url));
            return "ok";
        }

        [AcceptVerbsAttribute("GET")]
        [Route("filters/list")]
        [ReportAccessVerifier(Id = "reportId")]
        [CancelableQuery]
        public object getReportFilters(int reportId = 0, string objectClass = "")
        {
            try
            {
                // The account id comes from the current DelegationContext rather than directly
                // from AppAuthenticator.
                var profileID = DelegationContext.GetCurrentContext().GetImpersonatedOrLoggedInAccountId();

                // The final true argument is passed as is to GetReportsToFilters.
                return ReportHelper.GetReportsToFilters(profileID, reportId, objectClass, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// This will accept a list of integers representing each ReportFilter key in the Edit Built-in View, and will group into an 
        /// instance of 'ReportsFilter'
        /// </summary>
        /// <param name="defaultFilterUniqueIds"></param>
        /// <returns></returns>

        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/filtersForDefaultFilterUniqueIds")]

        public List<ReportsFilter> GetReportFiltersFromDefaultFilterUniqueIds([FromBody] List<int> defaultFilterUniqueIds)
        {
            return ReportHelper.GetReportFiltersFromDefaultFilterUniqueIds(defaultFilterUniqueIds);
        }

        /// <summary>
        /// This will accept a list of integers representing each ReportFilter key,FilterId instance (Saved Views/Saved Searches from DB) , and will group into an 
        /// instance of 'ReportsFilter'
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>

        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/filtersForFilterIds")]

        public List<ReportsFilter> GetReportFiltersFromFilterIds([FromBody] List<int> ids)
        {
            return ReportHelper.GetReportFiltersFromFilterIds(ids);
        }

        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/isfilterNameExist")]
        public bool isFilterNameExist(string filterName)
        {
            // Only the name is passed, with no report or owner, so the check is by name alone.
            return ReportHelper.isFilterNameExist(filterName);
        }

        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/isDPMOrReportRuleOnAggColExist")]
        public bool IsDPMOrReportRuleOnAggColExist(ReportDetails reportDetails)
        {
            // ReportDetails is bound from the body by ApiController inference, and false is passed
            // as the second argument.
            return ReportHelper.IsAggregateDpmFunctionalityUsed(reportDetails, false);
        }

        /// <summary>
        /// Creates a saved view from the posted filter and column layout. It returns 0 when neither
        /// reportId nor objectClass is given, or when access is denied. Otherwise it stores the
        /// filter, saves the columns, audits the creation and returns the view with its saved
        /// columns.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/create")]
        public object createReportFilters(int reportId, [FromBody] UnifiedReportView unifiedReportView)
        {
            // Drops null rules while keeping order; for example, [r1, null, r2] becomes [r1, r2].
            // A null or empty list is left untouched.
            if (unifiedReportView.reportsFilter.filters != null && unifiedReportView.reportsFilter.filters.Count > 0)
            {
                unifiedReportView.reportsFilter.filters = unifiedReportView.reportsFilter.filters.Where(filter => filter != null).ToList();
            }
            
            ReportFilterInfo reportsFilter = unifiedReportView.reportsFilter;
            ViewsColumnsInfo viewsColumnInfoField = unifiedReportView.viewsColumnInfo;

            // reportId 0 with an objectClass still goes on to the access check with id 0.
            if (reportId == 0 && reportsFilter.objectClass.IsNullOrEmpty())
            {
                return 0;
            }
            else if (!ReportAccessVerifier.Verify(reportId))
            {
                Log.Error($"Create Report Filter error due to Access Denied Error {reportId}");
                return 0;
            }
            else
            {
                // Rules are stored as a JSON string, and a null rule list serializes to the text
                // null.
                string filters = Newtonsoft.Json.JsonConvert.SerializeObject(reportsFilter.filters);
                long loggedInUserId = AppAuthenticator.GetLoggedInUserId();

                ReportsFilter result = ReportHelper.createReportFilter(reportsFilter.filterName, reportsFilter.description, filters, loggedInUserId, reportId, reportsFilter.objectClass, reportsFilter.saveToOtherReports, reportsFilter.visibility, 0, reportsFilter.persistentModel, reportsFilter.queryRuleFilters);

                // The column config is keyed by the creator (result.addedBy) and the new filter
                // id, which serves as both the config type id and the filter id.
                ProfiledReportAttributesCache.Put(result.addedBy, (int)DefaultModules.Reports, viewsColumnInfoField.configType, result.filterId, viewsColumnInfoField.columnConfig, reportId, result.filterId, viewsColumnInfoField.scheduledReportId);

                AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.REPORTS, SubModulesEnum.CustomReports, ActionName.ADD, result.filterName, result.filterId, result);

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("reportFilter", result);
                // Columns are read back through getReportColumns, so the response shows what was
                // stored.
                dict.Add("selectedColumns", getReportColumns(result.addedBy, reportId, result.filterId, viewsColumnInfoField.scheduledReportId));

                return dict;
            }
        }

        /// <summary>
        /// Same flow as create, but it rebuilds a ReportsFilter from the posted fields and updates
        /// it. reportId and objectClass come from the query string rather than from the body.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/update")]
        public object updateReportFilters([FromBody] UnifiedReportView unifiedReportView, int reportId = 0, string objectClass = "")
        {

            if (unifiedReportView.reportsFilter.filters != null && unifiedReportView.reportsFilter.filters.Count > 0)
            {
                unifiedReportView.reportsFilter.filters = unifiedReportView.reportsFilter.filters.Where(filter => filter != null).ToList();
            }

           
            // Only these fields are copied; every other ReportsFilter field keeps its default when
            // updateReportFilter runs.
            ReportsFilter reportsFilter = new ReportsFilter
            {
                filterId = unifiedReportView.reportsFilter.filterId,
                filterName = unifiedReportView.reportsFilter.filterName,
                description = unifiedReportView.reportsFilter.description,
                objectClass = unifiedReportView.reportsFilter.objectClass,
                saveToOtherReports = unifiedReportView.reportsFilter.saveToOtherReports,
                visibility = unifiedReportView.reportsFilter.visibility,
                addedBy = unifiedReportView.reportsFilter.addedBy,
                defaultFilterUniqueId = unifiedReportView.reportsFilter.defaultFilterUniqueId,
                persistentModel = unifiedReportView.reportsFilter.persistentModel
            };
            reportsFilter.filters = Newtonsoft.Json.JsonConvert.SerializeObject(unifiedReportView.reportsFilter.filters);
            reportsFilter.queryRuleFilters = unifiedReportView.reportsFilter.queryRuleFilters;

            ViewsColumnsInfo viewsColumnInfoField = unifiedReportView.viewsColumnInfo;

            // Checks the query-string objectClass, not the objectClass inside the body.
            if (reportId == 0 && objectClass.IsNullOrEmpty())
            {
                return 0;
            }
            else if (!ReportAccessVerifier.Verify(reportId))
            {
                Log.Error($"Update Report Filter error due to Access Denied Error {reportId}");
                return 0;
            }
            else
            {
                long loggedInUserId = AppAuthenticator.GetLoggedInUserId();

                ReportsFilter result = ReportHelper.updateReportFilter(reportsFilter, reportId, objectClass);

                // Columns are saved under the addedBy value posted in the body and the posted
                // filter id.
                ProfiledReportAttributesCache.Put(reportsFilter.addedBy, (int)DefaultModules.Reports, viewsColumnInfoField.configType, reportsFilter.filterId, viewsColumnInfoField.columnConfig, reportId, reportsFilter.filterId, viewsColumnInfoField.scheduledReportId);

                // The audit records the object built from the request, while the response carries
                // what updateReportFilter returned.
                AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.REPORTS, SubModulesEnum.CustomReports, ActionName.EDIT, reportsFilter.filterName, reportsFilter.filterId, reportsFilter);

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("reportFilter", result);
                dict.Add("selectedColumns", getReportColumns(reportsFilter.addedBy, reportId, reportsFilter.filterId, viewsColumnInfoField.scheduledReportId));

                return dict;
            }
        }


        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/delete")]
        public string deleteReportFilters(int filterId, int reportId = 0, string objectClass = "")
        {
            // Built-in views, marked by a positive defaultFilterUniqueId, are refused before any
            // delete runs. Otherwise only a result of exactly 1 counts as success, and only then
            // is the delete audited.
            var filter = ReportHelper.GetFilter(filterId);
            if (filter.defaultFilterUniqueId > 0)
            {
                return "Built-In Views can't be deleted";
            }
            else
            {
                int result = ReportHelper.deleteReportFilter(filterId, reportId, objectClass);
                if (result == 1)
                {
                    long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.REPORTS, SubModulesEnum.CustomReports, ActionName.DELETE, filter.filterName, filter.filterId, filter);

                    return "View deleted successfully.";
                }
                else
                {
                    return "Unable to delete the view.";
                }
            }
        }

        /// <summary>
        /// Lists the scheduled reports that use the filter, the same data VerifyFilterUsage returns
        /// under ScheduledReport.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("filters/usedBySchedulers")]
        public List<ScheduledReportInfo> UsedBySchedulers(int filterId)
        {
            return ReportHelper.VerifyUsage(filterId);
        }

        [AcceptVerbsAttribute("GET")]
        [Route("filters/loadViews")]
        public string LoadViews()
        {
            // The reload's outcome is not checked, and "ok" is always returned.
            ReportsAttributesCache.LoadTableViews();
            return "ok";
        }

        /// <summary>
        /// Gathers into one response the schedules, delegation roles and alert policies tied to the
        /// filter.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("filters/verifyUsage")]
        public object VerifyFilterUsage(int filterId)
        {
            var res = new Dictionary<string, object>();
            res["ScheduledReport"] = ReportHelper.VerifyUsage(filterId);
            res["Roles"] = DelegationProfileManager.ManageFilterRelation(filterId);
            res["AlertPolicy"] = ReportHelper.VerifyUsageFromAlertPolicy(filterId);
            return res;
        }

        /// <summary>
        /// Stores an unsaved filter in the tab cache under usId and unSavedFilterId, first merging
        /// a dynamic persistent model when parent models are sent. Returns unSavedFilterId on
        /// success or "error". GetSelectedColumnsList and the default endpoint later read this
        /// entry with the same pair.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("filters/anonymousCreate")]
        public string createAnonymousReportFilters(string usId, string unSavedFilterId, int reportId, [FromBody] AnonymousFilterParams anonymousFilterParams)
        {
            // If persistentmodel is sent, then construct a dpm for the filter and save it here!
            if (anonymousFilterParams.parentPersistentModels != null && anonymousFilterParams.parentPersistentModels.Count > 0)
            {
                // The report's own model goes first, and Union drops duplicates while keeping
                // first-seen order; for example, A with parents [B, A, C] gives [A, B, C].
                var forJoinPersModels = new List<string> { ReportConfigCache.Get(reportId).persistentModel };
                forJoinPersModels = forJoinPersModels.Union(anonymousFilterParams.parentPersistentModels).ToList();

                // Same list instance as forJoinPersModels. GetRange(1, Count - 1) below skips
                // index 0; for example, [A, B, C] verifies only [B, C].
                var forMergePersistModels = forJoinPersModels;
                // Verify context 
                bool contextValidation = DynamicPersistentModelHelper.VerifyAccessToPersistentModels(forMergePersistModels.GetRange(1, forMergePersistModels.Count - 1)); // get all the persistent models apart from the pm corresponding to reportId since verification is already done in reportId

                // Merging runs only when every parent model passes the access check. A refused
                // check or a failed merge leaves persistentModel null, and nothing is cached.
                anonymousFilterParams.persistentModel = contextValidation ? DynamicPersistentModelHelper.MergePersistentModel(forMergePersistModels, reportId, anonymousFilterParams.filters, false, null, anonymousFilterParams.currentContextPersistentModel) : null;

                if (anonymousFilterParams.persistentModel == null) return "error";
            }

            // Without parent models the params are cached as sent, and a false result from Put
            // also returns "error".
            return BrowserTabCache.Put(usId, unSavedFilterId, anonymousFilterParams) ? unSavedFilterId : "error";
        }

        /// <summary>
        /// Saves the caller's column layout for a View or Report config type and returns that
        /// type's number. Any other configType saves nothing and returns 0, but the usage event is
        /// still sent.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("update/columns")]
        public int updateReportColumns(int configType, int configTypeId, int reportId, [FromBody] List<Dictionary<string, object>> columnConfig, int filterId = 0, int scheduledReportId = 0)
        {
            int resultStatus = 0;
            try
            {
                var profileId = AppAuthenticator.GetLoggedInUserId();
                if (configType == (int)ProfiledAttributesConfigTypes.View)
                {
                    ProfiledReportAttributesCache.Put(profileId, (int)DefaultModules.Reports, configType, configTypeId, columnConfig, reportId, filterId, scheduledReportId);
                    resultStatus = (int)ProfiledAttributesConfigTypes.View;
                }
                else if (configType == (int)ProfiledAttributesConfigTypes.Report)
                {
                    ProfiledReportAttributesCache.Put(profileId, (int)DefaultModules.Reports, configType, configTypeId, columnConfig, reportId, filterId, scheduledReportId);
                    resultStatus = (int)ProfiledAttributesConfigTypes.Report;
                }
                // If this or the event call throws, resultStatus already holds the type number, so
                // the save is still reported.
                var reportName = ReportConfigCache.Get(reportId).reportName;

                Tracker.UpdateUserEvent("Report-UpdateColumns", reportName, columnConfig.Count);
            }
            catch (Exception e)
            {
                // The failure log includes the posted column config for diagnosis.
                Log.TrackException(e, $"reportId: {reportId} columns:{columnConfig.ToJsonString()}");
            }

            return resultStatus;
        }

        /// <summary>
        /// Returns the stored column attributes for the given profile, report, filter and schedule.
        /// Create and update call it with the filter's owner.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("get/columns")]
        public object getReportColumns(long profileId, int reportId, int filterId = 0, int scheduledReportId = 0)
        {
            return ProfiledReportAttributesCache.GetProfiledAttributes(profileId, (int)DefaultModules.Reports, reportId, filterId, scheduledReportId);
        }

        #region Count request async

        /// <summary>
        /// cancelRequest and updateStore pass straight to PagingExtension.CountRequest together
        /// with the count's id.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("countRequest/{countId}")]
        public long countRequest(long countId, bool cancelRequest = false, bool updateStore = true)
        {
            return PagingExtension.CountRequest(countId, cancelRequest, updateStore);
        }
        #endregion

        /// <summary>
        /// Prepares an export as a temporary ScheduledReport task and hands a callback to
        /// DataSyncHub.ExecuteAsync. Tracking and auditing happen immediately, while the license
        /// check and file generation run inside the callback under the task's context. If
        /// preparation throws, callback stays null, taskInfo is still the blank one created first,
        /// and ExecuteAsync is called with them.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("download/async")]
        public object DownloadReportAsync(ScheduledReportInfo scheduledReportInfo, bool isInWarningTrialPeriod = false)
        {
            
            int profileId = 0;
            var taskInfo = new TaskInfo();
            Func<object> callback = null;

            try
            {
                 // Only the first entry of reportsDetailsObject names the report used for
                 // tracking, auditing and the default task name; an empty map throws into the
                 // catch.
                 var reportDetails = scheduledReportInfo.reportsDetailsObject.Values.First();

                var reportName = ReportConfigCache.Get(reportDetails.reportId).reportName;
               
                profileId = AppAuthenticator.GetLoggedInUserId();

                // Report board downloads are tracked and audited against the board, and the board
                // name replaces the report name used for the task.
                if(scheduledReportInfo.additionalInfo!=null && scheduledReportInfo.additionalInfo.ContainsKey("boardId"))
                {
                    // boardId arrives as an object in additionalInfo and is parsed from its string
                    // form, so a non-numeric value throws.
                    int boardId = int.Parse(scheduledReportInfo.additionalInfo["boardId"].ToString());
                    string boardName = ReportBoardHelper.GetBoardName(boardId);
                    reportName = boardName;
                    Tracker.UpdateUserEvent("ReportBoard-Report-Download", "{0}-{1}-{2}".FormatWith(boardName, reportName, (FileExtension)scheduledReportInfo.exportFormat), scheduledReportInfo.exportFormat);
                    AccountAuditTracker.AddAccountAuditTrack(profileId, ModulesEnum.REPORTS, SubModulesEnum.REPORTBOARD, ActionName.DOWNLOADED, boardName, boardId, scheduledReportInfo, ((FileExtension)scheduledReportInfo.exportFormat).ToString());
                }
                else
                {
                    Tracker.UpdateUserEvent("Report-Download", "{0}-{1}".FormatWith(reportName, (FileExtension)scheduledReportInfo.exportFormat), scheduledReportInfo.exportFormat);
                    AccountAuditTracker.AddReportOperationAuditTrack(profileId, ModulesEnum.REPORTS, SubModulesEnum.Common, ActionName.DOWNLOADED, reportDetails.reportId, extraInfo: ((FileExtension)scheduledReportInfo.exportFormat).ToString());
                }
                
                // Capture user related props
                var name = scheduledReportInfo.name ?? reportName; // Use report name, if no alert policy name is given.

                // 0 means unset, and in that case the current product id is filled in.
                if (scheduledReportInfo.addedFromPortal == 0)
                    scheduledReportInfo.addedFromPortal = MicroserviceContext.GetCurrentContext().GetCurrentProductId(); // For report burst

                // The task is created before the callback so its taskId can be handed to
                // ExecuteAsync.
                taskInfo = TaskInfo.CreateTempTask<ScheduledReportJob>((int)PeriodicTaskManagement.Schema.Task.ScheduledReport).PrepareNew(profileId, name);

                // Captured here, outside the callback, and used inside it to build the download
                // url.
                var appEndpoint = ProductInfo.GetCurrentApplicationEndpoint();

                callback = () =>
                {
                    using (var context = TaskContext.SetTaskContext(taskInfo))
                    {
                        taskInfo.Queue(profileId);
                        // reason is a bit set. The HasRestrictedFeatures bit ends the task with
                        // the premium-reports error unless isInWarningTrialPeriod is true.
                        int reason = SchedulerOperation.GetScheduleOnHoldReason(scheduledReportInfo, true, false);

                        if(!isInWarningTrialPeriod)
                        {
                             if ((reason & (int)SchedulerOperation.ScheduleProcessStopReason.HasRestrictedFeatures) > 0)
                        {
                            taskInfo.SetTaskData("error", "You can not download premium reports!");
                            taskInfo.SetTaskData("fileUrl", null);
                            taskInfo.Finish(TaskResult.Error);

                            return null;
                        }
                        }
                       

                        // A null from DownloadReport means the export produced nothing, and the
                        // task is marked failed with the empty-report message.
                        var reportInfo = ScheduledReportJob.DownloadReport(scheduledReportInfo, profileId);

                        if (reportInfo != null)
                        {
                            var fileUrl = reportInfo.ComputeDownloadUrl(appEndpoint);
                            return fileUrl;
                        }
                        else
                        {
                            taskInfo.SetTaskData("error", "Selected reports are empty. Make sure you have data in the report and applied filters correctly.");
                            taskInfo.SetTaskData("fileUrl", null);
                            taskInfo.Finish(TaskResult.Error);

                            return null;

                        }
                    }
                };
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in download async");
            }

            return DataSyncHub.ExecuteAsync(callback, profileId, taskInfo.taskId);
        }

        /// <summary>
        /// Same preparation as DownloadReportAsync, but it emails the report under a
        /// ReportNotification task. Inside the callback every report key must pass
        /// ReportAccessVerifier.VerifyAll before usage monitoring is updated and the notification
        /// job runs. The callback returns the job's status message or the access error text.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("notify/async")]
        public object NotifyReportAsync(ScheduledReportInfo scheduledReportInfo, bool isInWarningTrialPeriod = false)
        {
           
            int profileId = 0;
            var taskInfo = new TaskInfo();
            Func<object> callback = null;

            try
            {
                 var reportDetails = scheduledReportInfo.reportsDetailsObject.Values.First();

                var reportName = ReportConfigCache.Get(reportDetails.reportId).reportName;

                profileId = AppAuthenticator.GetLoggedInUserId();

                if(scheduledReportInfo.additionalInfo!=null && scheduledReportInfo.additionalInfo.ContainsKey("boardId"))
                {
                    // As in the download path, a non-numeric boardId throws into the catch.
                    int boardId = int.Parse(scheduledReportInfo.additionalInfo["boardId"].ToString());
                    string boardName = ReportBoardHelper.GetBoardName(boardId);
                    reportName = boardName;
                    Tracker.UpdateUserEvent("ReportBoard-Report-Email", "{0}-{1}-{2}".FormatWith(boardName, reportName, (FileExtension)scheduledReportInfo.exportFormat), scheduledReportInfo.exportFormat);
                    AccountAuditTracker.AddAccountAuditTrack(profileId, ModulesEnum.REPORTS, SubModulesEnum.REPORTBOARD, ActionName.EMAILED, boardName, boardId, scheduledReportInfo);
                }
                else
                {
                    Tracker.UpdateUserEvent("Report-Email", "{0}-{1}".FormatWith(reportName, (FileExtension)scheduledReportInfo.exportFormat), scheduledReportInfo.exportFormat);
                    AccountAuditTracker.AddReportOperationAuditTrack(profileId, ModulesEnum.REPORTS, SubModulesEnum.Common, ActionName.EMAILED, reportDetails.reportId, "", "");
                }


                var name = scheduledReportInfo.name ?? reportName; // Use report name, if no alert policy name is given.

                if (scheduledReportInfo.addedFromPortal == 0)
                    scheduledReportInfo.addedFromPortal = MicroserviceContext.GetCurrentContext().GetCurrentProductId(); // For report burst

                int taskID = (int)PeriodicTaskManagement.Schema.Task.ReportNotification;
                taskInfo = TaskInfo.CreateTempTask<ScheduledReportJob>(taskID).PrepareNew(profileId, name);

                callback = () =>
                {
                    using (var context = TaskContext.SetTaskContext(taskInfo))
                    {
                        taskInfo.Queue(profileId);

                        // Verify whether user have permission to send all reports
                        if (!ReportAccessVerifier.VerifyAll(scheduledReportInfo.reportsDetailsObject.Keys.ToList()))
                        {
                            // The refused report ids are logged as JSON alongside the message.
                            Log.Preview("You don't have permission to email this report! " + scheduledReportInfo.reportsDetailsObject.Keys.ToList().ToJsonString());
                            taskInfo.SetTaskData("error", "You don't have access to this report!");
                            return "You don't have access to this report!";
                        }

                        // Usage monitoring records the notification as Added before the job sends
                        // it.
                        Notify.UpdateObjectUsageMonitoring(new NotifyReport(scheduledReportInfo), ChangeType.Added);
                        var status = ScheduledReportJob.NotifyReport(scheduledReportInfo, profileId, SubModulesEnum.REPORT_NOTIFICATION);
        

                        return status.statusMessage;
                    }
                };
            }
            catch (Exception ex)
            {
                Log.Exception(ex, scheduledReportInfo?.ToJsonString() ?? "");
            }


            return DataSyncHub.ExecuteAsync(callback, profileId, taskInfo.taskId);
        }

        /// <summary>
        /// Builds a QuickCardSearch in the requested mode and returns its card data for the report;
        /// failures are logged and give null.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [Route("getQuickViewCardData")]
        public object GetQuickViewCardData(int reportId, [FromBody] QuickCardAttributesCache.QuickViewParams quickViewParams)
        {
            try
            {
                QuickCardSearch quickCardSearch = new QuickCardSearch();
                quickCardSearch.searchingMode = quickViewParams.mode;

                return quickCardSearch.PrepareAndGetQuickViewCardData(reportId, quickViewParams);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }


        /// <summary>
        /// Makes a CursorContext for the tab id current through CursorContext.SetContext, carrying
        /// the cached cursor when one exists. Failures, such as a malformed Guid, are only logged.
        /// </summary>
        private static void setCursorContextForPdforHtml(string reportDetailsId) {
            
            try {
                var cursor = BrowserTabCache.Get<ICursor>(reportDetailsId, BrowserTabCache.CURSOR);
                CursorContext context = new CursorContext();
                context.reportDetailsId = Guid.Parse(reportDetailsId);
                if (cursor != null)
                    context.Cursor = cursor;
                CursorContext.SetContext(context);
            }
            catch (Exception ex) {

                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Turns a user question into a custom report. GetSqlFromModelTemp returns a string map
        /// holding report id, model, query id and SQL, from which a local IntelligentSqlComposer is
        /// built, processed and cached under a new Guid, and a CustomReportInfo carrying that Guid
        /// is returned. Returns null when the limit is used up or in demo mode, -1 when no report
        /// matched, and 0 on any error.
        /// </summary>
        [AcceptVerbsAttribute("POST")]
        [Route("getReportDetails")]
        [AllowSuperAdminOnly]
        public object GetReportDetails(string userQuery, string? persistentmodel =  null, int? currentReportId = null, int sessionQuestionCount = 1, [FromBody] GlobalSearchConfig? globalConfig = null)
        {
            try
            {
                if (IntelligentSqlComposer.CheckLimitAvailable() == false || AppConfig.IsDemoMode)
                    return null;

                long profileId = AppAuthenticator.GetLoggedInUserId();

                var sqlComposer = IntelligentSqlComposer.GetSqlFromModelTemp(userQuery, persistentmodel, currentReportId, globalConfig);

                // Values in the map are strings, so ids are parsed; a missing key or a non-numeric
                // value throws and returns 0.
                int reportid = int.Parse(sqlComposer["reportid"]);

                string persistent_model = sqlComposer["persistent_model"];

                // Report id 0 means the question matched no report.
                if (reportid == 0)
                   return -1;

                

                // Newlines in the SQL become spaces. The composer records profileId, which the
                // default endpoint and GetUserQuery later compare against the caller.
                IntelligentSqlComposer composer = new IntelligentSqlComposer(profileId, reportid, persistent_model, int.Parse(sqlComposer["query_id"]), sqlComposer["sql"].Replace("\n", " "), sessionQuestionCount);
                // Steps run in this order: sub-queries, alias names, the dynamic table (only for
                // aggregating queries), then the selected column list.
                composer.subQueryHandler();
                
                composer.HandleAliasNames();
                
                if (composer.hasAggregateFunc)
                    composer.PrepareDynamicTable();

                composer.UpdateSelectedColumnList();

               CustomReportInfo customReportInfo = new CustomReportInfo() { Id = Guid.NewGuid(), reportId = reportid, reportName = sqlComposer["reportName"], reportDescription = sqlComposer["description"], IsAggregation = composer.hasAggregateFunc, SearchConfig = globalConfig};

                // This Guid is the key later used as customId for getSelectedColumnsList and as
                // customReportInfo.Id for the default endpoint, and is also passed to getQuery and
                // updateFeedback.
                IntelligentSqlComposer.AddToCache(customReportInfo.Id, composer);

                return customReportInfo;

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return 0;
            }
        }

        [AcceptVerbsAttribute("GET")]
        [Route("getQuery")]
        public object GetUserQuery(Guid id)
        {
            try
            {
                // Returns the cached composer only to the profile that created it. A profile
                // mismatch, or any other failure, is logged and returns null.
                long profileId = AppAuthenticator.GetLoggedInUserId();
                var sqlComposer = IntelligentSqlComposer.cache[id];
                if (sqlComposer.profileId != profileId)
                    throw new Exception("You don't have permission to access...");
                return sqlComposer;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// For a PuRule-backed report, lists the table's identifier columns except
        /// PuRuleTableCreator's UNIQUE_ID, UNITS_COLUMN_NAME and NO_OF_UNITS_COLUMN_NAME. Other
        /// reports give an empty list, and errors give null.
        /// </summary>
        [AcceptVerbsAttribute("GET")]
        [Route("GetPrimaryKeysForPuRulePersistent")]
        public List<string> GetPrimaryKeysForPuRulePersistent(int reportId)
        {
            try
            {
                var reportConfig = ReportConfigCache.Get(reportId);
                var PrimaryKeys = new List<string>();
                if (reportConfig.persistentModel != null)
                {
                    var universalColumnNamePersistentModel = PuRule.CheckIsPuRulePersitentModel(reportConfig.persistentModel);
                    if (universalColumnNamePersistentModel != null)
                    {
                        var result = PuRulesCache.puRuleTableConfigs[universalColumnNamePersistentModel];
                        foreach (var identifier in result.identifiers)
                        {
                            if (!identifier.EqualsAnyOf(PuRuleTableCreator.UNIQUE_ID, PuRuleTableCreator.UNITS_COLUMN_NAME, PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME))
                            {
                                PrimaryKeys.Add(identifier);
                            }
                        }
                    }
                }
                return PrimaryKeys;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }
            return null;
        }
        
        [AcceptVerbsAttribute("POST")]
        [Route("updateFeedback")]
        public ApiResponse UpdateFeedback([FromBody] Dictionary<string, object> feedbackObj)
        {
            try
            {
                //service knows only query id. Actual guid ida re known only here, so pull list id and assign
                feedbackObj["id"] = IntelligentSqlComposer.cache[Guid.Parse(feedbackObj["id"].ToString())].queryId;
                
                // The feedback is posted to the feedback path on WebSiteLink.aiHost. The response
                // is not inspected, so success is returned whenever no exception occurs.
                var res = HttpUtil.Post($"{WebSiteLink.aiHost}/feedback/api", null, null, feedbackObj);
                return ApiResponse.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ApiResponse.Error("Failed to  update feedback");
            }
        }
       
       /// <summary>
       /// Returns the stored search configuration for the report; exceptions are not caught here.
       /// </summary>
       [AcceptVerbsAttribute("POST")]
       [Route("getGlobalSearchConfig")]
       public object GetGlobalSearchConfig(int reportId)
       {
            return GlobalSearchConfig.Get(reportId);
       }

        // Get global suggestions
         [AcceptVerbsAttribute("GET")]
        [Route("getGlobalSearchStructure")]  
        public object GetGlobalSearchStructure()
        {
            try
            {
                // The product comes from the current MicroserviceContext, so each product sees
                // only its own config entries.
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                // Groups the entries by module and then by sub-module, merging each sub-module's
                // suggestions without duplicates. For example, two entries in module M, sub-module
                // S with suggestions [a, b] and [b, c] give one S holding a, b and c. Any failure
                // is logged and returns null.
                return GlobalSearchConfig.config[productId].GroupBy(c => c.module).Select(g => new
                {
                    module = g.Key,
                    subModules = g.GroupBy(c => c.subModule).Select(sub => new
                    {
                        subModule = sub.Key,
                        Suggestions = sub.SelectMany(c => c.Suggestions).Distinct().ToList()
                    }).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

[AcceptVerbsAttribute("POST")]
[Route("getReportGroupConfig")]

public object GetReportGroupConfig(int groupId)
{
    try
    {
        // Returns the cached tab config for the group, or null when the group id is not in the
        // cache.
        if (ReportConfigCache.reportGroupTabsConfigCache.ContainsKey(groupId))
        {
            return ReportConfigCache.reportGroupTabsConfigCache[groupId];
        }
        
    }
    catch (Exception ex)
    {
        Log.Exception(ex);
    }
    return null;
}
    }
}
