/*
 * Stores one user who has logged on to an Intune managed device, as a partitioned report row.
 * Transform copies the tenant and device from the parent ManagedDevice. Equality adds userId, so
 * each user on a device is kept as a separate record.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Intune.Devices
{
    public class DeviceLoggedOnUser : ReportsAPI, IPartitionRecord
    {
        public virtual Guid userId { get; set; }
        public virtual DateTime lastLogOnDateTime { get; set; }
        public virtual Guid deviceId { get; set; }

        /// <summary>
        /// object1 must be the parent ManagedDevice. A null makes reading TenantId throw
        /// NullReferenceException.
        /// </summary>
        public override void Transform(object? object1 = null, object? object2 = null)
        {
            ManagedDevice? managedDevice = (ManagedDevice) object1;
            this.TenantId = managedDevice.TenantId;
            this.deviceId = managedDevice.id;
        }
        
        public override bool Equals(Object obj)
        {
            if (obj == null || obj.GetType() != typeof(DeviceLoggedOnUser))
                return false;

            DeviceLoggedOnUser otherObj = (DeviceLoggedOnUser) obj;

            // Equality includes userId, so two users on one device compare as distinct.
            if (this.TenantId == otherObj.TenantId && partitionId == otherObj.partitionId && this.deviceId == otherObj.deviceId && this.userId == otherObj.userId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Leaves userId out, which still keeps the hash consistent with Equals. All users on
            // one device simply share a hash value.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.deviceId.ToString()).GetHashCode();
        }
        
        public virtual string GetTableName()
        {
            return DeviceLoggedOnUserMap.tableName;
        }
    }
}
