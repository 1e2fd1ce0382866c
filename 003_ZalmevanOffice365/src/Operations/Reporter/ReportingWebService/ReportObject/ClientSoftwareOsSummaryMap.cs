/*
 * Maps ClientSoftwareOSSummary to a table named from the shared prefix and the underscored type
 * name, using the same key and columns as the browser summary.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareOsSummaryMap : ClassMapping<ClientSoftwareOSSummary>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ClientSoftwareOSSummary).Name);
        public ClientSoftwareOsSummaryMap()
        {
            Table(tableName);

            // The key matches the five fields compared in ClientSoftwareSummary.Equals, so Count
            // and DisplayOrder are plain columns.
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
