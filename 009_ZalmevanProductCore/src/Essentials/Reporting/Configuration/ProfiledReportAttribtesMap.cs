/*
 * Maps ProfiledReportAttributes onto one table with NHibernate's by-code mapping: five properties
 * together form the row identity, and the other seven are stored as ordinary columns.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ProfiledReportAttribtesMap:ClassMapping<ProfiledReportAttributes>, ITenant, IApp
    {
        public ProfiledReportAttribtesMap()
        {
            Table("productcore_profiled_report_attributes");

            // The key is the combination of all five values, so changing any one of them addresses
            // a different row instead of updating this one.
            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.moduleId);
                map.Property(x => x.configType);
                map.Property(x => x.configTypeId);
                map.Property(x => x.attributeId);
            }
            );
            Property(x => x.priority);
            Property(x => x.sortBy);
            Property(x => x.width);
            Property(x => x.sortByPriority);
            Property(x => x.clientTransformer);
            Property(x => x.customAttributeName);
            Property(x => x.columnSettings);
        }
    }
}
