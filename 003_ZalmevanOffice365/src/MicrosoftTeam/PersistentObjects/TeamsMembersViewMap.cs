/*
 * Supplies the view name for TeamsMembersView, taken from ReportsAPI.GetTableName for that type
 * when this class is initialized. CreateView returns true and does no other work.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using static Zalmevan.ProductCore.Essentials.Reporting.Util.PartitionRecordManager;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsMembersViewMap
    {
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsMembersView));

        public static bool CreateView()
        {
            return true;
        }
    }
}
