/*
 * Links stored mailbox messages to the Exchange audit events with OperationId 5007 or 5008 that
 * match them by internet message id. It copies each event's Id, Operation and UserId onto the
 * message. UpdateResyncDateTime can move a tenant's per-mailbox checkpoint back to an earlier time
 * in the background. ReSyncDelegation then works forward from that checkpoint in batches of 500
 * audit rows. It runs only while the checkpoint is behind the mailbox's messageLastSyncTime, and
 * it never reads events past that time. The checkpoint is a pair, delegationResyncDateTime plus
 * delegationLastProcessedInsertTime, and it is saved on the mailbox entity only after a batch's
 * bulk update succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Transform;
using ILog = Zalmevan.Common.Utils.CustomLogger;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class SyncEmailDelegation
    {
        /// <summary>
        /// Loads only the ten projected columns into ExchangeItem objects through AliasToBean, so
        /// other properties stay at their defaults. Rows come back sorted by CreationTime and then
        /// InsertTime, the same order the caller's checkpoint uses. That shared order is what lets
        /// maxResults-sized pages resume exactly where the last one stopped.
        /// </summary>
        private static IList<ExchangeItem> FetchAuditDataWithProjection(ICriterion filter, int maxResults)
        {
            var projectionList = Projections.ProjectionList()
                .Add(Projections.Property("Id").WithAlias("Id"))
                .Add(Projections.Property("CreationTime").WithAlias("CreationTime"))
                .Add(Projections.Property("ItemInternetMessageId").WithAlias("ItemInternetMessageId"))
                .Add(Projections.Property("Operation").WithAlias("Operation"))
                .Add(Projections.Property("UserId").WithAlias("UserId"))
                .Add(Projections.Property("MailboxGuid").WithAlias("MailboxGuid"))
                .Add(Projections.Property("MailboxOwnerUPN").WithAlias("MailboxOwnerUPN"))
                .Add(Projections.Property("SendAsUserSmtp").WithAlias("SendAsUserSmtp"))
                .Add(Projections.Property("SendOnBehalfOfUserSmtp").WithAlias("SendOnBehalfOfUserSmtp"))
                .Add(Projections.Property("InsertTime").WithAlias("InsertTime"));

            return DBService.GetSession()
                .CreateCriteria<ExchangeItem>()
                .Add(filter)
                .AddOrder(Order.Asc("CreationTime"))
                .AddOrder(Order.Asc("InsertTime"))
                .SetMaxResults(maxResults)
                .SetProjection(projectionList)
                .SetResultTransformer(Transformers.AliasToBean<ExchangeItem>())
                .List<ExchangeItem>();
        }

        /// <summary>
        /// Has no row limit and no ordering, so it returns every message that matches the filter.
        /// The projection keeps id and Guid next to the delegation fields that ReSyncDelegation
        /// overwrites and writes back.
        /// </summary>
        private static IList<MailboxMessages> FetchMessagesWithProjection(ICriterion filter)
        {
            var projectionList = Projections.ProjectionList()
                
                .Add(Projections.Property("tenantId").WithAlias("tenantId"))
                .Add(Projections.Property("mailboxId").WithAlias("mailboxId"))
                .Add(Projections.Property("id").WithAlias("id"))
                .Add(Projections.Property("Guid").WithAlias("Guid"))
                .Add(Projections.Property("internetMessageId").WithAlias("internetMessageId"))
                .Add(Projections.Property("delegationEventAuditId").WithAlias("delegationEventAuditId"))
                .Add(Projections.Property("delegateType").WithAlias("delegateType"))
                .Add(Projections.Property("delegateUpn").WithAlias("delegateUpn"))
                .Add(Projections.Property("isNeedToAddReplyTime").WithAlias("isNeedToAddReplyTime"));
                

            return DBService.GetSession()
                .CreateCriteria<MailboxMessages>()
                .Add(filter)
                .SetProjection(projectionList)
                .SetResultTransformer(Transformers.AliasToBean<MailboxMessages>())
                .List<MailboxMessages>();
        }

        /// <summary>
        /// Runs on a pool thread and is not awaited, so the caller returns at once. Any failure is
        /// only logged inside the task.
        /// </summary>
        public static void UpdateResyncDateTime(int tenantId, DateTime oldestDataReceived)
        {
            Task.Run(() =>
            {
                using (Common.Utils.Log.LogContext.PrintLogsUsing(ExchAnalyticsLogger.ExchLog.CustomLog))
                {
                    try
                    {
                        var entityCollection = DBService.FetchDatabaseItems<ExchangeMailboxEntity>(
                        Restrictions.Eq("TenantId", tenantId), null, 1000);
                        foreach (var entity in entityCollection)
                        {
                            // Moves the checkpoint only backwards. With a stored 10:00 and
                            // oldestDataReceived 09:00, the value becomes 09:00; with
                            // oldestDataReceived 11:00, 10:00 stays. The stored InsertTime half is
                            // left as it is, so it only filters rows whose CreationTime equals the
                            // new value exactly.
                            if (entity.delegationResyncDateTime == null || (oldestDataReceived < entity.delegationResyncDateTime))
                            {
                                DBService.DynamicUpdate(entity, (entity) => entity.delegationResyncDateTime = oldestDataReceived);
                                ExchAnalyticsLogger.ExchLog.Troubleshoot($" '{entity.Name}' is Updated with min Date : {oldestDataReceived}");
                            }
                            else
                                ExchAnalyticsLogger.ExchLog.Troubleshoot($" '{entity.Name}' Already with min Date : {entity.delegationResyncDateTime}");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExchAnalyticsLogger.ExchLog.Exception(ex, " UpdateResyncDateTime failed !", true);
                    }
                }
            });
        }

        /// <summary>
        /// Call this after message sync has advanced messageLastSyncTime. Errors are logged and not
        /// rethrown, so the checkpoint stays at the last batch that completed.
        /// </summary>
        public static void ReSyncDelegation(ExchangeMailboxEntity entity)
        {
            bool updatedRecords = true;

            try
            {
                var taskInfo = TaskContext.GetCurrent();

                // Both sides are nullable, and a lifted < returns false when either is null. A
                // mailbox with no checkpoint or no message sync time is therefore skipped.
                bool shouldProcess = entity.delegationResyncDateTime < entity.messageLastSyncTime;
                ILog logger = ExchAnalyticsLogger.ExchLog;

                logger.Info($"Delegation Sync {(shouldProcess ? "Started" : "Skipped (waiting for message sync)")} | delegationResyncDateTime: {entity.delegationResyncDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null"}, messageLastSyncTime: {entity.messageLastSyncTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null"}");

                if (!shouldProcess) return;

                var current = TaskContext.GetCurrent();
                current.UpdateClients(current.message, null,
                    $"Analyzing Audit Data to bind Email Delegation Details");

                Stopwatch overallTimer = Stopwatch.StartNew();
                List<MailboxMessages> updateMailBoxMessages = new List<MailboxMessages>();

               int totalAuditFetches = 0;
                    int totalMessagesUpdated = 0;
                    int batchNumber = 0;
                    long totalAuditFetchTimeMs = 0;
                    long totalMessageFetchTimeMs = 0;
                    long totalUpdateTimeMs = 0;
                    int updatedRows = 0;
                    // Second half of the checkpoint; it breaks ties between audit rows that share
                    // the checkpoint's CreationTime.
                    DateTime lastProcessedInsertTime = entity.delegationLastProcessedInsertTime;

                while (true)
                {
                    batchNumber++;
                    // Cancellation is checked only before a batch starts, so a batch already
                    // underway still finishes and saves its checkpoint.
                    if (taskInfo.IsCancellationRequested())
                    {
                        ExchAnalyticsLogger.ExchLog.Warn($"Delegation Sync interrupted - mailbox disabled from tracking | Batch: {batchNumber}");
                        break;
                    }

                    // Selects events strictly after the checkpoint pair and no later than
                    // messageLastSyncTime. For example, with a checkpoint of (10:00, insert
                    // 10:05), a row at (10:00, 10:04) is skipped, (10:00, 10:06) is taken, and
                    // (10:01, any) is taken. The criterion is rebuilt every iteration, so it picks
                    // up the checkpoint saved at the end of the previous batch.
                    var auditCriterion = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("TenantId", entity.TenantId))
                        .Add(Restrictions.Eq("MailboxGuid", entity.exchangeGuid.ToString()))
                        .Add(Restrictions.Between("OperationId", 5007, 5008))
                        .Add(Restrictions.Le("CreationTime", entity.messageLastSyncTime))
                        .Add(Restrictions.Disjunction()
                            .Add(Restrictions.Gt("CreationTime", entity.delegationResyncDateTime))
                            .Add(Restrictions.Conjunction()
                                .Add(Restrictions.Eq("CreationTime", entity.delegationResyncDateTime))
                                .Add(Restrictions.Gt("InsertTime", lastProcessedInsertTime))));

                    Stopwatch sw = Stopwatch.StartNew();
                    // Page size 500 must match the end-of-data test at the bottom of the loop.
                    var auditItems = FetchAuditDataWithProjection(auditCriterion, 500);
                    sw.Stop();
                    long fetchMs = sw.ElapsedMilliseconds;
                    totalAuditFetchTimeMs += fetchMs;
                    ExchAnalyticsLogger.ExchLog.Info($"Batch {batchNumber} | AuditFetch: {auditItems.Count} records in {fetchMs / 1000.0:F4}s (9 cols projected)");
                    totalAuditFetches += auditItems.Count;

                    if (!auditItems.Any())
                    {
                        ExchAnalyticsLogger.ExchLog.Dev($"Batch {batchNumber} | No audit data found, ending loop");
                        break;
                    }

                    // MinValue acts as a sentinel meaning no audit row was seen in this batch; it
                    // is reset each batch.
                    DateTime lastProcessedCreationTime = DateTime.MinValue;

                    // Restricts the matches to this mailbox's own messages whose ids appear
                    // anywhere in the current audit batch.
                    var messageCriterion = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("tenantId", entity.TenantId))
                        .Add(Restrictions.Eq("mailboxId", entity.Id))
                        .Add(Restrictions.In("internetMessageId",
                            auditItems.Select(x => x.ItemInternetMessageId).ToList()));

                    sw.Restart();
                    var messageList = FetchMessagesWithProjection(messageCriterion);
                    sw.Stop();
                    long messageFetchMs = sw.ElapsedMilliseconds;
                    totalMessageFetchTimeMs += messageFetchMs;
                    ExchAnalyticsLogger.ExchLog.Info($"Batch {batchNumber} | MessageFetch: {messageList.Count} records in {messageFetchMs / 1000.0:F4}s (13 cols projected)");

                    // Processing carries on even when nothing matches, so the checkpoint still
                    // moves past these audit rows and they are not fetched again.
                    if (!messageList.Any())
                    {
                        ExchAnalyticsLogger.ExchLog.Troubleshoot($"Batch {batchNumber} | No matching messages for {auditItems.Count} audit events");
                    }

                    int matchCount = 0;
                    foreach (var auditInfo in auditItems)
                    {
                        // Rows arrive sorted ascending, so the running maximum ends as the
                        // CreationTime of the batch's last row.
                        if (lastProcessedCreationTime < auditInfo.CreationTime)
                        {
                            lastProcessedCreationTime = auditInfo.CreationTime;
                        }

                        // Several stored messages can share one internet message id, and each of
                        // them is updated. When several events share an id, the event processed
                        // last leaves its values on the message object.
                        var matching_messages = messageList.Where(x => x.internetMessageId == auditInfo.ItemInternetMessageId);

                        foreach (var message in matching_messages)
                        {
                            try
                            {
                                // Only these three fields are written back; SendAs and OnBehalf
                                // values are only logged.
                                message.delegationEventAuditId = auditInfo.Id;
                                message.delegateType = auditInfo.Operation;
                                message.delegateUpn = auditInfo.UserId;
                                updateMailBoxMessages.Add(message);
                                matchCount++;
                                ExchAnalyticsLogger.ExchLog.Dev($"Matched | MsgId: {auditInfo.ItemInternetMessageId}, Op: {auditInfo.Operation}, User: {auditInfo.UserId}, SendAs: {auditInfo.SendAsUserSmtp ?? "null"}, OnBehalf: {auditInfo.SendOnBehalfOfUserSmtp ?? "null"}");
                            }
                            catch (Exception ex)
                            {
                                ExchAnalyticsLogger.ExchLog.Dev($"Error processing message | MsgId: {auditInfo.ItemInternetMessageId}, Error: {ex.Message}");
                            }
                        }
                        // Assigned for every row in order, so after the loop it holds the
                        // InsertTime of the last row. Because of the sort, that row is also the
                        // one with the highest CreationTime, which keeps the saved pair
                        // consistent.
                        lastProcessedInsertTime = auditInfo.InsertTime;
                    }

                    ExchAnalyticsLogger.ExchLog.Dev($"Batch {batchNumber} | Matched {matchCount} messages from {auditItems.Count} audit events");

                    sw.Restart();
                    // Writes only the three delegation columns; updatedRows receives the number of
                    // rows the update reports.
                    updatedRecords = DBService.BulkDynamicUpdate(updateMailBoxMessages,
                        new List<string> { "delegationEventAuditId", "delegateType", "delegateUpn" }, out updatedRows, false);
                    sw.Stop();
                    long updateMs = sw.ElapsedMilliseconds;
                    totalUpdateTimeMs += updateMs;

                    // Stopping before the checkpoint save means the next run fetches this same
                    // batch again.
                    if (!updatedRecords)
                    {
                        ExchAnalyticsLogger.ExchLog.Warn($"Batch {batchNumber} | Update FAILED (exception) | " +
                            $"Messages: {updateMailBoxMessages.Count}, Time: {updateMs / 1000.0:F4}s | " +
                            $"Checkpoint unchanged: {entity.delegationResyncDateTime}");
                        break;
                    }

                    // A count that differs from the list size is also treated as failure, and the
                    // checkpoint is left unsaved.
                    if (updatedRows != updateMailBoxMessages.Count)
                    {
                        ExchAnalyticsLogger.ExchLog.Warn($"Batch {batchNumber} | Update FAILED (row mismatch) | " +
                            $"Expected: {updateMailBoxMessages.Count}, Actual: {updatedRows} | " +
                            $"Possible silent failures - stopping batch, checkpoint unchanged: {entity.delegationResyncDateTime}");
                        break;
                    }

                    totalMessagesUpdated += updatedRows;
                    ExchAnalyticsLogger.ExchLog.Info($"Batch {batchNumber} | Updated {updatedRows} messages in {updateMs / 1000.0:F4}s");

                    current.UpdateClients(current.message, $"Processed {totalAuditFetches} Audits & updated {totalMessagesUpdated} Emails", $"Analyzing Audit Data to bind Email Delegation Details");

                    // Saves the pair to the database and also updates the in-memory entity, which
                    // the next iteration's criterion reads.
                    if (lastProcessedCreationTime != DateTime.MinValue)
                    {
                        entity.delegationResyncDateTime = lastProcessedCreationTime;
                        entity.delegationLastProcessedInsertTime = lastProcessedInsertTime;
                        entity.DynamicUpdate();
                        ExchAnalyticsLogger.ExchLog.Info($"Checkpoint updated to CreationTime: {entity.delegationResyncDateTime:yyyy-MM-dd HH:mm:ss.fff}, InsertTime: {entity.delegationLastProcessedInsertTime:yyyy-MM-dd HH:mm:ss.fff}");
                    }

                    // Emptied so the next batch's bulk update does not send this batch's messages
                    // again.
                    updateMailBoxMessages.Clear();

                    // A short page means the data is used up. A page of exactly 500 causes one
                    // more fetch, which comes back empty and ends the loop at the empty-result
                    // check.
                    if (auditItems.Count < 500)
                    {
                        ExchAnalyticsLogger.ExchLog.Dev($"Batch {batchNumber} | Received {auditItems.Count} < {500}, ending loop");
                        break;
                    }
                }

                overallTimer.Stop();
                // Reports totals for the whole run and the checkpoint's final value.
                ExchAnalyticsLogger.ExchLog.Info($"Delegation Sync COMPLETE | Audits: {totalAuditFetches}, Messages: {totalMessagesUpdated}, Batches: {batchNumber} | " +
                    $"Total: {ProcessReplyTime.FormatElapsed(overallTimer)} (AuditFetch: {totalAuditFetchTimeMs / 1000.0:F4}s, " +
                    $"MsgFetch: {totalMessageFetchTimeMs / 1000.0:F4}s, Update: {totalUpdateTimeMs / 1000.0:F4}s) | " +
                    $"delegationResyncDateTime: {entity.delegationResyncDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null"}");
            }
            catch (Exception ex)
            {
                // Failures inside a batch before its save leave the checkpoint at the previous
                // batch, so a later run repeats that work.
                ExchAnalyticsLogger.ExchLog.Exception(ex,
                    $"Delegation Sync failed for mailbox: {entity.Name} (Id: {entity.Id})", true);
            }
        }
    }
}
