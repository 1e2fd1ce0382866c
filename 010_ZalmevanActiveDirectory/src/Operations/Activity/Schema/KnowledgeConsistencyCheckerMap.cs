/*
 * Maps KnowledgeConsistencyChecker to its own joined-subclass table keyed by the five identity
 * fields and stores the ten positional attributes as columns. The raw Data array itself has no
 * column.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class KnowledgeConsistencyCheckerMap : JoinedSubclassMapping<KnowledgeConsistencyChecker>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(KnowledgeConsistencyChecker).Name);

        public KnowledgeConsistencyCheckerMap()
        {
            Table(tableName);
            Key(k =>
            {
                // This is the same five-column key, in the same order, as the entity's Equals and
                // the other audit maps, and deleting the parent row cascades here.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.Attribute1);
            Property(p => p.Attribute2);
            Property(p => p.Attribute3);
            Property(p => p.Attribute4);
            Property(p => p.Attribute5);
            Property(p => p.Attribute6);
            Property(p => p.Attribute7);
            Property(p => p.Attribute8);
            Property(p => p.Attribute9);
            Property(p => p.Attribute10);
        }
    }
}
