/*
 * Maps ReportsFilter with NHibernate mapping-by-code: it names the table, makes filterId a
 * database-generated identity and lists the persisted properties.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    public class ReportsFilterMap : ClassMapping<ReportsFilter>, ZalmeVan.Essentials.Core.TableConfigurations.ITenant, ZalmeVan.Essentials.Core.TableConfigurations.IApp
    {
        /// <summary>
        /// The table name is built once from a fixed prefix plus the entity's class name, converted
        /// by StringUtil from camel case to underscores.
        /// </summary>
        public static string tableName = "productcore_reportfilter_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ReportsFilter).Name);
        public ReportsFilterMap()
        {
            Table(tableName);
            Id(x => x.filterId, map => { map.Generator(Generators.Identity); });
            Property(x => x.filterName);
            Property(x => x.description);
            // filters and queryRuleFilters get an explicit length of 4001, while the other string
            // properties keep the default.
            Property(x => x.filters, mapping => mapping.Length(4001));
            Property(x => x.addedBy);
            Property(x => x.defaultFilterUniqueId);
            Property(x => x.visibility);
            Property(x => x.saveToOtherReports);
            Property(x => x.persistentModel);
            Property(x => x.queryRuleFilters, mapping => mapping.Length(4001));
            Property(x => x.hideInClient);
        }
    }
}
