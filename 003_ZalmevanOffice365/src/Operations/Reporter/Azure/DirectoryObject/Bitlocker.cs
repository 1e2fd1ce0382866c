using Zalmevan.Common;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System.IO.Compression;
using Microsoft.Graph;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One disk-encryption recovery key per volume, linked to its device by deviceId and stored per
    /// tenant and partition.
    /// </summary>
    public class Bitlocker : MicrosoftTeam.PersistentObjects.ReportsAPI, IPartitionRecord
    {
        
        public virtual Guid id { get; set; }
        public virtual Guid deviceId { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string volumeType { get; set; }
        public virtual int volumeTypeCode { get; set; }
        public virtual string key { get; set; }

        /// <summary>
        /// Runs once, on the first use of Bitlocker, so the parser is registered before Graph
        /// responses for this type are parsed.
        /// </summary>
        static Bitlocker()
        {
            Office365.Operations.Graph.GraphClient.RegisterParsingFunction(nameof(Bitlocker), PreParsingHandler);
        }

        /// <summary>
        /// Malformed JSON returns null instead of throwing, so callers must expect null.
        /// </summary>
        public static Bitlocker PreParsingHandler(string value)
        {
            try
            {
                Bitlocker recoveryKey = Newtonsoft.Json.JsonConvert.DeserializeObject<Bitlocker>(value);
                return recoveryKey;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void Transform(object obj1, object obj2)
        {
            // Enum.Parse is case-sensitive and throws if volumeType is null or does not name a
            // VolumeType member. It must run after volumeType has been filled from the response.
            volumeTypeCode = (int)Enum.Parse(typeof(VolumeType), volumeType);
        }

        /// <summary>
        /// Equality uses TenantId and id only, and ignores partitionId even though it is part of
        /// the database key.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(Bitlocker))
            {
                return false;
            }

            Bitlocker recoveryKey = (Bitlocker)obj;

            if (this.TenantId == recoveryKey.TenantId
                && this.id == recoveryKey.id
                )
                return true;
            return false;
        }
        
        public override int GetHashCode()
        {
            // Built from the same two fields as Equals, so equal keys always hash the same.
            return (this.TenantId.ToString() + this.id.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return BitlockerMap.tableName;
        }
    }

    public class BitlockerMap : ClassMapping<Bitlocker>
    {
        /// <summary>
        /// The table name is the shared report prefix followed by "bitlocker".
        /// </summary>
        public static string tableName = MicrosoftTeam.PersistentObjects.ReportsAPI.tablePrefix + "bitlocker";

        public BitlockerMap()
        {
            Table(tableName);

            // partitionId is part of the key, so the same recovery key id may appear once in each
            // partition of a tenant.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.id);
                map.Property(x => x.partitionId);
            });
            Property(x => x.deviceId);
            Property(x => x.createdDateTime);
            Property(x => x.volumeType);
            Property(x => x.volumeTypeCode);
            Property(x => x.key);
        }
    }


    /// <summary>
    /// Holds only a recovery key id, for responses that return ids without key details.
    /// </summary>
    public class BitlockerId
    {
        public virtual Guid id { get; set; }
    }
}
