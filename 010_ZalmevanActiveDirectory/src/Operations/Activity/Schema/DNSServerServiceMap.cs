/*
 * NHibernate mapping that stores DNSServerService in its own joined-subclass table, keyed to the
 * parent record by the same five columns used for equality.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DNSServerServiceMap : JoinedSubclassMapping<DNSServerService>
    {
        /// <summary>
        /// The table name is "ad_audit_" plus the class name as converted by StringUtil.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DNSServerService).Name);

        public DNSServerServiceMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // Deleting the parent row also deletes this row.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Only the split-out values and BinaryData become columns; the Data array itself is
            // not mapped.
            Property(p => p.BinaryData);
            Property(p => p.param1);
            Property(p => p.param2);
            Property(p => p.param3);
            Property(p => p.param4);
            Property(p => p.VirtualizationID);
        }
    }
}
