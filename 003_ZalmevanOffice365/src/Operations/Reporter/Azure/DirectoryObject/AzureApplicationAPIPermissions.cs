/*
 * Stores one row per permission entry, keyed by tenant, application object, resource application
 * and permission, with its NHibernate by-code mapping nested inside the entity. Equals and
 * GetHashCode use the same four fields that the mapping joins into the composite identifier, so
 * NHibernate treats rows with matching keys as one entity.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationAPIPermissions
    {
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual Guid resourceAppId { get; set; }
        public virtual string resourceAppName { get; set; }
        public virtual int permissionType { get; set; }
        public virtual Guid permissionId { get; set; }
        public virtual string permissionName { get; set; }

        /// <summary>
        /// A null argument returns false, because the null-conditional comparison is false. Two
        /// rows with equal keys are equal even when their names or type differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var app = (AzureApplicationAPIPermissions) obj;

            if (app?.appObjectId == appObjectId && app.tenantId == tenantId && app.resourceAppId == resourceAppId && app.permissionId == permissionId)
                return true;
            return false;
        }

        /// <summary>
        /// For tenant 5, the string is "5|" followed by the three Guids separated by bars, so equal
        /// keys always give equal hashes.
        /// </summary>
        public override int GetHashCode() => String.Join("|", new List<object> { this.tenantId, this.appObjectId, this.resourceAppId, this.permissionId }).GetHashCode();

        public virtual string GetTableName() => AzureApplicationAPIPermissionsMap.tableName;

        public class AzureApplicationAPIPermissionsMap : ClassMapping<AzureApplicationAPIPermissions>
        {
            /// <summary>
            /// This is resolved once per process, and GetTableName above returns this same value.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplicationAPIPermissions));

            public AzureApplicationAPIPermissionsMap()
            {
                Table(tableName);
                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.appObjectId);
                    map.Property(x => x.resourceAppId);
                    map.Property(x => x.permissionId);
                });

                Property(x => x.resourceAppName);
                Property(x => x.permissionName);
                Property(x => x.permissionType);
            }
        }
    }
}
