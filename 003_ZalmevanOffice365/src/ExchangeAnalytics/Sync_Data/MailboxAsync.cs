/*
 * Runs one mailbox's sync from start to finish. It first merges the mailbox's proxy addresses into
 * its stored alias set and, if asked, clears stored data for a full resync. It then syncs folders,
 * messages, reply-time metrics and folder statistics in that order, flushing cached rows to the
 * tables between stages. Stage objects share one ExchangeDataCache, and a DataAnalyticsContext
 * keyed by tenant and mailbox id is set for the task while the stages run. Most stages stamp times
 * on the mailbox and persist them with DynamicUpdate, and most failures end in exitSync, which
 * marks the mailbox FAILURE and clears its queued data.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsCollection;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;


namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class MailboxAsync
    {

        /// <summary>
        /// Captured once in the constructor, so cancellation checks and progress messages go to the
        /// task that was current when this object was built.
        /// </summary>
        readonly TaskInfo taskinfo;

        public MailboxAsync()
        {
            this.taskinfo = TaskContext.GetCurrent();
        }

        /// <summary>
        /// Returns true only if every stage completes. It returns false when a stage reports
        /// failure, on cancellation or on any caught exception. syncPs decides whether folder
        /// statistics are fetched and copied into stats.
        /// </summary>
        public bool SyncMailboxData(ExchangeMailboxEntity mailbox, bool syncPs)
        {
            try
            {

                // After a successful sync the minimum is cleared so this run records a fresh one.
                // After a failure the earlier value is kept and carried into this run, then copied
                // near the end.
                if (mailbox.syncInfo == SyncStatus.SUCCESSFUL)
                    mailbox.minMailTimeProcessedInCurrentSync = null; // reset min mail value

                mailbox.isInitialSync = mailbox.IsInitalSync();

                int tenant = mailbox.TenantId;

                HashSet<string> formattedProxy = mailbox.FormatProxy(mailbox.userProxyAddresses);

                // The UPN is used when no proxy address formats, so the alias set is never left
                // empty.
                if (!formattedProxy.Any())
                {

                    formattedProxy.Add(mailbox.mailboxUpn);

                    ExchAnalyticsLogger.ExchLog.Warn(
                        $" mailbox.userProxyAddresses is empty, So adding UPN => {tenant} - {mailbox.Id}");
                }

                // Aliases accumulate across syncs: stored {a,b} and proxies {b,c} give {a,b,c}.
                // Addresses dropped from the proxy list stay. A null stored value starts from an
                // empty set.
                var allUserAlias = mailbox.allUserAlias?.DeserializeFromJson<HashSet<string>>() ??
                                   new HashSet<string>();

                allUserAlias.UnionWith(formattedProxy);

                mailbox.allUserAlias = allUserAlias.ToJsonString();
                mailbox.userAlias = allUserAlias;
                mailbox.DynamicUpdate();

                // Tenant and mailbox id identify the trend entity that later analytics rows attach
                // to.
                DataAnalyticsContext ctx = new DataAnalyticsContext();
                ctx.trendEntityKeyProperties.Add("ScopeId",
                    tenant);
                ctx.trendEntityKeyProperties.Add("Id",
                    mailbox.Id);
                ctx.entityPersistentModel = typeof(ExchangeMailboxEntity).FullName;
                ctx.auditDataSource = AuditDataSource.Exchange;

                using (var dataAnalyticsContext = DataAnalyticsContext.SetTaskContext(ctx))
                {
                    ExchangeDataCache exCache = new ExchangeDataCache();

                    ProcessReplyTime ReplyTimeCompute = new ProcessReplyTime();


                    // On an initial sync there is nothing to clear, so the flag is just dropped.
                    // Otherwise stored data is cleared and the mailbox is treated as initial so
                    // every stage fetches everything. A failed clear returns false directly,
                    // bypassing exitSync, so syncInfo and the queue are left as they were.
                    if (mailbox.doFullSync)
                    {
                        if (mailbox.isInitialSync)
                        {
                            mailbox.doFullSync = false;
                            mailbox.DynamicUpdate();

                            ExchAnalyticsLogger.ExchLog.Info(
                                "doFullSync Flag is on, but this is InitialSync hence Skipped Resync preparation");
                        }
                        else
                        {
                            PuRuleUtil.PrepareFullSyncForMailbox();

                            if ((bool)new ExchController().clearExchangeData(tenant, mailbox.Id.ToString()))
                            {
                                mailbox.RefreshEntityPropsOnFullSync();
                                mailbox.isInitialSync = true;
                                mailbox.DynamicUpdate();
                            }
                            else
                            {
                                ExchAnalyticsLogger.ExchLog.Error(
                                    $"ResyncRequired : clearExchangeData failed for {tenant} - {mailbox.Id}");

                                return false;
                            }
                        }

                    }

                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    ExchAnalyticsLogger.ExchLog.Troubleshoot(
                        $"Sync Starting : {tenant} - {mailbox.mailboxUpn} - Initial Sync : {mailbox.isInitialSync}");

                    ExchAnalyticsLogger.ExchLog.Info(
                        $"Sync Starting : {tenant} - {mailbox.Id} - Initial Sync : {mailbox.isInitialSync} - Last Sync Time {mailbox.LastSyncTime.ToLocalTime()} & Last SuccessFulSync time {mailbox.LastSuccessfulSyncTime.ToLocalTime()}");


                    // Sync stops unless the mailbox's stat row exists, since later stages write
                    // into it.
                    if (!StatManager.CheckMailboxStatExist(mailbox, exCache))
                        return exitSync(mailbox, false);

                    // Cancellation checkpoints sit between stages. The exception is caught below
                    // and logged as the mailbox being disabled from tracking.
                    if (taskinfo.IsCancellationRequested()) throw new OperationCanceledException();
                    taskinfo.UpdateClients(taskinfo.message, null, "Folder Sync is in Progress");

                    // folder 
                    mailbox.folderLastSyncTime = DateTime.UtcNow;
                    mailbox.DynamicUpdate();

                    FolderSync Folder_sync = new FolderSync(mailbox);

                    // The returned delta link is saved only when non-empty, so an empty result
                    // keeps the previous link for the next run.
                    var deltaLink_Folder =
                        Folder_sync.FolderDeltaSync(mailbox, exCache, mailbox.isInitialSync);
                    if (Folder_sync.isFailed)
                    {
                        ExchAnalyticsLogger.ExchLog.Error(
                            $" Error : Skipping ['{tenant}' - '{mailbox.Id}'] Sync => folder sync Failed - SyncTime : "
                            + stopwatch.Elapsed.Hours + " H : " + stopwatch.Elapsed.Minutes + " M : " +
                            stopwatch.Elapsed.Seconds + " Seconds");
                        return exitSync(mailbox, false);
                    }

                    List<MailboxFolders> mailboxFoldersList = exCache.GetAll<MailboxFolders>();

                    // Folder rows must reach the table before the cache is cleared. A failure
                    // throws and is handled by the general catch, which marks the sync failed.
                    if (!TableCache.BulkUpdate(mailboxFoldersList, true))
                    {
                        throw new Exception("Failure in updating Mailbox Folder details");
                    }

                    exCache.clearCache<MailboxFolders>();

                    DBService.BulkInsert(Folder_sync.FolderChangeLogs);
                    if (!deltaLink_Folder.IsNullOrEmpty()) mailbox.folderDeltalink = deltaLink_Folder;
                    mailbox.messageLastSyncTime = DateTime.UtcNow;
                    mailbox.folderLastSuccessfulSyncTime = DateTime.UtcNow;
                    mailbox.DynamicUpdate();

                    if (taskinfo.IsCancellationRequested()) throw new OperationCanceledException();

                    // Uses the folder list read before the cache was cleared, so it still holds
                    // this run's folders.
                    if (!StatManager.CheckFolderStatExist(mailboxFoldersList, exCache))
                        return exitSync(mailbox, false);


                    //  syncing mails
                    ExchAnalyticsLogger.ExchLog.Info($"Email Syncing...");

                    MessageAsync msg = new MessageAsync();
                    // Called synchronously, and success is read from isFailed right afterwards.
                    msg.StartAsync(mailbox, exCache, mailbox.isInitialSync);

                    if (msg.isFailed) return exitSync(mailbox, false);

                    mailbox.messageLastSuccessfulSyncTime = DateTime.UtcNow;
                    mailbox.replyTimeStartTime = DateTime.UtcNow;
                    mailbox.DynamicUpdate();

                    // Folders are reloaded from the table cache by the tenant:mailbox key, which
                    // includes rows just flushed above. The root folder is left out of
                    // post-processing.
                    List<MailboxFolders> folders = TableCache.GetMatching<MailboxFolders>(
                        $"{tenant}:{mailbox.Id}").Where(x => x.wellKnownName != "msgfolderroot").ToList();

                    Folder_sync.postSyncFolderProcessing(folders, mailbox, exCache);
                    if (taskinfo.IsCancellationRequested()) throw new OperationCanceledException();

                    taskinfo.UpdateClients(taskinfo.message, null, "Analyzing Reply & Conversation Metrics");

                    // Processing Reply Time

                    if (!ReplyTimeCompute.computeReplyTime(mailbox, mailbox.isInitialSync))
                        return exitSync(mailbox, false);

                    mailbox.replyTimeCompletedTime = DateTime.UtcNow;
                    mailbox.psFolderLastSyncTime = DateTime.UtcNow;
                    mailbox.DynamicUpdate();

                    if (taskinfo.IsCancellationRequested()) throw new OperationCanceledException();

                    taskinfo.UpdateClients(taskinfo.message, null, "FolderStatistics Sync is in Progress");

                    var psFolderLastSuccessfulSyncTime = mailbox.psFolderLastSuccessfulSyncTime;
                    FolderStatisticsSync psFolder = new FolderStatisticsSync();

                    int psFolderSyncIntervalMinute =
                        AppConfig.ReadConfig("psFolderSyncIntervalMinutes", 120);

                    // The statistics fetch runs when it has never succeeded, when the interval
                    // setting is 0, or when the interval has passed. Example: with the default 120
                    // minutes and a last success at 10:00 UTC, a run at 11:30 skips it and a run
                    // at 12:00 fetches.
                    if (!psFolderLastSuccessfulSyncTime.HasValue || psFolderSyncIntervalMinute == 0 || psFolderLastSuccessfulSyncTime.Value.AddMinutes((double)psFolderSyncIntervalMinute) <= DateTime.UtcNow)
                    {
                        taskinfo.UpdateClients(taskinfo.message, null, "FolderStatistics Sync is in Progress");

                        if (syncPs)
                            psFolder.SyncFolderRestApi(mailbox);
                    }
                    else
                    {
                        var time = DateTime.UtcNow - psFolderLastSuccessfulSyncTime;
                        ExchAnalyticsLogger.ExchLog.Info($"Skipped FolderStatisticsSync as the last sync happened " +
                                                         $"{ProcessReplyTime.FormatTimeSpan((TimeSpan)time)} before");
                    }

                    // The copy into stats runs on every sync with syncPs, even when the fetch
                    // above was skipped by the interval.
                    if (syncPs)
                        psFolder.SyncPsFolderDataToStat(mailbox, exCache);

                    // Folder and mailbox stats collected in the cache are written before the whole
                    // cache is emptied.
                    TableCache.BulkUpdate(exCache.GetAll<FolderStats>(), true);
                    TableCache.BulkUpdate(exCache.GetAll<MailboxStats>(), true);
                    exCache.clearAllItem();

                    // this is to get time data for reply which are more then 1 week after the conversationtopic. In a new sync when we resolve the conversion we need to again process it.
                    if (mailbox.minMailTimeProcessedInCurrentSync != null)
                    {
                        // Only a minimum recorded in this run or carried from a failed one
                        // replaces the stored value.
                        mailbox.minMailTimeProcessedToDataAnalytics =
                            mailbox.minMailTimeProcessedInCurrentSync;
                    }

                    // SUCCESSFUL is set only after every stage above has passed, which also makes
                    // the next run reset the minimum mail time.
                    mailbox.syncInfo = SyncStatus.SUCCESSFUL;
                    mailbox.LastSuccessfulSyncTime = DateTime.UtcNow;
                    mailbox.DynamicUpdate();

                    SyncEmailDelegation.ReSyncDelegation(mailbox);

                    stopwatch.Stop();
                    MailFolderViewMap.CreateView();

                    ExchAnalyticsLogger.ExchLog.Info(
                        $"Sync Finished - InitialSync : {mailbox.isInitialSync} - Time taken : {tenant} - {mailbox.Id} is {ProcessReplyTime.FormatElapsed(stopwatch)}");

                    taskinfo.UpdateClients(taskinfo.message, null, "Sync Completed");

                    TrendPuRule.trendLog.Info(
                        " mailbox id  triggerged " + mailbox.Id);

                    // Queues the trend update once the mailbox's data is complete.
                    TrendPuRule.AddToEntityTrendQueue(); // once mailbox completed add it to trigger

                }

            }
            catch (OperationCanceledException)
            {
                // The message assumes cancellation means tracking was turned off for this mailbox.
                string mailbox_stop_info = "Mailbox disabled from Tracking, Sync Interrupted";
                ExchAnalyticsLogger.ExchLog.Error(mailbox_stop_info);

                return exitSync(mailbox, false);
            }
            catch (Exception e)
            {
                ExchAnalyticsLogger.ExchLog.Exception(e);
                return exitSync(mailbox, false);
            }


            return exitSync(mailbox, true);
        }

        /// <summary>
        /// Called with true only by SyncMailboxData's normal end. On success syncInfo is left as
        /// set earlier, while on failure it becomes FAILURE. Queued data for the UPN is cleared in
        /// both cases, and the given status is returned unchanged.
        /// </summary>
        public bool exitSync(ExchangeMailboxEntity mailbox, bool syncStatus)
        {
            if (syncStatus == false)
            {
                mailbox.syncInfo = SyncStatus.FAILURE;
                mailbox.DynamicUpdate();
            }

            DataHandlingMediator.clearQueueData(mailbox.mailboxUpn);

            ExchAnalyticsLogger.ExchLog.Info(
                "'''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''' Completed ''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''''");

            return syncStatus;
        }

        /// <summary>
        /// Builds a ScanInfo from the three texts, with finishedInfol stored as finishedInfo.
        /// </summary>
        public static ScanInfo getSyncInfo(string mainMessage, string finishedInfol, string progress)
        {
            return new ScanInfo
            {
                mainMessage = mainMessage,
                progress = progress,
                finishedInfo = finishedInfol
            };
        }


    }
}
