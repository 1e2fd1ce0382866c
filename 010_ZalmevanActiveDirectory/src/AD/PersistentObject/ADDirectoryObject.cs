/*
 * Base for persisted directory objects. An object's identity is the pair TenantId and ObjectGuid,
 * which both Equals and GetHashCode use. GetTableName turns a type name into a table name under
 * one shared prefix, and derived types and their NHibernate mappings call it to name their tables.
 */
using System;
using System.Security.Principal;
using Zalmevan.ActiveDirectory.SyncJob;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Util;


namespace Zalmevan.ActiveDirectory.AD.PersistentObject {
    public abstract class ADDirectoryObject {

        /// <summary>
        /// This field is public, static and writable, so a change affects every name GetTableName
        /// computes afterward. Names already stored in static fields keep the prefix they were
        /// built with.
        /// </summary>
        public static string tablePrefix = "ad_";


        [SubPartitionId]
        [CommonAlias("DataSourceTypeId")]
        public virtual int TenantId { get; set; }

        [CommonAlias("ObjectId")]
        [BaseProperty]
        [UniqueProperty]
        public virtual Guid ObjectGuid { get; set; }

        public virtual int ObjectType { get; set; }
        public virtual int MachineId { get; set; }
        public virtual bool isInAnyGroup { get; set; }

        public virtual int Id { get; set; }
        public virtual Guid ParentId { get; set; }

        public virtual Guid ms_DS_ConsistencyGUID { get; set; }

        public static string GetTableName(Type objecType) {
            return tablePrefix + objecType.Name.CamelCaseToUnderscroreCase();
        }

        public override bool Equals(object obj)
        {
            // The exact runtime types must match, so two different derived types with the same
            // tenant and GUID compare unequal.
            if (obj == null || obj?.GetType() != GetType()) return false;
            ADDirectoryObject that = (ADDirectoryObject)obj;
            return TenantId == that.TenantId && ObjectGuid == that.ObjectGuid;
        }

        public override int GetHashCode()
        {
            // Hashes the text "TenantId-ObjectGuid", so tenant 3 hashes "3-" followed by the GUID.
            // Objects that Equals treats as equal therefore get the same hash.
            return ($"{TenantId}" + "-" + $"{ObjectGuid}").GetHashCode();
        }

        protected ADDirectoryObject() { }
    }
}
