/*
 * NHibernate mapping that stores DirectoryServiceReplication in its own joined-subclass table.
 * That table is joined to the parent record through the five key columns TenantId, MachineId,
 * Computer, EventID and EventRecordID, and the row is removed when the parent row is deleted.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DirectoryServiceReplicationMap : JoinedSubclassMapping<DirectoryServiceReplication>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DirectoryServiceReplication).Name);

        public DirectoryServiceReplicationMap()
        {
            Table(tableName);
            Key(k =>
            {
                // The key columns must match the parent table's key in this same order.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            #region AD Object Replicated

            Property(p => p.DestinationDRA);
            Property(p => p.SourceDRA);
            Property(p => p.SourceAddr);
            Property(p => p.NamingContext);
            Property(p => p.Options);
            Property(p => p.StatusCode);

            #endregion

            Property(p => p.SessionID);
            Property(p => p.StartUSN);
            // EndUSN and USN are the only properties here with an explicit length, 4001; the
            // others take the mapper's default.
            Property(p => p.EndUSN, mapping => mapping.Length(4001));
            Property(p => p.Object);
            Property(p => p.Attribute);
            Property(p => p.TypeOfChange);
            Property(p => p.NewValue);
            Property(p => p.USN, mapping => mapping.Length(4001));
            Property(p => p.ReplicationEvent);
            Property(p => p.AuditStatusCode);
            Property(p => p.ReplicationStatusCode);
        }
    }
}
