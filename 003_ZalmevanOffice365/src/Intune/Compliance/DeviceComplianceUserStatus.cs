/*
 * Holds one user's compliance status for a policy as a persisted report record, together with its
 * NHibernate mapping. Transform derives the user and policy GUIDs from the id string and a numeric
 * status code from the status text. Equals, GetHashCode and the composite key all treat the
 * record's identity as TenantId, partitionId and the id string.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Intune.Data;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Intune.Compliance
{
    public class DeviceComplianceUserStatus : ReportsAPI, IPartitionRecord
    {
        public virtual string id { get; set; }
        public virtual Guid userId { get; set; }
        public virtual Guid compliancePolicyId { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual int devicesCount { get; set; }
        public virtual string status { get; set; }
        public virtual int statusCode { get; set; }
        public virtual DateTime lastReportedDateTime { get; set; }
        public virtual string userPrincipalName { get; set; }


        public override void Transform(object obj1 = null, object obj2 = null)
        {
            // The id is split on underscores and read by position: for "x_P_U", ids[1] gives the
            // policy GUID P and ids[2] the user GUID U. An id with fewer than three parts throws
            // IndexOutOfRangeException, and a part that is not a GUID makes Guid.Parse throw
            // FormatException.
            string[] ids = this.id.Split('_');
            this.userId = Guid.Parse(ids[2]);
            this.compliancePolicyId = Guid.Parse(ids[1]);
            // Looks status up among the ComplianceStatus member names without regard to case. Text
            // that names no member throws, and the original text stays in status.
            this.statusCode = (int)Enum.Parse(typeof(ComplianceStatus), this.status, true);

        }
        

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(DeviceComplianceUserStatus))
                return false;
            DeviceComplianceUserStatus o = (DeviceComplianceUserStatus)obj;
            if (this.TenantId == o.TenantId && this.partitionId == o.partitionId && this.id == o.id)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // id is already a string, so it is appended as is. Equal records still yield identical
            // text and the same hash.
            return (partitionId.ToString() + this.TenantId.ToString() + this.id).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return DeviceComplianceUserStatusMap.tableName;
        }

    }

    public class DeviceComplianceUserStatusMap : ClassMapping<DeviceComplianceUserStatus>
    {
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceUserStatus).Name);
        public DeviceComplianceUserStatusMap()
        {
            this.Table(tableName);

            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });
            this.Property(x => x.userId);
            this.Property(x => x.compliancePolicyId);
            this.Property(x => x.userDisplayName);
            this.Property(x => x.devicesCount);
            this.Property(x => x.status);
            this.Property(x => x.statusCode);
            this.Property(x => x.lastReportedDateTime);
            this.Property(x => x.userPrincipalName);
        }
    }

}
