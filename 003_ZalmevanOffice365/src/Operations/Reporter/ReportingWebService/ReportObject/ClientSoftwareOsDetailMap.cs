/*
 * Maps ClientSoftwareOSDetail to a table named from the shared prefix and the underscored type
 * name, using the same columns and key as the browser detail mapping.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareOsDetailMap : ClassMapping<ClientSoftwareOSDetail>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ClientSoftwareOSDetail).Name);
        public ClientSoftwareOsDetailMap()
        {
            Table(tableName);

            // Tenant, date, UPN, name and version form the key together; count, access time,
            // object id and display name can change without creating a new row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.UPN);
                map.Property(x => x.Name);
                map.Property(x => x.Version);
            });
            Property(x => x.Count);
            Property(x => x.LastAccessTime);
            Property(x => x.ObjectId);
            Property(x => x.DisplayName);
        }
    }
}
