/*
 * Maps ExchangeMailbox to its own joined-subclass table keyed by TenantId and Id, and creates two
 * lookup indexes on that table. CreateIndexes works through a BatchExecutionTracker. It returns at
 * once when the tracker reports nothing pending. Otherwise it runs one named task per index, marks
 * the batch done and reports success only if no task remains pending. The constructor and the
 * index tasks both use the static tableName, so they act on the same table.
 */
using System.Collections.Generic;

using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ExchangeMailboxMap : JoinedSubclassMapping<ExchangeMailbox>
    {
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailbox));
        public ExchangeMailboxMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // The cascade on the composite key means that deleting the base audit row also
                // deletes the mailbox row.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.LogonType);
            Property(x => x.InternalLogonType);
            Property(x => x.MailboxGuid, mapping => mapping.Length(4001));
            Property(x => x.MailboxOwnerUPN, mapping => mapping.Length(4001));
            Property(x => x.MailboxOwnerSid, mapping => mapping.Length(4001));
            Property(x => x.MailboxOwnerMasterAccountSid, mapping => mapping.Length(4001));
            Property(x => x.LogonUserSid, mapping => mapping.Length(4001));
            Property(x => x.LogonUserDisplayName, mapping => mapping.Length(4001));
            Property(x => x.ExternalAccess);
            Property(x => x.OriginatingServer, mapping => mapping.Length(4001));
            Property(x => x.OrganizationName, mapping => mapping.Length(4001));
            Property(x => x.ClientInfoString, mapping => mapping.Length(4001));
            Property(x => x.ClientIPAddress, mapping => mapping.Length(4001));
            Property(x => x.ClientMachineName, mapping => mapping.Length(4001));
            Property(x => x.ClientProcessName, mapping => mapping.Length(4001));
            Property(x => x.ClientVersion, mapping => mapping.Length(4001));
            Property(x => x.Device, mapping => mapping.Length(4001));
            Property(x => x.OS, mapping => mapping.Length(4001));
            Property(x => x.DevicePlatform, mapping => mapping.Length(4001));
            Property(x => x.sumCount);
        }

        public static bool CreateIndexes()
        {
            var dbIndexTracker = new BatchExecutionTracker("DBIndex_ExchangeMailbox", false);
            // With no pending tasks there is nothing to create, so the method reports success
            // without calling DBService.
            if (!dbIndexTracker.HasAnyPendingTask())
                return true;

            // Each task name is the table name plus a suffix. The column name comes from the
            // property name through the same conversion used for the table name, so LogonType
            // passes through CamelCaseToUnderscroreCase just as the type name does.
            dbIndexTracker.Execute(tableName + "_logon_type", () => { return DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailbox.LogonType)) }, null, false, null, "BTree", false); }, 0);
            dbIndexTracker.Execute(tableName + "_mailbox_guid", () => { return DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailbox.MailboxGuid)) }, null, false, null, "BTree", false); }, 0);

            dbIndexTracker.Done(false, false);
            // The result reflects the tracker after the batch: it is true only when no task is
            // left pending, and that same value is logged and returned.
            bool indexStatus = !dbIndexTracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {indexStatus}");
            return indexStatus;
        }
    }
}
