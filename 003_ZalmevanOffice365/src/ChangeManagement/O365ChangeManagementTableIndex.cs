/*
 * Creates database indexes for change-management tables, using a BatchExecutionTracker to record
 * which index steps still need to run. CreateIndexes runs each entry in IndexFunctions as a named
 * task under an outer tracker. Each entry uses its own inner tracker for its index calls and
 * returns early when nothing is pending.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.ChangeManagement
{
    public class O365ChangeManagementTableIndex
    {
        /// <summary>
        /// New index methods are registered here; each returns whether its work finished.
        /// </summary>
        public static List<Func<Boolean>> IndexFunctions = new List<Func<Boolean>>
        {
            CreateIndexForMailboxObjectSummary
        };

        public static Boolean CreateIndexes()
        {
            // The tracker name includes the list count (one entry gives
            // ChangeManagementIndexes_1), so changing the list length yields a different tracker
            // name.
            BatchExecutionTracker batchTracker = new BatchExecutionTracker($"ChangeManagementIndexes_{IndexFunctions.Count}", true);
            if (!batchTracker.HasAnyPendingTask())
                return true;
            // Each task is keyed by the delegate's method name, so every entry must be a distinct
            // method.
            foreach (var function in IndexFunctions)
                batchTracker.Execute(function.Method.Name, function, 0);
            batchTracker.Done(false);
            return true;
        }

        /// <summary>
        /// DB Index for previous snapshot detail
        /// </summary>
        /// <returns></returns>
        public static Boolean CreateIndexForMailboxObjectSummary()
        {
            var batchTracker = new BatchExecutionTracker("DBIndex_MailboxObjectSummary", false);
            var tableName = "dc_exo_mailbox_objectsnapshotsummary";
            if (!batchTracker.HasAnyPendingTask())
                return true;
            batchTracker.Execute($"{tableName}_previous_object",
                                    () => DBService.CreateIndex(tableName,
                                            new List<string>()
                                            {
                                                    "tenant_id",
                                                    "guid",
                                                    "identity",
                                                    "primary_smtp_address",
                                                    "display_name",
                                                    "user_id",
                                                    "is_previous_object" }));
            batchTracker.Done(false);
            // CreateIndexes always returns true, but this method returns whether any task is still
            // pending after Done.
            return !batchTracker.HasAnyPendingTask();
        }
    }
}
