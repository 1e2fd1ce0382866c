/*
 * Describes one property of a model (its name, type, descriptions, possible values and several
 * flags) and maps it to a prefixed table. The row key is made of modelId and propertyId together.
 * Equals and GetHashCode are defined over those same two fields, so instances with the same key
 * compare equal.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.AI
{
    public class PropertyConfiguration
    {
        public virtual int modelId { get; set; }
        public virtual long propertyId { get; set; }
        public virtual string name { get; set; }
        public virtual string category { get; set; }
        public virtual string nameInDbFormat { get; set; }
        public virtual string type { get; set; }
        public virtual bool isDefault { get; set; }
        public virtual string sampleData { get; set; }
        public virtual string description { get; set; }
        public virtual string descriptionFromAI { get; set; }
        public virtual string possibleValues { get; set; }
        public virtual bool hasValMapping { get; set; }
        public virtual bool isVerified { get; set; }
        public virtual bool isXlsEntryMade { get; set; }
        public virtual bool isEnum { get; set; }

        /// <summary>
        /// Equality uses only the two key fields. A null argument gives null from the ?. access,
        /// which never equals an int, so the result is false. An argument of another type makes the
        /// cast throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            PropertyConfiguration that = (PropertyConfiguration)obj;

            if (that?.modelId == modelId && that?.propertyId == propertyId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the joined text of both key fields. For example, modelId 3 and propertyId 42 give
        /// "3|42", so equal keys always produce equal hashes.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object>() { modelId, propertyId }).GetHashCode();
    }

    public class PropertyConfigurationMap : ClassMapping<PropertyConfiguration>
    {
        /// <summary>
        /// Built once from IntelligentSqlComposer.tablePrefix and the type name passed through
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = IntelligentSqlComposer.tablePrefix + typeof(PropertyConfiguration).Name.CamelCaseToUnderscroreCase();

        public PropertyConfigurationMap()
        {
            Table(tableName);
            // Neither field alone is unique. A row is identified by the pair, and NHibernate uses
            // Equals and GetHashCode above to match instances with that composite key.
            ComposedId(map =>
            {
                map.Property(x => x.modelId);
                map.Property(x => x.propertyId);
            });
            Property(x => x.name);
            Property(x => x.isEnum);
            Property(x => x.category);
            Property(x => x.nameInDbFormat);
            Property(x => x.type);
            Property(x => x.isDefault);
            Property(x => x.hasValMapping);
            Property(x => x.sampleData);
            Property(x => x.description, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.descriptionFromAI, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.possibleValues, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.isVerified);
            Property(x => x.isXlsEntryMade);
        }
    }
}
