/*
 * Maps StaleMailboxDetail to an NHibernate table keyed by TenantId, Date and WindowsLiveID, with
 * DaysInactive, LastLogin and UserName as plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class StaleMailboxDetailMap : ClassMapping<StaleMailboxDetail>
    {
        /// <summary>
        /// Built once when the type is initialized. Unlike the transform maps, there is no "t_"
        /// segment after the prefix.
        /// </summary>
        public static string tableName =
            BaseReportObject.tablePrefix +
            StringUtil.CamelCaseToUnderscroreCase(typeof(StaleMailboxDetail).Name);
        public StaleMailboxDetailMap()
        {
            Table(tableName);
            ComposedId(map => 
            { 
                map.Property(x => x.TenantId); 
                map.Property(x => x.Date); 
                map.Property(x => x.WindowsLiveID); 
            });
            Property(x => x.DaysInactive);
            Property(x => x.LastLogin);
            Property(x => x.UserName);
        }
    }
}
