/*
 * Maps a Graph client IDevice onto a persisted device row keyed by partition, tenant and object
 * id. The constructor copies nullable values only when they are present and serializes id
 * collections to JSON. It also follows the paged registered-owner and registered-user collections
 * to the end, storing each as a JSON list of object ids. DeviceMap binds the entity to its table
 * with the same key triple that Equals and GetHashCode use.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Constants;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using NHibernate.Linq;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class Device : Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual String alternativeSecurityIds { get; set; }
        public virtual DateTime approximateLastLogonTimestamp { get; set; }
        public virtual Guid deviceId { get; set; }
        public virtual String deviceMetadata { get; set; }
        public virtual int deviceObjectVersion { get; set; }
        public virtual String deviceOSType { get; set; }
        public virtual String deviceOSVersion { get; set; }
        public virtual String devicePhysicalIds { get; set; }
        public virtual String deviceTrustType { get; set; }
        public virtual Boolean dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual Boolean isCompliant { get; set; }
        public virtual Boolean isManaged { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual String registeredOwners { get; set; }
        public virtual String registeredUsers { get; set; }

        public Device()
        {
        }

        /// <summary>
        /// A nullable property without a value leaves its field at the default; for example, a
        /// device with no IsCompliant value stays false. partitionId is not assigned here and stays
        /// 0.
        /// </summary>
        public Device(int tenantId, IDevice device)
        {

            if (device.AccountEnabled.HasValue) accountEnabled = device.AccountEnabled.Value;
            alternativeSecurityIds = device.AlternativeSecurityIds.ToJsonString();
            if (device.ApproximateLastLogonTimestamp.HasValue) approximateLastLogonTimestamp = device.ApproximateLastLogonTimestamp.Value;
            if (device.DeviceId.HasValue) deviceId = device.DeviceId.Value;
            deviceMetadata = device.DeviceMetadata;
            if (device.DeviceObjectVersion.HasValue) deviceObjectVersion = device.DeviceObjectVersion.Value;
            deviceOSType = device.DeviceOSType;
            deviceOSVersion = device.DeviceOSVersion;
            devicePhysicalIds = device.DevicePhysicalIds.ToJsonString();
            deviceTrustType = device.DeviceTrustType;
            if (device.DirSyncEnabled.HasValue) dirSyncEnabled = device.DirSyncEnabled.Value;
            displayName = device.DisplayName;
            if (device.IsCompliant.HasValue) isCompliant = device.IsCompliant.Value;
            if (device.IsManaged.HasValue) isManaged = device.IsManaged.Value;
            if (device.LastDirSyncTime.HasValue) lastDirSyncTime = device.LastDirSyncTime.Value;
            // One list serves owners first and then users; it is replaced with a new list after
            // the owners are serialized, so the two JSON values do not mix.
            var registeredOwenerList = new List<dynamic>();
            var ownersPage = device.RegisteredOwners;
            // The do-while reads the current page before checking for more, so a single-page
            // collection is still read. GetNextPageAsync is waited on with .Result, which blocks
            // the thread for each page.
            do
            {
                var pages = ownersPage.CurrentPage.ToList();
                // Only each object's ObjectId is kept; two pages of 100 and 30 owners yield a JSON
                // array of 130 ids.
                registeredOwenerList.AddRange(pages.Select(directoryObject => directoryObject.ObjectId));
            } while (ownersPage.MorePagesAvailable && (ownersPage = ownersPage.GetNextPageAsync().Result) != null);
            registeredOwners = registeredOwenerList.ToJsonString();
            registeredOwenerList = new List<dynamic>();
            var usersPage = device.RegisteredUsers;
            do
            {
                // Same paging as for owners, here over RegisteredUsers.
                var pages = usersPage.CurrentPage.ToList();
                registeredOwenerList.AddRange(pages.Select(directoryObject => directoryObject.ObjectId));
            } while (usersPage.MorePagesAvailable && (usersPage = usersPage.GetNextPageAsync().Result) != null);
            registeredUsers = registeredOwenerList.ToJsonString();
        }
        /// <summary>
        /// Compares partition, tenant and object id, matching DeviceMap's composite key; a null
        /// argument fails the partition comparison, so the result is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (Device)obj;

            if (item?.partitionId == this.partitionId && item?.tenantId == this.tenantId && item?.objectId == this.objectId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Builds the same "partition|tenant|objectId" string that Contact uses, so equal
            // devices hash alike.
            var uniqueKey = String.Join("|",
                new List<object>
                {
                    this.partitionId,
                    this.tenantId,
                    this.objectId
                }
            );
            return uniqueKey.GetHashCode();
        }

        public virtual String GetTableName() => DeviceMap.tableName;

    }

    public class DeviceMap : ClassMapping<Device>
    {
        /// <summary>
        /// Set once at type initialization and used both by this mapping and by
        /// Device.GetTableName.
        /// </summary>
        public static String tableName = DirectoryObject.GetTableName(typeof(Device));
        public DeviceMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });
            this.Property(x => x.accountEnabled);
            // Columns holding JSON lists get length 4001, since the owner and user id arrays grow
            // with every page read.
            this.Property(x => x.alternativeSecurityIds, mapping => { mapping.Length(4001); });
            this.Property(x => x.approximateLastLogonTimestamp);
            this.Property(x => x.deviceId);
            this.Property(x => x.deviceMetadata);
            this.Property(x => x.deviceObjectVersion);
            this.Property(x => x.deviceOSType);
            this.Property(x => x.deviceOSVersion);
            this.Property(x => x.devicePhysicalIds, mapping => { mapping.Length(4001); });
            this.Property(x => x.deviceTrustType);
            this.Property(x => x.dirSyncEnabled);
            this.Property(x => x.displayName);
            this.Property(x => x.isCompliant);
            this.Property(x => x.isManaged);
            this.Property(x => x.lastDirSyncTime, mapping => { mapping.Length(4001); });
            this.Property(x => x.registeredOwners, mapping => { mapping.Length(4001); });
            this.Property(x => x.registeredUsers, mapping => { mapping.Length(4001); });
        }
    }
}
