/*
 * Maps ReportsFilter with filterId as a database-generated identity key and each other property as
 * a column of the same name.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportsFilterMap : ClassMapping<ReportsFilter>
    {
        public ReportsFilterMap()
        {
            Id(x => x.filterId, map => map.Generator(Generators.Identity));
            Property(x => x.filterName);
            Property(x => x.description);
            // A length over 4000 lets the filters text use a large-text column instead of a
            // bounded string.
            Property(x => x.filters, mapping => mapping.Length(4001));
            Property(x => x.addedBy);
        }
    }
}
