/*
 * Keeps one summary row per scope and report, holding the current version, the latest added and
 * removed counts with their object links, how many objects the report now matches, and timestamps.
 * GetReportSummaryForScopeId loads a scope's existing rows keyed by report id. UpdateSummaryRow
 * takes one of those rows, or null, plus a ReportHistory, and then inserts or updates the row.
 * UpdateCommonChanges is shared by both paths and also writes currentCount and persistent back
 * onto the history. ReportSummaryMap maps the class to a table keyed by scopeId and reportId.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report
{
    public class ReportSummary
    {
        public virtual int scopeId { get; set; }
        public virtual int reportId { get; set; }
        public virtual int currentVersionId { get; set; }
        public virtual int currentCount { get; set; }
        public virtual string persistent { get; set; }
        public virtual DateTime lastModifiedTime { get; set; }
        public virtual DateTime trackingSince { get; set; }
        public virtual int addedCount { get; set; }
        public virtual List<Dictionary<string, object>> addedObjLink { get; set; }
        public virtual int removedCount { get; set; }
        public virtual List<Dictionary<string, object>> removedObjLink { get; set; }

        /// <summary>
        /// Two summaries are equal when scopeId and reportId match, the same pair that
        /// ReportSummaryMap uses as the composite id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ReportSummary)
            {
                var newObj = obj as ReportSummary;
                if (newObj.scopeId == this.scopeId && newObj.reportId == this.reportId)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            var ms = new List<object>
            {
                scopeId,
                reportId
            };
            // The hash comes from the joined key text, so scopeId 3 and reportId 12 hash "3|12",
            // which keeps it consistent with Equals.
            return string.Join("|", ms).GetHashCode();
        }

        /// <summary>
        /// Only rows for the given scope whose reportId is in the list are fetched, and the result
        /// is keyed by reportId; when nothing is found the dictionary is empty.
        /// </summary>
        public static Dictionary<int, ReportSummary> GetReportSummaryForScopeId(int scopeId, List<int> reportId)
        {
            var criterion = Restrictions.And(Restrictions.Eq("scopeId", scopeId), Restrictions.In("reportId", reportId));
            var tmpReportSummarys = DBService.FetchDatabaseItems<ReportSummary>(criterion)?.ToList();
            Dictionary<int, ReportSummary> reportDictionary = new Dictionary<int, ReportSummary>();
            if (!tmpReportSummarys.IsNullOrEmpty() && tmpReportSummarys.Count > 0)
            {
                foreach (var report in tmpReportSummarys)
                {
                    reportDictionary[report.reportId] = report;
                }
            }
            return reportDictionary;
        }
        public static void UpdateSummaryRow(ReportSummary reportSummary, ReportHistory reportHistory)
        {
            try
            {
                // A null row means no summary exists yet for this scope and report, so one is
                // built starting at version 1.
                if (reportSummary == null)
                {
                    reportSummary = new ReportSummary();
                    reportSummary.scopeId = reportHistory.scopeId;
                    reportSummary.reportId = reportHistory.reportId;
                    reportSummary.trackingSince = reportHistory.modifiedTime;
                    reportSummary.currentVersionId = 1;
                    UpdateCommonChanges(reportSummary, reportHistory);
                    // A new row is stored only when the history reports added or removed objects,
                    // so a first run with no changes persists nothing.
                    if (reportSummary.addedCount > 0 || reportSummary.removedCount > 0)
                        DBService.Insert(reportSummary);
                }
                else
                {
                    // The changes are applied before the version is bumped, so a row at version 1
                    // moves to 2 and the history is stamped with 2.
                    UpdateCommonChanges(reportSummary, reportHistory);
                    reportSummary.currentVersionId ++;  //这个currentVersion是从1开始.
                    reportHistory.versionId = reportSummary.currentVersionId;  //CurrentVersion=1 指的就是第一份记录.
                    DBService.Update(reportSummary, true);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one during the count query or the database write, is
                // logged and not rethrown, so callers cannot tell whether the row was saved.
                Log.Exception(ex);
            }
        }
        private static void UpdateCommonChanges(ReportSummary reportSummary, ReportHistory reportHistory)
        {
            // Counts and links are overwritten only when positive, so a history with zero added or
            // removed objects leaves the previous values on an existing row.
            if (reportHistory.addedCount > 0 )
            {
                reportSummary.addedCount = reportHistory.addedCount;
                reportSummary.addedObjLink = reportHistory.addedObjs;
            }
            if (reportHistory.removedCount > 0)
            {
                reportSummary.removedCount = reportHistory.removedCount;
                reportSummary.removedObjLink = reportHistory.removedObjs;
            }
            reportSummary.lastModifiedTime = reportHistory.modifiedTime;
            ReportConfig reportConfig = ReportConfigCache.Get(reportHistory.reportId);
            // The model's primary attribute at position 1 names the field used to restrict the
            // count to this scope.
            var pImproved = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetPrimaryAttributeByPosition(reportConfig.persistentModel,1);
            if (pImproved != null)
            {
                string scopeField = pImproved.attributeName;
                // For view models, the attribute is resolved to its source field before it is used
                // as a filter key.
                if (Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.CommonUtils.checkIsView(reportConfig.persistentModel))
                {
                    scopeField = ReportHistoryManager.GetAttributesSource(reportConfig.persistentModel, pImproved.attributeName);
                }
                // The configured filters are copied before the scope entry is set, so the cached
                // config's dictionary is left unchanged; any existing filter on the scope field is
                // replaced.
                var filters = new Dictionary<string, List<object>>(reportConfig.filters);
                filters[scopeField] = new List<object> { 0, reportHistory.scopeId };
                Type clsType = ReportConfigCache.GetPersistentModelType(reportConfig.persistentModel,true);
                var reportRules = CommonUtils.ConvertFitlersToReportRule(filters, reportConfig.persistentModel);
                var parameters = CommonUtils.convertReportRuleToICriterion(reportRules, clsType);
                List<object> currentCount = new List<object>();
                using (ISession session = DBService.GetSession(false))
                {
                    ICriteria criteria = session.CreateCriteria(clsType);
                    criteria = UpdateStatsInfo.CriteriaTranform(parameters, criteria);
                    // All matching objects are loaded and counted in memory, so the count is the
                    // length of this list.
                    currentCount = criteria.List<object>().ToList();
                }
                // When no primary attribute is found, both currentCount values keep their earlier
                // values.
                reportSummary.currentCount = currentCount.Count;
                reportHistory.currentCount = currentCount.Count;
            }
            // persistent is set on both objects whether or not the count ran.
            reportHistory.persistent = reportSummary.persistent = reportConfig.persistentModel;
        }
    }
    
    public class ReportSummaryMap : ClassMapping<ReportSummary>
    {
        /// <summary>
        /// The table name is "productcore_" followed by the class name converted by
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(ReportSummary));
        //scopeId, reportId, persistent, currentVersionId, count, lastModifiedtime, 
        //addedCount, added, removedCount, removed
        public ReportSummaryMap()
        {
            Table(tableName);
            
            ComposedId(id =>
            {
                id.Property(x => x.scopeId);
                id.Property(x => x.reportId);
            });
            Property(m => m.currentVersionId);
            Property(m => m.addedCount);
            // The link lists are stored as json columns through JsonType.
            Property(m => m.addedObjLink, map => { map.Type<JsonType<List<Dictionary<string, object>>>>(); map.Column(col => col.SqlType("json")); });
            Property(m => m.removedCount);
            Property(m => m.removedObjLink, map => { map.Type<JsonType<List<Dictionary<string, object>>>>(); map.Column(col => col.SqlType("json")); });
            Property(m => m.currentCount);
            Property(m => m.persistent);
            Property(m => m.lastModifiedTime);
            Property(m => m.trackingSince);
            
        }
    }
}
