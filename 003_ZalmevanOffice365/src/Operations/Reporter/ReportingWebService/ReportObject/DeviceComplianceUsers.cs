/*
 * Models one incompliant setting on a device under a named policy as a tenant's report row, and
 * maps its fields to a table with NHibernate. Equals and GetHashCode both use TenantId only, so
 * rows of the same tenant count as equal whatever device or setting they describe.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class DeviceComplianceUser : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual Guid DeviceId { get; set; }
        public virtual string PolicyName { get; set; }
        public virtual string IncompliantSettingName { get; set; }
        public virtual string IncompliantSettingValue { get; set; }
        public virtual DateTime EndDate { get; set; }
        public override bool Equals(object obj)
        {
            DeviceComplianceUser objValue = (DeviceComplianceUser)obj;
            if (objValue?.TenantId == TenantId) { return true; }

            return false;
        }
        public override int GetHashCode()
        {
            var values = new System.Collections.Generic.List<object>()
            {
                TenantId
            };
            return string.Join("|", values).GetHashCode();
        }
    }
    public class DeviceComplianceUserMap : ClassMapping<DeviceComplianceUser>
    {
        public DeviceComplianceUserMap()
        {
            Table(tableName);
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.DeviceId);
            Property(x => x.PolicyName);
            Property(x => x.IncompliantSettingName);
            Property(x => x.IncompliantSettingValue);
            Property(x => x.EndDate);
        }
        /// <summary>
        /// Set by a static initializer, which runs before any constructor reads it, so
        /// Table(tableName) receives the prefixed name rather than null.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceUser).Name);
    }
}
