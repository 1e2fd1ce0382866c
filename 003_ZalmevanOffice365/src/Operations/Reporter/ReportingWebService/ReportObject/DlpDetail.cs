/*
 * Carries the fields of one DLP detail row for a tenant, from document title and location through
 * policy, rule, sensitive-information counts and action. The NHibernate map gives it a
 * sequence-generated Id and turns the listed properties into columns of a table named from the
 * class. Equals and GetHashCode agree on TenantId and Date, so hashed collections treat two
 * details with the same tenant and Date value as one entry.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class DlpDetail : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string Organization { get; set; }
        public virtual string Domain { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string Title { get; set; }
        public virtual string Location { get; set; }
        public virtual string Severity { get; set; }
        public virtual long Size { get; set; }
        public virtual string Source { get; set; }
        public virtual string Actor { get; set; }
        public virtual string DlpCompliancePolicy { get; set; }
        public virtual string DlpComplianceRule { get; set; }
        public virtual string UserAction { get; set; }
        public virtual string Justification { get; set; }
        public virtual string SensitiveInformationType { get; set; }
        public virtual int SensitiveInformationCount { get; set; }
        public virtual int SensitiveInformationConfidence { get; set; }
        public virtual string EventType { get; set; }
        public virtual string Action { get; set; }
        public virtual Guid ObjectId { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual int Index { get; set; }
        public override bool Equals(object obj)
        {
            DlpDetail objValue = (DlpDetail)obj;
            // Only TenantId and Date decide the result; Title, Size, Actor and the other fields
            // may differ between equal details.
            if (objValue?.TenantId == TenantId && objValue.Date == Date) { return true; }

            return false;
        }
        /// <summary>
        /// Hashes the text "TenantId|Date", so tenant 3 gives "3|" plus Date's string form; equal
        /// details always share that text, while distinct Dates that format alike merely collide,
        /// which hashing allows.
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
    public class DlpDetailMap : ClassMapping<DlpDetail>
    {
        public DlpDetailMap()
        {
            Table(tableName);
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.Organization);
            Property(x => x.Domain);
            Property(x => x.Date);
            Property(x => x.Title);
            Property(x => x.Location);
            Property(x => x.Severity);
            Property(x => x.Size);
            Property(x => x.Source);
            Property(x => x.Actor);
            Property(x => x.DlpCompliancePolicy);
            Property(x => x.DlpComplianceRule);
            Property(x => x.UserAction);
            Property(x => x.Justification);
            Property(x => x.SensitiveInformationType);
            Property(x => x.SensitiveInformationCount);
            Property(x => x.SensitiveInformationConfidence);
            Property(x => x.EventType);
            Property(x => x.Action);
            Property(x => x.ObjectId);
            Property(x => x.Index);
        }
        /// <summary>
        /// Public and static, so the table name can be read without creating a map, and filled by a
        /// static initializer before the constructor passes it to Table.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DlpDetail).Name);
    }
}
