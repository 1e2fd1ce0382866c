/*
 * Tracks, for one change-tracking sync window, which objects enter or leave each configured
 * report. Compute first calls UpdateObjectRows, which reads attribute-history snapshot rows for
 * the changed attributes and records which object ids changed per persistent model and attribute.
 * From each object-summary snapshot table it also loads the rows inserted inside the window and
 * each object's latest row from before it. Compute then gathers, per report, the time-ordered rows
 * of ids whose changed attributes match the report's filters. ComputeForObj replays them against
 * the filter rules and logs add and remove transitions into a ReportHistory. The three
 * dictionaries are instance state shared across these steps and kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.Persistence;
using ZalmeVan.Essentials.Core;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Util;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report;

public class ReportMonitoringSource
{
    /// <summary>
    /// Object-summary table name, then object id, then the row's last modification date, mapping to
    /// the snapshot row; refilled per table by UpdateObjectRows and read by Compute.
    /// </summary>
    public Dictionary<string, Dictionary<string, Dictionary<DateTime, object>>> objectRows;
    /// <summary>
    /// Persistent model name (the SourcePersistent of snapshot rows), then attribute name, mapping
    /// to the ids of objects whose attribute changed; an id appears once per list, and entries are
    /// only added, never cleared.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<string>>> persistentToAttribute;
    /// <summary>
    /// Table key, then object id, mapping to that object's highest-VersionId row inserted before
    /// the sync window started; ComputeForObj uses it as the starting state.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> previousObjects;
    public List<int> reportToCompute;
    /// <summary>
    /// Supplies scopeId and the startDateTime/endDateTime bounds used for the queries and the
    /// history rows.
    /// </summary>
    public ChangeManagementService.ChangeTrackSyncInfo changeTrackSyncInfo;

    public ReportMonitoringSource(ChangeManagementService.ChangeTrackSyncInfo changeTrackSyncInfo,
        List<int> reportsToCompute)
    {
        this.changeTrackSyncInfo = changeTrackSyncInfo;
        objectRows = new Dictionary<string, Dictionary<string, Dictionary<DateTime, object>>>();
        previousObjects = new Dictionary<string, Dictionary<string, object>>();
        persistentToAttribute = new Dictionary<string, Dictionary<string, List<string>>>();
        reportToCompute = reportsToCompute;
    }

    /// <summary>
    /// changedAttr maps a persistent model name to the names of its changed attributes.
    /// UpdateObjectRows must run first because it fills the state read below. Each report runs in
    /// its own try, so a failing report is logged and the rest still run.
    /// </summary>
    public void Compute(Dictionary<string, HashSet<string>> changedAttr)
    {
        UpdateObjectRows(changedAttr);
        var reportSummary = ReportSummary.GetReportSummaryForScopeId(changeTrackSyncInfo.scopeId, reportToCompute);

        foreach (int reportId in reportToCompute)
            try
            {
                var reportConfig = ReportConfigCache.Get(reportId);
                var type = ReportConfigCache.GetPersistentModelType(reportConfig.persistentModel);
                var persistentTableName = reportConfig.persistentModel;
                var persistentModelName = type.FullName;
                ReportSummary summary = null;
                // summary stays null when the scope has no summary for this report, and is passed
                // on as null.
                if (reportSummary.ContainsKey(reportId)) summary = reportSummary[reportId];
                var auditDataModule =
                    ChangeTrackPersistent.GetAuditDataModuleForPersistent(persistentModelName);
                var snapTableName = SnapshotConfig.GetSnapshotTableName(persistentModelName,
                    SnapshotTable.ObjectSummary);
                var snapModelType = ReportConfigCache.GetPersistentModelType(snapTableName);

                // Reports whose persistent model had no changed attribute in this window are
                // skipped entirely.
                if (persistentToAttribute.ContainsKey(persistentModelName))
                {
                    var attributes = new List<string>();
                    // Filter keys are lowercased, and the dictionary lookups below compare them
                    // exactly against the recorded attribute names.
                    reportConfig.filters.Keys.ForEach(key => attributes.Add(key.ToLower()));

                    var obj = new Dictionary<string, Dictionary<DateTime, object>>();
                    // Only ids whose changed attribute is one of the report's filter attributes
                    // are gathered; an id that changed several filtered attributes is written to
                    // obj again with the same rows.
                    foreach (string attr in attributes)
                        if (persistentToAttribute.ContainsKey(persistentModelName) &&
                            persistentToAttribute[persistentModelName].ContainsKey(attr))
                            foreach (string id in persistentToAttribute[persistentModelName][attr])
                                if (objectRows.ContainsKey(snapTableName) &&
                                    objectRows[snapTableName].ContainsKey(id))
                                    obj[id] = objectRows[snapTableName][id].OrderBy(i => i.Key)
                                        .ToDictionary(i => i.Key, i => i.Value);

                    ComputeForObj(summary, reportConfig, obj, snapModelType);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
    }

    /// <summary>
    /// Replays each object's rows against the report's filter rules, starting from its pre-window
    /// state, and records each switch between satisfying and not satisfying. The objectRows
    /// parameter hides the field of the same name.
    /// </summary>
    public void ComputeForObj(ReportSummary reportSummary, ReportConfig reportConfig,
        Dictionary<string, Dictionary<DateTime, object>>
            objectRows, Type type)
    {
        try
        {
            var reportRules = CommonUtils.ConvertFitlersToReportRule(reportConfig.filters, type.FullName);
            // A fresh ReportHistory is built on every call and is saved only if something was
            // added or removed.
            var reportHistory = new ReportHistory(changeTrackSyncInfo.scopeId, reportConfig.reportId);

            var idToObjKeyDict = new Dictionary<string, Dictionary<string, object>>();
            var previousObj = new Dictionary<string, object>();

            // previousObjects is looked up by the type's short name here; with no entry, every
            // object starts as not satisfying.
            if (previousObjects.ContainsKey(type.Name))
                previousObj = previousObjects[type.Name];

            foreach (var kvp in objectRows)
            {
                string id = kvp.Key;
                object lastObj = null;
                if (previousObj.ContainsKey(id))
                    lastObj = previousObj[id];

                var curObj = new Dictionary<string, object>();
                // Compute builds each inner dictionary in ascending time order, and this loop
                // relies on that order to see states chronologically.
                foreach (var dateTimeObjKvp in kvp.Value)
                    try
                    {
                        // A failing row is logged and lastObj keeps the last row processed fully,
                        // so the next row is compared against that one.
                        bool previousState = false;
                        if (lastObj != null)
                            previousState = ReportRule.Satisfies(reportRules, lastObj);
                        bool curState = ReportRule.Satisfies(reportRules, dateTimeObjKvp.Value);

                        // Example: no earlier row, then rows at t1 satisfying, t2 not, t3 not: t1
                        // adds the object, t2 removes it, t3 changes nothing.
                        if (previousState != curState)
                        {
                            // Identifier values are resolved once per id, from the first row
                            // causing a transition, and reused for its later transitions.
                            if (idToObjKeyDict.NotContainsKey(id))
                            {
                                var primAttr =
                                    AttributesCache.GetPrimaryKeyAttributeList(reportConfig.persistentModel);
                                string primId;
                                idToObjKeyDict[id] = ReportHistoryManager.GetIdentifiersValue(
                                    dateTimeObjKvp.Value, type, primAttr, out primId);
                            }

                            if (idToObjKeyDict.ContainsKey(id))
                            {
                                if (previousState && !curState)
                                    reportHistory.RemovedObjFromReport(
                                        idToObjKeyDict[id]);
                                else if (!previousState && curState)
                                    reportHistory.AddObjToReport(
                                        idToObjKeyDict[id]);
                            }
                        }

                        lastObj = dateTimeObjKvp.Value;
                    }
                    catch(Exception e)
                    {
                        Log.Exception(e);
                    }
            }

            // The history is stamped with the start of the sync window, and the summary row is
            // updated even when nothing changed.
            reportHistory.modifiedTime = changeTrackSyncInfo.startDateTime;
            ReportSummary.UpdateSummaryRow(reportSummary, reportHistory);

            if (reportHistory.addedCount > 0 || reportHistory.removedCount > 0)
                DBService.Insert(reportHistory);
        }
        catch(Exception e)
        {
            Log.Exception(e);
        }
    }

    /// <summary>
    /// Fills persistentToAttribute, objectRows and previousObjects for the changed attributes; a
    /// failure for one persistent model is logged and the others still run.
    /// </summary>
    private void UpdateObjectRows(Dictionary<string, HashSet<string>> changedAttr)
    {
        // One criterion per object-summary table; if two persistent models resolve to the same
        // table, the later one overwrites the earlier.
        var rawSqlExpressionDict = new Dictionary<string, AbstractCriterion>();

        foreach (var valKvp in changedAttr)
            try
            {
                var snapTableName = SnapshotConfig.GetSnapshotTableName(valKvp.Key,
                    SnapshotTable.AttributeHistory);
                var snapModelType = ReportConfigCache.GetPersistentModelType(snapTableName);
                var filteredSnapObjs =
                    ReportHistoryManager.GetSnapshotSummaryRows(valKvp.Key, changeTrackSyncInfo, valKvp.Value,
                        snapModelType);

                if (filteredSnapObjs.Count > 0)
                {
                    // Dropping VersionId and the attribute name leaves the attributes that
                    // identify the object itself, the same across its versions and attributes.
                    var primAttrToRemove = new List<string> {SnapshotConfig.VERSION_ID, SnapshotConfig.ATTRIBUTE_NAME};
                    var primAttr = SnapshotConfig.GetPrimaryAttributes(snapModelType.FullName)
                        .Where(item => !primAttrToRemove.Contains(item.attributeName)).ToList();

                    string objSummaryTable =
                        SnapshotConfig.GetSnapshotTableBySnapshot(snapModelType.FullName,
                            SnapshotTable.ObjectSummary);
                    // Column name mapping to every value seen for it; GenerateRawSqlQuery turns
                    // these sets into one criterion for the table.
                    var propAttToPersistentIdsDict = new Dictionary<string, HashSet<object>>();

                    foreach (dynamic item in filteredSnapObjs)
                    {
                        string attrName = item.attributeName;
                        string targetPersistent = item.SourcePersistent;
                        Dictionary<string, object> identiferToVal =
                            ReportHistoryManager.GetIdentifiersValue(item, snapModelType, primAttr, out string id);

                        if (persistentToAttribute.NotContainsKey(targetPersistent))
                            persistentToAttribute[targetPersistent] = new Dictionary<string, List<string>>();

                        if (persistentToAttribute[targetPersistent].NotContainsKey(attrName))
                            persistentToAttribute[targetPersistent][attrName] = new List<string>();

                        // Identifier values are collected only the first time an id is seen for
                        // this persistent model and attribute.
                        if (!persistentToAttribute[targetPersistent][attrName].Contains(id))
                        {
                            persistentToAttribute[targetPersistent][attrName].Add(id);

                            foreach (var item2 in identiferToVal)
                            {
                                if (propAttToPersistentIdsDict.NotContainsKey(item2.Key))
                                    propAttToPersistentIdsDict[item2.Key] = new HashSet<object>();

                                propAttToPersistentIdsDict[item2.Key].Add(item2.Value);
                            }
                        }
                    }

                    if (propAttToPersistentIdsDict.Count > 0)
                        rawSqlExpressionDict[objSummaryTable] =
                            ChangeTrackPuRule.GenerateRawSqlQuery(propAttToPersistentIdsDict);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

        foreach (var kvp in rawSqlExpressionDict)
        {
            string objSummaryTable = kvp.Key;
            var objModelType = ReportConfigCache.GetPersistentModelType(objSummaryTable);
            var criteria = kvp.Value;
            var allRows = new List<object>();
            var prevRows = new List<object>();

            using (var session = DBService.GetSession())
            {
                var crit = session.CreateCriteria(objModelType);
                crit.Add(criteria);
                // The window is half-open: rows inserted at startDateTime are included, rows at
                // endDateTime are not.
                crit.Add(Restrictions.Ge(SnapshotConfig.INSERT_TIME, changeTrackSyncInfo.startDateTime));
                crit.Add(Restrictions.Lt(SnapshotConfig.INSERT_TIME, changeTrackSyncInfo.endDateTime));
                crit.AddOrder(Order.Asc(SnapshotConfig.VERSION_ID));
                allRows = crit.List<object>()?.ToList();

                var prevObjs = session.CreateCriteria(objModelType);
                prevObjs.Add(criteria);
                // Rows from before the window give each object's state at its start; their order
                // does not matter because the highest VersionId is picked below.
                prevObjs.Add(Restrictions.Lt(SnapshotConfig.INSERT_TIME, changeTrackSyncInfo.startDateTime));
                prevRows = prevObjs.List<object>()?.ToList();
            }

            // VersionId is excluded so all versions of an object produce the same id string.
            var primKeys =
                AttributesCache.GetPrimaryKeyAttributeList(objModelType.FullName).Where(attr =>
                    attr.attributeName != SnapshotConfig.VERSION_ID).ToList();
            var propInfo = PropertyDescriptorCollectionCache.Get(objModelType);
            var versionIdInfo = propInfo.Find(SnapshotConfig.VERSION_ID, false);


            if (allRows != null)
            {
                // The table's entry is replaced, so rows loaded for this table by an earlier call
                // are dropped.
                objectRows[objSummaryTable] = new Dictionary<string, Dictionary<DateTime, object>>();
                foreach (var obj in allRows)
                {
                    string id = ChangeTrackMetaInfo.GetIdentifiersValue(obj, primKeys);
                    if (objectRows[objSummaryTable].NotContainsKey(id))
                        objectRows[objSummaryTable][id] = new Dictionary<DateTime, object>();

                    int versionId = int.Parse(versionIdInfo.GetValue(obj).ToString());
                    var insertTime = (DateTime) propInfo.Find(SnapshotObject.LastModificationDate, false)
                        .GetValue(obj);
                    // Rows with the same modification date overwrite each other, and the one later
                    // in VersionId order wins.
                    objectRows[objSummaryTable][id][insertTime] = obj;
                }
            }

            if (prevRows != null)
            {
                previousObjects[objSummaryTable] = new Dictionary<string, object>();
                var idToVersionId = new Dictionary<string, int>();

                foreach (dynamic obj in prevRows)
                {
                    string id = ChangeTrackMetaInfo.GetIdentifiersValue(obj, primKeys);
                    if (previousObjects[objSummaryTable].NotContainsKey(id))
                        previousObjects[objSummaryTable][id] = new Dictionary<int, object>();

                    int versionId = obj.VersionId;
                    // Example: rows with VersionId 3, 7 and 5 for one id leave the row with
                    // VersionId 7.
                    if (idToVersionId.NotContainsKey(id) || idToVersionId[id] < versionId)
                    {
                        idToVersionId[id] = versionId;
                        previousObjects[objSummaryTable][id] = obj;
                    }
                }
            }
        }
    }
}
