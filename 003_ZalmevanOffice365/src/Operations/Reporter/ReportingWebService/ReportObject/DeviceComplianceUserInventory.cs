/*
 * Holds a device user name and end date per tenant as a report row, with an NHibernate map that
 * stores both under a sequence-generated Id. Equality and hashing look at TenantId alone, so any
 * two inventories of the same tenant compare equal and share a hash.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class DeviceComplianceUserInventory : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string DeviceUserName { get; set; }
        public virtual DateTime EndDate { get; set; }
        public override bool Equals(object obj)
        {
            DeviceComplianceUserInventory objValue = (DeviceComplianceUserInventory)obj;
            if (objValue?.TenantId == TenantId) { return true; }

            return false;
        }
        /// <summary>
        /// Joining a one-item list yields just the TenantId text, such as "12" for tenant 12,
        /// matching the single field Equals checks.
        /// </summary>
        public override int GetHashCode()
        {
            var values = new System.Collections.Generic.List<object>()
            {
                TenantId,
            };
            return string.Join("|", values).GetHashCode();
        }
    }
    public class DeviceComplianceUserInventoryMap : ClassMapping<DeviceComplianceUserInventory>
    {
        public DeviceComplianceUserInventoryMap()
        {
            Table(tableName);
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.DeviceUserName);
            Property(x => x.EndDate);
        }
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceUserInventory).Name);
    }
}
