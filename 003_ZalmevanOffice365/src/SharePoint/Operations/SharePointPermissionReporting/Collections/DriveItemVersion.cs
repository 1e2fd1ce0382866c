/*
 * Models one stored version of a drive item and maps it with NHibernate to a table keyed by seven
 * columns. The version's own id and size are filled first. Transform then copies the tenant, site
 * and drive keys and the parent and item ids from a DriveItem, and adds the version's size and a
 * count of one to that item's running totals. Equals uses the same seven columns as the composite
 * id, which NHibernate needs for composite keys.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DriveItemVersion
    {
        public virtual Int32 tenantIdPk { get; set; }
        public virtual Int32 siteType { get; set; }
        public virtual Int32 siteIdPk { get; set; }
        public virtual Int32 driveIdPk { get; set; }
        public virtual string parentId { get; set; }
        public virtual string itemId { get; set; }
        public virtual string id { get; set; }
        public virtual double doubleId { get; set; }
        public virtual DateTime lastModifiedDateTime { get; set; }
        public virtual Int64 size { get; set; }
        public virtual IdentitySet lastModifiedBy { get; set; }

        /// <summary>
        /// Compares tenantIdPk, siteType, siteIdPk, driveIdPk, parentId, itemId and id, the same
        /// columns as the composed id.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null obj fails this type test, so Equals(null) returns false.
            if(obj is DriveItemVersion)
            {
                var otherVersion = (DriveItemVersion)obj;

                if (otherVersion?.tenantIdPk == tenantIdPk && otherVersion.siteType == siteType && otherVersion.siteIdPk == siteIdPk && otherVersion.driveIdPk == driveIdPk && otherVersion.parentId == parentId && otherVersion.itemId == itemId && otherVersion.id == id)
                    return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // siteType is left out of the hash, but equal objects still hash alike because every
            // part used here is also compared in Equals.
            return $"{tenantIdPk}{siteIdPk}{driveIdPk}{parentId}{itemId}{id}".GetHashCode();
        }

        public virtual bool Transform(DriveItem item)
        {
            try
            {
                this.tenantIdPk = item.tenantIdPk;
                this.siteIdPk = item.siteIdPk;
                this.siteType = item.siteType;
                this.driveIdPk = item.driveIdPk;
                this.parentId = item.parentId;
                this.itemId = item.id;
                // The item's totals grow on each call, so calling Transform twice for the same
                // version counts it twice; size must be set before this call.
                item.versionSize += this.size;
                item.totalVersions += 1;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null item, is logged and not rethrown, and
                // the fields already copied keep their new values.
                Log.Exception(ex, null, true);
            }

            return false;
        }
    }

    public class DriveItemVersionMap : ClassMapping<DriveItemVersion>
    {

        public static string tableName = ("spod_analytics" + nameof(DriveItemVersion)).CamelCaseToUnderscroreCase();
        public DriveItemVersionMap()
        {
            var componentName = "Component";

            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantIdPk);
                map.Property(x => x.siteType);
                map.Property(x => x.siteIdPk);
                map.Property(x => x.driveIdPk);
                map.Property(x => x.parentId);
                map.Property(x => x.itemId);
                map.Property(x => x.id);
            });

            Property(x => x.doubleId);
            Property(x => x.size);
            Property(x => x.lastModifiedDateTime);
            
            Component(x => x.lastModifiedBy, IdentitySet.GetComponentMapAction(componentName + "lastModifiedBy".FirstCharToUpper()));
        }
    }
}
