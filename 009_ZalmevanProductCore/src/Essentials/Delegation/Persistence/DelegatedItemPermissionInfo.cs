using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using System.ComponentModel.DataAnnotations;

using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence.Cache;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Dialect;
using Zalmevan.Common.TreeViewItems;
using Zalmevan.ProductCore.Essentials.PasswordBasedAuthProvider.AuthProviderDBService;
using Zalmevan.Common.Entity;
using Zalmevan.Common.TreeViewItems.Nodes.UserTree;
using Zalmevan.ProductCore.Essentials.Reporting.Message;
using Zalmevan.ProductCore.Essentials.Integrations.WinEventDefenderEDR.AccessImplementation;
using Zalmevan.ProductCore.Persistence.DataSourceUtil;
using Zalmevan.ProductCore.Essentials.Delegation.DelegatedItems;
using Zalmevan.ProductCore.Essentials.Delegation.Exceptions;
using Zalmevan.ProductCore.Persistence.AppTables;
using Zalmevan.ProductCore.Essentials.Reporting.Search;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.SideBarTabMenu;
using Zalmevan.ProductCore.Essentials.Report.DisplayPanelUtil.sharePoint.sites;
using Zalmevan.ProductCore.Essentials.ItSecurity.HiddenWidgets;
using Zalmevan.ProductCore.Architecture.ReportingTool;
using Zalmevan.ProductCore.Essentials.FormulaBuilder;
using Zalmevan.Common.FilePathUtil;
using Zalmevan.ProductCore.Essentials.Reporting.Utils;
using Zalmevan.ProductCore.Essentials.Integrations.Integration;
using Zalmevan.Common.Essentials.AdObject;
using Zalmevan.ProductCore.Essentials.ScriptDeployment;
using Zalmevan.Common.Utils.LinearIndexMap;
using Zalmevan.Common.Interface;
using Zalmevan.ProductCore.Persistence.Extensions.Aggregation;
using Zalmevan.ProductCore.Persistence.Extensions.Cacheable;
using Zalmevan.Common.Types;
using Zalmevan.Common.ADObject.v2;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.ItemsBypasses;


namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    /// <summary>
    /// One row per type, item and user; the three values together are the composite key.
    /// </summary>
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
        /// <summary>
        /// Equality covers all three key fields, matching the composed id in the mapping; an object
        /// of another type throws on the cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = (DelegatedItemPermissionInfo)obj;
            return o?.type == type && o?.itemId == itemId && o?.userId == userId;
        }
        public override int GetHashCode()
        {
            // Joined with "|" so that, for example, type 1 and item 23 give "1|23|…", never
            // colliding with type 12 and item 3.
            return (type.ToString() + "|" + itemId.ToString() + "|" + userId.ToString()).GetHashCode();
        }
        /// <summary>
        /// Adds to a static, unsynchronised set shared by the whole process; registering an id
        /// twice has no effect.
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
        /// Table name is "productcore_" plus the underscore form of the class name.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase("DelegatedItemPermissionInfo");
        public DelegatedItemPermissionInfoMap() {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.type);
                map.Property(x => x.itemId);
                map.Property(x => x.userId);
            });

        }
    }

}
