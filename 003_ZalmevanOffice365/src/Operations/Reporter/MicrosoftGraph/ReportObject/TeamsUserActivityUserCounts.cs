/*
 * Holds one per-user Teams activity-count row for a tenant and report date. Transform fills
 * missing counts with 0. When reportDate is empty, Transform also copies reportRefreshDate into
 * it. This gives a value to the composite key that the NHibernate map builds from tenantId and
 * reportDate, and that Equals and GetHashCode compare. Besides the key, the map stores only the
 * five counts; reportPeriod is not mapped.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject {
    /// <summary>
    /// Team user activity counts model.
    /// </summary>
    public class TeamsUserActivityUserCounts : UsageReport {
        public virtual int? teamChatMessages { get; set; }
        public virtual int? privateChatMessages { get; set; }
        public virtual int? calls { get; set; }
        public virtual int? meetings { get; set; }
        public virtual int? otherActions { get; set; }
        public virtual string reportPeriod { get; set; }
        /// <summary>
        /// Equal when tenantId and reportDate match; a null or foreign-type argument throws
        /// inside the try and returns false.
        /// </summary>
        public override bool Equals(object obj) {
            try {
                TeamsUserActivityUserCounts p = (TeamsUserActivityUserCounts)obj;
                if (p?.tenantId == tenantId && p.reportDate == reportDate)
                    return true;
            } catch (Exception) {

            }
            return false;
        }
        public override int GetHashCode() {
            // Joins the two values Equals compares with "|" and hashes that text; a null value
            // joins as an empty string.
            return string.Join("|", new List<object>() { tenantId, reportDate }).GetHashCode();
        }
        public override void Transform() {
            // Counts absent from the report become 0 rather than staying null.
            teamChatMessages = teamChatMessages ?? 0;
            privateChatMessages = privateChatMessages ?? 0;
            calls = calls ?? 0;
            meetings = meetings ?? 0;
            otherActions = otherActions ?? 0;
            // reportDate is half of the row key and of the hash; with this fallback, a row that
            // arrives without a reportDate is keyed and hashed on its refresh date instead of on
            // null.
            if (reportDate == null)
                reportDate = reportRefreshDate;
        }
    }
    /// <summary>
    /// Team user activity counts tablemap.
    /// </summary>
    public class TeamsUserActivityUserCountsMap : ClassMapping<TeamsUserActivityUserCounts> {
        /// <summary>
        /// Table name is UsageReport.tablePrefix followed by the class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(TeamsUserActivityUserCounts).Name);
        public TeamsUserActivityUserCountsMap() {
            Table(tableName);
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.teamChatMessages);
            Property(x => x.privateChatMessages);
            Property(x => x.calls);
            Property(x => x.meetings);
            Property(x => x.otherActions);
        }
    }
}
