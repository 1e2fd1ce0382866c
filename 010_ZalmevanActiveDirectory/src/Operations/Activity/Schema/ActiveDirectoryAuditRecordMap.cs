/*
 * Maps the audit record entity to its database table with NHibernate and creates that table's
 * query indexes on demand. The constructor declares a five-part composite key and the plain event
 * columns. CreateIndexes runs four index builds through a BatchExecutionTracker and reports
 * whether any remain pending. The static table name is shared by the mapping and the index builds,
 * so both always target the same table.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Id;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ActiveDirectoryAuditRecordMap : ClassMapping<ActiveDirectoryAuditRecord>
    {
        /// <summary>
        /// The name is "ad_audit_" followed by the entity type name passed through
        /// CamelCaseToUnderscroreCase. It is static so that CreateIndexes can use it without
        /// building a mapping instance.
        /// </summary>
        public static string tableName = "ad_audit_" + typeof(ActiveDirectoryAuditRecord).Name.CamelCaseToUnderscroreCase();
        public ActiveDirectoryAuditRecordMap()
        {
            Table(tableName);
            // A row is identified only by all five values together, so one event record number may
            // repeat across tenants, machines, computers or event IDs. Subclasses compare equality
            // on these same five fields.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.MachineId);
                map.Property(x => x.Computer);
                map.Property(x => x.EventID);
                map.Property(x => x.EventRecordID);
            });
            Property(x => x.Source);
            Property(x => x.Provider_Guid);
            Property(x => x.Provider_EventSourceName);
            Property(x => x.EventID_Qualifiers);
            Property(x => x.Version);
            Property(x => x.Level);
            Property(x => x.LevelDisplayName);
            Property(x => x.Task);
            Property(x => x.TaskDisplayName);
            Property(x => x.Opcode);
            Property(x => x.OpcodeDisplayName);
            Property(x => x.T_Keywords);
            Property(x => x.TimeCreated_SystemTime);
            Property(x => x.TimeCreated_RawTime);
            Property(x => x.Correlation_ActivityID);
            Property(x => x.Correlation_RelatedActivityID);
            Property(x => x.Execution_ProcessID);
            Property(x => x.Execution_ThreadID);
            Property(x => x.Execution_ProcessorID);
            Property(x => x.Execution_SessionID);
            Property(x => x.Execution_KernelTime);
            Property(x => x.Execution_UserTime);
            Property(x => x.Execution_ProcessorTime);
            Property(x => x.Channel);
            Property(x => x.WorkloadId);
            Property(x => x.Security_UserID);
            Property(x => x.T_Security_UserID);
            Property(x => x.Operation);
            Property(x => x.CategoryId);
            Property(x => x.AuditStatus);
            Property(x => x.AuditLoggedDate);
            Property(x => x.MachineType);
            Property(x => x.AuditSuccess);
            Property(x => x.AuditFailure);
            Property(p => p.IsSystemOrServiceEvent);
        }

        /// <summary>
        /// Returns true when the tracker reports nothing pending, either before or after the
        /// builds. Each build is passed to the tracker as a delegate under its own task name, so
        /// the tracker decides when each one actually runs.
        /// </summary>
        public static bool CreateIndexes()
        {
            BatchExecutionTracker batchTracker = new BatchExecutionTracker("AD_DBIndex_ActiveDirectoryAuditRecord");

            // If nothing is pending, no index build is attempted and the method reports success at
            // once.
            if (!batchTracker.HasAnyPendingTask())
                return true;

            // The first two indexes sort descending on the event creation time and on the logged
            // date, to serve newest-first reads on either timestamp.
            batchTracker.Execute(tableName + "_time_created_system_time",
               () => DBService.CreateIndex(tableName, new List<String> { nameof(ActiveDirectoryAuditRecord.TimeCreated_SystemTime).CamelCaseToUnderscroreCase() + " DESC" }));

            batchTracker.Execute(tableName + "_audit_logged_date",
               () => DBService.CreateIndex(tableName, new List<String> { nameof(ActiveDirectoryAuditRecord.AuditLoggedDate).CamelCaseToUnderscroreCase() + " DESC" }));

            // A composite index on event ID then creation time supports filtering by event ID with
            // ordering or range on time.
            batchTracker.Execute(tableName + "_event_id_with_time_created_system_time",
                           () => DBService.CreateIndex(tableName, new List<String> { nameof(ActiveDirectoryAuditRecord.EventID).CamelCaseToUnderscroreCase(), nameof(ActiveDirectoryAuditRecord.TimeCreated_SystemTime).CamelCaseToUnderscroreCase() }));

            // An expression index on the lowered computer value, so queries comparing
            // lower(computer) can use it; this one alone is given an explicit index name.
            batchTracker.Execute(tableName + "_computer",
                () => DBService.CreateIndex(tableName, new List<string> { "lower(" + nameof(ActiveDirectoryAuditRecord.Computer).CamelCaseToUnderscroreCase() + ")" },
                                            indexName: "indx_1_computer"));

            batchTracker.Done();

            // Pending work is checked again after Done, and that result is both logged and
            // returned.
            bool isBatchTaskCompleted = !batchTracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {isBatchTaskCompleted}");
            return isBatchTaskCompleted;
        }

    }
}
