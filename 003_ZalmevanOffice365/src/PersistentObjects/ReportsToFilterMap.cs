/*
 * Gives ReportsToFilter a composite key of reportId and filterId and maps nothing else, so each
 * row is exactly one pair.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportsToFilterMap : ClassMapping<ReportsToFilter>
    {
        public ReportsToFilterMap()
        {
            ComposedId(map =>
            {
                map.Property(x => x.reportId);
                map.Property(x => x.filterId);
            });
        }
    }
}
