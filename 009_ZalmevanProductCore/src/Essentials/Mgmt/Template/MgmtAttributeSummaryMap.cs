/*
 * Maps MgmtAttributeSummary to its table with NHibernate mapping-by-code. The row identity is the
 * pair GlobalIdentifier and ObjectInfo, so there is one row per attribute per object key; value,
 * template and audit fields are plain columns.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class MgmtAttributeSummaryMap : ClassMapping<MgmtAttributeSummary>
    {
        public MgmtAttributeSummaryMap()
        {
            Table(tableName);
            ComposedId(id => { id.Property(x => x.GlobalIdentifier); id.Property(x => x.ObjectInfo, mapping => { mapping.Length(4001); }); });
            Property(x => x.TemplateId);
            Property(x => x.versionId);
            Property(x => x.Persistent);
            Property(x => x.ObjectDetail, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.AttributeName);
            Property(x => x.CurrentValue, mapping => { mapping.Length(4001); });
            Property(x => x.PreviousValue, mapping => { mapping.Length(4001); });
            Property(x => x.PreviousTemplateId);
            Property(x => x.isLastUpdateByInteractiveMode);            
            Property(x => x.CreatedBy);
            Property(x => x.CreatedOn);
            Property(x => x.LastUpdatedBy);
            Property(x => x.LastUpdatedOn);
        }
        /// <summary>
        /// The static initializer runs before any instance is built, so Table(tableName) in the
        /// constructor always gets this name: TemplateObjectInfo.tablePreffix followed by the class
        /// name passed through CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = TemplateObjectInfo.tablePreffix + (StringUtil.CamelCaseToUnderscroreCase(typeof(MgmtAttributeSummary).Name));
    }
}
