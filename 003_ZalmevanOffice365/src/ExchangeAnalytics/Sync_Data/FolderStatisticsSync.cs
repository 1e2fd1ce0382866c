/*
 * Pulls per-folder statistics for Exchange mailboxes through a REST client, stores them as
 * MailboxFolderStatistics rows, and then folds them into cached FolderStats and per-mailbox
 * MailboxStats totals. SyncFolderRestApi fetches and persists the statistics and records success
 * in the instance field folderStatisticsUpdated. SyncPsFolderDataToStat, called afterwards on the
 * same instance, reads that flag to decide whether the statistics-derived fields are copied and
 * summed or only the Graph-derived counts are refreshed. GetEntryId re-encodes base64 store ids,
 * and the batch helpers build, send and parse Graph translateExchangeIds requests in chunks of
 * 1000 ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;


namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Holds one mutable flag per instance, so a fetch and the aggregation that reads its outcome
    /// must share an instance.
    /// </summary>
    public class FolderStatisticsSync
    {
        /// <summary>
        /// True only after the latest SyncFolderRestApi call on this instance persisted its rows;
        /// it is reset to false at the start of every fetch, so a failed fetch leaves it false.
        /// </summary>
        public bool folderStatisticsUpdated = false;

        /// <summary>
        /// Loads every mailbox, groups them by tenant and syncs each mailbox in turn with a fresh
        /// instance, so no flag carries over between mailboxes. Exceptions are caught inside
        /// SyncFolderRestApi, so one failing mailbox does not stop the loop.
        /// </summary>
        public static void StartSync()
        {
            var allMailbox = DBService.FetchDatabaseItems<ExchangeMailboxEntity>();
            var tenantGroup = allMailbox.GroupBy(x => x.TenantId);
            foreach (var group in tenantGroup)
            {
                foreach (var mailbox in group)
                    new FolderStatisticsSync().SyncFolderRestApi(mailbox);
            }

        }

        /// <summary>
        /// Fetches folder statistics with retries, assigns entry ids, transforms each row against
        /// the root folder and bulk-writes them for the tenant and mailbox. Any exception,
        /// including an empty result after all retries, is logged and swallowed, leaving
        /// folderStatisticsUpdated false.
        /// </summary>
        public void SyncFolderRestApi(ExchangeMailboxEntity thisMailbox)
        {
            // Collects the transformed rows handed to the bulk write; stays empty if anything
            // fails before the transform loop.
            List<MailboxFolderStatistics> updatableInstances = new List<MailboxFolderStatistics>();
            try
            {
                // Cleared first so a reused instance never reports a previous mailbox's success.
                folderStatisticsUpdated = false;
                ExchAnalyticsLogger.ExchLog.Info($"{thisMailbox.TenantId} - {thisMailbox.mailboxUpn} - PowerShellFolderSync");
                // getting folder statistics for the mailbox

                string requestUri = "Get-MailboxFolderStatistics";
                // Retry init
                int pageSize = 1_000;
                // The do-while checks retryCount-- > 0 after each failed attempt, so there are up
                // to six calls in all: one first call and five retries.
                int retryCount = 5;
                // The same dictionary is passed to every call, so rewriting its Prefer entry
                // inside the loop changes the page size the next attempt asks for.
                var header = new Dictionary<string, string> { };
                header.Add("Prefer", $"odata.maxpagesize={pageSize}");

                // Identity selects the mailbox; the three boolean switches ask for oldest and
                // newest items, analysis data and soft-deleted recipients.
                var parameters = new Dictionary<string, object>();
                parameters.Add("Identity", thisMailbox.Id);
                parameters.Add("IncludeOldestAndNewestItems", true);
                parameters.Add("IncludeAnalysis", true);
                parameters.Add("IncludeSoftDeletedRecipients", true);

                var folderStatisticsCollection = new List<MailboxFolderStatistics>();
                do
                {
                    // A non-empty list counts as success and ends the loop; an empty list is
                    // handled as a failed or timed-out attempt.
                    folderStatisticsCollection = ExchRestApiClient.Collect<MailboxFolderStatistics>(thisMailbox.TenantId, requestUri, parameters, 500, customHeaders: header);
                    if (folderStatisticsCollection.Count > 0)
                    {
                        break;
                    }// if we have a valid response we don't retry anymore
                     // If Response is Timeouted - Reduce size By Percent and compute again to Handle SP time expiring
                    pageSize = Math.Max(1, pageSize / (7 - retryCount));
                    header["Prefer"] = $"odata.maxpagesize={pageSize}";
                    ExchAnalyticsLogger.ExchLog.Error($"Retry FolderStatisticSync with reduced page size -> {pageSize} | Retry left ->{retryCount}");
                } while (retryCount-- > 0);

                // this sync must be succeed for the next steps
                if (!(folderStatisticsCollection.Count > 0))
                {
                    // Thrown when every attempt came back empty; the outer catch logs it, so
                    // nothing is written and the flag stays false.
                    throw new Exception("Powershell FolderStatisticsRequest Returns Null Response");
                }

                // Sets EntryId on each row from its FolderId before the rows are keyed,
                // transformed and persisted.
                EntryIdTransform(folderStatisticsCollection);

                // Keys rows by FolderId; a duplicate FolderId throws here and the whole mailbox
                // sync ends in the catch block.
                var statisticsDictionary = folderStatisticsCollection.ToDictionary(x => x.FolderId, x => x);

                // Picks the row whose FolderType is "Root". If none exists, FirstOrDefault yields
                // a default pair whose Value is null, and null is passed on to Transform.
                var RootFolder = statisticsDictionary.FirstOrDefault(x => x.Value.FolderType == "Root").Value;

                // Each row is transformed with the mailbox, the root row and the full dictionary,
                // so parent or root lookups can be made against the whole set.
                foreach (var stat in statisticsDictionary.Values)
                {
                    // Transform to Native Stat Object
                    stat.Transform(thisMailbox, RootFolder, statisticsDictionary);
                    updatableInstances.Add(stat);
                }

                // The flag and the mailbox's last successful sync time are set only when the bulk
                // write returns true; a false result is only logged.
                if (DBService.BulkInsertOrUpdateScopeBasedPartitionRecord<MailboxFolderStatistics>(updatableInstances, thisMailbox.TenantId, thisMailbox.Id))
                {
                    folderStatisticsUpdated = true;
                    // update MailboxEntity Last Successfull Sync Time
                    thisMailbox.psFolderLastSuccessfulSyncTime = DateTime.UtcNow;
                    // Persists the changed sync time on the mailbox entity right after the rows
                    // were written.
                    thisMailbox.DynamicUpdate();
                    ExchAnalyticsLogger.ExchLog.Info(" INFO : SyncFolderForPowershell Successful");
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Error($"Failed to BulkInsert MailboxFolderStatistics for mailbox {thisMailbox.Id} => {updatableInstances.Count} items.");
                }

            }
            catch (Exception exc)
            {
                // Catches every failure in the method, so callers never see an exception from it.
                ExchAnalyticsLogger.ExchLog.Exception(exc, " Error message : " + exc.ToJsonString());
            }
        }

        /// <summary>
        /// Overwrites EntryId on every item in place from its FolderId; an id that is not valid
        /// base64 throws from GetEntryId.
        /// </summary>
        private void EntryIdTransform(List<MailboxFolderStatistics> mailboxFolderStatistics)
        {
            foreach (MailboxFolderStatistics folderStatistic in mailboxFolderStatistics)
            {
                folderStatistic.EntryId = GetEntryId(folderStatistic.FolderId);
            }
        }

        /// <summary>
        /// Rebuilds folder and mailbox totals from the MailFolderView rows for this mailbox.
        /// Primary stats live under cacheId + ":1" and archive stats under cacheId + ":2", looked
        /// up in the passed cache first and in TableCache otherwise. Each non-permanently-deleted
        /// FolderStats is matched to its view row by id and added to either the primary or the
        /// archive totals, and everything is put back into the passed cache. Run SyncFolderRestApi
        /// on the same instance first, since folderStatisticsUpdated decides which fields are
        /// refreshed.
        /// </summary>
        public void SyncPsFolderDataToStat(ExchangeMailboxEntity thisMailbox, ExchangeDataCache exchangeDataCache)
        {

            MailboxStats primaryMailboxStats = exchangeDataCache.Get<MailboxStats>(thisMailbox.cacheId + ":" + 1);
            if (primaryMailboxStats == null)
            {
                primaryMailboxStats = TableCache.Get<MailboxStats>(thisMailbox.cacheId + ":" + 1);
            }
            // Resetting before the loop matters because the loop adds to these counters; without
            // it each run would add on top of the previous totals.
            ResetStatsForFreshComputation(primaryMailboxStats);

            MailboxStats archiveMailboxStats = exchangeDataCache.Get<MailboxStats>(thisMailbox.cacheId + ":" + 2);
            if (archiveMailboxStats == null)
            {
                archiveMailboxStats = TableCache.Get<MailboxStats>(thisMailbox.cacheId + ":" + 2);
            }
            ResetStatsForFreshComputation(archiveMailboxStats);

            // Sets of per-folder dates, reduced to one newest and one oldest date per mailbox
            // after the loop; duplicate dates collapse, which does not change the max or min.
            HashSet<DateTime> primaryMailboxNewestItemReceivedDateList = new HashSet<DateTime>();
            HashSet<DateTime> primaryMailboxOldestItemReceivedDateList = new HashSet<DateTime>();
            HashSet<DateTime> archiveMailboxNewestItemReceivedDateList = new HashSet<DateTime>();
            HashSet<DateTime> archiveMailboxOldestItemReceivedDateList = new HashSet<DateTime>();

            Dictionary<string, FolderStats> allFolderStatDict = new Dictionary<string, FolderStats>();
            var allFolderStatDicttemp = new List<FolderStats>();
            try
            {
                // Reads every cached FolderStats whose key matches tenantId:mailboxId, then drops
                // permanently deleted folders and keys the rest by id.
                allFolderStatDicttemp = TableCache.GetMatching<FolderStats>(thisMailbox.TenantId + ":" + thisMailbox.Id);
                allFolderStatDict = allFolderStatDicttemp.Where(x => x.FolderdeletionStatus != (int)FolderDeletionStatus.PermanentlyDeleted).ToDictionary(x => x.id, x => x);
            }
            catch (Exception uexc)
            {
                // A duplicate id makes ToDictionary throw; the method then logs both collections
                // and returns before any folder or mailbox stats are put back into the cache.
                ExchAnalyticsLogger.ExchLog.Exception(uexc, " Error Info: allFolderStatDicttemp :" + allFolderStatDicttemp?.ToJsonString() + "allFolderStatDict : " + allFolderStatDict?.ToJsonString() + "Printed values : " + string.Join("\n", allFolderStatDicttemp));
                ExchAnalyticsLogger.ExchLog.Error(" Error - Returnning Without Folderstat Update !!! - Exception Message : " + uexc.ToJsonString());
                return;
            }

            // Restricts the view query to rows whose tenantId and mailboxId both match this
            // mailbox.
            var criterion = Restrictions.Conjunction().Add(Restrictions.Eq("tenantId", thisMailbox.TenantId)).Add(Restrictions.Eq("mailboxId", thisMailbox.Id));
            var mailFolderViews = DBService.FetchDatabaseItems<MailFolderView>(criterion).ToList();
            Dictionary<string, MailFolderView> PsFolderStatsFolderidDictionary;
            try
            {
                // Keys view rows by folderIdRestId, the same id FolderStats uses; a duplicate
                // throws and the method returns without updating anything.
                PsFolderStatsFolderidDictionary = mailFolderViews.ToDictionary(x => x.folderIdRestId, x => x);
            }
            catch (Exception vexc)
            {
                ExchAnalyticsLogger.ExchLog.Exception(vexc, thisMailbox.TenantId + " - "+ thisMailbox.mailboxUpn + " - SyncPsFolderDataToStat - Error in Accessing View - Returnning Without Folderstat Update !!! ");
                return;
            }
            // Each folder is counted into either the primary or the archive totals, never both,
            // based on its folderVisibility.
            foreach (FolderStats aggregatedFolderStat in allFolderStatDict.Values)
            {
                // Anything other than FolderTypes.Primary is treated as the archive mailbox.
                bool isPrimaryMailBox = aggregatedFolderStat.folderVisibility == (int)FolderTypes.Primary;
                MailFolderView matchingView = null;
                try
                {
                    // The indexer throws when the view has no row for this folder; the catch logs
                    // it and skips the folder, so it is neither counted nor written back to the
                    // cache.
                    matchingView = PsFolderStatsFolderidDictionary[aggregatedFolderStat.id];
                }
                catch
                {
                    ExchAnalyticsLogger.ExchLog.Error(thisMailbox.TenantId + " - " + thisMailbox.mailboxUpn + $" - Error - '{aggregatedFolderStat.folderName}' Data is Missing In View - Continue with next folder");
                    continue;
                }


                // Fields from the statistics rows are copied and summed only when this instance
                // has just persisted fresh statistics; otherwise the folder keeps its earlier
                // values for these fields.
                if (folderStatisticsUpdated)
                {
                    aggregatedFolderStat.folderSizeOnly = matchingView.PsFolderSizePsFolder;
                    aggregatedFolderStat.folderSizeWithSubfolderSize = matchingView.PsFolderAndSubfolderSize;
                    aggregatedFolderStat.folderIdEntryId = matchingView.PsFolderIdEntryId;
                    aggregatedFolderStat.creationTime = matchingView.PsCreationTime;
                    aggregatedFolderStat.lastModifiedTime = matchingView.PsLastModifiedTime;
                    aggregatedFolderStat.archivePolicy = matchingView.PsArchivePolicy;
                    aggregatedFolderStat.deletePolicy = matchingView.PsDeletePolicy;
                    aggregatedFolderStat.folderPath = matchingView.PsFolderPathFslash;
                    aggregatedFolderStat.storageQuota = matchingView.PsStorageQuota;
                    aggregatedFolderStat.itemsInFolder = matchingView.PsItemsInFolder;
                    aggregatedFolderStat.hiddenItemsInFolder = matchingView.PsHiddenItemsInFolder;
                    aggregatedFolderStat.visibleItemsInFolder = matchingView.PsVisibleItemsInFolder;
                    aggregatedFolderStat.itemsInFolderAndSubfolders = matchingView.PsItemsInFolderAndSubfolders;
                    aggregatedFolderStat.newestItemReceivedDate = matchingView.PsNewestItemReceivedDate;
                    aggregatedFolderStat.newestItemLastModifiedDate = matchingView.PsNewestItemLastModifiedDate;
                    aggregatedFolderStat.oldestItemReceivedDate = matchingView.PsOldestItemReceivedDate;
                    aggregatedFolderStat.oldestItemLastModifiedDate = matchingView.PsOldestItemLastModifiedDate;
                    aggregatedFolderStat.movable = matchingView.PsMovable;
                    aggregatedFolderStat.recoverableItemsFolder = matchingView.PsRecoverableItemsFolder;
                    aggregatedFolderStat.percentageToRootFolder = matchingView.PsPercentageToRootFolder;
                    aggregatedFolderStat.percentageToParentFolder = matchingView.PsPercentageToParentFolder;

                    if (isPrimaryMailBox)
                    {
                        primaryMailboxStats.folderSizeOnly += matchingView.PsFolderSizeInBytes;
                        // Counts folders with a non-null archive policy; deletePolicyEnabled below
                        // does the same for delete policies.
                        primaryMailboxStats.archivePolicyEnabled += matchingView.PsArchivePolicy == null ? 0 : 1;
                        primaryMailboxStats.deletePolicyEnabled += matchingView.PsDeletePolicy == null ? 0 : 1;
                        primaryMailboxStats.totalPsItems += matchingView.PsItemsInFolder;

                        primaryMailboxStats.visiblePsItems += matchingView.PsVisibleItemsInFolder;
                        primaryMailboxStats.hiddenPsItems += matchingView.PsHiddenItemsInFolder;

                        // Newest dates are collected as they are, while oldest dates equal to
                        // DateTime.MinValue are left out so they cannot become the mailbox
                        // minimum.
                        primaryMailboxNewestItemReceivedDateList.Add(aggregatedFolderStat.newestItemReceivedDate);
                        if (aggregatedFolderStat.oldestItemReceivedDate != DateTime.MinValue)
                        {
                            primaryMailboxOldestItemReceivedDateList.Add(aggregatedFolderStat.oldestItemReceivedDate);
                        }
                    }
                    else
                    {
                        archiveMailboxStats.folderSizeOnly += matchingView.PsFolderSizeInBytes;
                        archiveMailboxStats.archivePolicyEnabled += matchingView.PsArchivePolicy == null ? 0 : 1;
                        archiveMailboxStats.deletePolicyEnabled += matchingView.PsDeletePolicy == null ? 0 : 1;
                        archiveMailboxStats.totalPsItems += matchingView.PsItemsInFolder;

                        archiveMailboxStats.visiblePsItems += matchingView.PsVisibleItemsInFolder;
                        archiveMailboxStats.hiddenPsItems += matchingView.PsHiddenItemsInFolder;

                        archiveMailboxNewestItemReceivedDateList.Add(aggregatedFolderStat.newestItemReceivedDate);
                        if (aggregatedFolderStat.oldestItemReceivedDate != DateTime.MinValue)
                        {
                            archiveMailboxOldestItemReceivedDateList.Add(aggregatedFolderStat.oldestItemReceivedDate);
                        }
                    }
                }
                // partial update items
                aggregatedFolderStat.messageItemCount = matchingView.totalItemCount;
                // Graph-derived counts are refreshed on every run, whatever the flag says.
                aggregatedFolderStat.unreadItemCount = matchingView.unreadItemCount;
                aggregatedFolderStat.subFolderCount = matchingView.childFolderCount;
                aggregatedFolderStat.folderSize = matchingView.folderSizeGraphFolder;

                // These counters were zeroed by ResetStatsForFreshComputation in every case, so
                // they are always recomputed in full from the matched folders.
                if (isPrimaryMailBox)
                {

                    primaryMailboxStats.totalFolders++;
                    if (matchingView.isHidden)
                    {
                        primaryMailboxStats.hiddenFolders++;
                    }
                    primaryMailboxStats.folderSize += matchingView.folderSizeGraphFolder;
                    primaryMailboxStats.unreadItemCount += matchingView.unreadItemCount;
                    primaryMailboxStats.messageItemCount += matchingView.totalItemCount;
                    // The three category checks compare against distinct values, so a folder adds
                    // to at most one of the default, system or user-created counters, and to none
                    // if its category is something else.
                    if (matchingView.foldertypeOwn == (int)FolderCategory.Default)
                    {
                        primaryMailboxStats.defaultFolders++;
                    }
                    if (matchingView.foldertypeOwn == (int)FolderCategory.System)
                    {
                        primaryMailboxStats.systemFolders++;
                    }
                    if (matchingView.foldertypeOwn == (int)FolderCategory.UserCreated)
                    {
                        primaryMailboxStats.userCreatedFolders++;
                    }
                }
                else
                {
                    archiveMailboxStats.totalFolders++;
                    if (matchingView.isHidden)
                    {
                        archiveMailboxStats.hiddenFolders++;
                    }
                    archiveMailboxStats.folderSize += matchingView.folderSizeGraphFolder;
                    archiveMailboxStats.unreadItemCount += matchingView.unreadItemCount;
                    archiveMailboxStats.messageItemCount += matchingView.totalItemCount;
                    if (matchingView.foldertypeOwn == (int)FolderCategory.Default)
                    {
                        archiveMailboxStats.defaultFolders++;
                    }
                    if (matchingView.foldertypeOwn == (int)FolderCategory.System)
                    {
                        archiveMailboxStats.systemFolders++;
                    }
                    if (matchingView.foldertypeOwn == (int)FolderCategory.UserCreated)
                    {
                        archiveMailboxStats.userCreatedFolders++;
                    }
                }

                {
                    // Every folder that matched a view row goes back into the exchange cache with
                    // the values set above.
                    exchangeDataCache.Put(aggregatedFolderStat, false);
                }
            }

            #region

            // Date aggregates are rebuilt only with fresh statistics. An empty set falls back to
            // DateTime.MaxValue for newest and DateTime.MinValue for oldest.
            if (folderStatisticsUpdated)
            {
                archiveMailboxStats.newestItemReceivedDateList = archiveMailboxNewestItemReceivedDateList.Any() ? archiveMailboxNewestItemReceivedDateList.Max(x => x) : DateTime.MaxValue;
                archiveMailboxStats.oldestItemReceivedDateList = archiveMailboxOldestItemReceivedDateList.Any() ? archiveMailboxOldestItemReceivedDateList.Min(x => x) : DateTime.MinValue;
                primaryMailboxStats.newestItemReceivedDateList = primaryMailboxNewestItemReceivedDateList.Any() ? primaryMailboxNewestItemReceivedDateList.Max(x => x) : DateTime.MaxValue;
                primaryMailboxStats.oldestItemReceivedDateList = primaryMailboxOldestItemReceivedDateList.Any() ? primaryMailboxOldestItemReceivedDateList.Min(x => x) : DateTime.MinValue;
            }

            // Both mailbox stats objects are put back even if no folder matched, so they then
            // carry the zeroed counters.
            exchangeDataCache.Put(archiveMailboxStats, false);
            exchangeDataCache.Put(primaryMailboxStats, false);

            #endregion;
            ExchAnalyticsLogger.ExchLog.Troubleshoot(" INFO : SyncPsFolderDataToStat Successful");

        }

        /// <summary>
        /// Zeroes the counters that SyncPsFolderDataToStat adds to. The statistics-derived sums are
        /// cleared only when folderStatisticsUpdated is true, because only then does the loop add
        /// them up again; clearing them otherwise would leave them at zero. The Graph-derived
        /// counters are always re-added, so they are always cleared.
        /// </summary>
        public void ResetStatsForFreshComputation(MailboxStats thisMailboxStat)
        {
            if (folderStatisticsUpdated) // If we have Consistent Data From PS We need to reset all as we are accumulating sum
            {
                thisMailboxStat.folderSizeOnly = 0;
                thisMailboxStat.archivePolicyEnabled = 0;
                thisMailboxStat.deletePolicyEnabled = 0;
                thisMailboxStat.totalPsItems = 0;
                thisMailboxStat.visiblePsItems = 0;
                thisMailboxStat.hiddenPsItems = 0;
            }

            thisMailboxStat.totalFolders = 0;
            thisMailboxStat.hiddenFolders = 0;
            thisMailboxStat.folderSize = 0;
            thisMailboxStat.messageItemCount = 0;
            thisMailboxStat.unreadItemCount = 0;
            thisMailboxStat.defaultFolders = 0;
            thisMailboxStat.systemFolders = 0;
            thisMailboxStat.userCreatedFolders = 0;
        }

        // Translate ID
        public Dictionary<string, string> GetEntryIds(List<string> allStoreIds)
        {
            var allEntryIds = new Dictionary<string, string>();
            foreach (var Id in allStoreIds)
            {
                allEntryIds[Id] = GetEntryId(Id);
            }
            return allEntryIds;
        }

        /// <summary>
        /// Strips the first and last byte from the decoded id and re-encodes the rest as base64.
        /// Example: bytes 01 AB CD 02 give hex "01ABCD02", the middle "ABCD" becomes bytes AB CD,
        /// base64 "q80=", and the URL-safe form is "q80" plus the padding count, "q801". Ids that
        /// decode to fewer than two bytes make Substring throw.
        /// </summary>
        private string GetEntryId(string storeId, bool UrlSafe = true)
        {
            byte[] rawId = Convert.FromBase64String(storeId);

            // BitConverter writes "01-AB-..." so the dashes are removed, leaving two hex
            // characters per byte.
            string FerEntryId = BitConverter.ToString(rawId).Replace("-", "");
            int dataLength = FerEntryId.Length;
            // Skipping two characters at the start and dropping four in total removes exactly one
            // byte from each end.
            string AfterOne = FerEntryId.Substring(2, dataLength - 4);
            byte[] AfterOneBin = new byte[AfterOne.Length / 2];
            // Turns each two-character hex pair back into one byte.
            for (int i = 0; i < AfterOne.Length; i += 2)
            {
                string tmpHold = AfterOne.Substring(i, 2);
                AfterOneBin[i / 2] = Convert.ToByte(tmpHold, 16);
            }
            string AfterTwo = Convert.ToBase64String(AfterOneBin);
            if (UrlSafe)
            {
                // The number of '=' padding characters, zero to two, is kept so it can be appended
                // as a single digit after trimming.
                int equalpaddingCount = AfterTwo.Length - AfterTwo.Replace("=", "").Length;
                // Replaces '/' with '_' and '+' with '-' so the id can appear in a URL, then
                // appends the padding count.
                string last = AfterTwo.TrimEnd('=').Replace('/', '_')
                    .Replace('+', '-') + equalpaddingCount;
                return last;
            }
            else
                return AfterTwo;
        }

        //get normal Id from translateAPI
        public Dictionary<string, string> GetTranslatedIdBatch(int TenantId, Guid mailboxId, List<string> idList, string sourceId, string targetId)
        {
            // Sends one Graph $batch request holding translateExchangeIds calls and returns a
            // source-to-target id map, or an empty map when no usable response arrives.
            ExchAnalyticsLogger.ExchLog.Troubleshoot("Translate ID started");

            var token = ServiceApplicationInfoCache.GetAuthToken(TenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(TenantId), true, ServiceApplicationName.ZalmeVanServiceApplication, true);
            // A null token is only logged; the request is still sent with the header built from
            // it.
            if (token == null)
            {
                ExchAnalyticsLogger.ExchLog.Info("Error : Access Token is null");
            }
            Dictionary<string, string> headers = new Dictionary<string, string>();

            headers.Add("Authorization", "Bearer " + token);

            var fileEndpoint = "https://graph.microsoft.com/v1.0/$batch";

            var requestBody = getJsonBody(mailboxId, idList, sourceId, targetId);

            GraphResponse<Response> graphResponse = GraphClient.PostGraphData<Response>(TenantId, fileEndpoint, null, headers, JsonConvert.SerializeObject(requestBody));
            int retryCount = 1;
            // Retries while the response is missing or any sub-response is not 200, at most five
            // times, sleeping 10, 20, 30, 40 and 50 seconds, which is 150 seconds at worst on top
            // of the request time.
            while ((graphResponse?.responses == null || graphResponse.responses.Any(x => x.status != 200)) && retryCount <= 5)
            {
                if (graphResponse?.responses == null)
                {
                    ExchAnalyticsLogger.ExchLog.Info(" Error : Translate Id returns Null response");
                    // Response was returned as null so retring.
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Info("Translate Id Status Code is Other than 200");
                }
                ExchAnalyticsLogger.ExchLog.Info($" INFO - Responses : {graphResponse?.responses.ToJsonString()} Sleep and Retry After {retryCount * 10} sec");
                ExchAnalyticsLogger.ExchLog.Troubleshoot($" INFO - Sleep and Retry After {retryCount * 10} seconds");
                // Sleep Timer for Graph Retry
                Thread.Sleep(retryCount * 10 * 1000);
                //Retry Request
                graphResponse = GraphClient.PostGraphData<Response>(TenantId, fileEndpoint, null, headers, JsonConvert.SerializeObject(requestBody));
                retryCount++;
            }

            // Even when some sub-responses succeed, ParseResultAsDict returns an empty map if any
            // one of them is not 200.
            if (graphResponse?.responses != null && graphResponse.responses.Any(x => x.status == 200))
                return ParseResultAsDict(graphResponse);
            else
                return new Dictionary<string, string>();
        }

        /// <summary>
        /// Splits the ids into chunks of 1000 and adds one POST translateExchangeIds sub-request
        /// per chunk, numbered from "0".
        /// </summary>
        public BatchRequest getJsonBody(Guid mailboxId, List<string> idList, string sourceId, string targetId)
        {
            // Batch Limitation - 20 with 1000 limit in each
            double buckets = (double)idList.Count / 1000;
            // Computes the ceiling of count/1000. For 2500 ids, Round(2.5) is 2, and because 2.5 >
            // 2 it becomes 3; 3000 ids give exactly 3; an empty list gives 0 sub-requests.
            int bucketCount = buckets > Math.Round(buckets) ? (int)Math.Round(buckets) + 1 : (int)Math.Round(buckets);
            // Above 20 chunks only a log entry is written; the loop below still adds one
            // sub-request per chunk.
            if (bucketCount > 20)
                ExchAnalyticsLogger.ExchLog.Troubleshoot($"Batch Count is {bucketCount}, so reduce input count to 20000");
            ExchAnalyticsLogger.ExchLog.Troubleshoot($"Inputed {idList.Count} entryIds - So Prepare json body with {bucketCount} Ids");

            BatchRequest batchRequest = new BatchRequest();
            batchRequest.requests = new List<TranslateAPIRequest>();

            for (int i = 0; i < bucketCount; i++)
            {
                // Chunk i takes ids from i*1000 onward, so the last chunk may hold fewer than
                // 1000.
                var requestList = idList.Skip(i * 1000).Take(1000);
                var sourceIdArray = requestList.Select(j => j.ToString()).ToArray();
                batchRequest.requests.Add(new TranslateAPIRequest
                {
                    id = i.ToString(),
                    method = "POST",
                    url = $"/users/{mailboxId}/translateExchangeIds",
                    headers = new Headers
                    {
                        ContentType = "application/json"
                    },
                    body = new TranslateAPIBody
                    {
                        inputIds = sourceIdArray,
                        sourceIdType = sourceId,
                        targetIdType = targetId
                    }
                });
            }
            return batchRequest;
        }

        /// <summary>
        /// Merges all sub-responses into one map of source id to target id; a later duplicate
        /// source id overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> ParseResultAsDict(GraphResponse<Response> allResponse)
        {
            Dictionary<string, string> sourceTargetIdDict = new Dictionary<string, string>();

            foreach (Response response in allResponse.responses)
            {
                // One failed sub-response discards results already collected from the others and
                // returns an empty map.
                if (response.status != 200)
                {
                    ExchAnalyticsLogger.ExchLog.Warn($" Error : Translate Id respponse Status : {response.status}, Response => {response?.ToJsonString()}");
                    return new Dictionary<string, string>();
                }
                foreach (TranslateAPI item in response?.body?.value)
                {
                    sourceTargetIdDict[item.sourceId] = item.targetId;
                }
            }
            return sourceTargetIdDict;
        }

        /// <summary>
        /// Builds a map from store-style folder ids to REST ids, using both each row's own pair and
        /// its parent's pair. Empty ids are skipped, and the first mapping seen for a key is kept
        /// because ContainsKey blocks later writes.
        /// </summary>
        public Dictionary<string, string> ToDictionaryForPair(IEnumerable<MailboxFolderStatistics> data)
        {
            var result = new Dictionary<string, string>();
            foreach (var item in data)
            {
                if (!string.IsNullOrEmpty(item.FolderId))
                    if (!string.IsNullOrEmpty(item.RestId) && !result.ContainsKey(item.FolderId))
                        result[item.FolderId] = item.RestId;
                if (!string.IsNullOrEmpty(item.ParentFolderId))
                    if (!string.IsNullOrEmpty(item.ParentRestId) && !result.ContainsKey(item.ParentFolderId))
                        result[item.ParentFolderId] = item.ParentRestId;
            }
            return result;
        }
    }
}
