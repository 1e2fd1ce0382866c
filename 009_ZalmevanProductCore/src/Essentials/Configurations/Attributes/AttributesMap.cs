/*
 * Configures NHibernate's mapping of Attributes onto the productcore_attributes table.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public class AttributesMap : AttributesMapping<Attributes>, IApp
    {
        public AttributesMap() : base(false)
        {
            // Queries on base classes or interfaces won't return these rows; only queries naming
            // this class will.
            Polymorphism(PolymorphismType.Explicit);

            Table("productcore_attributes");
        }
    }
}
