/*
 * Stores the result of a remote action run on an Intune managed device, one row per action. Graph
 * supplies the action and state names. Transform copies the tenant and device from the parent
 * ManagedDevice and turns both names into numeric enum codes before insert. Rows are identified by
 * tenant, partition, device and start time.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Intune.Data;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

namespace Zalmevan.Office365.Intune.Devices
{
    public class DeviceActionResults : ReportsAPI, IPartitionRecord
    {
        public virtual Guid deviceId { get; set; }
        public virtual string actionName { get; set; }
        public virtual int actionCode { get; set; }
        public virtual string actionState { get; set; }
        public virtual int actionStateCode { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual string scanType { get; set; }

        /// <summary>
        /// Both enum parses ignore case, so any casing of a member name yields that member's value.
        /// The ActionState parse is not guarded: a null actionState throws ArgumentNullException,
        /// and an unknown one throws ArgumentException, which ends the caller's whole device scan.
        /// An unrecognised actionName is logged instead and stored as code 0.
        /// </summary>
        public override void Transform(object object1, object? object2 = null)
        {
            ManagedDevice? managedDevice = (ManagedDevice) object1;
            this.TenantId = managedDevice.TenantId;
            this.deviceId = managedDevice.id;

            this.actionStateCode = (int) Enum.Parse(typeof(ActionState), actionState, true);

            try 
            {
                this.actionCode = (int) Enum.Parse(typeof(RemoteAction), actionName, true);
            }
            catch (Exception )
            {
                Log.Info(" Exception Occured in Teams CommunictionType : " + actionName);
                this.actionCode = 0;
            }
        }

        /// <summary>
        /// Equality compares tenant, partition, device and startDateTime, matching the mapped key.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || obj.GetType() != typeof(DeviceActionResults))
                return false;

            DeviceActionResults otherObj = (DeviceActionResults)obj;

            if (this.TenantId == otherObj.TenantId && partitionId == otherObj.partitionId && this.deviceId == otherObj.deviceId && this.startDateTime == otherObj.startDateTime)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Uses Ticks because DateTime equality compares only ticks. Two start times that
            // Equals treats as equal therefore always give the same hash string.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.deviceId.ToString() + this.startDateTime.Ticks.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return DeviceActionResultsMap.tableName;
        }
    }

    public class DeviceActionResultsMap : ClassMapping<DeviceActionResults>
    {
        /// <summary>
        /// Built once from the shared prefix and the underscore form of the class name, like the
        /// other Intune tables.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceActionResults).Name);
        public DeviceActionResultsMap()
        {
            Table(tableName);

            // startDateTime stands in for an action id here. Two results on one device with
            // identical start times share a key.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.deviceId);
                map.Property(x => x.startDateTime);
            });

            Property(x => x.actionName);
            Property(x => x.actionCode);
            Property(x => x.actionState);
            Property(x => x.actionStateCode);
            Property(x => x.lastUpdatedDateTime);
            Property(x => x.scanType);
        }
    }
}
