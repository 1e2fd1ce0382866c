/*
 * Represents a permission entry identified by type, item id and user id, and maps it with
 * NHibernate to a table whose composite key is exactly that triple. Equals and GetHashCode use the
 * same three fields, which NHibernate needs for composed-id entities. A static set collects the
 * registered low-level delegation control ids.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using System.ComponentModel.DataAnnotations;

using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Dialect;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;


namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    public class DelegatedItemPermissionInfo
    {
        public virtual int type { get; set; }
        public virtual long itemId { get; set; }
        public virtual long userId { get; set; }

        public DelegatedItemPermissionInfo(int type, long itemId, long userId)
        {
            this.type = type;
            this.itemId = itemId;
            this.userId = userId;
        }

        public DelegatedItemPermissionInfo() { }
        public override bool Equals(object obj)
        {
            var o = (DelegatedItemPermissionInfo)obj;
            // All three key fields must match. A null obj gives false, because the lifted
            // comparisons against null are false.
            return o?.type == type && o?.itemId == itemId && o?.userId == userId;
        }
        public override int GetHashCode()
        {
            // The hash joins the same fields as Equals. For example, type 1, item 42 and user 7
            // give "1|42|7".
            return (type.ToString() + "|" + itemId.ToString() + "|" + userId.ToString()).GetHashCode();
        }
        /// <summary>
        /// The set is static and shared by all callers, and adding an id that is already present
        /// leaves it unchanged.
        /// </summary>
        public static void RegisterLowLevelDelegationControl(int delegationControlId)
        {
            LowLevelDelegationControlIDs.Add(delegationControlId);
        }
        public static HashSet<int> LowLevelDelegationControlIDs = new HashSet<int>();
    }

    public class DelegatedItemPermissionInfoMap : ClassMapping<DelegatedItemPermissionInfo>
    {
        /// <summary>
        /// The table name is "productcore_" followed by the class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase("DelegatedItemPermissionInfo");
        public DelegatedItemPermissionInfoMap() {
            Table(tableName);
            // The composite key lists the same three properties that Equals and GetHashCode use.
            ComposedId(map =>
            {
                map.Property(x => x.type);
                map.Property(x => x.itemId);
                map.Property(x => x.userId);
            });

        }
    }

}
