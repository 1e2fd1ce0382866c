/*
 * Tracks which saved reports are affected by changes to tracked data and hands them to monitoring
 * for recomputation. LoadReportHistory fills the static reportsByFilter index. That index maps
 * each source persistent name and filter attribute to the ids of reports filtering on it, but only
 * for reports that pass CheckPersistentAttributeTracked. AddChangedAttributes looks a changed
 * attribute up in that index and adds the matching ids to the ReportHistoryManager registered for
 * the task in ChangeTrackPostCollection.reportHistory. ComputeReportModification then splits those
 * ids into plain-source and view reports and passes them to ReportMonitoringSource and
 * ReportMonitoringView.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using ISession = NHibernate.ISession;
using CommonUtils = Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils.CommonUtils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report
{
    public class ReportHistoryManager
    {
        /// <summary>
        /// Static index shared by all instances: source persistent full name, then filter attribute
        /// name exactly as written in the report config, then report ids. Only LoadReportHistory
        /// fills it, so AddChangedAttributes finds nothing before that has run.
        /// </summary>
        public static Dictionary<string, Dictionary<string, HashSet<int>>> reportsByFilter = new Dictionary<string, Dictionary<string, HashSet<int>>>();
        /// <summary>
        /// Report ids collected for one sync; the set drops repeats when the same report is hit by
        /// several changed attributes.
        /// </summary>
        public HashSet<int> modifiedReportIds;
        /// <summary>
        /// Sync context (scope and time window) passed on unchanged to the monitoring classes.
        /// </summary>
        public ChangeTrackSyncInfo changetrackSyncInfo;

        public ReportHistoryManager(ChangeTrackSyncInfo changeTrackSyncInfo)
        {
            changetrackSyncInfo = changeTrackSyncInfo;
            modifiedReportIds = new HashSet<int>();
        }

        /// <summary>
        /// Merges ids into modifiedReportIds; an id already present has no effect.
        /// </summary>
        public void AddModifiedReports(HashSet<int> modifiedReports)
        {
            foreach (var modifiedReport in modifiedReports)
            {
                modifiedReportIds.Add(modifiedReport);
            }
        }

        /// <summary>
        /// Plain reports share one source map and one id list, while each view gets its own map and
        /// id list keyed by view name. Within a map, each filter attribute is filed under the class
        /// it comes from: the report's class for plain reports, or the attribute's resolved source
        /// for views. Any exception stops the whole computation and is only logged, so neither
        /// monitor may run.
        /// </summary>
        public void ComputeReportModification()
        {
            try
            {
                Dictionary<string, HashSet<string>> reportsByFieldSource = new Dictionary<string, HashSet<string>>();
                Dictionary<string, Dictionary<string, HashSet<string>>> reportsByFieldSourceView = new Dictionary<string, Dictionary<string, HashSet<string>>>();

                Dictionary<string, List<int>> viewReportIds = new Dictionary<string, List<int>>();

                List<int> reportIds = new List<int>();

                foreach (var modifiedReport in modifiedReportIds)
                {
                    ReportConfig reportConfig = ReportConfigCache.Get(modifiedReport, 0L);
                    bool isview = CommonUtils.checkIsView(reportConfig.persistentModel);
                    // These default to the plain-source collections; the branch below swaps in the
                    // per-view ones, so the rest of the loop writes to whichever applies.
                    Dictionary<string, HashSet<string>> reportByModel = reportsByFieldSource;
                    List<int> reportModelIds = reportIds;
                    if (isview)
                    {
                        if (viewReportIds.NotContainsKey(reportConfig.persistentModel))
                        {
                            viewReportIds[reportConfig.persistentModel] = new List<int>();
                            reportsByFieldSourceView[reportConfig.persistentModel] = new Dictionary<string, HashSet<string>>();
                        }
                        reportByModel = reportsByFieldSourceView[reportConfig.persistentModel];
                        reportModelIds = viewReportIds[reportConfig.persistentModel];
                    }
                    foreach (var filter in reportConfig.filters)
                    {
                        string sourceName = reportConfig.classType.FullName;

                        if (isview)
                        {
                            sourceName = GetAttributesSource(reportConfig.persistentModel, filter.Key);
                        }
                        if (reportByModel.NotContainsKey(sourceName))
                            reportByModel[sourceName] = new HashSet<string>();

                        // Attribute names are lowercased here, unlike the keys stored in
                        // reportsByFilter.
                        reportByModel[sourceName].Add(filter.Key.ToLower());
                    }

                    reportModelIds.Add(modifiedReport);

                }


                // Plain-source reports are computed before view reports, and both calls run even
                // when their collections are empty.
                new ReportMonitoringSource(changetrackSyncInfo, reportIds).Compute(reportsByFieldSource);
                new ReportMonitoringView(changetrackSyncInfo, viewReportIds).Compute(reportsByFieldSourceView);

            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Only adds to reportsByFilter and never clears it; because the innermost sets are
        /// HashSets, a repeated call adds no duplicate ids. An exception from one report is logged
        /// and only that report is skipped, while the outer catch covers failure to read the cache
        /// itself.
        /// </summary>
        public static void LoadReportHistory()
        {

            try
            {
                foreach (var item in ReportConfigCache.reportsById[0L].Values)
                {
                    try
                    {
                        // Reports without filters cannot be matched to any changed attribute, so
                        // they are not indexed.
                        if (item.filters.IsNullOrEmpty())
                        {
                            continue;
                        }
                        string persistentName = item.persistentModel;
                        bool isView = CommonUtils.checkIsView(item.persistentModel);
                        // A report is left out entirely when any one of its filters fails the
                        // tracking check, not just that filter.
                        if (!CheckPersistentAttributeTracked(item, isView))
                        {
                            continue;
                        }
                        foreach (var filter in item.filters)
                        {
                            string att = filter.Key;
                            // For views each attribute maps back to the underlying class that
                            // supplies it, so one view report can be indexed under several source
                            // names.
                            if (isView)
                                persistentName = GetAttributesSource(item.persistentModel, att);
                            if (reportsByFilter.NotContainsKey(persistentName))
                                reportsByFilter[persistentName] = new Dictionary<string, HashSet<int>>();
                            if (reportsByFilter[persistentName].NotContainsKey(att))
                                reportsByFilter[persistentName][att] = new HashSet<int>();
                            reportsByFilter[persistentName][att].Add(item.reportId);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }


        /// <summary>
        /// Returns true only if, for a view, every table the view uses is tracked, and, for each
        /// filter, the source name is non-empty and tracked and the attribute is snapshot-tracked
        /// or a primary key attribute of that source. A report with no filters passes on the table
        /// check alone.
        /// </summary>
        public static bool CheckPersistentAttributeTracked(ReportConfig reportConfig, bool isView)
        {


            string persistentModelName = reportConfig.persistentModel;
            if (isView)
            {
                var includedTables = CommonUtils.getTablesUsedInView(persistentModelName);
                foreach (var includedTable in includedTables)
                {
                    if (!ChangeTrackPersistent.CheckPersistentIsTracked(includedTable))
                    {
                        return false;
                    }
                }
            }


            foreach (var filter in reportConfig.filters)
            {
                if (isView)
                    persistentModelName = GetAttributesSource(reportConfig.persistentModel, filter.Key);
                // Primary key names are fetched per filter because, for views, the source can
                // change from one attribute to the next.
                var primaryAttrList = persistentModelName.IsNullOrEmpty() ? null : AttributesCache.GetPrimaryKeyAttributeList(persistentModelName).Select(attribute => attribute.attributeName);

                // When the name is empty the first operand is already true, so the ||
                // short-circuits and the null primaryAttrList is never used.
                if (!(!persistentModelName.IsNullOrEmpty() && ChangeTrackPersistent.CheckPersistentIsTracked(persistentModelName)) ||
                    (!SnapshotConfig.CheckAttributeTracked(persistentModelName, filter.Key) && !primaryAttrList.Contains(filter.Key)))
                {
                    return false;
                }
            }

            return true;


        }


        /// <summary>
        /// Returns rows of the given mapped type for the sync's scope whose insert time lies in the
        /// half-open window [startDateTime, endDateTime) and whose attribute name is in
        /// attributeNames, newest snapshot time first. The scope column name comes from the
        /// change-track configuration of persistentModelName.
        /// </summary>
        public static List<object> GetSnapshotSummaryRows(string persistentModelName, ChangeTrackSyncInfo changetrackSyncInfo, HashSet<string> attributeNames, Type type)
        {
            string viewName = type.Name;
            string persistentScopeField = ChangeTrackPersistent.GetChangeTrackPersistents(persistentModelName).scopeName;

            var snapRestrictions = new Conjunction().Add(Restrictions.Eq(persistentScopeField, changetrackSyncInfo.scopeId))
                                                    .Add(Restrictions.Ge(SnapshotConfig.INSERT_TIME, changetrackSyncInfo.startDateTime))
                                                    .Add(Restrictions.Lt(SnapshotConfig.INSERT_TIME, changetrackSyncInfo.endDateTime))
                                                    .Add(Restrictions.In(SnapshotConfig.ATTRIBUTE_NAME, attributeNames.ToArray()));

            // The session is disposed once the query ends, and an empty list is returned when the
            // query yields null.
            using (ISession session = DBService.GetSession(false))
            {
                return session.CreateCriteria(type)
                          .Add(snapRestrictions)
                          .AddOrder(Order.Desc(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME))
                          .List<object>()
                          ?.ToList() ?? new List<object>();
            }



        }


        /// <summary>
        /// Resolves the view's type, then the class in it that supplies attributeName; returns null
        /// when DBService gives no source class.
        /// </summary>
        public static string GetAttributesSource(string viewName, string attributeName)
        {
            Type viewType = ReportConfigCache.GetPersistentModelType(viewName, true);
            Type attributeSource = DBService.GetSourceClassForAttributeInView(viewType, attributeName);
            return attributeSource?.FullName;
        }


        /// <summary>
        /// Reads each primary key attribute from the row by property name, ignoring case, and
        /// returns the values keyed by attribute name. Their string forms are also joined with "_"
        /// into identifiersValue; for example, Id 5 and Region "EU" give "5_EU". On an exception
        /// the entries read so far are returned and the error is logged.
        /// </summary>
        public static Dictionary<string, object> GetIdentifiersValue(object databaseTableExistingRow, Type type, List<Attributes> primaryAttributes, out string identifiersValue)
        {
            identifiersValue = "";
            var identifiers = new Dictionary<string, object>();
            try
            {
                var properties = PropertyDescriptorCollectionCache.Get(type);
                foreach (var attribute in primaryAttributes)
                {
                    var attributeName = attribute.attributeName;

                    var property = properties?.Find(attributeName, true);
                    // The separator is added only once the string is non-empty, so a null or empty
                    // first value adds none: values null then 7 give "7", while 5 then null give
                    // "5_".
                    if (identifiersValue != "")
                        identifiersValue += "_";
                    var val = property.GetValue(databaseTableExistingRow);
                    identifiersValue += val?.ToString();
                    identifiers[attributeName] = val;

                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }

            return identifiers;
        }

        /// <summary>
        /// Does nothing unless the attribute is indexed in reportsByFilter and a manager is
        /// registered for taskId. Lookup uses the exact, case-sensitive attribute string, as stored
        /// by LoadReportHistory.
        /// </summary>
        public static void AddChangedAttributes(string persistent, string attributeName, string taskId)
        {
            if (reportsByFilter.NotContainsKey(persistent) || reportsByFilter[persistent].NotContainsKey(attributeName))
                return;

            if (ChangeTrackPostCollection.reportHistory.ContainsKey(taskId))
                ChangeTrackPostCollection.reportHistory[taskId].AddModifiedReports(reportsByFilter[persistent][attributeName]);

        }

    }
}
