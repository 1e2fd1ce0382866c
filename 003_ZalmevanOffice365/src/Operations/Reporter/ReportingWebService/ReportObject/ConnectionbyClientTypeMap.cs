/*
 * Maps ConnectionbyClientType to a table named from the shared prefix and the underscored type
 * name.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionbyClientTypeMap : ClassMapping<ConnectionbyClientType>
    {
        public ConnectionbyClientTypeMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ConnectionbyClientType).Name));

            // The key has three parts, tenant, date and client type, so Count holds the single
            // value stored for each combination.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.ClientType);
            });
            Property(x => x.Count);
        }
    }
}
