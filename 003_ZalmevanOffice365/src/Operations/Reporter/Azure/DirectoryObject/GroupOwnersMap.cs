using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Link row between a group and one owner, held per tenant.
    /// </summary>
    public class GroupOwners : Zalmevan.Office365.MicrosoftTeam.PersistentObjects.ReportsAPI
    {
        public virtual Guid GroupId { get; set; }
        public virtual Guid id { get; set; }
        public virtual bool aad_isDeleted { get; set; }

        public virtual string GetTableName()
        {
            return GroupOwnersMap.tableName;
        }

        /// <summary>
        /// Equality uses TenantId, GroupId and id, matching the mapped key. The cast throws if obj is
        /// not a GroupOwners.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            GroupOwners other = (GroupOwners)obj;
            if (this.TenantId != other.TenantId)
                return false;
            if (this.GroupId != other.GroupId)
                return false;
            if (this.id != other.id)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same three fields Equals compares, which keeps the two
            // methods consistent with each other.
            return (this.TenantId.ToString() + this.GroupId.ToString() + this.id.ToString() ).GetHashCode();
        }
    }

    public class GroupOwnersMap :ClassMapping<GroupOwners>
    {
        /// <summary>
        /// The table name is built once from the class name, with the ReportsAPI prefix added in
        /// front of "group_owners".
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(GroupOwners).Name);
        public GroupOwnersMap()
        {
            Table(tableName);
            ComposedId(map => {
                map.Property(x => x.TenantId);
                map.Property(x => x.GroupId);
                map.Property(x => x.id);
            });
            Property(x => x.aad_isDeleted);

        }
    }
}
