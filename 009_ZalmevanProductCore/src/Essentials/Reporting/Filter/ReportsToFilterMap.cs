/*
 * Maps ReportsToFilter with NHibernate mapping-by-code and no generated id; the key is composed of
 * reportId and filterId.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    public class ReportsToFilterMap : ClassMapping<ReportsToFilter>, ZalmeVan.Essentials.Core.TableConfigurations.ITenant, ZalmeVan.Essentials.Core.TableConfigurations.IApp
    {
        /// <summary>
        /// Uses the same prefix as ReportsFilterMap, followed by this entity's class name in
        /// underscore form.
        /// </summary>
        public static string tableName = "productcore_reportfilter_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ReportsToFilter).Name);
        public ReportsToFilterMap()
        {
            Table(tableName);
            ComposedId(map => { map.Property(x => x.reportId); map.Property(x => x.filterId); });

        }
    }
}
