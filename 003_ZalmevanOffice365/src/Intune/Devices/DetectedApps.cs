/*
 * Holds one application found on an Intune managed device, stored as a partitioned report row
 * through NHibernate. Graph fills the app fields, and Transform then copies the tenant and device
 * from the owning ManagedDevice before the row is inserted. Equals, GetHashCode and the mapped
 * composite key all use tenant, partition, device and app id. So the same app reported on two
 * devices gives two distinct rows.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Intune.Devices
{
    public class DetectedApps : ReportsAPI, IPartitionRecord
    {
        public virtual string id { get; set; }
        public virtual string displayName { get; set; }
        public virtual string version { get; set; }
        public virtual long sizeInByte { get; set; }
        public virtual int deviceCount { get; set; }
        public virtual string publisher { get; set; }
        public virtual string detectedAppPlatformType { get; set; }
        public virtual Guid deviceId { get; set; }

        /// <summary>
        /// object1 must be the parent ManagedDevice. Any other type makes the cast throw
        /// InvalidCastException, and null throws NullReferenceException when TenantId is read.
        /// </summary>
        public override void Transform(object? object1 = null, object? object2 = null)
        {
            ManagedDevice? managedDevice = (ManagedDevice) object1;
            this.TenantId = managedDevice.TenantId;
            this.deviceId = managedDevice.id;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || obj.GetType() != typeof(DetectedApps))
                return false;

            DetectedApps otherObj = (DetectedApps)obj;

            if (this.TenantId == otherObj.TenantId && partitionId == otherObj.partitionId && deviceId == otherObj.deviceId && this.id == otherObj.id)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Concatenates the same four fields that Equals compares, so equal objects always hash
            // alike. For example, partition 3, tenant 7 and app id "abc" give "37" + device guid +
            // "abc".
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.deviceId.ToString() + this.id).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return DetectedAppsMap.tableName;
        }
    }

    public class DetectedAppsMap : ClassMapping<DetectedApps>
    {
        /// <summary>
        /// Evaluated once, when the class is first used: the shared table prefix followed by the
        /// underscore form of the class name.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(DetectedApps).Name);
        public DetectedAppsMap()
        {
            Table(tableName);

            // The key columns match the fields Equals compares, so NHibernate identity and object
            // equality agree.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.deviceId);
                map.Property(x => x.id);
            });

            Property(x => x.displayName);
            Property(x => x.version);
            Property(x => x.sizeInByte);
            Property(x => x.deviceCount);
            Property(x => x.publisher);
            Property(x => x.detectedAppPlatformType);
        }
    }
}
