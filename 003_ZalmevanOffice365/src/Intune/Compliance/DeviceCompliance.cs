/*
 * Holds one device's compliance status under one policy as a reporting record, fills its Guid and
 * numeric fields from the string id and status text, and maps the record to an NHibernate table. A
 * record's identity is its tenant, partition and id taken together, and Equals, GetHashCode and
 * the mapping's composed key all use these same three values. Transform reads id and status, so
 * both must be set before it runs.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Event;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Intune.Data;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Intune.Compliance
{
    public class DeviceComplianceDeviceStatus : ReportsAPI, IPartitionRecord
    {
        public virtual string id { get; set; }//0_%%compliancePolicyId%%_%%deviceId%%
        public virtual Guid deviceId { get; set; }
        public virtual Guid compliancePolicyId { get; set; }
        public virtual string deviceDisplayName { get; set; }
        public virtual string userName { get; set; }
        public virtual string deviceModel { get; set; }
        public virtual int platform { get; set; }
        public virtual DateTime complianceGracePeriodExpirationDateTime { get; set; }
        public virtual string status { get; set; }
        public virtual int statusCode { get; set; }
        public virtual DateTime lastReportedDateTime { get; set; }
        public virtual string userPrincipalName { get; set; }
        public override void Transform(object obj1, object obj2)
        {
            // For an id shaped 0_P_D, the split puts P at index 1, which becomes
            // compliancePolicyId, and D at index 2, which becomes deviceId. An id with fewer than
            // three parts throws IndexOutOfRangeException, and a part that is not a Guid makes
            // Guid.Parse throw FormatException.
            var txtList = id.Split('_');
            deviceId = Guid.Parse(txtList[2]);
            compliancePolicyId = Guid.Parse(txtList[1]);
            // Matches status to a ComplianceStatus name while ignoring case, then stores that
            // enum's integer value; a null status or an unmatched name throws.
            statusCode = (int)Enum.Parse(typeof(ComplianceStatus), status, true);
        }
        public override bool Equals(object obj)
        {
            // Compares the exact runtime type, so an instance of a derived type never equals this
            // one.
            if (obj == null || obj.GetType() != typeof(DeviceComplianceDeviceStatus)) return false;
            var rcd = (DeviceComplianceDeviceStatus)obj;

            if (TenantId == rcd.TenantId && partitionId == rcd.partitionId && id == rcd.id) return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Built from the same three values that Equals compares, so equal records get the same
            // hash.
            return (partitionId.ToString() + TenantId.ToString() + id).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return DeviceComplianceDeviceStatusMap.tableName;
        }
    }
    public class DeviceComplianceDeviceStatusMap : ClassMapping<DeviceComplianceDeviceStatus>
    {
        public static string tableName = ReportsAPI.tablePrefix + typeof(DeviceComplianceDeviceStatus).Name.CamelCaseToUnderscroreCase();

        public DeviceComplianceDeviceStatusMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });
            Property(x => x.deviceId);
            Property(x => x.compliancePolicyId);
            Property(x => x.deviceDisplayName);
            Property(x => x.userName);
            Property(x => x.deviceModel);
            Property(x => x.platform);
            Property(x => x.complianceGracePeriodExpirationDateTime);
            Property(x => x.status);
            Property(x => x.statusCode);
            Property(x => x.lastReportedDateTime);
            Property(x => x.userPrincipalName);
        }
    }
}
