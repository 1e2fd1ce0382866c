/*
 * Defines a versioned history record for a report within a scope, together with its NHibernate
 * mapping. A record is identified by scope, report and version, which the mapping declares as a
 * composite id and which Equals and GetHashCode compare. Added and removed objects are kept as
 * lists of dictionaries stored in JSON columns, with their counts in separate integer columns.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.AutomatedDataCollection;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report
{
    public class ReportHistory
    {
        public virtual int scopeId { get; set; }
        public virtual int reportId { get; set; }
        public virtual int versionId { get; set; }
        public virtual int addedCount { get; set; }
        public virtual List<Dictionary<string,object>> addedObjs { get; set; }
        public virtual int removedCount { get; set; }
        public virtual List<Dictionary<string,object>> removedObjs { get; set; }
        public virtual int currentCount { get; set; }
        public virtual string persistent { get; set; }

        public virtual DateTime modifiedTime { get; set; }

        /// <summary>
        /// Two records are equal when scope, report and version all match. Counts, object lists,
        /// persistent and time are ignored, in line with the composite id.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is ReportHistory)
            {
                var reportResult = obj as ReportHistory;
                if (reportResult.scopeId == this.scopeId && reportResult.reportId == this.reportId && reportResult.versionId == this.versionId)
                    return true;
            }
            return false;
        }
        public override int GetHashCode() {
            // Hashes the joined key text, so scope 3, report 7, version 1 hashes the string
            // "3|7|1". Records that Equals treats as equal therefore always give equal hashes.
            return (string.Join("|", new List<object> { scopeId, reportId, versionId })).GetHashCode();
        }
        /// <summary>
        /// Leaves both object lists null, so addedObjs and removedObjs must be assigned before
        /// AddObjToReport or RemovedObjFromReport is called.
        /// </summary>
        public ReportHistory()
        {

        }
        /// <summary>
        /// Starts a new record at version 1 with empty added and removed lists.
        /// </summary>
        public ReportHistory(int scopeId,int reportId) {
            this.scopeId = scopeId;
            this.reportId = reportId;
            this.versionId = 1;
            this.addedObjs = new List<Dictionary<string, object>>();
            this.removedObjs = new List<Dictionary<string, object>>();
        }

        public virtual void AddObjToReport(Dictionary<string,object> addedObjects)
        {
            // The count is recomputed from the list rather than incremented, so after each call it
            // equals the list length. The same dictionary added twice is stored and counted twice.
            this.addedObjs.Add(addedObjects);
            this.addedCount = this.addedObjs.Count;
        }

        public virtual void RemovedObjFromReport(Dictionary<string,object> removedObjects)
        {
            this.removedObjs.Add(removedObjects);
            this.removedCount = this.removedObjs.Count;
        }
    }
    public class ReportHistoryMap : ClassMapping<ReportHistory>
    {
        /// <summary>
        /// ViewInfo.tablePrefix followed by the class name converted by CamelCaseToUnderscroreCase,
        /// computed once when the map type is initialized.
        /// </summary>
        public static string tableName = ViewInfo.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(ReportHistory));
        public ReportHistoryMap()
        {
            Table(tableName);
            ComposedId(id =>
            {
                id.Property(x => x.scopeId);
                id.Property(x => x.reportId);
                id.Property(x => x.versionId);
            }
            );
            
            Property(x => x.addedCount);
            Property(x => x.addedObjs, map =>
            {
                // The list is serialized through JsonType into a column declared with SQL type
                // json.
                map.Type<JsonType<List<Dictionary<string,object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.removedCount);
            Property(x => x.removedObjs, map =>
            {
                map.Type<JsonType<List<Dictionary<string, object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.currentCount);
            Property(x => x.persistent);
            Property(x => x.modifiedTime);
        }

    }
}
