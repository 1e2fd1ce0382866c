/*
 * Maps the OtherEvents audit record onto its own table as a joined subclass, so each row pairs
 * with a parent audit row through the same five identifying columns. The table name is computed
 * once from the type name. The constructor then registers the key and each persisted property, and
 * only T_SubjectUserSid has an explicit length.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class OtherEventsMap : JoinedSubclassMapping<OtherEvents>
    {
        /// <summary>
        /// Static and computed at type initialization, so the table name follows the class name:
        /// the "ad_audit_" prefix plus the underscore form of the type name.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(OtherEvents).Name); //change camelcase name to takes underscore + table prefix

        public OtherEventsMap()
        {
            Table(tableName);
            // These five columns are both this table's primary key and its join to the parent
            // table, so they must match the parent record's identifying fields. Cascade delete
            // lets the database remove this row when the parent row is deleted.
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

            Property(p => p.Reason, m =>
            {
            });

            Property(p => p.SubjectUserSid, m =>
            {
            });

            Property(p => p.SubjectUserName, m =>
            {
            });

            Property(p => p.SubjectDomainName, m =>
            {
            });

            Property(p => p.ClientProcessId, m =>
            {
            });

            Property(p => p.ClientProcessStartKey, m =>
            {
            });

            Property(p => p.PercentFull, m =>
            {
            });

            Property(p => p.AutoBackup_Channel, m =>
            {
            });

            Property(p => p.BackupPath, m =>
            {
            });

            Property(p => p.ErrorCode, m =>
            {
            });
            Property(p => p.EventProcessingFailure_EventID, m =>
            {
            });
            Property(p => p.PublisherName, m =>
            {
            });
            Property(p => p.PublisherGuid, m =>
            {
            });
            Property(p => p.ProcessID, m =>
            {
            });
            Property(p => p.PubID, m =>
            {
            });
            Property(p => p.PublisherID, m =>
            {
            });
            // Only the transformed SID gets an explicit length of 256; the other columns keep the
            // mapper's default sizing.
            Property(p => p.T_SubjectUserSid, x => x.Length(256));
        }
    }
}
