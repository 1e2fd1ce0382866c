/*
 * Holds an operation's name and description and maps it to a prefixed table whose id the database
 * generates.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.AI
{
    public class OperationInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        public virtual int id { get; set; }

        public virtual string name { get; set; }

        public virtual string description { get; set; }
    }

    public class OperationInfoMap : ClassMapping<OperationInfo>
    {
        /// <summary>
        /// Computed once when the class is initialized: IntelligentSqlComposer.tablePrefix joined
        /// to CamelCaseToUnderscroreCase applied to the type name.
        /// </summary>
        public static string tableName = IntelligentSqlComposer.tablePrefix + typeof(OperationInfo).Name.CamelCaseToUnderscroreCase();

        public OperationInfoMap()
        {
            Table(tableName);
            // The Identity generator lets the database assign id on insert.
            Id(x => x.id, map => map.Generator(Generators.Identity));
            Property(x => x.name);
            Property(x => x.description, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }
}
