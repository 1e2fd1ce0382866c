/*
 * Holds one Teams activity-count report row for a tenant and report date, and turns its raw values
 * into a form that can be stored. Transform replaces missing counts with 0. It also parses the ISO
 * 8601 duration strings (such as "PT2M30S") through XmlConvert into ticks and whole minutes. The
 * NHibernate by-code map writes the counts and the converted tick and minute values to a table
 * keyed by tenantId plus reportDate, the pair that Equals and GetHashCode compare. The T_ values
 * are only set in Transform, so they stay 0 unless Transform runs before a save.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject {
    /// <summary>
    /// Team user activity counts model.
    /// </summary>
    public class TeamsUserActivityCounts : UsageReport {
        public virtual int? teamChatMessages { get; set; }
        public virtual int? privateChatMessages { get; set; }
        public virtual int? calls { get; set; }
        public virtual int? meetings { get; set; }
        public virtual int? postMessages { get; set; }
        public virtual int? replyMessages { get; set; }
        public virtual string audioDuration { get; set; }
        public virtual string videoDuration { get; set; }
        public virtual string screenShareDuration { get; set; }
        public virtual int? meetingsOrganized { get; set; }
        public virtual int? meetingsAttended { get; set; }
        /// <summary>
        /// Tick counts parsed from the three duration strings by Transform; each stays 0 when its
        /// source string is null.
        /// </summary>
        public virtual long T_audioDuration { get; set; }
        public virtual long T_videoDuration { get; set; }
        public virtual long T_screenShareDuration { get; set; }
        /// <summary>
        /// Whole minutes derived from the tick fields above, using the 90-second rule in Transform.
        /// </summary>
        public virtual long T_audioDurationMinutes { get; set; }
        public virtual long T_videoDurationMinutes { get; set; }
        public virtual long T_screenShareDurationMinutes { get; set; }
        public virtual string reportPeriod { get; set; }
        /// <summary>
        /// Identity is tenantId plus reportDate; a null or foreign-type argument throws
        /// inside the try and falls through to false.
        /// </summary>
        public override bool Equals(object obj) {
            try {
                // Casting null does not throw, so p is null here and the p?. check handles the
                // first comparison; a different type throws InvalidCastException instead.
                TeamsUserActivityCounts p = (TeamsUserActivityCounts)obj;
                if (p?.tenantId == tenantId && p.reportDate == reportDate)
                    return true;
            } catch (Exception) {

            }
            return false;
        }
        public override int GetHashCode() {
            // Joins the same two values Equals compares with "|" and hashes the text, so equal
            // rows give equal hashes; a null value joins as an empty string.
            return string.Join("|", new List<object>() { tenantId, reportDate }).GetHashCode();
        }
        public override void Transform() {
            // Counts missing from the report become 0 rather than staying null.
            teamChatMessages = teamChatMessages ?? 0;
            privateChatMessages = privateChatMessages ?? 0;
            calls = calls ?? 0;
            meetings = meetings ?? 0;
            postMessages = postMessages ?? 0;
            replyMessages = replyMessages ?? 0;
            // XmlConvert.ToTimeSpan expects an xs:duration text such as "PT45S" and throws
            // FormatException on anything else, which stops Transform and leaves the later fields
            // unset.
            T_audioDuration = (audioDuration != null ? XmlConvert.ToTimeSpan(audioDuration).Ticks : 0);
            T_videoDuration = (videoDuration != null ? XmlConvert.ToTimeSpan(videoDuration).Ticks : 0);
            T_screenShareDuration = (screenShareDuration != null ? XmlConvert.ToTimeSpan(screenShareDuration).Ticks : 0);
            // A duration from 1 to 90 seconds counts as 1 minute; anything else goes through
            // Convert.ToInt64, which rounds halves to even. Traces: PT20S gives 1, though 0.33
            // minutes would otherwise round to 0; PT3M30S is 3.5 minutes and gives 4; PT2M30S is
            // 2.5 and gives 2; under one second, including 0, gives 0.
            T_audioDurationMinutes = (T_audioDuration >= System.TimeSpan.TicksPerSecond && T_audioDuration <= (90 * System.TimeSpan.TicksPerSecond)) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(T_audioDuration).TotalMinutes);
            T_videoDurationMinutes = (T_videoDuration >= System.TimeSpan.TicksPerSecond && T_videoDuration <= (90 * System.TimeSpan.TicksPerSecond)) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(T_videoDuration).TotalMinutes);
            T_screenShareDurationMinutes = (T_screenShareDuration >= System.TimeSpan.TicksPerSecond && T_screenShareDuration <= (90 * System.TimeSpan.TicksPerSecond)) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(T_screenShareDuration).TotalMinutes);
        }
    }
    /// <summary>
    /// Team user activity counts tablemap.
    /// </summary>
    public class TeamsUserActivityCountsMap : ClassMapping<TeamsUserActivityCounts> {
        /// <summary>
        /// Table name is UsageReport.tablePrefix followed by the class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(TeamsUserActivityCounts).Name);
        public TeamsUserActivityCountsMap() {
            Table(tableName);
            // The row key is tenantId plus reportDate, the same fields Equals and GetHashCode use.
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            // Only the columns listed here are mapped; reportPeriod and the raw duration strings
            // are not stored by this map.
            Property(x => x.teamChatMessages);
            Property(x => x.privateChatMessages);
            Property(x => x.calls);
            Property(x => x.meetings);
            Property(x => x.postMessages);
            Property(x => x.replyMessages);
            Property(x => x.meetingsOrganized);
            Property(x => x.meetingsAttended);
            Property(x => x.T_audioDuration);
            Property(x => x.T_videoDuration);
            Property(x => x.T_screenShareDuration);
            Property(x => x.T_audioDurationMinutes);
            Property(x => x.T_videoDurationMinutes);
            Property(x => x.T_screenShareDurationMinutes);
        }
    }
}
