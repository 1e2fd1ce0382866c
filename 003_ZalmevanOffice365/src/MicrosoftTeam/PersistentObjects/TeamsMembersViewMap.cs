using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode.ModelInspector;

using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.QueryProcessor;
using Zalmevan.ProductCore.Essentials.ScopeManagement;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Reporting.Query;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Models;
using NHibernate;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reports.Tenant.Users;
using static Zalmevan.ProductCore.Essentials.Reporting.Util.PartitionRecordManager;
using Zalmevan.Office365.MicrosoftTeam.Cmdlets;
using Zalmevan.Office365.Database.Query.QueryFilterGenerators;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsMembersViewMap
    {
        /// <summary>
        /// The name comes from the shared table-name rule, so the view follows the same prefix
        /// convention as the mapped tables.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsMembersView));

        /// <summary>
        /// Returns true without creating anything; callers get success whatever the state of the
        /// database.
        /// </summary>
        public static bool CreateView()
        {
            return true;
        }
    }
}
