/*
 * Holds a text block of values for a property, tagged with a mapper id, a module and a submodule,
 * in a prefixed table whose id the database generates.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.AI
{
    public class ValueMapping
    {
        public virtual int id { get; set; }
        public virtual int propertyId { get; set; }
        public virtual int mapperId { get; set; }
        public virtual string module { get; set; }
        public virtual string subModule { get; set; }
        public virtual string values { get; set; }
    }

    public class ValueMappingMap : ClassMapping<ValueMapping>
    {
        public static string tableName = IntelligentSqlComposer.tablePrefix + typeof(ValueMapping).Name.CamelCaseToUnderscroreCase();

        public ValueMappingMap()
        {
            Table(tableName);
            // The Identity generator lets the database assign id on insert, so id need not be set
            // beforehand.
            Id(x => x.id, map => map.Generator(Generators.Identity));
            Property(x => x.propertyId);
            Property(x => x.mapperId);
            Property(x => x.module);
            Property(x => x.subModule);
            // values is the only long column, with a length of 4001.
            Property(x => x.values, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }
}
