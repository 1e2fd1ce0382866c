/*
 * Represents one service plan assigned to a user, together with the service type it resolves to.
 * The constructor turns an untyped object into a typed plan by writing it to JSON and reading it
 * back. It then looks up the service type from the plan id, first through ServicePlansInfo and
 * then through LicenseType. The constructor and Parse never set userId, so the caller must assign
 * it before the object is compared or saved, because it is part of the four-part key.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Newtonsoft.Json;
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class LicenseAssigned
    {
        public virtual int tenantId { get; set; }
        public virtual String service { get; set; }
        public virtual String status { get; set; }
        public virtual Boolean capabilityStatus { get; set; }
        public virtual DateTime assignedTimestamp { get; set; }
        public virtual int serviceTypeId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual Guid serviceGuid { get; set; }

        public LicenseAssigned()
        {
        }

        public LicenseAssigned(int tenantId, Object data)
        {
            this.tenantId = tenantId;
            this.Parse(data);
        }

        /// <summary>
        /// A JSON round trip accepts any object whose serialized keys match AssignedPlan's
        /// JsonProperty names. Any failure, such as a missing assignedDateTime that makes .Value
        /// throw, is logged. The object is then left partly filled and the constructor still
        /// returns.
        /// </summary>
        private void Parse(Object obj)
        {
            try
            {
                String data = JsonConvert.SerializeObject(obj);
                AssignedPlan assignObj = JsonConvert.DeserializeObject<AssignedPlan>(data);
                this.service = assignObj.Service;

                var servicePlanId = assignObj.ServicePlanId.ToString();
                this.serviceGuid = assignObj.ServicePlanId;
                // The match is exact and case-sensitive: "Enabled" or "Suspended" gives true, and
                // any other value such as "Deleted" gives false. status keeps the raw text.
                this.capabilityStatus = assignObj.CapabilityStatus.Equals("Enabled") || assignObj.CapabilityStatus.Equals("Suspended");
                this.status = assignObj.CapabilityStatus;
                this.assignedTimestamp = assignObj.AssignedTimestamp.Value;

                ServiceType serviceType = ServicePlansInfo.GetServiceTypeInfo(assignObj.ServicePlanId);
                this.serviceTypeId = serviceType?.id ?? 0;

                // A zero id, whether from a null lookup or a stored id of 0, falls back to
                // matching on the plan id text and the service name.
                if (this.serviceTypeId == 0)
                {
                    var licType = LicenseType.GetLicenseType(servicePlanId,this.service);
                    this.serviceTypeId = licType.serviceTypeId;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Equality looks at tenant, user, serviceGuid and service type, matching the composite key.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            else
            {
                LicenseAssigned another = (LicenseAssigned)obj;
                if (another.tenantId == this.tenantId && another.userId == this.userId && another.serviceGuid == this.serviceGuid && another.serviceTypeId == this.serviceTypeId)
                    return true;
                else
                    return false;
            }
        }
        public override int GetHashCode()
        {
            // Leaves out tenantId, but objects that are equal under Equals agree on these three
            // parts, so they still hash alike.
            return (this.userId.ToString()
             + "|"
             + this.serviceGuid.ToString()
             + "|"
             + this.serviceTypeId.ToString()
             ).GetHashCode();
        }

        private class AssignedPlan
        {
            /// <summary>
            /// The JSON key assignedDateTime fills AssignedTimestamp. The nullable type lets a
            /// missing key deserialize as null instead of failing.
            /// </summary>
            [JsonProperty("assignedDateTime")]
            public DateTime? AssignedTimestamp;

            [JsonProperty("service")]
            public String Service;

            [JsonProperty("capabilityStatus")]
            public String CapabilityStatus;

            [JsonProperty("servicePlanId")]
            public Guid ServicePlanId;
        }
    }

    public class LicenseAssignedMap : ClassMapping<LicenseAssigned>
    {
        public static string tableName = DirectoryObject.GetTableName(typeof(LicenseAssigned));
        public LicenseAssignedMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.serviceGuid);
                map.Property(x => x.serviceTypeId);
            });

            this.Property(x => x.service);
            this.Property(x => x.capabilityStatus);
            this.Property(x => x.status);
            this.Property(x => x.assignedTimestamp);
        }
    }
}
