/*
 * Maps CustomPsEnumValues with a composite key of enumIdentifier and enumValue, the same pair its
 * Equals and GetHashCode use; enumKey is a plain column.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues
{
    public class CustomPsEnumValuesMap : ClassMapping<CustomPsEnumValues>
    {
        public CustomPsEnumValuesMap()
        {
            ComposedId(map =>
            {
                map.Property(x => x.enumIdentifier);
                map.Property(x => x.enumValue);
            });

            Property(x => x.enumKey);
        }
    }
}
