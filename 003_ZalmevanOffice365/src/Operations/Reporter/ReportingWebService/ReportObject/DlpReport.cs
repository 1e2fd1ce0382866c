/*
 * Describes one aggregated DLP report row for a tenant, with policy, rule, action, event type and
 * a message count, together with an NHibernate map for it. Equality and hashing both rely on
 * TenantId and Date, which keeps them consistent for hashed collections. The map assigns Id from a
 * database sequence and lists the properties it persists, and the static tableName is built from
 * the class name as in the other report maps.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class Dlp : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string Organization { get; set; }
        public virtual string Domain { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string DlpCompliancePolicy { get; set; }
        public virtual string DlpComplianceRule { get; set; }
        public virtual string Action { get; set; }
        public virtual string EventType { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual string SummarizeBy { get; set; }
        public virtual string Source { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string AggregateBy { get; set; }
        public virtual int Index { get; set; }
        public override bool Equals(object obj)
        {
            Dlp objValue = (Dlp)obj;
            if (objValue?.TenantId == TenantId && objValue.Date == Date) { return true; }

            return false;
        }
        /// <summary>
        /// Joins TenantId and Date into text such as "4|" plus the date string before hashing, so
        /// any two rows that Equals accepts produce the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            var values = new System.Collections.Generic.List<object>()
            {
                TenantId, Date
            };
            return string.Join("|", values).GetHashCode();
        }
    }
    public class DlpMap : ClassMapping<Dlp>
    {
        public DlpMap()
        {
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.Action);
            Property(x => x.Organization);
            Property(x => x.Domain);
            Property(x => x.Date);
            Property(x => x.DlpCompliancePolicy);
            Property(x => x.DlpComplianceRule);
            Property(x => x.Action);
            Property(x => x.EventType);
            Property(x => x.MessageCount);
            Property(x => x.SummarizeBy);
            Property(x => x.Source);
            Property(x => x.Index);
        }
        /// <summary>
        /// Built from tablePrefix and the class name in a static initializer, so it is ready before
        /// any DlpMap instance exists.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Dlp).Name);
    }
}
