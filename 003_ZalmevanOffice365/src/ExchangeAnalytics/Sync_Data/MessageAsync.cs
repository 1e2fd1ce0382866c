/*
 * Runs one message sync for a mailbox and, only when it finishes without interruption, marks
 * leftover restore-move messages in the database as hard deleted. StartAsync sets or detects the
 * mailbox's OnProgress tracking status and passes a MessageProcessing instance to
 * MessageCollection for the collection run. On interruption it waits for the processing task and
 * returns early. Otherwise postSyncEmailProcessing marks the stale messages through the shared
 * ExchangeDataCache, bulk writes them, then stores flag-date and activity records. The counters
 * and isFailed live on the instance and are only ever increased or set to true.
 */
using System.Collections.Concurrent;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using Quartz.Util;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using NHibernate.Criterion;
using System.Diagnostics;
using Zalmevan.Configurations;
using Zalmevan.Office365.ExchangeAnalytics.Data;
using InvalidOperationException = System.InvalidOperationException;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data;

public class MessageAsync
{
    /// <summary>
    /// Set to true on interruption or on an exception in StartAsync; nothing here sets it back to
    /// false.
    /// </summary>
    public bool isFailed { get; set; } = false;
    /// <summary>
    /// Counts restore-move messages marked deleted by postSyncEmailProcessing; otherEnumMessages
    /// counts fetched rows with any other move type, which are skipped.
    /// </summary>
    public int removedMessages { get; set; } = 0;

    public int otherEnumMessages { get; set; } = 0;

    public void StartAsync(ExchangeMailboxEntity mailbox , ExchangeDataCache exchangeDataCache, bool initialSync)
    {
        
        try
        {
            var dataHandlingMediator = new DataHandlingMediator(mailbox.mailboxUpn);
            var messageCollection = new MessageCollection();
            var messageProcessingObj = new MessageProcessing();
            // Set before collection starts, so the processing object knows the run type for the
            // whole batch.
            messageProcessingObj.initialSync = initialSync;
            //Initial phase of syncing | Sync lifted after crashes
            if (mailbox.syncInfo ==(int)ExchSyncProvider.TrackingStatus.OnProgress)
            {
                /*
                 Note:
                 * Because old cache, might have both none enum messages and restore messages and if we use old cache,
                 * we ends up in marking those none enum messages as deleted and proceed only with the restore messages.
                 * */
                DataHandlingMediator.clearQueueData(mailbox.mailboxUpn);
                // A previous run left the status at OnProgress without finishing, so its flag-date
                // data is discarded along with the queue; the status is already OnProgress, so no
                // database update is needed.
                FlagDateCache.ClearCache();
                ExchAnalyticsLogger.ExchLog.Warn($"----- Mailbox Prev Tracking status is OnProgress,So Cleared Queue & FlagData Cache -----");
            }
            else        //updating synctInfo only in initial stage, to avoid unwanted mailbox fetch & update at time.
            {
                // Stored before collection, so a crash mid-sync leaves OnProgress in the database
                // and the next run takes the clearing branch above.
                mailbox.syncInfo = (int)ExchSyncProvider.TrackingStatus.OnProgress;
                mailbox.DynamicUpdate();
            }
            // Runs in the calling thread; either the collector or the processing object can report
            // an interruption afterwards.
            messageCollection.CollectMessageBatch(mailbox, messageProcessingObj, dataHandlingMediator, exchangeDataCache);
            if (messageCollection.isInterrupted || messageProcessingObj.isInterrupted)
                this.isFailed = true;
            if(isFailed)
            {
                if (messageCollection?.ProcessThread != null)
                {
                    ExchAnalyticsLogger.ExchLog.Info("Waiting for ProcessThread to fiinish before exiting.");
                    // Returns false if the task is still running after 300 seconds; the method
                    // returns either way and skips deletion marking for the incomplete sync.
                    var result = messageCollection.ProcessThread.Wait(TimeSpan.FromSeconds(300));
                    if (!result)
                    {
                        ExchAnalyticsLogger.ExchLog.Error($"ProcessThread did not completed before exiting.");
                    }
                }
                return;
            }

            postSyncEmailProcessing(mailbox, exchangeDataCache, messageProcessingObj);
        }
        catch (Exception e)
        {
            // Exceptions are logged and turned into isFailed rather than rethrown to the caller.
            ExchAnalyticsLogger.ExchLog.Exception(e, $"Error - Exception Message : {e.Message}",true);
            this.isFailed = true;
        }
    }

    public void postSyncEmailProcessing(ExchangeMailboxEntity mailbox, ExchangeDataCache exchangeDataCache, MessageProcessing messProcessingObj)
    {
        try
        {
            var stp = Stopwatch.StartNew();

            // Matches this mailbox's moved messages not yet HardDelete_NonPurged whose updatedTime
            // is null or earlier than messageLastSyncTime; with a sync time of 10:00, a row
            // updated at 09:00 matches and one updated at 10:30 does not.
            var searchCriteria = Restrictions.Conjunction()
                .Add(Restrictions.Eq("tenantId", mailbox.TenantId))
                .Add(Restrictions.Eq("mailboxId", mailbox.Id))
                .Add(Restrictions.Not(Restrictions.Eq("MoveTypeEnum", MoveTypeEnum.None)))
                .Add(Restrictions.Not(Restrictions.Eq("messageDeletionStatus", (int)ExchSyncProvider.DeletionStatus.HardDelete_NonPurged)))
                .Add(Restrictions.Or(Restrictions.Lt("updatedTime", mailbox.messageLastSyncTime),
                    Restrictions.IsNull("updatedTime")));

            var markAsDeletedItemCollection = DBService.FetchDatabaseItems<MailboxMessages>(searchCriteria, null, 1000);

            var messagesActivitiesList = new List<MessageActivities>();  //only used for restoreMoveEnum
            var flagDateCache = new HashSet<DateTime>();

            foreach (var mailboxMessages in markAsDeletedItemCollection)
            {
                // Only RestoreMoveId rows are marked; every other move type is counted and
                // reported as an error at the end.
                if (mailboxMessages.MoveType != MoveType.RestoreMoveId)
                {
                    otherEnumMessages++;
                    continue;
                }
                removedMessages++;
                // Fills the local flagDateCache set, which later selects the flag-date records to
                // save.
                MailboxMessages.HandlingPermanentlyDeletedFlaggedMessage(mailboxMessages, flagDateCache);

                // Purge and discovery-hold moves are recorded as "MFA Removed" with code 10; any
                // other restore move is recorded with the HardDelete_NonPurged status.
                var results = (mailboxMessages.MoveTypeEnum == MoveTypeEnum.R_PurgesId || mailboxMessages.MoveTypeEnum == MoveTypeEnum.R_DiscoveryHoldsId);

                if (mailbox.HasSetting(MailboxEntitySetting.TrackEmailActivity))
                {
                    if (results)
                        messagesActivitiesList.Add(messProcessingObj.GetMessageChangeObj(mailbox, mailboxMessages.id, mailboxMessages.parentFolderName, "Zalmevan DB", mailboxMessages.subject, mailboxMessages.bodyPreview, mailboxMessages.fromAddress, mailboxMessages.sentDateTime, mailboxMessages.receivedDateTime, (DateTime)mailboxMessages.lastModifiedDateTime, "MFA Removed", 10));
                    else
                        messagesActivitiesList.Add(messProcessingObj.GetMessageChangeObj(mailbox, mailboxMessages.id, mailboxMessages.parentFolderName, "Zalmevan DB", mailboxMessages.subject, mailboxMessages.bodyPreview, mailboxMessages.fromAddress, mailboxMessages.sentDateTime, mailboxMessages.receivedDateTime, (DateTime)mailboxMessages.lastModifiedDateTime, "HardDelete (Non-Purged)", (int)ExchSyncProvider.DeletionStatus.HardDelete_NonPurged));
                    
                }

                mailboxMessages.deletedMessage = true;
                mailboxMessages.messageDeletionStatus = (int)ExchSyncProvider.DeletionStatus.HardDelete_NonPurged;

                // The bulk write below saves every MailboxMessages entry the cache holds, not just
                // the ones added in this loop.
                exchangeDataCache.Put(mailboxMessages, true);
            }

            // A failed write throws into the catch below, so the flag-date and activity writes are
            // skipped for this run.
            if (!DBService.BulkInsertOrUpdate(exchangeDataCache.GetAll<MailboxMessages>(), true, false))
                throw new Exception("Failed to Update deleteion state for emails in postEmailSyncProcessing");

            // Cleared only after a successful write, so the next batch starts with an empty cache.
            exchangeDataCache.clearCache<MailboxMessages>();

            // Saved only when non-empty; if the save fails, the warning is logged and the activity
            // insert still runs.
            var flagCache = FlagDateCache.GetCacheForDate(flagDateCache, mailbox.Id);
            if (flagCache != null && flagCache.Any())
            {
                var isInserted = DBService.BulkInsertOrUpdate(flagCache.ToList(), true, false);
                if (isInserted)
                    flagDateCache.Clear();
                else
                    ExchAnalyticsLogger.ExchLog.Warn($"Failed to Update modifiedEmailFlagDate for permanently deletedItems in DataBase, cache left uncleared.");
            }

            // The list stays empty when activity tracking is off for the mailbox.
            DBService.BulkInsert(messagesActivitiesList, false);
            stp.Stop();

            if (otherEnumMessages > 0)
                ExchAnalyticsLogger.ExchLog.Error($"Encountered : {otherEnumMessages} otherEnum Messages");

            ExchAnalyticsLogger.ExchLog.Info($"Marked DeletionStatus for : {removedMessages} restoreMoveEnum messages - time taken : {ProcessReplyTime.FormatElapsed(stp)}");
        }
        catch (Exception e)
        {
            // Failures here are only logged; isFailed is not set, so StartAsync still counts the
            // sync as successful.
            ExchAnalyticsLogger.ExchLog.Exception(e, "Post Sync Email procssing failed.", true);
        }
    }
}
