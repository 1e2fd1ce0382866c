/*
 * Builds and maintains database views that pre-aggregate group-by reports (intermediate persistent
 * models), plus merged models that join such a view with the user-detail model when the two can be
 * matched. At startup, each aggregated dashboard report gets a default view, and the
 * report-id-to-model-name maps in IntermediateViewTrackerCache are published through CacheManager.
 * At request time, CommonComputationPartForIntermediatePersistentModel and
 * GenerateIntermediatePersistentModel compare the requested report rules, scope and delegation
 * state with the stored tracker, then reuse, recreate or create a view, compiling classes for new
 * ones. CreateIntermediateView builds the NHibernate criteria, creates the view and records its
 * metadata; LockUtil objects keyed by report id or model name serialize this work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Dynamic;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using static Zalmevan.ProductCore.Persistence.DBService;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Impl;
using NHibernate.Util;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Persistence.Extensions;
using System.Threading;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Extensions;
using System.Collections.Concurrent;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.AutomatedDataCollection

{
    /// <summary>
    /// Every member is static and keeps no instance state. All coordination goes through
    /// IntermediateViewTrackerCache, PersistentModelRelationCache, ReportConfigCache, CacheManager
    /// and the DynamicTableMetaDataInfo and IntermediateViewTracker rows in the database, so the
    /// order in which methods update these stores matters.
    /// </summary>
    public class IntermediateViewGenerator
    {
        /// <summary>
        /// True only when the model was created dynamically and lists the user-detail model among
        /// its parents. A model that was not created dynamically gives false without looking at its
        /// parents. CommonComputationPartForIntermediatePersistentModel repeats the same test
        /// inline when it narrows its addUserDetail flag.
        /// </summary>
        public static bool AddUserDetail(string tempPersistentModel)
        {
            //if subset of user detail is present due to filter 
            if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(tempPersistentModel) && PersistentModelRelationCache.GetParentPersistentModels(tempPersistentModel).Contains(Constants.UserDetails))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Picks the global attribute references of the parent model that still make sense on an
        /// intermediate view. A reference is kept when its key is the tenant-id literal, or when
        /// its attribute name is one of the first tracked report's group-by columns. Columns that
        /// are not grouped are collapsed by the view, so references to them are dropped. On any
        /// failure the intermediate model is marked not ready, and whatever was collected before
        /// the failure is returned.
        /// </summary>
        public static Dictionary<string, int> GetGlobalReferenceForIntermediateView(string parentPersistentModel, Dictionary<string, int> globalRefrencesInPrimaryPersistentModel, string intermediatePersistentModel)
        {
            // The parent type is used below to resolve each reference key to an attribute name. If
            // the parent is not yet ready to use, the intermediate model is marked not ready too,
            // but the references are still computed and returned.
            var primaryPersistentModelType = ReportConfigCache.GetPersistentModelTypeForFullName(parentPersistentModel);
            //checking the readinessOfDPM 
            if (!DynamicTableMetaDataInfo.CheckReadinessofDPM(parentPersistentModel))
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModel, false);

            Dictionary<string, int> globalRefrences = [];
            try
            {
                List<string> groupByColumns = [];
                IntermediateViewTracker ivt = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(intermediatePersistentModel);
                var reports = ivt.reports;
                // Only the first report listed on the tracker decides the group-by columns. If the
                // tracker is missing or lists no reports, the access throws and the catch block
                // marks the model not ready.
                ReportConfig reportConfig =
                    ReportConfigCache.Get(reports[0]);
                foreach (var columnName in reportConfig.groupBy)
                {
                    // A group-by entry may carry a suffix after a colon. Only the part before the
                    // first colon is the column name, so "region:x" gives "region".
                    groupByColumns.Add(columnName.Contains(":") ? columnName.Split(':')[0] : columnName);
                }

                foreach (var property in globalRefrencesInPrimaryPersistentModel)
                {
                    string defaultColumnName = GlobalAttributeReference.Get(primaryPersistentModelType, property.Key)?.attributeName;
                    // && binds tighter than ||, so the tenant-id key is kept even when the tenant
                    // column is not grouped. Any other key needs a non-empty attribute name that
                    // appears among the group-by columns.
                    if (property.Key.Equals("o365.tenant:id", System.StringComparison.OrdinalIgnoreCase) || !defaultColumnName.IsNullOrEmpty() && groupByColumns.Contains(defaultColumnName))
                        globalRefrences.Add(property.Key, property.Value);
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModel, false);
            }

            return globalRefrences;
        }

        /// <summary>
        /// Returns extra profiled columns to append to a report's attribute list when the report
        /// has a merged model that includes user details. New entries continue the priority
        /// sequence: with 5 existing attributes, the additions get priorities 6, 7 and so on.
        /// Returns an empty list when the feature and access checks rule it out, when the view
        /// cannot be joined with user details, or on any exception.
        /// </summary>
        public static List<ProfiledReportAttributes> getMoreSelectedColumnForAggregateReport(long profileId, int moduleId, int reportId, List<ProfiledReportAttributes> tempAttributes)
        {
            try
            {
                int priority = tempAttributes.Count;

                List<ProfiledReportAttributes> additionalAttrs = [];
                // The early exit happens only when both the license feature and the user-detail
                // access check fail. The access check is repeated at the merged-model test below,
                // so with the license alone nothing is added either.
                if ((!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize)) && (!ReportAccessVerifier.Verify((int)UserDetailAccess.Entra)))
                    return additionalAttrs;

                //getting persistet model from intermediate view tracker
                Dictionary<string, string> intelliParams = IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportId) ? LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportId], Constants.UserDetails, null, false) : null;
                // Throughout this file, more than one entry from
                // PredictIntelligentComparissionConstraint between the report's intermediate model
                // and the user-detail model is the test that the two can be joined. A report with
                // no tracked intermediate view gets null here and adds nothing.
                if (intelliParams != null && intelliParams.Count > 1)
                {
                    // Candidates come from the profile's selected report columns. Only a report
                    // that already has a merged model in mergedPersistentModelsForGroupyReports
                    // can contribute user-detail columns.
                    if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportId) && ReportAccessVerifier.Verify((int)UserDetailAccess.Entra))
                    {
                        List<ProfiledReportAttributes> profiledreportAttributes = ProfiledReportAttributesCache.GetSelectedColumns(profileId, moduleId,
                                ProfiledAttributesConfigTypes.Report, 1, 1, null, false);
                        foreach (var profiledReportAttribute in profiledreportAttributes)
                        {
                            // Skips attributes whose name appears as a value in the constraint
                            // map, which are the join columns. Also skips attributes that do not
                            // belong to the merged model's attribute map, because they cannot be
                            // selected from that view.
                            if (intelliParams.ContainsValue(AttributesCache.GetAttributeseName((int)profiledReportAttribute.attributeId)) ||
                                !AttributesCache.GetAttributesesByIdMap(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportId])
                                    .ContainsKey(profiledReportAttribute.attributeId))
                            {
                                continue;
                            }

                            // An attribute already in the caller's list is never added twice, so a
                            // column present in both sources keeps the caller's priority.
                            if (tempAttributes.Exists(obj => obj.attributeId == profiledReportAttribute.attributeId))
                            {
                                //Verify profiled report attribute is not default column , global reference exists then no additional attribute need to add
                                continue;
                            }

                            // The priority is assigned on the object returned by DeepCopy rather
                            // than on the entry taken from ProfiledReportAttributesCache.
                            ProfiledReportAttributes tempObj = profiledReportAttribute.DeepCopy();
                            // Pre-increment, so the first addition gets the existing count plus
                            // one.
                            tempObj.priority = ++priority;
                            additionalAttrs.Add(tempObj);
                        }

                    }
                }

                return additionalAttrs;
            }
            catch (System.Exception exe)
            {
                Log.Exception(exe);
                return [];
            }
        }

        /// <summary>
        /// Used in dev mode only. It compares the modification times of the report config
        /// spreadsheets with recorded ones, and when any differ it drops the generated views and
        /// records the new times. DropOldViews runs before the times are updated, so if it throws,
        /// the catch block skips the update and the next run detects the change again.
        /// </summary>
        public static void CheckReportConfigChange()
        {
            //Check if the reportconfig file has been modified since last export
            try
            {
                var o365ConfigPath = ProductFolder.configRoot + "\\" + Plugin.Office365.name.ToLower();
                List<string> o365ReportsPath = ["azureReportConfig.xls", "exchangeReportConfig.xls",
                    "auditReportConfig.xls", "onedriveReportConfig.xls", "spoReportConfig.xls", "teamsReportConfig.xls",
                    "yammerReportConfig.xls", "lyncReportConfig.xls", "intuneReportConfig.xls", "generalReportConfig.xls"];

                //auditReportConfigChanges
                var auditReportConfig = ProductFolder.configRoot +
                    "\\" + Plugin.Essentials.name.ToLower() + "\\reportConfig.xls";
                var adReportConfig = ProductFolder.configRoot +
                    "\\" + Plugin.ActiveDirectory.name.ToLower() + "\\reportConfig.xls";

                // Any stops at the first changed spreadsheet, and the || below skips the remaining
                // files once a change is found. When a change is seen, every recorded time is
                // refreshed afterwards anyway.
                var changed = o365ReportsPath.Any(FileName => LocalUtil.hasFileChanged(o365ConfigPath + "\\" + FileName));
                changed = changed || LocalUtil.hasFileChanged(auditReportConfig) || LocalUtil.hasFileChanged(adReportConfig);

                if (changed)
                {
                    DropOldViews();
                    foreach (var FileName in o365ReportsPath)
                    {
                        LocalUtil.updateFileModifiedTime(o365ConfigPath + "\\" + FileName);
                    }
                    //updateAuditReportConfigFileModifiedTime
                    LocalUtil.updateFileModifiedTime(auditReportConfig);
                    LocalUtil.updateFileModifiedTime(adReportConfig);
                }
            }
            catch (System.Exception exe)
            {
                Log.Exception(exe);
            }

        }
        /// <summary>
        /// Order matters: merged models are built only for reports that already have an entry in
        /// intermediateViewNames, so the intermediate pass must run first. persist true makes that
        /// pass compile its models into an assembly. Always returns true; both passes log their own
        /// failures.
        /// </summary>
        public static bool IntermediateViewFirstTimeSetup()
        {
            GenerateIntermediatePersistentModelForDefaultAggregateReport(true);
            GenerateMergedPersistentModelForDefaultAggregateReport();
            return true;
        }

        /// <summary>
        /// Ensures every aggregated dashboard report with a group-by has a default intermediate
        /// view named IntermediateView{reportId}D in the dynamic classes namespace. Existing views
        /// are reused when their metadata row and database view still exist; otherwise the view is
        /// created. The resulting report-to-model map is merged into intermediateViewNames and
        /// published only when at least one view was newly created.
        /// </summary>
        public static void GenerateIntermediatePersistentModelForDefaultAggregateReport(bool persist = false)
        {
            Log.Info("Preparing Intermediate persistent model for Aggregate reports");
            try
            {
                //to check whether report config xls file is modified when in dev mode
                if (AppConfig.IsDevMode)
                    CheckReportConfigChange();

                Dictionary<int, string> persistentModelVsIpm = [];
                bool addNewTable = false;
                string tableName = null;
                //In monitoring tool - used for reports while reloading(version switching)
                var dashboardReports = AppConfig.IsDevMode ? DashboardHelper.GetAllAggregatedDashboardReportIds().Union(IntermediateViewTrackerCache.intermediateViewNames.Keys.ToList()).ToList() : DashboardHelper.GetAllAggregatedDashboardReportIds();
                foreach (var report in dashboardReports)
                {
                    ReportConfig reportConfig = ReportConfigCache.Get(report);
                    DynamicTableMetaDataInfo dynamicTableMetaDataInfo = null;
                    try
                    {
                        string ipm = null;
                        bool create = false;
                        // A report without group-by needs no view. If one is still tracked for it,
                        // the throw sends control to the catch branch that drops it; otherwise the
                        // report is skipped.
                        if (reportConfig.groupBy == null) {
                            if (IntermediateViewTrackerCache.intermediateViewNames != null && IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId))
                                throw new Exception();
                            continue;
                        }
                        //checking whether ipm name stored in IPMCache is available in db
                        if (IntermediateViewTrackerCache.intermediateViewNames == null || !IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId))//It is first intermediate view generation
                            create = true;
                        else if (IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId)) {
                            // Like with no wildcard characters matches the stored model name as
                            // is. The fetched row is also kept for the catch block.
                            var commonPartCondition = Restrictions.Conjunction()
                            .Add(Restrictions.Like("persistentModel", IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]));
                            dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(commonPartCondition);

                            //if ipm available in ipmcache cut checks whether the table is present in db or not.
                            if (dynamicTableMetaDataInfo != null) {
                                // tableName is needed by DropView in the catch block. It is reset
                                // after each report so one report's table is never dropped for
                                // another.
                                tableName = dynamicTableMetaDataInfo.viewInfo.tableName;
                                if (!DBService.CheckViewExists(tableName))
                                    create = true;
                            } else if ((IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]) != null) && (!IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]).reports.Contains(reportConfig.reportId))) {
                                // The tracker exists but no longer lists this report, so the stale
                                // mapping is removed and a fresh default view is created.
                                IntermediateViewTrackerCache.intermediateViewNames.Remove(reportConfig.reportId);
                                create = true;
                            } else if (DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId])) == null)//This is added to create a new table if the persistent model (IPM) is deleted during npgsql exception
                                create = true;
                        }
                        if (create) {
                            addNewTable = true;
                            // For report 42, the usage info is "default:[42]" and the model name
                            // is the dynamic namespace followed by ".IntermediateView42D". The
                            // same usage key is stored so later lookups can find the default view
                            // by usage.
                            List<int> reports = [reportConfig.reportId];
                            //default::[list of report ids]::username
                            ipm = CreateIntermediateView(reports, null, "default:" + reports.ToJsonString(), Constants.DynamicClassesNamespace + ".IntermediateView" + report.ToString() + "D", true);
                            // On failure with an old mapping present, the throw reaches the catch
                            // branch. That branch keeps the old name in the map and drops the
                            // table, so later lookups still find a model name for the report.
                            if (ipm != null) {
                                persistentModelVsIpm.Add(reportConfig.reportId, ipm);
                                IntermediateViewTrackerCache.InsertUsageInfo(ipm, "default:" + reports.ToJsonString());
                            } else
                                //Export in webAPI used GetIpm in intermediateViewTrackerCache, If ipm is null then exeption is thrwon from here and called GetIpm
                                if (ipm.IsNullOrEmpty() && IntermediateViewTrackerCache.intermediateViewNames != null && IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId))
                                throw new Exception();
                        }
                        else
                            persistentModelVsIpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]);
                    }
                    catch (System.Exception exe)
                    {
                        // Group-by removed: the old view is dropped. Only after a successful drop
                        // are the tracker and metadata rows deleted and the cache entry removed.
                        // If the drop fails, the old name is kept in the map so the final merge
                        // does not lose it. tableName is null here unless metadata was fetched in
                        // the try block.
                        if (reportConfig.groupBy == null) {
                            Log.Info($"GroupBy configuration removed for report {reportConfig.reportId}");
                            //In case if groupByConfig is removed(database). Need to drop if view corresponding to the existing ipm and remove the ipm from cache
                            if (IntermediateViewTrackerCache.intermediateViewNames != null && IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId)) {
                                if (DBService.DropView(tableName)) {
                                    //drop the referencing persistentModel from Db.
                                    DBService.DeleteDatabaseItems<IntermediateViewTracker>(Restrictions.Eq("persistentModel", IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]));
                                    DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]));
                                    IntermediateViewTrackerCache.intermediateViewNames.Remove(reportConfig.reportId);
                                }
                                else
                                    if (persistentModelVsIpm.NotContainsKey(reportConfig.reportId))
                                    persistentModelVsIpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]);
                            }
                        }
                        else {
                            // Any other failure keeps the previously known model name for the
                            // report and drops its table. The name therefore stays mapped while
                            // the view has to be rebuilt later, for example through
                            // RecreateViewOfIntermediatePersistentModel.
                            Log.Error($"Failed to create intermediate view for report {reportConfig.reportId}");
                            if (IntermediateViewTrackerCache.intermediateViewNames != null && IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId)) {
                                if (persistentModelVsIpm.NotContainsKey(reportConfig.reportId))
                                    persistentModelVsIpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]);
                                if (dynamicTableMetaDataInfo == null) {
                                    var commonPartCondition = Restrictions.Conjunction()
                                    .Add(Restrictions.Like("persistentModel", IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId]));
                                    dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(commonPartCondition);
                                }
                                DBService.DropView(tableName);
                            }
                        }
                        Log.Exception(exe);
                    }
                    // Cleared per report; see the use in the catch block above.
                    tableName = null;
                }
                // Nothing is published unless a view was created in this run. When publishing,
                // reused and kept entries go out together with the new ones. AddOrOverride merges
                // into the live dictionary, so reports absent from this run's map keep their old
                // entries.
                if (addNewTable && (persistentModelVsIpm.Count > 0)) { //If new table is created then we will regenerate new assembly.
                    if (persist)
                        LocalUtil.DynamicAssemblyForBulkCreation([.. persistentModelVsIpm.Values], "intermediateClasses");
                    // Same cache key that GenerateIntermediatePersistentModel writes when it adds
                    // a mapping, so both paths publish the whole report-to-model map.
                    CacheManager.Put("IntermediatePersistentModel", persistentModelVsIpm, true);
                    IntermediateViewTrackerCache.intermediateViewNames.AddOrOverride(persistentModelVsIpm);
                }
            }
            catch (System.Exception exe)
            {
                Log.Exception(exe);
            }

            Log.Info("Completed");
        }

        /// <summary>
        /// Resets every tracked intermediate and merged model after a config change. Their metadata
        /// rows lose usageInfo, the unused-model cleanup runs with its second argument true, and
        /// then both in-memory maps and the published merged map are emptied. Order matters: the
        /// rows are saved before cleanup runs, and the caches are cleared last.
        /// </summary>
        public static void DropOldViews()
        {
            Log.Info("ReportConfig.xls got changed");
            //Drop all old views if it is aggergate report not yet customized
            var persistentModels = new List<string>();
            // Both dictionaries are read without null checks, so they must be initialized before
            // this runs.
            if (IntermediateViewTrackerCache.intermediateViewNames.Count > 0)
                persistentModels.AddRange(IntermediateViewTrackerCache.intermediateViewNames.Values);
            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Count > 0)
                persistentModels.AddRange(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Values);
            // Rows are fetched in ascending dynamicPersistentModelCategory order, and
            // BulkInsertOrUpdate receives them in that order.
            var sort = Order.Asc("dynamicPersistentModelCategory");
            var commonCondition = Restrictions.Conjunction().Add(Restrictions.In("persistentModel", persistentModels))
                .Add(Restrictions.IsNotNull("usageInfo"));

            // Only rows that still carry usageInfo are selected. Rows already without it are left
            // untouched.
            var dynamicTables = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(commonCondition, [sort]).ToList();
            foreach (var dt in dynamicTables)
            {
                dt.usageInfo = null;
            }
            DBService.BulkInsertOrUpdate(dynamicTables);
            // Runs after the nulled usageInfo has been saved, so the cleanup sees these models
            // with no usage recorded.
            DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels(null, true);
            //Delete All cached entries
            IntermediateViewTrackerCache.CleanUp(true);
            CacheManager.Put("MergedPersistentModelsForGroupByReports", new Dictionary<int, string>());
            IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports = [];

        }
        /// <summary>
        /// For each aggregated dashboard report that has a group-by, a default intermediate view
        /// and a view joinable with user details, this ensures a merged model named
        /// DynamicClass{reportId}D exists. Newly generated types are compiled into one assembly
        /// whose name ends with the next PersistentModelRelation sequence id. When anything is
        /// created, mergedPersistentModelsForGroupyReports is replaced by this run's map rather
        /// than merged, so reports neither created nor reused drop out of it.
        /// </summary>
        public static void GenerateMergedPersistentModelForDefaultAggregateReport()
        {
            Log.Info("Preparing Merged persistent model for Aggregate reports");
            try
            {
                Dictionary<int, string> persistentModelVsmpm = [];
                List<string> mergedPersistentModels = [];
                bool addNewTable = false;
                //In monitoring tool - used for reports while reloading(version switching)
                var dashboardReports = AppConfig.IsDevMode ? DashboardHelper.GetAllAggregatedDashboardReportIds().Union(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Keys.ToList()).ToList() : DashboardHelper.GetAllAggregatedDashboardReportIds();
                foreach (var report in dashboardReports)
                {
                    ReportConfig reportConfig = ReportConfigCache.Get(report);
                    DynamicTableMetaDataInfo dynamicTableMetaDataInfo = null;
                    try
                    {
                        bool create = false;
                        // Without group-by or a default intermediate view there is nothing to
                        // merge. A still-tracked merged model is sent to the catch block for
                        // cleanup; otherwise the report is skipped.
                        if (reportConfig.groupBy == null || !IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportConfig.reportId)) {
                            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports != null && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))
                                throw new Exception();
                            continue;
                        }
                        var intelliParams = LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId],
                            Constants.UserDetails, null, false);
                        // With one or no constraint entries, create stays false. The existing
                        // merged mapping, if any, is then carried over by the else-branch below.
                        if (intelliParams != null && intelliParams.Count > 1) {

                            //checking whether ipm name stored in IPMCache is available in db
                            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports == null || !IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))//It is first intermediate view generation
                                create = true;
                            else if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId)) {
                                // Eq here compares the exact model name. A missing metadata row
                                // removes the mapping and forces creation.
                                dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]));
                                if (dynamicTableMetaDataInfo == null) {
                                    create = true;
                                    IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Remove(reportConfig.reportId);
                                }
                                else
                                //if ipm available in ipmcache cut checks whether the table is present in db or not.
                                if (!DBService.CheckViewExists(dynamicTableMetaDataInfo.viewInfo.tableName) || ReportConfigCache.GetPersistentModelTypeForFullName(dynamicTableMetaDataInfo.persistentModel, false) == null) {
                                    // A missing database view, or a type not loaded in
                                    // ReportConfigCache, also forces the merged model to be
                                    // regenerated.
                                    create = true;
                                    IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Remove(reportConfig.reportId);
                                }
                            }
                        }
                        if (create) {
                            addNewTable = true;
                            //GeneratePersistentModel
                            var mpm = DynamicPersistentModelHelper.MergePersistentModel([IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId], Constants.UserDetails],
                                reportConfig.reportId, null, true, "DynamicClass" + report.ToString() + "D");

                            if (!mpm.IsNullOrEmpty()) {


                                // Usage info linking "ipm:<intermediate name>" to the merged model
                                // is written only when the merged model's metadata row is found at
                                // this point with no usage info.
                                dynamicTableMetaDataInfo = dynamicTableMetaDataInfo == null ?
                                    DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", mpm)) : null;
                                persistentModelVsmpm.Add(reportConfig.reportId, mpm);
                                // Only names whose types are not yet loaded are compiled. A merged
                                // model that already has a type is only mapped.
                                if (!ReportConfigCache.persistentModelTypes.ContainsKey(mpm))
                                    mergedPersistentModels.Add(mpm);
                                if (dynamicTableMetaDataInfo != null && dynamicTableMetaDataInfo.usageInfo == null)
                                    DynamicPersistentModelUsageTracker.updateUsageInfo("ipm:" + IntermediateViewTrackerCache.intermediateViewNames[reportConfig.reportId], [mpm]);
                            }
                            else
                            //Export in webAPI used GetIpm in intermediateViewTrackerCache, If ipm is null then exeption is thrwon from here and called GetIpm
                            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports != null
                                && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))
                                throw new Exception();
                        }
                        else if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports != null
                            && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))
                            persistentModelVsmpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]);
                    }
                    catch (System.Exception exe)
                    {
                        // Cleanup when there is no group-by or no intermediate view. The merged
                        // view is dropped. If that succeeds, its relation-cache entry is removed
                        // (keyed by the metadata's input hash, or -1 when no metadata was
                        // fetched), its metadata row is deleted and its mapping removed. If the
                        // drop fails, the mapping is kept.
                        if (reportConfig.groupBy == null || IntermediateViewTrackerCache.intermediateViewNames.NotContainsKey(reportConfig.reportId))//In case if groupByConfig is removed.
                        {
                            if (reportConfig.groupBy == null)
                                Log.Info($"GroupBy configuration removed for report {reportConfig.reportId}");
                            else
                                Log.Error($"Failed to create merged view for report {reportConfig.reportId}");
                            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports != null && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))
                            {
                                if (DBService.DropView(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]))
                                {
                                    PersistentModelRelationCache.Remove(new Dictionary<string, int>() {
                                        { IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId],
                                            dynamicTableMetaDataInfo != null ? dynamicTableMetaDataInfo.inputInfo.GetInputInfoHash() : -1 }
                                    });
                                    //drop the referencing persistentModel from Db.
                                    DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]));
                                    IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Remove(reportConfig.reportId);
                                }
                                else
                                    if (persistentModelVsmpm.NotContainsKey(reportConfig.reportId))
                                    persistentModelVsmpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]);
                            }
                        }
                        else {
                            // For other failures the merged view is dropped, but its name stays
                            // mapped so the report still resolves to it.
                            Log.Error($"Failed to create merged view for report {reportConfig.reportId}");
                            if (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports != null && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportConfig.reportId))
                            {
                                DBService.DropView(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]);
                                if (persistentModelVsmpm.NotContainsKey(reportConfig.reportId))
                                    persistentModelVsmpm.Add(reportConfig.reportId, IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportConfig.reportId]);
                            }
                        }
                        Log.Exception(exe);
                    }
                }
                // Publishing is tied to creation in this run. If nothing was created, the
                // in-memory map and the cache stay as they were, even though reused entries were
                // gathered.
                if (addNewTable) {
                    if (mergedPersistentModels.Count > 0)
                        LocalUtil.DynamicAssemblyForBulkCreation(mergedPersistentModels,
                            "mergeClasses" + SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString());
                    CacheManager.Put("MergedPersistentModelsForGroupByReports", persistentModelVsmpm, true);
                    IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports = persistentModelVsmpm;
                }
            }
            catch (System.Exception exe)
            {
                Log.Exception(exe);
            }
            Log.Info("Completed");
        }
        /// <summary>
        /// Registers a freshly compiled intermediate model. Selected global references go onto the
        /// new type, attribute caches are updated from the parent, and the model is finally marked
        /// ready. Requires an IntermediateViewTracker row for the model; without it, reading
        /// parentPersistentModel throws and the catch marks the model not ready.
        /// </summary>
        public static void AddToPersistentModelCache(string intermediatePersistentModel, Type intermediatePersistentModelType)
        {
            try
            {
                var parentPersistentModel = DBService.FetchDatabaseFirstItem<IntermediateViewTracker>(Restrictions.Eq("persistentModel", intermediatePersistentModel)).parentPersistentModel;
                //finding global reference for primary persistent model
                var globalRefrencesInPrimaryPersistentModel = GlobalAttributeReference.GetAll(parentPersistentModel);
                //create global references for the columns from primary persistent model
                var globalRefrences = GetGlobalReferenceForIntermediateView(parentPersistentModel, globalRefrencesInPrimaryPersistentModel, intermediatePersistentModel);
                foreach (var property in globalRefrences)
                {
                    // The per-reference result is recorded under the type's full name. The
                    // model-name flag set after the loop is true whenever no exception occurs.
                    bool isReadyToUse = GlobalAttributeReference.Add(intermediatePersistentModelType, property.Key, property.Value, false);
                    //making readyToUseCache
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModelType?.FullName, isReadyToUse);
                }
                //update attribute caches
                AttributesCache.UpdateOtherCachesForDynamicPersistentModel(intermediatePersistentModel, parentPersistentModel);
                //added to dpm readytocache.
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModel, true);
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModel, false);
            }
        }
        //To check whether ipm needs to get from ipm or to create new ipm as hashcode is same
        public static bool CheckToGetIntermediatePersistentModel(string tempPersistentModel, int scheduleId = 0)
        {
            // Decides whether the caller should look up or create a model (true) or keep the given
            // temp model (false). False only when the model has a metadata row, is an aggregate
            // model, and either has no usage info or lists this scheduleId. With scheduleId 7 and
            // usage {"scheduleId": ["7"]} the result is false. A null or empty name gives true.
            if (!tempPersistentModel.IsNullOrEmpty()) {
                DynamicTableMetaDataInfo dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Like("persistentModel", tempPersistentModel));
                if (dynamicTableMetaDataInfo != null) {
                    if (IntermediateViewTrackerCache.IsAggregatePersistentModel(tempPersistentModel)) {
                        if (dynamicTableMetaDataInfo.usageInfo == null || (scheduleId > 0 && dynamicTableMetaDataInfo.usageInfo.ContainsKey("scheduleId") && dynamicTableMetaDataInfo.usageInfo["scheduleId"].Contains(scheduleId.ToString()))) // if this ipm table is created by the scheduler
                            return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// For Column Merging  
        /// </summary>
        public static void GenerateViewInfoForGroupByReports(string persistentModel, string tableName, string basePersistentModel, List<string> normalProperties, List<string> idProperties, List<int> reports, List<ReportRule> allReportRule, string usageInfo)
        {
            // Records the metadata for a new view. The ViewInfo lists the group-by (id) properties
            // and the aggregated source (normal) properties, with types read by reflection from
            // the base model. It is saved in a DynamicTableMetaDataInfo row, and an
            // IntermediateViewTracker holding the reports and serialized rules is put in the
            // cache. The metadata is saved before the tracker is cached.
            ViewInfo viewInfo = new()
            {
                persistentModelName = persistentModel,
                tableName = tableName,
                baseTableName = LocalUtil.GetProxyTableName(ReportConfigCache.GetPersistentModelTypeForFullName(basePersistentModel)),
                showSourceSeparation = true,
                isViewBasedPersistentModel = true
            };
            Type basePersistentModelType = ReportConfigCache.GetPersistentModelTypeForFullName(basePersistentModel);
            foreach(string idProperty in idProperties)
            {
                var property = ReflectionUtil.GetSafeProperty(basePersistentModelType, idProperty);
                viewInfo.idPropertiesDetails.Add(idProperty, new PropertyDetails(idProperty, TableInfo.GetPropertyType(property)));
            }
            foreach(string normalProperty in normalProperties)
            {
                var property = ReflectionUtil.GetSafeProperty(basePersistentModelType, normalProperty);
                viewInfo.normalPropertiesDetails.Add(normalProperty, new PropertyDetails(normalProperty, TableInfo.GetPropertyType(property)));
            }
            var intermediateViewTracker = new IntermediateViewTracker()
            {
                persistentModel = persistentModel,
                reports = reports,
                allReportRule = allReportRule.ToJsonString(true),
                parentPersistentModel = basePersistentModel
            };
            // A non-null usageInfo always gets a dictionary, but an empty string leaves it empty
            // because the split below is skipped.
            DynamicTableMetaDataInfo dynamicTableMetaDataInfo = new()
            {
                persistentModel = persistentModel,
                createdTime = DateTime.UtcNow,
                viewInfo = viewInfo,
                usageInfo = usageInfo != null ? new Dictionary<string, List<string>>() : null,
                dynamicPersistentModelCategory = DynamicPersistentModelCategory.IntermediateView,
                showSourceSeparation = true,
            };
            if (!usageInfo.IsNullOrEmpty())
            {
                // "key:value" is split on ':', so "default:[42]" stores key "default" with value
                // "[42]". Parts after a second colon are dropped, and a string without a colon
                // makes the index 1 access throw.
                var usageInfoSplit = usageInfo.Split(':');
                dynamicTableMetaDataInfo.usageInfo.Add(usageInfoSplit[0], [usageInfoSplit[1]]);
            }

            DBService.TryInsertOrUpdate(dynamicTableMetaDataInfo);
            IntermediateViewTrackerCache.AddIntermediatePersistentModelInfo(intermediateViewTracker);
        }
        public static bool CheckDelegationControlForPersistentModel(string persistentModel)
        {
            // The view may be shared only with a super admin who is not impersonating and whose
            // base model is not a dependent monitoring model. Every other case returns false, and
            // callers treat false as changed delegation that needs a separately filtered view.
            var currentContext = DelegationContext.GetCurrentContext();
            var currenttechId = currentContext.userId;
            //Get primary persistent model
            string tempPersistentModel = PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel) ?
            PersistentModelRelationCache.GetParentPersistentModels(persistentModel).First() : persistentModel;
            // A dynamic model is first mapped to its first parent, the intermediate model. The
            // tracker then gives the base model whose type is checked. A missing tracker makes
            // this line throw.
            tempPersistentModel = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(tempPersistentModel).parentPersistentModel;//may be superSet or may not differ from pm 
            var ipmType = ReportConfigCache.GetPersistentModelTypeForFullName(tempPersistentModel);
            bool isDelegationPossible = false;
            if (AccountManager.GetTechnicianById(currenttechId).isSuperAdmin && !currentContext.impersonation.isSet && !MonitoringEntityConfig.IsDependentPersistentModel(ipmType))
                return true;
            return isDelegationPossible;
        }
        /// <summary>
        /// used check whether cached ipm needs to get regenerated or not . IPM model will be regenerated if report config or reportRulesdontmatch or delegationrule changes and will return needGenerateIpm as true else it will be false
        /// </summary>
        public static bool IsLocked(int reportId, int filterId, List<ReportRule> lhsReportRules, out object lockObject, bool addUserDetails, string scopeDataStr = null)
        {

            // Decides whether the report's cached view must be (re)built and returns the lock to
            // take while doing it. The lock key is the report id string when no usable tracker
            // exists or when rules, delegation or scope differ. It is the model name when the type
            // is not loaded or date-based rules went stale. True means the caller is expected to
            // Monitor.Enter the returned object.
            List<ReportRule> rhsReportRules = null;
            ReportConfig reportInfo = ReportConfigCache.Get(reportId);
            // With a saved filter, the filter's rules replace the tracker's stored rules as the
            // comparison target. Group-by columns are removed from both sides the same way.
            if (filterId != 0) {
                // Get all filters and add filter columns to the ipm
                rhsReportRules = ReportHelper.GetFilter(filterId).filters.DeserializeFromJson<List<ReportRule>>();
                rhsReportRules = IntermediateViewTrackerCache.RemoveGroupByColumns(rhsReportRules, reportInfo, addUserDetails);
            }
            lhsReportRules = IntermediateViewTrackerCache.RemoveGroupByColumns(lhsReportRules, reportInfo, addUserDetails);

            // No view tracked for the report: it must be created, so the lock is keyed by report
            // id, the same key CreateIntermediateView uses when it creates the default view.
            if (IntermediateViewTrackerCache.intermediateViewNames.NotContainsKey(reportId)) {
                lockObject = LockUtil.GetLockObject(reportId.ToString());
                return true;
            }
            var ivtInfo = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(IntermediateViewTrackerCache.intermediateViewNames[reportId]);
            if (ivtInfo == null) {
                lockObject = LockUtil.GetLockObject(reportId.ToString());
                return true;
            }
            rhsReportRules = rhsReportRules ?? ivtInfo.allReportRule.DeserializeFromJson<List<ReportRule>>();
            bool delegationRuleUpdated = !CheckDelegationControlForPersistentModel(IntermediateViewTrackerCache.intermediateViewNames[reportId]);
            ScopeData scopeData = DynamicScopeManager.ParseScopeString(scopeDataStr) ?? DelegationContext.GetCurrentContext().scopeData;
            // The null scope test comes before scopeData.filter is read, so a missing scope
            // returns true without dereferencing. An advanced-filter scope always forces a
            // rebuild, because such rules are stored per view.
            if ((!ReportRule.CompareReportRuleLists(lhsReportRules, rhsReportRules, reportInfo) || delegationRuleUpdated || scopeData == null) || scopeData.filter.condition == (int)ReportConstants.LogicalCondition.AdvancedFilter)
            {
                lockObject = LockUtil.GetLockObject(reportId.ToString());
                return true;
            } else if ((ReportConfigCache.GetPersistentModelTypeForFullName(IntermediateViewTrackerCache.intermediateViewNames[reportId]) == null) || CheckDateTimeType(lhsReportRules, IntermediateViewTrackerCache.intermediateViewNames[reportId])) {
                lockObject = LockUtil.GetLockObject(IntermediateViewTrackerCache.intermediateViewNames[reportId]);
                return true;
            }

            lockObject = null;
            return false;
        }

        /// <summary>
        /// Prepares the model a report request should read from. Reports without group-by, or
        /// without the needed dashboard or feature license, leave it untouched. Otherwise, either
        /// the default path runs (IsLocked plus GenerateIntermediatePersistentModel, which may set
        /// tempPeristentModel) or an existing temp or filter model is validated and recreated when
        /// stale. When locked comes back true, Monitor.Enter was done on lockObject and the caller
        /// must exit it, even if an exception was logged afterwards.
        /// </summary>
        public static void CommonComputationPartForIntermediatePersistentModel(int reportId, ReportDetails reportDetails, out bool locked, out object lockObject, bool addUserDetail = true, string usageInfo = null,
            string scopeDataStr = null, int dashboardId = 0)
        {
            lockObject = null;
            locked = false;
            string pm = null;
            string intermediatePersistentModel = null;
            try {
                if (ReportConfigCache.Get(reportId).groupBy != null) {
                    if (dashboardId > 0) {
                        //needs to verify licence for chart
                        var dashboardPersistentItem = LicenseManagement.GetReportItem((int)Zalmevan.Configurations.Enums.FeatureType.Dashboard, dashboardId);
                        if (dashboardPersistentItem != null && !dashboardPersistentItem.isAllowed) {
                            return;
                        }
                    }
                    else {
                        if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize)) {
                            return;
                        }
                    }
                    ReportsFilter filter = null;
                    // filterId 0 or below means no saved filter. Later code reads filter only
                    // after null checks.
                    filter = reportDetails.filterId > 0 ? ReportHelper.GetFilter(reportDetails.filterId) : null;
                    string persistentModel = null;
                    //For page we get tempPersistent model
                    if (!reportDetails.tempPeristentModel.IsNullOrEmpty()) {
                        persistentModel = reportDetails.tempPeristentModel;
                    }
                    else
                        persistentModel = !(filter == null || filter.persistentModel.IsNullOrEmpty()) ? filter.persistentModel : null;
                    
                    // addUserDetail is narrowed here. A known model keeps it only if it is dynamic
                    // with the user-detail model as a parent. A saved filter without a model turns
                    // it off. Finally the access check must pass.
                    if (addUserDetail)
                    {
                        if (!persistentModel.IsNullOrEmpty())
                        {
                            //if subset of user detail is present due to filter 
                            if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel) && PersistentModelRelationCache.GetParentPersistentModels(persistentModel).Contains(Constants.UserDetails))
                                addUserDetail = true;
                            else
                                addUserDetail = false;
                        }
                        else if (filter != null && filter.persistentModel.IsNullOrEmpty())
                            addUserDetail = false;

                        addUserDetail = addUserDetail && ReportAccessVerifier.Verify((int)UserDetailAccess.Entra);
                    }

                    // A temp model that equals the report's own default intermediate or merged
                    // model is treated as if none were given. The default path then re-validates
                    // it through IsLocked instead of the replica branch.
                    if (!reportDetails.tempPeristentModel.IsNullOrEmpty())
                        if ((IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportId)
                            && reportDetails.tempPeristentModel.Equals(IntermediateViewTrackerCache.intermediateViewNames[reportId], StringComparison.OrdinalIgnoreCase)) ||
                            (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportId)
                            && reportDetails.tempPeristentModel.Equals(IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportId], StringComparison.OrdinalIgnoreCase)))
                            //we didnt get from IPMcache / MPMcache but from singleton or superset persistent model.
                            persistentModel = null;
                    //provides the filter list ie., reportscope,user scope, ipm filter
                    var lhsReportRules = reportDetails.GetComputedReportRules();
                    // The default path is taken when no model is known or the named model's type
                    // is not loaded, as happens for filter-based views.
                    if (persistentModel.IsNullOrEmpty() || (!persistentModel.IsNullOrEmpty() && ReportConfigCache.GetPersistentModelType(persistentModel) == null))//case of filter based view
                    {
                        locked = IsLocked(reportId, 0, lhsReportRules, out lockObject, addUserDetail, scopeDataStr);
                        // The lock is entered before generation and held until the caller exits
                        // it, so concurrent requests for the same report or model wait instead of
                        // building the view twice.
                        if (locked)
                            Monitor.Enter(lockObject);
                        pm = GenerateIntermediatePersistentModel(new List<int>() { reportId }, lhsReportRules, usageInfo: usageInfo, addUserDetails: addUserDetail, scopeDataStr: scopeDataStr);
                        if (!pm.IsNullOrEmpty() && ReportConfigCache.GetPersistentModelTypeForFullName(pm) != null)
                            reportDetails.tempPeristentModel = pm;
                    }
                    else {
                        //Get pm from either from Temp pm or filterpm
                        pm = !(reportDetails.tempPeristentModel.IsNullOrEmpty()) ? reportDetails.tempPeristentModel
                            : (filter != null) ? filter.persistentModel : null;
                        if (!pm.IsNullOrEmpty())
                        {
                            //Validating replicaData and updation of ipm based on inputData type
                            intermediatePersistentModel = IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(pm);
                            //fetch ipm - metadataInfo
                            DynamicTableMetaDataInfo dynamicTableMetaDataInfo =
                                DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", intermediatePersistentModel));
                            // The first usage entry is turned back into "key:value" form, but it
                            // is not passed to the recreate call below.
                            usageInfo = dynamicTableMetaDataInfo.usageInfo != null ?
                                dynamicTableMetaDataInfo.usageInfo.First().Key + ":" + dynamicTableMetaDataInfo.usageInfo.First().Value.First() : null;

                            List<ReportRule> ivtReportRules = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(intermediatePersistentModel).allReportRule.DeserializeFromJson<List<ReportRule>>();
                            ReportConfig reportInfo = ReportConfigCache.Get(reportId);
                            reportDetails.reportId = reportInfo.reportId;
                            //removing common reportrule
                            lhsReportRules = IntermediateViewTrackerCache.RemoveGroupByColumns(lhsReportRules, reportInfo, PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(pm) && PersistentModelRelationCache.GetParentPersistentModels(pm).Contains(Constants.UserDetails));
                            //comparison of ipm ReportRule & Delegation Rule
                            ScopeData scopeData = DynamicScopeManager.ParseScopeString(scopeDataStr) ?? DelegationContext.GetCurrentContext().scopeData;
                            // Mirrors what CreateIntermediateView stores for delegated views: an
                            // empty rule when there is no scope, or the advanced scope filter.
                            // Without it, the comparison with the tracker's stored rules would
                            // report a change every time.
                            if (scopeData == null)
                                lhsReportRules.Add(new ReportRule());
                            else if (scopeData != null && scopeData.filter.condition == (int)ReportConstants.LogicalCondition.AdvancedFilter)
                                lhsReportRules.Add(scopeData.filter);

                            // Any rule difference, stale date-based rules, or delegation that
                            // forbids sharing triggers a rebuild under the same name.
                            bool reportRuleUpdated = !ReportRule.CompareReportRuleLists(ivtReportRules, lhsReportRules, reportInfo);
                            if ((reportRuleUpdated || CheckDateTimeType(lhsReportRules, intermediatePersistentModel, dynamicTableMetaDataInfo))
                                || !CheckDelegationControlForPersistentModel(intermediatePersistentModel))//It is mainly used to solve the date and timeTime  issue because it will miss while aggregate timer or other job run.
                            {
                                // Keyed by model name, the same key
                                // RecreateViewOfIntermediatePersistentModel locks on. Because
                                // Monitor is reentrant, the nested lock taken by this thread does
                                // not block.
                                locked = true;
                                lockObject = LockUtil.GetLockObject(intermediatePersistentModel);
                                Monitor.Enter(lockObject);
                                //refreshing ivt usage info
                                RecreateViewOfIntermediatePersistentModel(intermediatePersistentModel, lhsReportRules,null, false);
                            }
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                Log.Exception(exe);
                // Falls back to pm itself when no intermediate model is mapped for it. pm may
                // still be null if the failure happened before it was set.
                intermediatePersistentModel = IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(pm) ?? pm;

                //Exception Handler
                //When query is miss due to dependent module is not enabled and when one of the dependent persistentmodel is not loaded in cache
                //Specific to Aggregate Reports (alone)
                if (IntermediateViewTrackerCache.IsAggregatePersistentModel(intermediatePersistentModel))
                {
                    // Only aggregate models are repaired here. Views on the model's table are
                    // rebuilt with an action that drops this model's view when it exists, so it
                    // can be regenerated on a later request.
                    DBService.RebuildViewsOnTable(new List<Type> { ReportConfigCache.GetPersistentModelType(intermediatePersistentModel) }, () =>
                    {
                        if (DBService.CheckViewExists(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(intermediatePersistentModel))))
                            DBService.DropView(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(intermediatePersistentModel)));
                    });
                }
            }
        }

        /// <summary>
        /// used to check whether report rule list contains data time 
        /// and getting data time on same date it created else it will return true otherwise it will return false
        /// </summary>
        public static bool CheckDateTimeType(List<ReportRule> reportRuleList, string intermediatePersistentModel, DynamicTableMetaDataInfo dynamicTableMetaDataInfo = null)
        {
            // True when any rule targets an attribute of type "datetime" or "datetime-local" and
            // the view's metadata was created on a date other than today. For example, a view
            // built yesterday with a date rule returns true and is recreated. Metadata is fetched
            // at most once, on the first date rule, when none is passed in. No date rules, no
            // metadata, or a view created today gives false.
            foreach (var reportRule in reportRuleList)
            {
                //getting attribute dataType
                Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = AttributesCache.GetAttributeObj(reportRule.id);
                if (attribute != null && attribute.dataType.EqualsAnyOf("datetime", "datetime-local"))
                {
                    //checking whether the ipm View generated on the same day
                    dynamicTableMetaDataInfo = dynamicTableMetaDataInfo ?? (!intermediatePersistentModel.IsNullOrEmpty() ? DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", intermediatePersistentModel)) : null);
                    if (dynamicTableMetaDataInfo != null && !dynamicTableMetaDataInfo.createdTime.Date.Equals(DateTime.Today))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Resolves models for many reports at once. Reports without a saved filter and with
        /// group-by get an intermediate model (looked up, or created when generateNew). New ones
        /// are compiled into a single assembly, and then the report is merged with user details
        /// where the view is joinable. Merged types are compiled only when generateNew is true.
        /// </summary>
        public static void BulkGenerationofAggregatepersistentModel(Dictionary<int, ReportDetails> reportsDetailsObject, bool generateNew = false, int scheduleId = 0, string scopeDataStr = null)
        {
            if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize)) return;
            //need to check if table is updated 
            bool addUserDetail = true;
            List<string> mergedPersistentModels = [];
            List<string> ipm = [];
            List<string> uncreatedPm = [];
            foreach (var reportDetails in reportsDetailsObject.Values)
            {
                // Reports with a saved filter or no group-by are left as they are.
                if (reportDetails.filterId == 0 && ReportConfigCache.Get(reportDetails.reportId).groupBy != null)
                {
                    //For page we get tempPersistent model
                    if (!reportDetails.tempPeristentModel.IsNullOrEmpty()) {
                        // A dynamic temp model keeps user details only if the user-detail model is
                        // a parent. An intermediate temp model does not join user details. With no
                        // temp model, the decision follows the joinability test on the report's
                        // default view.
                        if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetails.tempPeristentModel)) {
                            if (PersistentModelRelationCache.GetParentPersistentModels(reportDetails.tempPeristentModel).Contains(Constants.UserDetails))
                                addUserDetail = true;
                            else
                                addUserDetail = false;
                        }
                        else if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(reportDetails.tempPeristentModel)) {
                            addUserDetail = false;
                        }
                    }
                    else {
                        //gets titempersistentmodel from cache . 
                        var intelliParams = IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportDetails.reportId) ? LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportDetails.reportId],
                            Constants.UserDetails, null, false) : null;

                        addUserDetail = intelliParams != null && intelliParams.Count > 1;
                    }
                    // A false result keeps the given temp model (for example a scheduler-owned
                    // view). Otherwise a matching model is looked up, and created only when
                    // generateNew is set.
                    if (CheckToGetIntermediatePersistentModel(reportDetails.tempPeristentModel, scheduleId))//when ipm is present in the cache - ipmcache/mpmcache , this function is called to check dependency of dynamic assembly creation.
                    {
                        var reportRules = reportDetails.GetComputedReportRules();
                        reportDetails.tempPeristentModel = IntermediateViewTrackerCache.GetIntermediatePersistentModel([reportDetails.reportId], reportRules, addUserDetails: addUserDetail, true, scopeDataStr: scopeDataStr);
                        //If not found, create a new PM with join
                        //Fall back not needed here, since it is done while chart/widget creation 
                        if (reportDetails.tempPeristentModel.IsNullOrEmpty() && generateNew)
                        {
                            reportDetails.tempPeristentModel = CreateIntermediateView([reportDetails.reportId], reportRules, scopeDataStr: scopeDataStr);
                            if (!reportDetails.tempPeristentModel.IsNullOrEmpty())
                                ipm.Add(reportDetails.tempPeristentModel);
                        }
                    }
                    // Reports resolved without user details are remembered so the merge pass below
                    // leaves their intermediate models as they are.
                    if (!addUserDetail)
                    {

                        uncreatedPm.Add(reportDetails.tempPeristentModel);

                    }
                }
            }
            // The sequence number keeps each bulk assembly name distinct.
            if (ipm.Count > 0)
                LocalUtil.DynamicAssemblyForBulkCreation(ipm, "intermediateClasses" + SequenceIdGenerator.GetNextInt<IntermediateViewTracker>().ToString());//create bulk assembly for all Intermediate persistent model
            foreach (var reportDetails in reportsDetailsObject.Values)
            {
                // The merge pass only touches intermediate models that are not in the skip list.
                // The join test is repeated against the report's default view.
                if (!reportDetails.tempPeristentModel.IsNullOrEmpty() && IntermediateViewTrackerCache.IsIntermediatePersistentModel(reportDetails.tempPeristentModel) && !uncreatedPm.Contains(reportDetails.tempPeristentModel))
                {
                    //MergePersistent model for report's with group By and single data set of user detail
                    var intelliParams = IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportDetails.reportId) ? LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportDetails.reportId],
                        Constants.UserDetails, null, false) : null;

                    addUserDetail = intelliParams != null && intelliParams.Count > 1;

                    if (addUserDetail)
                    {
                        // The merged name replaces tempPeristentModel. It is queued for
                        // compilation only when dynamic and not yet loaded.
                        reportDetails.tempPeristentModel = DynamicPersistentModelHelper.MergePersistentModel([reportDetails.tempPeristentModel, Constants.UserDetails], reportDetails.reportId);
                        if (!reportDetails.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetails.tempPeristentModel)
                            && ReportConfigCache.GetPersistentModelType(reportDetails.tempPeristentModel) == null)
                            mergedPersistentModels.Add(reportDetails.tempPeristentModel);
                    }
                }
            }
            if (mergedPersistentModels.Count > 0 && generateNew)
                LocalUtil.DynamicAssemblyForBulkCreation(mergedPersistentModels, "mergeClasses" + SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString());
        }
        /// <summary>
        /// Two passes over report ids. The first ensures each report has an intermediate model for
        /// unsaved filters and compiles newly created ones. When addUserDetails is true, the second
        /// merges each joinable report's base persistent model with the user-detail model and
        /// compiles merged types not yet loaded. Precondition for the second pass: every report
        /// must be in intermediateViewNames, or the indexer throws.
        /// </summary>
        public static void BulkGenerationofAggregatePersistentModel(List<int> reports, bool addUserDetails = true)
        {
            //intermediateview with only report configured
            List<string> ipm = [];
            bool addNewTable = false;
            foreach (int report in reports)
            {
               // Returns an existing model when one matches. Only reports with no match fall
               // through to creation.
               var tempIpm = IntermediateViewTrackerCache.GetIntermediatePersistentModelForUnsaveFilter(new List<int>() { report }, addUserDetails: addUserDetails);
                if (tempIpm.IsNullOrEmpty())
                {
                    tempIpm = CreateIntermediateView(new List<int>(){ report });
                    if (!tempIpm.IsNullOrEmpty())
                    {
                        ipm.Add(tempIpm);
                        addNewTable = true;
                    }
                }
            }
            if (ipm.Count > 0 && addNewTable)
                LocalUtil.DynamicAssemblyForBulkCreation(ipm, "bulkIntermediateClasses" + SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString());//create bulk assembly for all Intermediate persistent model
            if (addUserDetails){
                ipm = [];
                addNewTable = false;
                foreach (int report in reports)
                {
                    //sanity check- to cover the all combination
                    var intelliParams = LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[report],
                        Constants.UserDetails, null, false);

                    if (intelliParams != null && intelliParams.Count > 1)
                    {
                        // The merge input here is the report's configured persistent model, not
                        // its intermediate view.
                        var pm = DynamicPersistentModelHelper.MergePersistentModel([ReportConfigCache.Get(report).persistentModel, Constants.UserDetails], report);
                        if (!pm.IsNullOrEmpty())
                        {
                            if (ReportConfigCache.GetPersistentModelTypeForFullName(pm, false) == null)
                            {
                                addNewTable = true;
                                ipm.Add(pm);
                            }
                        }
                    }
                }
                if (ipm.Count > 0 && addNewTable)
                    LocalUtil.DynamicAssemblyForBulkCreation(ipm, "bulkMergeclasses" + SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString());
            }
        }

        /// <summary>
        /// used to generate  or fetch Intermediate persistent model for group by report . return null id groupby report is not present other than ipm table name
        ///The actions taken here, considering the template editing scenarios to eleminate the user details.
        /// </summary>
        public static string GenerateIntermediatePersistentModel(List<int> reports, List<ReportRule> allReportRules = null,
            string usageInfo = null, bool addUserDetails = false, string scopeDataStr = null)
        {
            // Resolves the model a group-by report should be read from: the merged model when user
            // details apply and merging succeeds, otherwise the intermediate model. Returns null
            // for reports without group-by and on any error. The cached default view is reused
            // when rules, delegation and scope allow it; otherwise a matching or new view is found
            // or created, compiled and registered, and mappings are published when first set.
            string ipm = null;
            string mergedPersistentModel = null;
            try
            {
                //want assembly changes need to get hashcode
                using var queryContext = DatabaseQueryIdContext.UnCancellableQueryWrapper();
                {
                    // Both flags start as true. Each is reassigned only when the report's tracker
                    // is found.
                    bool reportRuleUpdated = true;
                    bool delegationRuleUpdated = true;
                    ScopeData scopeData = DynamicScopeManager.ParseScopeString(scopeDataStr) ?? DelegationContext.GetCurrentContext().scopeData;
                    // A missing scope is treated like an advanced one: it prevents sharing the
                    // default view.
                    bool isScopeAdvanced = scopeData == null || scopeData.filter.condition == ((int)ReportConstants.LogicalCondition.AdvancedFilter);
                    ReportConfig reportInfo = ReportConfigCache.Get(reports[0]);
                    //no need to create ipm if it is not groupby
                    if (reportInfo.groupBy == null)
                        return ipm;
                    Dictionary<string, string> intelliParams;

                    //Getting existing intermediate persiste model and reportRules format
                    if (IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportInfo.reportId))
                    {
                        intelliParams = LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportInfo.reportId],
                            Constants.UserDetails, null, false);
                        if (allReportRules == null)
                            allReportRules = [];
                    }
                    else {
                        // Untracked report: when the rules are absent or equal to the config's
                        // default easy filters, usage becomes "default:[ids]". The view created
                        // below is then registered as the report's default.
                        intelliParams = null;
                        //creation of default filter pm;
                        if (allReportRules == null || ReportRule.CompareReportRuleLists(allReportRules, GetReportRulesFromDefaultEasyFilters(reportInfo), reportInfo))
                        {
                            usageInfo = "default:" + reports.ToJsonString();
                        }
                    }
                    allReportRules = IntermediateViewTrackerCache.RemoveGroupByColumns(allReportRules, reportInfo, addUserDetails);

                    // null, or exactly "default" (the value CreateIntermediateView passes when it
                    // bootstraps a default view), lets the cached default view be considered.
                    // "default:[ids]" skips this block.
                    if (usageInfo == null || usageInfo.Equals("default"))
                    {
                        //Getting reportcache
                        IntermediateViewTracker ivtInfo = IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reports.First()) ? IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(IntermediateViewTrackerCache.intermediateViewNames[reports.First()]) : null;
                        if (ivtInfo != null)
                        {
                            List<ReportRule> ivtReportRules = ivtInfo.allReportRule.DeserializeFromJson<List<ReportRule>>();
                            reportRuleUpdated = !ReportRule.CompareReportRuleLists(ivtReportRules, allReportRules, reportInfo);
                            // Unlike IsLocked, this holds the check result directly, so true means
                            // sharing is allowed. The default view is reused for a "default"
                            // request, or when rules match, delegation allows sharing and the
                            // scope is not advanced. Stale date rules recreate it instead.
                            delegationRuleUpdated = CheckDelegationControlForPersistentModel(IntermediateViewTrackerCache.intermediateViewNames[reports[0]]);
                            //Check if regeneration required
                            if ((!usageInfo.IsNullOrEmpty() && usageInfo.Equals("default")) || (!reportRuleUpdated && delegationRuleUpdated && !isScopeAdvanced))
                            {
                                //Check for datetime changeText filter in reportRules
                                if (CheckDateTimeType(allReportRules, ivtInfo.persistentModel))
                                    ipm = RecreateViewOfIntermediatePersistentModel(ivtInfo.persistentModel, allReportRules);
                                else
                                    if (!CheckDateTimeType(allReportRules, ivtInfo.persistentModel))
                                    ipm = ivtInfo.persistentModel;
                                //Validation if mergedpersistentmodel already exists.
                                if (!ipm.IsNullOrEmpty() & addUserDetails && intelliParams != null && intelliParams.Count > 1 &&
                                    IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reports[0]))
                                    mergedPersistentModel = IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reports[0]];
                            }
                        }
                    }

                    //In case if  intermediatemodel demand cannot be met (filter or manualRunReport)
                    if (ipm.IsNullOrEmpty() && (usageInfo == null || !usageInfo.Contains("default")))
                    {
                        //check whether ipm matches with new reportRules
                        var tempIpm = IntermediateViewTrackerCache.GetIntermediatePersistentModel(reports, allReportRules, addUserDetails, delegationRuleUpdated, scopeDataStr: scopeDataStr);
                        // A cached match is accepted only if it is not some report's default view,
                        // so a filtered request does not take over a default model.
                        if (tempIpm != null && !IntermediateViewTrackerCache.intermediateViewNames.ContainsValue(tempIpm))
                            ipm = tempIpm;
                    }
                    //There may be a issue here when a user - 1(or a schedule) uses filter for creating ipm(having different name) , here ipm with filter name will be treated as the current ipm, so intermediategenerator will continue with new filter ipm without updatingivt
                    if (ipm.IsNullOrEmpty() || ReportConfigCache.GetPersistentModelTypeForFullName(ipm, false) == null)
                    {
                        // A view is created when no name was found or its type is not loaded.
                        // Passing the old name recreates under that name, and the ready flag is
                        // cleared first.
                        DynamicTableMetaDataInfo.RemoveReadyToUseCache(ipm);
                        ipm = CreateIntermediateView(reports, allReportRules, usageInfo, ipm);
                        //Case where create view has failed. so not sync needed with primary node
                        if (!ipm.IsNullOrEmpty())
                        {
                            // making a lock to synchronize the column merging part.
                            lock (LockUtil.GetLockObject("columnMergingCorePartLockKey"))
                            {
                                // The global lock serializes compilation and registration across
                                // all reports. The order is fixed: compile the class, record
                                // source separation, then AddToPersistentModelCache, which needs
                                // the compiled type.
                                var commonPartCondition = Restrictions.Conjunction()
                                .Add(Restrictions.Like("persistentModel", ipm));
                                var dt = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(commonPartCondition);
                                //create new class With a new assembly.
                                PersistentModelSourceGenerator generatorIpm = new(dt.viewInfo);
                                CompilerHelper compilerHelperIpm = new();
                                compilerHelperIpm.Compile(dt.viewInfo.GetLatestAssemblyName(), generatorIpm.GenerateCurrentSourceCode());
                                //to persist changes in the persistentModelRelationCache table
                                PersistentModelRelationCache.AddShowSourceSeparationForPersistentModel(dt.persistentModel, dt.viewInfo.showSourceSeparation);
                                AddToPersistentModelCache(dt.persistentModel, CompilerHelper.GetBaseClassType(dt.persistentModel));
                            }
                        }

                    }
                    else
                    {
                        // The type exists but its database view is gone, so the view is rebuilt
                        // under the same name without recompiling.
                        if (!ipm.IsNullOrEmpty() && DBService.CheckViewExists(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelTypeForFullName(ipm))).Equals(false)){
                            RecreateViewOfIntermediatePersistentModel(ipm);
                        }
                    }
                    //inserting ipm user details in cache only when default:username is not specified
                    if (!ipm.IsNullOrEmpty() && IntermediateViewTrackerCache.intermediateViewNames.NotContainsKey(reports[0]))
                    {
                        //insert new usage info
                        IntermediateViewTrackerCache.InsertUsageInfo(ipm, usageInfo);
                        // The first model resolved for a report becomes its default mapping. The
                        // constraint map is recomputed because it was null for an untracked
                        // report, and the whole map is published.
                        IntermediateViewTrackerCache.intermediateViewNames.Add(reports[0], ipm);
                        //Adding ipm Names to sync between hosts 
                        intelliParams = LocalUtil.PredictIntelligentComparissionConstraint(IntermediateViewTrackerCache.intermediateViewNames[reportInfo.reportId],
                            Constants.UserDetails, null, false);
                        CacheManager.Put("IntermediatePersistentModel", IntermediateViewTrackerCache.intermediateViewNames, true);
                    }
                    // Merging happens only when the caller asked for user details and the view is
                    // joinable.
                    if ((intelliParams != null && intelliParams.Count > 1) && addUserDetails)
                    {
                        // A previously mapped merged model is reused if its type is loaded.
                        // Otherwise MergePersistentModel runs; the fixed name DynamicClass{id}D is
                        // used only when merging the report's default view and no merged mapping
                        // exists yet.
                        mergedPersistentModel = (mergedPersistentModel.IsNullOrEmpty()
                            || ReportConfigCache.GetPersistentModelTypeForFullName(mergedPersistentModel) == null) ?
                         DynamicPersistentModelHelper.MergePersistentModel([ipm, Constants.UserDetails], reports.ElementAt(0), allReportRules, false,
                        (ipm.Equals(IntermediateViewTrackerCache.intermediateViewNames[reports[0]]) && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.NotContainsKey(reports[0])) ? Constants.DynamicClassesNamespace + ".DynamicClass" + reportInfo.reportId.ToString() + "D" : null) : mergedPersistentModel;
                        if (!mergedPersistentModel.IsNullOrEmpty())
                        {
                            if (!DBService.CheckViewExists(
                                PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelTypeForFullName(mergedPersistentModel))))
                                DynamicPersistentModelHelper.RecreateViewOfMergePersistentModel(mergedPersistentModel);

                            // Only a merged model built on the default view is recorded as the
                            // report's merged mapping, with a usage link from "ipm:<default
                            // name>".
                            if (IntermediateViewTrackerCache.intermediateViewNames[reports[0]].Equals(ipm) && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.NotContainsKey(reports[0]))
                            {
                                DynamicPersistentModelUsageTracker.updateUsageInfo("ipm:" + IntermediateViewTrackerCache.intermediateViewNames[reportInfo.reportId], [mergedPersistentModel]);
                                IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.Add(reports[0], mergedPersistentModel);
                                CacheManager.Put("MergedPersistentModelsForGroupByReports", IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports, true);
                            }
                            return mergedPersistentModel;
                        }
                    }
                }
                return ipm;
            }
            catch (Exception exe)
            {
                // Marks the model not ready before returning null. ipm may still be null if the
                // failure came early.
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(ipm, false);
                Log.Exception(exe);
                return null;
            }
        }
        /// <summary>
        /// Rebuilds an existing view under its current name, using the tracked reports and either
        /// the given rules or the stored ones, and keeps the first usage entry as "key:value".
        /// Returns null when metadata or tracker is missing or creation fails. It locks on the
        /// model name, so it serializes with IsLocked and
        /// CommonComputationPartForIntermediatePersistentModel callers holding that key; a thread
        /// that already holds it re-enters.
        /// </summary>
        public static string RecreateViewOfIntermediatePersistentModel(string intermediatePersistentModelName,
            List<ReportRule> allReportRule = null, string scopeDataStr = null, bool allowRebuild = false)
        {
            var commonPartCondition = Restrictions.Conjunction()
                    .Add(Restrictions.Eq("persistentModel", intermediatePersistentModelName));
            DynamicTableMetaDataInfo intermediatePersistentModelMetaData = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(commonPartCondition);
            IntermediateViewTracker intermediateViewInfo = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(intermediatePersistentModelName);
            if (intermediatePersistentModelMetaData == null || intermediateViewInfo == null)
                return null;
            // Stored rules are used only when the caller passes none.
            allReportRule = allReportRule ?? intermediateViewInfo ?.allReportRule.DeserializeFromJson<List<ReportRule>>();
            var usageInfo = intermediatePersistentModelMetaData.usageInfo != null && intermediatePersistentModelMetaData.usageInfo.Count > 0 ? intermediatePersistentModelMetaData.usageInfo.First().Key + ":" + intermediatePersistentModelMetaData.usageInfo.First().Value.First() : null;
            string persistentModel = null;
            lock (LockUtil.GetLockObject(intermediatePersistentModelName))
            {
                try
                {
                    persistentModel = CreateIntermediateView(intermediateViewInfo.reports, allReportRule, usageInfo, intermediatePersistentModelName, scopeDataStr:scopeDataStr);
                    //In case of fk mismatch handling (it fails when certain table is recreated)
                    if (allowRebuild && persistentModel.IsNullOrEmpty() && DBService.CheckViewExists(intermediatePersistentModelMetaData.viewInfo.tableName))
                    {
                        DBService.RebuildViewsOnTable([intermediatePersistentModelMetaData.viewInfo.tableName], ()=>{ 
                            if(DBService.CheckViewExists(intermediatePersistentModelMetaData.viewInfo.tableName))
                                DBService.DropView(intermediatePersistentModelMetaData.viewInfo.tableName);
                            persistentModel = CreateIntermediateView(intermediateViewInfo.reports, allReportRule, usageInfo, intermediatePersistentModelName, scopeDataStr: scopeDataStr);
                        });
                    }
                }
                catch (Exception exe)
                {
                    Log.Exception(exe);
                }
            }
            // Usage info is re-registered only after a successful rebuild.
            if (!persistentModel.IsNullOrEmpty() )
            {
                IntermediateViewTrackerCache.InsertUsageInfo(intermediatePersistentModelName,
                    usageInfo);
            }
            return persistentModel;
        }
        public static List<object> SplitStringToListOfObject(string str)
        {

            // "a,b" gives ["a", "b"], "a" gives ["a"], and null or empty gives an empty list.
            // Parts are not trimmed, so "a, b" gives ["a", " b"].
            List<object> valueList = [];
            if (str.IsNullOrEmpty())
                return valueList;
            if (str.Contains(","))
                valueList.AddMany(str.Split(','));// for handling query "IN" and "NOT_IN" multiple filters - it will give output as [v1, v1] 
            else
                valueList = [str];// it will give output as [v1]

            return valueList;
        }
        public static string CreateIntermediateView(List<int> reports, List<ReportRule> allReportRule = null,
            string usageInfo = null, string intermediatePersistentModelName = null, bool updateViewInfo = true, string scopeDataStr = null)
        {
            // The group-by and aggregate columns are changed below on the object returned by
            // Clone, not on the instance held by ReportConfigCache.
            ReportConfig reportConfig = ReportConfigCache.Get(reports[0]).Clone();
            //creation of default filter pm;
            if (IntermediateViewTrackerCache.intermediateViewNames.NotContainsKey(reportConfig.reportId) &&
                (usageInfo == null || !usageInfo.Contains("default")))
            {
                // A report without a default view gets one first, unless this call is itself a
                // default creation. The nested GenerateIntermediatePersistentModel call passes
                // "default", which calls back here; because "default" contains "default", the
                // recursion stops at one level. The lock is keyed by report id, like IsLocked's
                // first cases.
                lock (LockUtil.GetLockObject(reports.FirstOrDefault().ToString()))
                {
                    GenerateIntermediatePersistentModel(reports, usageInfo: "default", addUserDetails: true);
                }
            }

            string persistentModelName = ReportConfigCache.GetPersistentModel(reports[0]);
            Type persistentModelType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName);
            string basePersistentModelTableName = LocalUtil.GetProxyTableName(persistentModelType);
            // Usage info without a colon is discarded, so the bare "default" marker becomes null
            // while "default:[42]" is kept.
            usageInfo = (usageInfo == null || usageInfo.Contains(":")) ? usageInfo : null;
            // With no name given but usage info present, the view registered for that usage is
            // reused by name.
            intermediatePersistentModelName = (intermediatePersistentModelName.IsNullOrEmpty() && usageInfo != null) ?
                IntermediateViewTrackerCache.GetIntermediatePersistentModel(usageInfo, reports.First()) : intermediatePersistentModelName;

            string tableName;

            if (!intermediatePersistentModelName.IsNullOrEmpty())
            {
                var commonPartCondition = Restrictions.Conjunction()
                    .Add(Restrictions.Like("persistentModel", intermediatePersistentModelName));
                DynamicTableMetaDataInfo dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(commonPartCondition);

                // An existing model reuses its recorded table name. Otherwise the name is derived
                // from the class part of the model name.
                if (dynamicTableMetaDataInfo != null)
                    tableName = dynamicTableMetaDataInfo.viewInfo.tableName;
                else
                    tableName = StringUtil.CamelCaseToUnderscroreCase(
                    PersistentModelInfo.GetClassNameFromPersistentModelFullName(intermediatePersistentModelName));
            }
            else
            {
                // A report without a default view gets IntermediateView{id}D, for example
                // IntermediateView42D for report 42. Later views get a sequence number. Usage info
                // is dropped for new names.
                intermediatePersistentModelName = IntermediateViewTrackerCache.intermediateViewNames.NotContainsKey(reportConfig.reportId) ? "IntermediateView" + reports.First().ToString() + "D" : "IntermediateView" + SequenceIdGenerator.GetNextInt<IntermediateViewTracker>().ToString();

                tableName = StringUtil.CamelCaseToUnderscroreCase(
                     intermediatePersistentModelName);
                intermediatePersistentModelName = Constants.DynamicClassesNamespace + "." + intermediatePersistentModelName;
                usageInfo = null;
            }
            List<string> normalProperties = [];//if it is Ispm type - if this is not added, it will result invalid column when using view for merging
            List<string> idProperties = [];
            ScopeData scopeData = DynamicScopeManager.ParseScopeString(scopeDataStr) ?? DelegationContext.GetCurrentContext().scopeData;    
            // True only when the report already has a default view, this call builds a different
            // one, and the scope is missing or advanced. Such a view aggregates over the
            // delegation column instead of grouping by it.
            bool isUserDelegated = IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reports.First()) ?
                !IntermediateViewTrackerCache.intermediateViewNames[reports.First()].Equals(intermediatePersistentModelName, StringComparison.OrdinalIgnoreCase) && (scopeData == null || scopeData.filter.condition == (int)ReportConstants.LogicalCondition.AdvancedFilter) : false;

            // Rules with id 0 and the scope's own filter rule are excluded from the criteria. The
            // scope rule is added back to the stored rules after creation.
            if (allReportRule != null && allReportRule.Count > 0)
                allReportRule = allReportRule.Where(reportRule => reportRule.id != 0 && (scopeData == null || reportRule.id != scopeData.filter.id)).ToList();
            try
            {
                using (var session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria(persistentModelType);
                    ProjectionList projectionList = null;
                    //if it is not null then set projection to create view based on group by condition
                    PropertyDescriptorCollection propertyDescriptors = PropertyDescriptorCollectionCache.Get(persistentModelType);
                    if (reportConfig.groupBy != null && reportConfig.groupBy.Count > 0)
                    {
                        //Prepare Attribute list that will be returned
                        foreach (string groupBy in reportConfig.groupBy)
                        {
                            string columnName = groupBy;
                            if (groupBy.Contains(":"))
                            {
                                var attr = columnName.Split(':');
                                columnName = attr[0];
                            }
                            // Group-by columns become the view's id properties, with any colon
                            // suffix removed.
                            idProperties.Add(columnName);
                        }
                        //default column to retrive user specific data.
                        var delegationControlColumn = GlobalAttributeReference.Get(persistentModelType
                            , AppSettings.DelegationControlNameForTenant(persistentModelType));
                        //In case user based report without any change for templating.
                        reportConfig.aggreagateColumns = [];
                        // The clone's aggregate columns are emptied first and rebuilt from the
                        // reports' configs. The delegation column, when not already grouped, is
                        // aggregated with max for delegated views, or added to the group-by
                        // otherwise so that rows are not mixed across delegation values. Either
                        // way it is an id property.
                        if (delegationControlColumn != null && !reportConfig.groupBy.Contains(delegationControlColumn.attributeName))
                        {
                            if (isUserDelegated)
                            {
                                if (reportConfig.aggreagateColumns.NotContainsKey(delegationControlColumn.attributeName))
                                    reportConfig.aggreagateColumns.Add(delegationControlColumn.attributeName, "max," + delegationControlColumn.attributeName);
                            }
                            else
                            {
                                //recent filter and content already updated - Adding column to groupby - to avoid polluted results
                                reportConfig.groupBy.Add(delegationControlColumn.attributeName);
                            }
                            idProperties.Add(delegationControlColumn.attributeName);
                        }

                        //we should not include aggregate columns from common reports
                        foreach (var report in reports)
                        {
                            ReportConfig rc = ReportConfigCache.Get(report);
                            if (rc.aggreagateColumns != null && rc.aggreagateColumns.Count > 0)
                            {
                                foreach (var key in rc.aggreagateColumns.Keys)
                                {
                                    if (reportConfig.aggreagateColumns.NotContainsKey(key))
                                        reportConfig.aggreagateColumns.Add(key, rc.aggreagateColumns[key]);
                                    //this is to add backend columns to aggregate columns
                                    var backColumnName = rc.aggreagateColumns[key].Contains(",") ? rc.aggreagateColumns[key].Split(',')[1] : null;
                                    backColumnName =  backColumnName ??  key;
                                    if (!normalProperties.Contains(backColumnName))
                                        normalProperties.Add(backColumnName);

                                }
                            }
                        }

                        // The projection comes from the modified clone, so it includes the
                        // delegation column changes made above.
                        projectionList = ReportHelper.GetProjectionList(reportConfig, null);
                        if (projectionList != null)
                            criteria.SetProjection(projectionList).SetResultTransformer(Transformers.AliasToBean(persistentModelType));
                    }
                    // With no rules given, the config's default easy filters are applied, minus
                    // group-by columns.
                    if (allReportRule == null)
                    {
                        allReportRule = [];
                        if (reportConfig.queryParams != null && reportConfig.queryParams.ContainsKey("easyFilter"))
                        {
                            allReportRule.AddRange(GetReportRulesFromDefaultEasyFilters(reportConfig));
                            allReportRule = IntermediateViewTrackerCache.RemoveGroupByColumns(allReportRule, reportConfig, false);
                        }
                    }

                    // Passed by reflection to the generic ReportHelper.UpdateCriteria for the
                    // model type. The array order must match that method's parameters, with the
                    // final flags passed as false and true.
                    object[] parameters = [criteria, reportConfig, new ReportDetails(), allReportRule, false, true];
                    var method = typeof(ReportHelper).GetMethod("UpdateCriteria", BindingFlags.Static | BindingFlags.Public);
                    MethodInfo generic = method.MakeGenericMethod(persistentModelType);
                    generic.Invoke(null, parameters);// update the criteria;
                    // Partition and delegation restrictions are applied after the report rules,
                    // then the criteria is transformed before the view is created from it.
                    GenericUtil.InvokeGenericMethod(PartitionRecordManager.UpdatePartitionIdInCriteriaMethodInfo, persistentModelType, null, [criteria]);
                    DelegationRuleManager.UpdateDelegationRules(criteria, isUserDelegated);                     //rebuilding the criteria based on condition
                    criteria = ICriteriaTransFormer.getTranformedCriteria(criteria, true);

                    //this  extension is responsible of creating actual view
                    criteria.CreateView(tableName);
                }
                // When recording metadata, delegated views store the current scope filter, or an
                // empty rule, alongside the rules. This is what the comparisons in
                // CommonComputationPartForIntermediatePersistentModel expect.
                if (updateViewInfo)
                {
                    if(isUserDelegated && DelegationContext.GetCurrentContext().scopeData != null)
                        allReportRule.Add(DelegationContext.GetCurrentContext().scopeData.filter);
                    else if(isUserDelegated)
                        allReportRule.Add(new ReportRule());
                    GenerateViewInfoForGroupByReports(intermediatePersistentModelName, tableName, persistentModelName, normalProperties, idProperties, reports, allReportRule, usageInfo);
                }
                return intermediatePersistentModelName;
            }
            catch (Exception exe)
            {
                // On failure the model is marked not ready, the view table is dropped, and null is
                // returned. Callers treat null as a failed creation.
                Log.Exception(exe);
                Log.Error($"Failed to create intermediate view for report : {reports.ToJsonString()}, viewName: {tableName}, intermediatePersistentModelName: {intermediatePersistentModelName}");
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(intermediatePersistentModelName, false);
                DBService.DropView(tableName);
                return null;
            }
        }
        public static ProjectionList GetProjectionList(ReportConfig reportInfo)
        {
            // Without group-by there is no projection. After a failure the partly built list is
            // returned.
            if (reportInfo.groupBy == null)
                return null;
            ProjectionList projectionList = null;
            try
            {
                projectionList = Projections.ProjectionList();
                var attributeDictWithName = AttributesCache.GetAttributesesByNameMap(reportInfo.persistentModel);
                // Only report properties that exist in the model's attribute-name map are
                // projected, each aliased to its own name.
                foreach (PropertyDescriptor propertyDescriptor in reportInfo.propertyInfo)
                {
                    if (attributeDictWithName.ContainsKey(propertyDescriptor.Name))
                        projectionList.Add(Projections.Alias(Projections.Property(propertyDescriptor.Name), propertyDescriptor.Name));

                }
            }
            catch (Exception exe)
            {
                Log.Exception(exe);
            }
            return projectionList;
        }
        /// <summary>
        /// Used to create reportRules out of query filters to persist same format in Ivt usageInfo
        /// </summary>
        public static List<ReportRule> GetReportRulesFromDefaultEasyFilters(ReportConfig reportInfo)
        {
            // Turns the config's easyFilter query parameters into rules shaped like those stored
            // on trackers, so default-filter comparisons line up. queryParams must not be null.
            // Keys that are not report properties are skipped.
            List<ReportRule> allReportRule = null;
            allReportRule = [];
            Dictionary<string, object> query = reportInfo.queryParams.ContainsKey("easyFilter") ? (Dictionary<string, object>)reportInfo.queryParams["easyFilter"] : [];
            allReportRule ??= [];
            foreach (var q in query)
            {
                string colName = q.Key;
                var attribute = AttributesCache.GetAttributeInfo(reportInfo.reportId, colName, false); ;
                var col = reportInfo.propertyInfo[colName];
                if (col != null)
                {
                    var columnType = Nullable.GetUnderlyingType(col.PropertyType) ?? col.PropertyType;
                    ReportRule reportRule = new();
                    reportRule.id = attribute.attributeId;
                    // The condition starts from the attribute's data type. A comma-separated value
                    // or one of the listed enum, data-source, tenant or boolean input types
                    // switches it to AdvancedFilter.
                    reportRule.condition = (int)ReportRule.GetEqualConditionByDataType(attribute, q.Value.ToString());
                    if ((q.Value.ToString().Contains(",") || attribute.inputType == "ps-enums" || attribute.inputType == "ps-ds" || attribute.inputType == "tenant-dropdown" || attribute.inputType == "boolean-button"))
                        reportRule.condition = (int)ReportConstants.LogicalCondition.AdvancedFilter;
                    // For In and NotIn, the value is stored as a JSON array: a single value is
                    // wrapped, so "x" is stored as ["x"]. Any other condition stores the plain
                    // string.
                    if (((ComparisonOperator)reportRule.condition).EqualsAnyOf(ComparisonOperator.In, ComparisonOperator.NotIn))
                    {
                        if (q.Value.ToJsonString().Contains(","))
                            reportRule.value = q.Value.ToJsonString();
                        else
                            reportRule.value = new object[] { q.Value }.ToJsonString();
                    }
                    else
                        reportRule.value = q.Value?.ToString();
                    reportRule.displayValue = "";
                    allReportRule.Add(reportRule);
                }
            }
            return allReportRule;
        }
    }
}
