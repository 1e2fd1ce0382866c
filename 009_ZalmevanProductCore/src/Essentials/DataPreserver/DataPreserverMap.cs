/*
 * Maps DataPreserver for NHibernate with id as identifier; data and type get length 4001 so JSON
 * and type names are not capped at 4000 characters, others use default mapping.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.DataPreserver
{
    public class DataPreserverMap : ClassMapping<DataPreserver>
    {
        public DataPreserverMap()
        {
            Id(x => x.id);
            Property(x => x.data, mapping => { mapping.Length(4001); });
            Property(x => x.type, mapping => { mapping.Length(4001); });
            Property(x => x.category);
            Property(x => x.updatedBy);
            Property(x => x.createdTime);
            Property(x => x.lastUsedTime);
            Property(x => x.usageCount);
        }
    }
}
