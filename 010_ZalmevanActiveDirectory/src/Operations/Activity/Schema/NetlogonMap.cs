/*
 * Maps the Netlogon record for NHibernate as a joined subclass. Its rows live in their own table
 * and join to the parent record's row through a five-column key. The table holds BinaryData plus
 * ten numbered attribute columns, with no further column settings.
 */
#pragma warning disable 1591

using System.Xml.Serialization;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class NetlogonMap : JoinedSubclassMapping<Netlogon>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(Netlogon));
        public NetlogonMap()
        {
            Table(tableName);
            base.Key(k =>
            {
                // The join key repeats the parent's identity columns in this order. Cascade delete
                // means that removing a parent row also removes its Netlogon row.
                k.Columns(c => c.Name("TenantId"), c => c.Name("MachineId"), c => c.Name("Computer"),c => c.Name("EventID"), c => c.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            base.Property(p => p.BinaryData);

            base.Property(p => p.Attribute1);
            base.Property(p => p.Attribute2);
            base.Property(p => p.Attribute3);
            base.Property(p => p.Attribute4);
            base.Property(p => p.Attribute5);
            base.Property(p => p.Attribute6);
            base.Property(p => p.Attribute7);
            base.Property(p => p.Attribute8);
            base.Property(p => p.Attribute9);
            base.Property(p => p.Attribute10);
        }
    }
}
