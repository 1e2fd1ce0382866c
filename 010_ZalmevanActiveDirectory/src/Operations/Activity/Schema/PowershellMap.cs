/*
 * Persists Powershell as a joined subclass in its own table, keyed and joined to the parent row by
 * the five identifying columns. It maps the typed properties that were parsed from Data nodes. The
 * dataArray holding the raw nodes gets no mapping of its own. Script text, content info and
 * payload are given length 4001 because they can be long.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class PowershellMap : JoinedSubclassMapping<Powershell>
    {
        /// <summary>
        /// Computed once from the type name with the same "ad_audit_" prefix rule used by the other
        /// audit maps.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(Powershell).Name); //change camelcase name to takes underscore + table prefix

        public PowershellMap()
        {
            Table(tableName);
            // The five key columns must match the parent audit row. Cascade delete removes this
            // row when that parent row is deleted.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"),
                            c2 => c2.Name("MachineId"),
                            c3 => c3.Name("Computer"),
                            c4 => c4.Name("EventID"),
                            c5 => c5.Name("EventRecordID")
                            );
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(p => p.MessageNumber, m =>
            {
            });

            Property(p => p.MessageTotal, m =>
            {
            });

            // Script block text can span large scripts, so this column is given length 4001.
            Property(p => p.ScriptBlockText, m =>
            {
                m.Length(4001);
            });

            // ScriptBlockId and InstanceId are non-nullable Guid columns, so a row always holds a
            // value even when no Data node supplied one.
            Property(p => p.ScriptBlockId, m =>
            {
            });

            Property(p => p.Path, m =>
            {
            });

            Property(p => p.Param1, m =>
            {
            });

            Property(p => p.Param2, m =>
            {
            });

            Property(p => p.InstanceId, m =>
            {
            });

            Property(p => p.MaxRunspaces, m =>
            {
            });

            Property(p => p.MinRunspaces, m =>
            {
            });

            Property(p => p.FileName, m =>
            {
            });

            Property(p => p.ContentInfo, m =>
            {
                m.Length(4001);
            });
            Property(p => p.UserData, m =>
            {
            });

            Property(p => p.Payload, m =>
            {
                m.Length(4001);
            });
        }
    }
}
