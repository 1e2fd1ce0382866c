/*
 * Maps ClientSoftwareBrowserSummary to a table named from the shared prefix and the underscored
 * type name, with one row per tenant, date, category, name and version.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareBrowserSummaryMap : ClassMapping<ClientSoftwareBrowserSummary>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ClientSoftwareBrowserSummary).Name);
        public ClientSoftwareBrowserSummaryMap()
        {
            Table(tableName);

            // These five key parts are the fields that ClientSoftwareSummary.Equals and
            // GetHashCode compare, so in-memory identity matches the database key.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.Category);
                map.Property(x => x.Name);
                map.Property(x => x.Version);
            });
            Property(x => x.Count);
            Property(x => x.DisplayOrder);
        }
    }
}
