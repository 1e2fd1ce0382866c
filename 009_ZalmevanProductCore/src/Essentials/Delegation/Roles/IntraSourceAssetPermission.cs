/*
 * Defines a stored permission that links one user to one item under one profile, with an access
 * rule value, plus its NHibernate mapping. Identity rests on five fields: user, profile, item,
 * item type and profile type. Equals, GetHashCode and the composite key all use these five, while
 * accessRule is only a data column.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System.ComponentModel.DataAnnotations.Schema;

namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    public class IntraSourceAssetPermission
    {
        public virtual long userId { get; set; }
        public virtual int itemId { get; set; }
        public virtual int profileId { get; set; }
        public virtual int profileType { get; set; }
        public virtual int itemType { get; set; }
        public virtual long accessRule { get; set; }
        /// <summary>
        /// The parentId and parentType arguments are stored as profileId and profileType.
        /// </summary>
        public IntraSourceAssetPermission(long userId, int itemId, int parentId, int parentType, int itemType, long accessRule)
        {
            this.userId = userId;
            this.itemId = itemId;
            this.profileId = parentId;
            this.profileType = parentType;
            this.itemType = itemType;
            this.accessRule = accessRule;
        }

        public IntraSourceAssetPermission()
        {
        }
        /// <summary>
        /// Only the five key fields are compared, so two instances that differ only in accessRule
        /// are equal. With a null argument, item?.userId is null, the comparison fails and the
        /// method returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (IntraSourceAssetPermission)obj;
            if (userId == item?.userId && profileId == item.profileId && itemId == item.itemId
                && itemType == item.itemType && profileType == item.profileType)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Hashes the joined decimal text of the same five fields, so equal instances hash alike.
        /// Because no separator is used, userId 1 with profileId 23 and userId 12 with profileId 3
        /// give the same text, and Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (userId.ToString() + profileId.ToString() + itemId.ToString() + itemType.ToString() +
                    profileType.ToString()).GetHashCode();
        }
    }

    public class IntraSourceAssetPermissionMap : ClassMapping<IntraSourceAssetPermission>
    {
        public IntraSourceAssetPermissionMap()
        {
            Table(tableName);

            // NHibernate uses Equals and GetHashCode to track composite-key entities, so this key
            // list must stay in step with them.
            ComposedId(Map =>
            {
                Map.Property(x => x.userId);
                Map.Property(x => x.profileId);
                Map.Property(x => x.itemId);
                Map.Property(x => x.itemType);
                Map.Property(x => x.profileType);
            });

            Property(x => x.accessRule);
        }

        /// <summary>
        /// Static initialisers run before any constructor, so Table always receives this prefix
        /// joined to the converted class name.
        /// </summary>
        public static string tableName = "productcore_delegation_" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(IntraSourceAssetPermission).Name);
    }
}
