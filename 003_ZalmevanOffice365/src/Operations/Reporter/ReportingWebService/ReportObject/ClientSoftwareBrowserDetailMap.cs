/*
 * Maps ClientSoftwareBrowserDetail to an NHibernate table whose name is the shared report prefix
 * followed by the underscored type name.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareBrowserDetailMap : ClassMapping<ClientSoftwareBrowserDetail>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ClientSoftwareBrowserDetail).Name);
        public ClientSoftwareBrowserDetailMap()
        {
            Table(tableName);

            // Tenant, date, UPN, name and version form the key together, so two records that
            // differ only in count, access time, object id or display name are the same row.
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
