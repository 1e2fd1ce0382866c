using Zalmevan.Common;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Microsoft.Graph;
using System.Collections.Concurrent;
using Zalmevan.Office365.Operations.Graph;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Office365.Configurations;
using System.Security.Cryptography;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One link between a device object and one of its users, kept per tenant.
    /// </summary>
    public class AADDeviceUser
    {
        public virtual int TenantId { get; set; }
        
        public virtual Guid id { get; set; }
        public virtual Guid? deviceId { get; set; }
        public virtual Guid deviceObjectId { get; set; }
        
        [JsonProperty("@removed")]
        public virtual JObject removed { get; set; }
        public virtual string t_removed { get; set; }
        public virtual string reason { get; set; }

        public virtual bool isDeletedUser { get; set; } = false;

        /// <summary>
        /// Copies the tenant and both device ids from the parent device. The argument must be an
        /// AADDevices, or the cast throws InvalidCastException.
        /// </summary>
        public virtual void Transform(object Device)
        {
            AADDevices device = (AADDevices)Device;
             TenantId = device.tenantId;
             deviceId = device.deviceId;
             deviceObjectId = device.objectId;
        }

        /// <summary>
        /// Equality uses TenantId, id and deviceId, matching the composite database key.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Exact type check, so subclasses and NHibernate proxies never compare equal to a
            // plain instance.
            if (obj == null || obj.GetType() != typeof(AADDeviceUser))
            {
                return false;
            }

            AADDeviceUser deviceUser = (AADDeviceUser)obj;
            if (TenantId == deviceUser.TenantId
                && this.id == deviceUser.id
                && this.deviceId == deviceUser.deviceId
                )
                return true;
            return false;
        }
        
        /// <summary>
        /// Hashes the same three fields as Equals, so equal objects always share a hash. For example,
        /// tenant 12 hashes the string "12" followed by the user id Guid text and the device id text.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + id.ToString() + deviceId.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return AADDeviceUserMap.tableName;
        }
    }

    public class AADDeviceUserMap : ClassMapping<AADDeviceUser>
    {
        public static string tableName = DirectoryObject.GetTableName(typeof(AADDeviceUser));

        public AADDeviceUserMap()
        {
            Table(tableName);

            // The key is tenant, user id and device id. deviceId is nullable, so rows whose device
            // has no deviceId carry a null in the key.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.id);
                map.Property(x => x.deviceId);
            });

            Property(x => x.deviceObjectId);
            Property(x => x.reason);
            Property(x => x.isDeletedUser);
        }
    }
}
