/*
 * Maps ConnectionbyClientTypeDetail to a table named from the shared prefix and the underscored
 * type name.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionbyClientTypeDetailMap : ClassMapping<ConnectionbyClientTypeDetail>
    {
        public ConnectionbyClientTypeDetailMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ConnectionbyClientTypeDetail).Name));

            // The four key parts are the same fields that the entity's Equals compares, so Count
            // and UserName are ordinary columns.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.WindowsLiveID);
                map.Property(x => x.ClientType);
            });
            Property(x => x.Count);
            Property(x => x.UserName);
        }
    }
}
