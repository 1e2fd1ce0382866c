/*
 * Holds one device-owner row, copying tenant and device identifiers from an AADDevices object and
 * treating rows with the same tenant, id and device id as equal.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AADDeviceOwner
    {
        public virtual int TenantId { get; set; }
        public virtual Guid id { get; set; }
        public virtual Guid? deviceId { get; set; }
        public virtual Guid deviceObjectId { get; set; }

        /// <summary>
        /// Takes the tenant, device id and object id from an AADDevices instance; an argument of
        /// any other type throws InvalidCastException, and id is left unchanged.
        /// </summary>
        public virtual void Transform(object device)
        {
            var aadDevice = (AADDevices)device;
            this.TenantId = aadDevice.tenantId;
            this.deviceId = aadDevice.deviceId;
            this.deviceObjectId = aadDevice.objectId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(AADDeviceOwner))
                return false;
            AADDeviceOwner otherProp= (AADDeviceOwner)obj;
            // deviceObjectId is not compared, so two rows that differ only there are equal.
            if (this.TenantId == otherProp.TenantId && this.id == otherProp.id && this.deviceId == otherProp.deviceId)
                return true;
            else
                return false;

        }
        public override int GetHashCode()
        {
            // Hashes the same three values Equals compares, concatenated as text, so equal rows
            // hash alike.
            return (this.TenantId.ToString() + this.id.ToString() + this.deviceId.ToString()).GetHashCode();
        }

        [JsonProperty("@removed")]
        public virtual JObject removed { get; set; }
        public virtual string t_removed { get; set; }
        public virtual string reason { get; set; }
        public virtual bool isDeletedOwner { get; set; }
        public virtual string GetTableName() => AADDeviceOwnerMap.tableName;
    }
}
