/*
 * Stores edition pack records through an NHibernate by-code mapping. EditionPacks holds one pack
 * row, keyed by uniqueId, with its rule, feature, model-item and add-on data kept as strings.
 * EditionPacksMap binds it to a table whose name is built from the class name with a "license_"
 * prefix.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class EditionPacks
    {
        /// <summary>
        /// Mapped as the identifier; GlobalEditionPacks.UpdateEditionPacks matches incoming packs
        /// to stored rows by this value to choose between update and insert.
        /// </summary>
        public virtual int uniqueId { get; set; }

        public virtual int productId { get; set; }
        public virtual int bitMaskId { get; set; }

        public virtual int packType { get; set; }
        public virtual int editionId { get; set; }
        public virtual string editionName { get; set; }
        public virtual string packDisplayName { get; set; }
        public virtual int packId { get; set; }
        public virtual string includedFeatures { get; set; }

        public virtual string modelItems { get; set; }
        public virtual string availableAddOns { get; set; }
        public virtual string packRule { get; set; }

        public virtual string selectionRule { get; set; }

        public EditionPacks()
        {

        }

        /// <summary>
        /// Sets only the numeric identity and classification fields; names, display text and rule
        /// strings stay null.
        /// </summary>
        public EditionPacks(int packId, int uniqueId, int productId, int packType, int edition, int bitMaskId)
        {
            this.packId = packId;
            this.uniqueId = uniqueId;
            this.productId = productId;
            this.packType = packType;
            this.editionId = edition;
            this.bitMaskId = bitMaskId;
        }
    }
    public class EditionPacksMap : ClassMapping<EditionPacks>
    {
        public EditionPacksMap()
        {
            // Built from the type name, so renaming the class renames the table;
            // ClearAndReloadPacks truncates "license_edition_packs" as a literal, and the two must
            // stay in step.
            Table("license_" + StringUtil.CamelCaseToUnderscroreCase(typeof(EditionPacks).Name));

            Id(x => x.uniqueId);


            Property(x => x.packId);
            
            Property(x => x.editionId);
            Property(x => x.bitMaskId);

            Property(x => x.packDisplayName);
            Property(x => x.packType);

            Property(x => x.editionName);

            Property(x => x.productId);


            // A length above 4000 makes NHibernate pick a large-text column type on common
            // dialects instead of a bounded string.
            Property(x => x.selectionRule, mapping => { mapping.Length(4001); });
            Property(x => x.includedFeatures, mapping => { mapping.Length(4001); });
            Property(x => x.availableAddOns, mapping => { mapping.Length(4001); });
            Property(x => x.packRule, mapping => { mapping.Length(4001); });

            Property(x => x.modelItems, mapping => { mapping.Length(4001); });
            
        }
    }
}
