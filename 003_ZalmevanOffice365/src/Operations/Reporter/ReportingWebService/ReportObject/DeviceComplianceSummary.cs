/*
 * Describes one device-compliance summary row for the reporting service and maps it to a database
 * table through NHibernate mapping-by-code. The properties are virtual so NHibernate can build
 * proxies over them, and the map class lists which of them become columns. Equality and hashing
 * both rest on TenantId and EndDate only, so the two stay consistent when rows sit in hashed
 * collections.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class DeviceComplianceSummary : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string SummaryTitle { get; set; }
        public virtual int SummaryValue { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string DevicePlatform { get; set; }
        public virtual String DeviceComplianceStatus { get; set; }
        public virtual Guid DeviceCompliancePolicy { get; set; }
        public virtual string DeviceUserName { get; set; }
        /// <summary>
        /// Two summaries are equal whenever their TenantId and EndDate match, whatever the other fields hold.
        /// A null argument gives false, because the null-conditional TenantId never equals a set
        /// value.
        /// </summary>
        public override bool Equals(object obj)
        {
            DeviceComplianceSummary objValue = (DeviceComplianceSummary)obj;
            if (objValue?.TenantId == TenantId && objValue?.EndDate == EndDate) { return true; }

            return false;
        }
        /// <summary>
        /// Builds the hash from the same two fields Equals compares, joined as text: tenant 5 gives
        /// "5|" followed by the EndDate string, so equal summaries always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var values = new System.Collections.Generic.List<object>()
            {
                TenantId, EndDate
            };
            return string.Join("|", values).GetHashCode();
        }
    }
    public class DeviceComplianceSummaryMap : ClassMapping<DeviceComplianceSummary>
    {
        public DeviceComplianceSummaryMap()
        {
            Table(tableName);
            // Ids come from a database sequence, so Id keeps its default until NHibernate saves
            // the row.
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.SummaryTitle);
            Property(x => x.SummaryValue);
            Property(x => x.EndDate);
            Property(x => x.DevicePlatform);
            Property(x => x.DeviceComplianceStatus);
            Property(x => x.DeviceCompliancePolicy);
            Property(x => x.DeviceUserName);
        }
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceSummary).Name);
    }
}
