/*
 * Collects a mailbox's messages from Microsoft Graph with per-folder delta queries, sending up to
 * 20 folders per $batch POST and reading the reply as a stream of per-folder start, item and end
 * events. CollectMessageBatch drives the loop: it fills the batch from a folder queue, builds
 * per-folder requests with GenerateBatchRequestBody and GetMessageEndpointRelativeUrl, and hands
 * each successful folder page to addToQueue, which updates the folder's links and enqueues the
 * page on the DataHandlingMediator. Each folder carries its own pageSize, pageSizeStreak and
 * retryCount, which ModifyPageSize lowers after timeouts and raises after runs of successes.
 * Collection pauses on mre while the mailbox queue is full and, once done, waits on mreFinal until
 * the queue drains; both waits end only when Set or mreFinalSet is called.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Zalmevan.ProductCore.Essentials.Caching;

using System.Text.Json;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.ProductCore.AppEnvironment;

using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.ExchangeAnalytics.Data;
using System.Diagnostics;


namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class MessageCollection : Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit.IDataCollector

    {
        /// <summary>
        /// Set to true only after the folder loop ends without an early return; returns on
        /// cancellation, a failed envelope or interruption leave it false.
        /// </summary>
        public bool isCompleted { get; set; } = false;
       /// <summary>
       /// Set on failures that stop collection, such as no folders, cancellation, a failed
       /// envelope, a 410, exhausted retries, an empty link-less page or an exception other than
       /// NullReferenceException; the stream loop stops on it, while the outer loops test
       /// newProcessObj.isInterrupted instead.
       /// </summary>
       public bool isInterrupted { get; set; } = false;

        /// <summary>
        /// Back-pressure wait handle: the collection loop blocks on it while the mailbox queue
        /// level is at or above MaxQueueLevelLimit, and Set releases it.
        /// </summary>
        ManualResetEvent mre = new ManualResetEvent(false);
        /// <summary>
        /// Final wait handle: after the last batch the collection blocks on it until the mailbox
        /// queue is empty, and mreFinalSet releases it.
        /// </summary>
        ManualResetEvent mreFinal = new ManualResetEvent(false);
        /// <summary>
        /// Holds the task returned by the latest MessageProcessing.TriggerProcess call; it is
        /// replaced each time processing is started again.
        /// </summary>
        public System.Threading.Tasks.Task ProcessThread { get; set; }

        // back-pressure threshold: the collection waits while the mailbox's queue level is at or above this value
        public const int MaxQueueLevelLimit = 2;

        /// <summary>
        /// Releases a back-pressure wait in CollectMessageBatch; the loop still re-checks the queue
        /// level after waking, so an early Set only causes one extra check.
        /// </summary>
        public bool Set()
        { return mre.Set(); }

        /// <summary>
        /// Releases the final drain wait; the loop re-checks the queue count and waits again if
        /// pages remain.
        /// </summary>
        public bool mreFinalSet()
        { return mreFinal.Set(); }

        /// <summary>
        /// Builds the first delta query for a folder that has neither a next nor a delta link,
        /// relative to the Graph version root. Both forms ask for the same fields, three
        /// single-value extended properties and attachment metadata, newest first; only the
        /// CollectEmailBody setting adds uniqueBody to the select list.
        /// </summary>
        public string MessageRequestUrl(ExchangeMailboxEntity thisMailbox, string folderId)
        {
            if (thisMailbox.HasSetting(MailboxEntitySetting.CollectEmailBody))
                return $"users/{thisMailbox.Id.ToString()}/mailFolders/{folderId}/messages/delta?expand=singleValueExtendedProperties($filter=(Id eq 'LONG 0x0E08') or (Id eq 'String 0x007D') or (Id eq 'Integer 0x1081'))&select=id,createdDateTime, lastModifiedDateTime, changeKey, categories, receivedDateTime, sentDateTime, hasAttachments, internetMessageId, subject, bodyPreview, importance, parentFolderId, conversationId, conversationIndex, isDeliveryReceiptRequested, isReadReceiptRequested, isRead, isDraft, webLink, inferenceClassification, internetMessageHeaders, sender, from, toRecipients, ccRecipients, bccRecipients, replyTo, flag, uniqueBody&expand=attachments($select=id,lastModifiedDateTime,name,contentType,size,isInline)&$orderby=receivedDateTime+desc";
            else
                return $"users/{thisMailbox.Id.ToString()}/mailFolders/{folderId}/messages/delta?expand=singleValueExtendedProperties($filter=(Id eq 'LONG 0x0E08') or (Id eq 'String 0x007D') or (Id eq 'Integer 0x1081'))&select=id,createdDateTime, lastModifiedDateTime, changeKey, categories, receivedDateTime, sentDateTime, hasAttachments, internetMessageId, subject, bodyPreview, importance, parentFolderId, conversationId, conversationIndex, isDeliveryReceiptRequested, isReadReceiptRequested, isRead, isDraft, webLink, inferenceClassification, internetMessageHeaders, sender, from, toRecipients, ccRecipients, bccRecipients, replyTo, flag&expand=attachments($select=id,lastModifiedDateTime,name,contentType,size,isInline)&$orderby=receivedDateTime+desc";
        }

        /// <summary>
        /// Runs one full collection for the mailbox and returns only after processing has drained
        /// the queue, or earlier on interruption or cancellation. The outcome is reported through
        /// isCompleted and isInterrupted, not a return value.
        /// </summary>
        public void CollectMessageBatch(ExchangeMailboxEntity thisMailbox, MessageProcessing newProcessObj, DataHandlingMediator DataHandler, ExchangeDataCache exchangeDataCache)
        {
            // Running totals across all batches, used only in the closing log lines.
            int totalMsg = 0;

            int totalAtt = 0;

            int tenantId = thisMailbox.TenantId;

            string initialDomain = TenantInfo.GetInitialDomain(tenantId);
            string mailboxUpn = thisMailbox.mailboxUpn;
            Guid mailboxId = thisMailbox.Id;
            // The token is fetched once and goes into the shared headers that every batch request
            // copies.
            string authToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false, ServiceApplicationName.ZalmeVanServiceApplication);

            // The envelope is posted with these headers; each folder request gets its own copy
            // whose Prefer carries that folder's page size instead of the mailbox one.
            Dictionary<string, string> headers = new Dictionary<string, string>() {
                { "Authorization", "Bearer " + authToken },
                { "Prefer", BuildPreferHeader(thisMailbox, thisMailbox.pageSize)}
            };

            // Folder rows come from the table cache under the "tenantId:mailboxId" key; these
            // MailboxFolders objects then carry the per-folder links, page size and retry state
            // that the loop mutates.
            var tbCacheFolder = Zalmevan.ProductCore.Essentials.Caching.TableCache.GetMatching<MailboxFolders>($"{tenantId}:{mailboxId}");

            // hard deleted folders and the root folder are not collected
            var folders = tbCacheFolder
                .Where(x =>
                    x.folderDeletionStatus != 4
                    && x.wellKnownName != "msgfolderroot"
                )
                .ToList();

            // With nothing to collect the method marks itself interrupted and returns before any
            // request, so isCompleted stays false and no processing is triggered.
            if (folders == null || folders.Count == 0)
            {
                ExchAnalyticsLogger.ExchLog.Error($"{thisMailbox.TenantId} - {thisMailbox.Id} - MessageSync - Error : No Folders to collect Message - Folder Count : {folders?.Count} --> tbCacheFolder : {tbCacheFolder?.ToJsonString()} --> Folders : {folders?.ToJsonString()}");

                isInterrupted = true;
                return;
            }

            // Task context used for progress messages and for the cancellation check before each
            // POST.
            var taskInfo = TaskContext.GetCurrent();

           try
            {
                // $batch stream-read timeout policy (read once per collection)
                BatchStreamTimeouts batchStreamTimeouts = ReadBatchStreamTimeouts();
                ExchAnalyticsLogger.ExchLog.Info($" Notice : $batch stream timeouts - {batchStreamTimeouts}");

                // Used first as the number of free batch slots, then reset to 0 after the POST.
                var alreadySetPageSize = 0;
              

                // batchFoldersList holds folders not yet requested; batchFolders, keyed by
                // cacheId, holds folders in flight. A folder leaves batchFolders only when it
                // reaches a delta link or is dropped on a 410 or exhausted retries, so a folder
                // still paging with next links stays across batches.
                Queue<MailboxFolders> batchFoldersList = new Queue<MailboxFolders>(folders);
                var batchFolders = new Dictionary<string, MailboxFolders>();

                var totalFolderCount = batchFoldersList.Count;

                // A double, so the progress percentage below is a real division; addToQueue adds 1
                // for each folder that reaches its delta link.
                var refreshFolderCount = 0d;

                // Loops until every folder has been requested and has left the in-flight set.
                while (batchFoldersList.Count > 0 || batchFolders.Count > 0)
                {
                    // Example: 5 of 40 folders done gives 5 / 40 * 100 = 12.5, shown as 12 after
                    // the ushort cast.
                    taskInfo.UpdateClients(taskInfo.message, $"Collected for {refreshFolderCount} of {totalFolderCount} Folders ({(ushort)(refreshFolderCount / totalFolderCount * 100)} %)", "Email Data Collection is in progress");

                    // one at a time batch
                    mre.Reset();
                    // Back-pressure: waits while the mailbox's queue level is at the limit, unless
                    // processing has been interrupted, in which case the check below ends the
                    // folder loop.
                    while (DataHandlingMediator.queueLevelCount(mailboxUpn) >= MaxQueueLevelLimit && !(newProcessObj.isInterrupted))
                    {
                        ExchAnalyticsLogger.ExchLog.Info($"======= Paused - Queue is Filled with Max Data ({MaxQueueLevelLimit}) - wait unitl process completes ======");

                        // Starts processing when it is not running, since otherwise nothing would
                        // drain the queue and the wait could not end.
                        if (!newProcessObj.isRunning)
                        {
                            ProcessThread = newProcessObj.TriggerProcess(thisMailbox, DataHandler, exchangeDataCache, this);
                        }
                        // Reset comes before the queue check and after each wake, so a Set made
                        // after the check is not lost and the loop re-checks the queue.
                        mre.WaitOne();
                        mre.Reset();
                        ExchAnalyticsLogger.ExchLog.Info("======= Resuming Collection..... ======");
                    }

                    // Processing interruption ends the folder loop; the code after the loop still
                    // runs, logs a break and skips the drain wait.
                    if (newProcessObj.isInterrupted)
                    {
                        // interrupted
                        break;
                    }
              
                    // Free slots in the 20-request envelope. Example: 7 folders still paging from
                    // the last batch leave 13 slots, filled from the front of the queue. A
                    // duplicate cacheId makes ToDictionary throw, which the general catch turns
                    // into an interruption.
                    alreadySetPageSize = 20 - batchFolders.Count;
                    // folders still pending from the last $batch request stay in the batch, the rest is filled from the queue
                    batchFolders = batchFolders.Values.Concat(batchFoldersList.Take(alreadySetPageSize)).ToDictionary(x => x.cacheId, x => x);
                    // Rebuilds the queue without the folders just moved into the batch.
                    batchFoldersList = new Queue<MailboxFolders>(batchFoldersList.Skip(alreadySetPageSize));
                    var foldersToGetMessages = batchFolders.Count;
                    var postCollectedMsgCount = 0;

                    var postCollectedAttCount = 0;


                    // Request ids are "{index}-{cacheId}", which RemovePrefix reverses for each
                    // stream event.
                    BatchRequestCollection batchRequests = GenerateBatchRequestBody(thisMailbox, batchFolders.Values.ToList(), headers);

                    Stopwatch CollectSW = new Stopwatch();
                    CollectSW.Start();

                        // Checked once per batch, before the POST; cancelling marks the collection
                        // interrupted and returns without waiting for processing.
                        if (taskInfo.IsCancellationRequested())
                        {
                            string msg = "Mailbox disabled from Tracking, Sync Interrupted";
                            ExchAnalyticsLogger.ExchLog.Error(msg);
                            isInterrupted = true;
                            return;
                        }

                  // headers is passed by ref, so the call can change the envelope headers kept for
                  // later batches. The rebuild callback lowers the page size of every in-flight
                  // folder and returns a new body, and those reduced sizes stay on the folders for
                  // later batches.
                  BatchStreamResult<MailboxMessages> post_response = GraphClient.PostWithRetryv4<MailboxMessages>(tenantId, "https://graph.microsoft.com/v1.0/$batch", null, ref headers, JsonConvert.SerializeObject(batchRequests), method: "POST", PageSize: thisMailbox.pageSize, appName: ServiceApplicationName.ZalmeVanServiceApplication, contentType: "application/json", module: Module.None, rebuildBatchBodyOnTimeout: () => RebuildBatchBodyWithReducedPageSize(thisMailbox, batchFolders, headers), timeouts: batchStreamTimeouts);

                        // Status 0 and 200 are both accepted as a usable envelope; anything else,
                        // or no result at all, stops the collection.
                        if (post_response == null || (post_response.status != 0 && post_response.status != 200))
                        {
                            // no response or a failed envelope - interrupt the collection
                            ExchAnalyticsLogger.ExchLog.Error($" Error : Post envelope failure status={post_response?.status} - interrupting collection. Error: {post_response?.error?.ToString() ?? "(no detail)"}");
                            isInterrupted = true;
                            return;
                        }

                    alreadySetPageSize = 0;
                    // One id per batch, passed to Enqueue with every folder page from this
                    // envelope.
                    var correlationId = Guid.NewGuid();
                    // Counts sub-responses that ended with a status other than 410 or 504; it is
                    // compared with the number of folders requested to detect missing responses.
                    int respondedFolderCount = 0;
                    // Marks that at least one folder ended with a 504, which explains a shortfall
                    // in respondedFolderCount.
                    bool streamBreak504Handled = false;
                    // Every folder that got a SubResponseEnd, 410 and 504 ends included; used to
                    // find folders the stream never reached.
                    HashSet<string> respondedFolderIds = new HashSet<string>();
                    // largest Retry-After (seconds) seen in this batch, slept once before the next query
                    int batchRetryAfterSeconds = 0;

                    // Per-folder item buffer between SubResponseStart and SubResponseEnd, keyed by
                    // cacheId.
                    var repeaterDictionary = new Dictionary<string, GraphResponse<MailboxMessages>>();

                    // events arrive sequentially per sub-response (start, items, end); folder pages are
                    // accumulated here and handed to addToQueue at each SubResponseEnd
                    foreach (BatchStreamEvent<MailboxMessages> streamEvent in post_response.items)
                    {
                        // Set by a 410, exhausted retries or addToQueue's empty-page check; the
                        // rest of the stream is dropped.
                        if (isInterrupted)
                        {
                            break;
                        }

                        // Strips the index prefix to get the cacheId used as the batchFolders key.
                        string thisFolderId = RemovePrefix(streamEvent.responseId);

                        // Events for folders not in the batch are logged and skipped.
                        if (!batchFolders.ContainsKey(thisFolderId))
                        {
                            ExchAnalyticsLogger.ExchLog.Error($" Error : Post emitted event for unknown folderId {thisFolderId} (response id: {streamEvent.responseId})");
                            continue;
                        }

                        switch (streamEvent.kind)
                        {
                            case BatchStreamEventKind.SubResponseStart:
                                // Starts a fresh buffer, discarding anything left from an earlier
                                // start for the same folder.
                                repeaterDictionary[thisFolderId] = new GraphResponse<MailboxMessages> { value = new List<MailboxMessages>() };

                                // A 504 already at the start lowers the folder's page size and
                                // clears its success streak for the next request.
                                if (streamEvent.status == (int)HttpStatusCode.GatewayTimeout)
                                {
                                    batchFolders[thisFolderId].pageSize = ModifyPageSize(batchFolders[thisFolderId].pageSize, thisMailbox.pageSize, false);
                                    batchFolders[thisFolderId].pageSizeStreak = 0;
                                }
                                break;

                            case BatchStreamEventKind.Item:
                                // An Item for a folder whose SubResponseStart was not seen would
                                // throw on the add below, since its buffer entry does not exist;
                                // the general catch then interrupts the collection.
                                streamEvent.item.TransformBasic(batchFolders[thisFolderId]);
                                repeaterDictionary[thisFolderId].value.Add(streamEvent.item);
                                break;

                            case BatchStreamEventKind.SubResponseEnd:
                                respondedFolderIds.Add(thisFolderId);
                                // Empty when the event has neither an error code nor a message,
                                // which the warning check further down relies on.
                                string endErrorContext = (streamEvent.errorCode != null || streamEvent.errorMessage != null)
                                    ? $" Encountered - ErrorCode: {streamEvent.errorCode} & ErrorMessage: {streamEvent.errorMessage}"
                                    : "";

                                // Example: a 429 with no Retry-After becomes 30 s; other statuses
                                // keep their own value, which here only adds a log line.
                                int retryAfterSeconds = streamEvent.retryAfterSeconds;
                                if (streamEvent.status == (int)HttpStatusCode.TooManyRequests)
                                {
                                    // a 429 without Retry-After waits 30 seconds
                                    var qFloored = retryAfterSeconds == 0;
                                    if (qFloored)
                                    {
                                        retryAfterSeconds = 30;
                                        ExchAnalyticsLogger.ExchLog.Error($" Notice : {(int)HttpStatusCode.TooManyRequests} throttled for folder {batchFolders[thisFolderId]?.maskedFolderReference} - no Retry-After header, using default {retryAfterSeconds}s{endErrorContext}");
                                    }
                                    else
                                    {
                                        ExchAnalyticsLogger.ExchLog.Error($" Notice : {(int)HttpStatusCode.TooManyRequests} throttled for folder {batchFolders[thisFolderId]?.maskedFolderReference} - Retry-After {retryAfterSeconds}s{endErrorContext}");
                                    }
                                }
                                else if (streamEvent.retryAfterSeconds > 0)
                                {
                                    ExchAnalyticsLogger.ExchLog.Info($" Notice : Retry-After {streamEvent.retryAfterSeconds}s on folder {batchFolders[thisFolderId]?.maskedFolderReference} (status {(int)streamEvent.status}) - soft throttle warning");
                                }

                                // The batch sleeps once, for the largest value. Example: ends with
                                // 10 s, a bare 429 (30 s) and 5 s lead to one 30 s sleep.
                                batchRetryAfterSeconds = Math.Max(batchRetryAfterSeconds, retryAfterSeconds);

                                // A 410 drops the folder and its buffer and stops the collection;
                                // the stream loop breaks on the next event.
                                if (streamEvent.status == (int)HttpStatusCode.Gone)
                                {
                                    ExchAnalyticsLogger.ExchLog.Error($" Error : {(int)HttpStatusCode.Gone} Gone for folder {batchFolders[thisFolderId]?.maskedFolderReference} - skipping folder and interrupting collection.{endErrorContext}");
                                    batchFolders.Remove(thisFolderId);
                                    repeaterDictionary.Remove(thisFolderId);
                                    isInterrupted = true;
                                }
                                else if (streamEvent.status == (int)HttpStatusCode.GatewayTimeout)
                                {
                                    // A 504 end discards the folder's buffered items and keeps its
                                    // links, so the next batch repeats the same request at the
                                    // lower page size; a folder already at 1 stays at 1.
                                    streamBreak504Handled = true;
                                    if (batchFolders[thisFolderId].pageSize != 1)
                                        batchFolders[thisFolderId].pageSize = ModifyPageSize(batchFolders[thisFolderId].pageSize, thisMailbox.pageSize, increase: false);
                                    batchFolders[thisFolderId].pageSizeStreak = 0;
                                    batchFolders[thisFolderId].retryCount += 1;
                                    repeaterDictionary.Remove(thisFolderId);

                                    // The fifth 504 retry stops the collection. Example:
                                    // retryCount 4 becomes 5 here and sets isInterrupted.
                                    if (batchFolders[thisFolderId].retryCount >= 5)
                                    {
                                        ExchAnalyticsLogger.ExchLog.Error($" Error : Folder {batchFolders[thisFolderId]?.maskedFolderReference} exhausted retries on repeated {(int)HttpStatusCode.GatewayTimeout} (stream break) at pageSize {batchFolders[thisFolderId].pageSize} - interrupting collection{endErrorContext}");
                                        isInterrupted = true;
                                    }
                                    else
                                    {
                                        ExchAnalyticsLogger.ExchLog.Error($" Notice : Stream break with Response code: {(int)HttpStatusCode.GatewayTimeout} in folder {batchFolders[thisFolderId]?.maskedFolderReference} - reduced pageSize to {batchFolders[thisFolderId].pageSize}, retry {batchFolders[thisFolderId].retryCount}/5{endErrorContext}");
                                    }
                                }
                                else
                                {
                                    // Every other status counts as responded, 429 and other errors
                                    // included, so these folders do not trigger the
                                    // missing-response checks below.
                                    respondedFolderCount++;

                                    if (endErrorContext != "")
                                    {
                                        ExchAnalyticsLogger.ExchLog.Warn($" Notice : Sub-response error for folder {batchFolders[thisFolderId]?.maskedFolderReference} (status {(int)streamEvent.status}){endErrorContext}");
                                    }

                                    // Falls back to an empty page when no SubResponseStart was
                                    // seen; the links always come from the end event.
                                    var folderResponse = repeaterDictionary.GetValueOrDefault(thisFolderId) ?? new GraphResponse<MailboxMessages>() { value = new List<MailboxMessages>() };
                                    folderResponse.nextLink = streamEvent.nextLink;
                                    folderResponse.deltaLink = streamEvent.deltaLink;

                                    // Only a 200 counts messages and attachments and goes to
                                    // addToQueue, which may remove the folder once it reaches its
                                    // delta link.
                                    if (streamEvent.status == (int)HttpStatusCode.OK)
                                    {
                                        // corresponsing messages counting
                                        postCollectedMsgCount += folderResponse.value?.Count ?? 0;
                                        postCollectedAttCount += folderResponse.value?.Sum(x => x?.attachments?.Count ?? 0) ?? 0;

                                        addToQueue(thisFolderId, streamEvent.status, folderResponse, batchFolders, thisMailbox, correlationId, mailboxUpn, DataHandler, ref refreshFolderCount);
                                        repeaterDictionary.Remove(thisFolderId);
                                    }
                                    else
                                    {
                                        // A non-200 end retries the folder with its links and page
                                        // size unchanged; once retryCount has reached 5 the folder
                                        // is removed and the collection stops.
                                        if (batchFolders[thisFolderId].retryCount >= 5)
                                        {
                                            // if retried 5 times the remove the folder from the batch request
                                            ExchAnalyticsLogger.ExchLog.Error($"Skipping Folder : {batchFolders[thisFolderId].maskedFolderReference} from batch after retrying {batchFolders[thisFolderId].retryCount} times ...");
                                            batchFolders.Remove(thisFolderId);
                                            isInterrupted = true;
                                        }
                                        else
                                        {
                                            // retry the folder in the next batch
                                            ExchAnalyticsLogger.ExchLog.Error($" Error : response Status : {(int)streamEvent.status} for folder {thisFolderId}");
                                            batchFolders[thisFolderId].retryCount += 1;
                                            batchFolders[thisFolderId].pageSizeStreak = 0;
                                        }
                                    }
                                }
                                break;
                        }
                    }

                    // Returns without setting isCompleted and without waiting for pages already
                    // enqueued.
                    if (isInterrupted)
                    {
                        // some thing went wrong ex: tenant / automation account removed
                        return;
                    }

                    // Sleeps after the whole stream has been read, so every folder in the next
                    // batch waits out the largest throttle hint.
                    if (batchRetryAfterSeconds > 0)
                    {
                        ExchAnalyticsLogger.ExchLog.Info($" Notice : Retry-After max {batchRetryAfterSeconds}s across batch - sleeping before next collection query");
                        Thread.Sleep(batchRetryAfterSeconds * 1000);
                    }

                    // Fewer responses than requested folders: a 504 end, a stream failure outside
                    // any sub-response, or an unexplained gap, checked in that order.
                    if (respondedFolderCount < foldersToGetMessages)
                    {
                        if (streamBreak504Handled)
                        {
                            ExchAnalyticsLogger.ExchLog.Info(" Notice : Stream break already handled at per-folder lane - retrying that folder next iteration");
                        }
                        else if (post_response.streamFailed)
                        {
                            // the stream failed outside any sub-response: every folder without a response
                            // gets a reduced page size and a retry count
                            var unresolvedFolderIds = batchFolders.Keys.Where(x => !respondedFolderIds.Contains(x)).ToList();

                            // Example: 5 folders sent and 2 ended before the stream broke; the
                            // other 3 each get a lower page size and one more retry, and any
                            // folder reaching 5 retries stops the collection once all are updated.
                            foreach (var unresolvedFolderId in unresolvedFolderIds)
                            {
                                MailboxFolders unresolvedFolder = batchFolders[unresolvedFolderId];

                                if (unresolvedFolder.pageSize != 1)
                                {
                                    unresolvedFolder.pageSize = ModifyPageSize(unresolvedFolder.pageSize, thisMailbox.pageSize, increase: false);
                                }

                                unresolvedFolder.pageSizeStreak = 0;
                                unresolvedFolder.retryCount += 1;

                                if (unresolvedFolder.retryCount >= 5)
                                {
                                    ExchAnalyticsLogger.ExchLog.Error($" Error : Folder {unresolvedFolder.maskedFolderReference} exhausted retries on repeated stream breaks outside any sub-response at pageSize {unresolvedFolder.pageSize} - interrupting collection");
                                    isInterrupted = true;
                                }
                            }

                            if (isInterrupted)
                            {
                                return;
                            }

                            ExchAnalyticsLogger.ExchLog.Warn($" Notice : Stream break outside any sub-response - {unresolvedFolderIds.Count} folder(s) without a response get reduced pageSize and are retried next iteration");
                        }
                        else
                        {
                            
                            // Missing responses with no 504 and no stream failure stop the
                            // collection.
                            ExchAnalyticsLogger.ExchLog.Error(" Error : Response Missing for a Folder Requested in batch -------- message collection breaked ------");
                            isInterrupted = true;
                            return;
                        }
                    }

                    CollectSW.Stop();
                    
                    // Queue count and level are read only for the log line below.
                    var queueCount = DataHandlingMediator.queueCount(mailboxUpn);
                    var queueLevelCount = DataHandlingMediator.queueLevelCount(mailboxUpn);

                    ExchAnalyticsLogger.ExchLog.Info($"Queue : ({queueLevelCount}) - {queueCount} -- {thisMailbox.TenantId} - {thisMailbox.Id} - Overall Collect Message - Folders : {respondedFolderCount} count -" + $"Collected {postCollectedMsgCount}M & {postCollectedAttCount}A - {CollectSW.Elapsed.TotalSeconds} Sec");


                    totalMsg = totalMsg + postCollectedMsgCount;
                    totalAtt = totalAtt + postCollectedAttCount;
                    // Mediator Thread
                    if (!newProcessObj.isRunning)
                    {
                        // Starts processing after each batch if it has stopped, so enqueued pages
                        // are consumed even while the queue is below the back-pressure limit.
                        ProcessThread = newProcessObj.TriggerProcess(thisMailbox, DataHandler, exchangeDataCache, this);
                    }


                    // Processing interruption ends collection after the current batch; pages
                    // already enqueued are not waited for.
                    if (newProcessObj.isInterrupted)
                    {
                        break;                //  exit
                    }
                 

                }
           // Reached when all folders are done or processing was interrupted; the log below tells
           // which.
           isCompleted = true;
            if (newProcessObj.isInterrupted)
            {
                ExchAnalyticsLogger.ExchLog.Error($"Error : ColectMessage Message Breaked - Collected so far {totalMsg}M & {totalAtt}A");
            }
            else
            {
                ExchAnalyticsLogger.ExchLog.Info($"INFO : ColectMessage Message Completed - Total Collected {totalMsg}M & {totalAtt}A");
            }
            // isCompleted is already true here, so the wait depends only on the queue count and on
            // processing interruption.
            mreFinal.Reset();
            while ((!isCompleted || DataHandlingMediator.queueCount(thisMailbox.mailboxUpn) != 0) && !(newProcessObj.isInterrupted))
            {
                ExchAnalyticsLogger.ExchLog.Info("======== Paused --> Collection Done - Waiting for Processing to Complete ========");
                if (!newProcessObj.isRunning)
                {
                    // Restarts processing if it stopped with pages still queued, so the drain wait
                    // can end.
                    ProcessThread = newProcessObj.TriggerProcess(thisMailbox, DataHandler, exchangeDataCache, this);
                }
                // Same reset-before-check order as the back-pressure loop. The loop re-checks the
                // queue after each mreFinalSet.
                mreFinal.WaitOne();
                mreFinal.Reset();
                ExchAnalyticsLogger.ExchLog.Info("======== Collection Done - Processing Done ========");
            }
            ExchAnalyticsLogger.ExchLog.Info($"Collected {totalMsg}M & {totalAtt}A");
            }
            catch (NullReferenceException nullex)
            {
                // A NullReferenceException is only logged; unlike other exceptions it leaves
                // isInterrupted unchanged.
                ExchAnalyticsLogger.ExchLog.Exception(nullex, nullex.ToJsonString(false));
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, $" Error Message : {ex.Message}");
                isInterrupted = true;
            }
        }

        /// <summary>
        /// Handles one successful folder page: updates the folder's success streak, retry count,
        /// page size and links, then enqueues the page under the batch id. completed goes up by 1
        /// when the folder reaches its delta link.
        /// </summary>
        private void addToQueue(string folderId, int endStatus, GraphResponse<MailboxMessages> response, Dictionary<string, MailboxFolders> batchFolders, ExchangeMailboxEntity thisMailbox, Guid uniquebatchId, string mailboxUpn, DataHandlingMediator DataHandler, ref double completed)
        {
            // per-folder accounting for one folder page: streak / retry reset, delta / next link update and enqueue
            if (!batchFolders.ContainsKey(folderId))
            {
                ExchAnalyticsLogger.ExchLog.Error($" Error : FolderEnd for unknown folderId {folderId}");
                return;
            }

            // Three successful pages in a row reset retries and raise the page size. Example: a
            // folder at 10 succeeding three times moves to 50, and its streak restarts at 0.
            batchFolders[folderId].pageSizeStreak++;
            if (batchFolders[folderId].pageSizeStreak >= 3)
            {
                if (batchFolders[folderId].retryCount > 0)
                {
                    ExchAnalyticsLogger.ExchLog.Info($" Notice : Resetting retryCount ({batchFolders[folderId].retryCount}) for folder {batchFolders[folderId]?.maskedFolderReference} after 3 consecutive successful responses");
                }
                batchFolders[folderId].pageSizeStreak = 0;
                // Page size 0 stands for the mailbox default and 250 is the top of the ladder, so
                // neither is raised.
                batchFolders[folderId].retryCount = 0;
                // increase page size for next interations
                if (batchFolders[folderId].pageSize != 0 && batchFolders[folderId].pageSize != 250)
                    batchFolders[folderId].pageSize = ModifyPageSize(batchFolders[folderId].pageSize, thisMailbox.pageSize, increase: true);
            }

            // Only a page with no items and no links is rejected; a page with items but no links
            // is still enqueued, and the folder keeps its previous links.
            if (response?.value?.Count == 0 && response?.deltaLink == null && response?.nextLink == null)
            {
                // an empty response without any link interrupts the collection
                ExchAnalyticsLogger.ExchLog.Error($" Error : response is null for folder {batchFolders[folderId].displayName}");
                isInterrupted = true;
                return;
            }

            // A delta link ends the folder: the link is stored for the next sync, the next link is
            // cleared and the folder leaves the batch.
            if (response?.deltaLink != null)
            {
                batchFolders[folderId].deltalink = response.deltaLink;
                batchFolders[folderId].nextlink = null;
                ExchAnalyticsLogger.ExchLog.Info($"Queue : ({DataHandlingMediator.queueLevelCount(mailboxUpn)}) - {DataHandlingMediator.queueCount(mailboxUpn)} -- {thisMailbox.TenantId} - {thisMailbox.Id} - ColectMessage - Deltalink ({response.deltaLink.Substring(Math.Max(0, response.deltaLink.Length - 5))}) - Folder : [{batchFolders[folderId]?.maskedFolderReference}] - Collected {response.value?.Count ?? 0}M & {response.value?.Sum(x => x?.attachments?.Count ?? 0) ?? 0}A ");
                batchFolders.Remove(folderId);
                completed += 1;
            }
            else if (response?.nextLink != null)
            {
                // A next link keeps the folder in the batch, so its next page is fetched in the
                // following envelope.
                batchFolders[folderId].nextlink = response.nextLink;
                batchFolders[folderId].deltalink = null;
                ExchAnalyticsLogger.ExchLog.Info($"Queue : ({DataHandlingMediator.queueLevelCount(mailboxUpn)}) - {DataHandlingMediator.queueCount(mailboxUpn)} -- {thisMailbox.TenantId} - {thisMailbox.Id} - ColectMessage - Nextlink ({response.nextLink.Substring(Math.Max(0, response.nextLink.Length - 5))}) - Folder : [{batchFolders[folderId]?.maskedFolderReference}] - Collected {response.value?.Count ?? 0}M & {response.value?.Sum(x => x?.attachments?.Count ?? 0) ?? 0}A ");
            }
            // The page is enqueued after the link update, keyed by the folder's cacheId.
            KeyValuePair<string, GraphResponse<MailboxMessages>> keyValues = new KeyValuePair<string, GraphResponse<MailboxMessages>>(folderId, response);
            DataHandler.Enqueue(mailboxUpn, uniquebatchId.ToString(), keyValues);
        }


        /// <summary>
        /// Builds at most 20 GET requests, one per folder, each with its own copy of headers so
        /// Prefer can carry that folder's page size without touching the shared dictionary.
        /// </summary>
        public BatchRequestCollection GenerateBatchRequestBody(ExchangeMailboxEntity thisMailbox, List<MailboxFolders> batchFoldersList, Dictionary<string, string> headers)
        {

            BatchRequestCollection batchRequests = new BatchRequestCollection() { requests = new List<Operations.Graph.BatchRequest>() };

            var idx = 0;
            foreach (var thisFolder in batchFoldersList)
            { // Take 20 folders since $batch has limit of 20
                // Page size 0 stands for the mailbox default. Example: a folder at 0 with mailbox
                // page size 100 gets odata.maxpagesize=100.
                var pageSize = thisFolder.pageSize == 0 ? thisMailbox.pageSize : thisFolder.pageSize;

                Dictionary<string, string> thisFolderheaders = new Dictionary<string, string>(headers);
                thisFolderheaders["Prefer"] = BuildPreferHeader(thisMailbox, pageSize);

                // The index prefix keeps ids unique and ordered; RemovePrefix strips it again.
                batchRequests.requests.Add(Operations.Graph.BatchRequest.Create($"{idx}-{thisFolder.cacheId}", "GET", GetMessageEndpointRelativeUrl(thisMailbox, thisFolder), null, thisFolderheaders));

                ++idx;

                if (idx >= 20)
                {
                    // $batch accept max 20 requests in a single envelope
                    break;
                }
            }

            return batchRequests;
        }

        /// <summary>
        /// Reduces the page size of every folder in the batch and rebuilds the $batch request body with it.
        /// </summary>
        private string RebuildBatchBodyWithReducedPageSize(ExchangeMailboxEntity thisMailbox, Dictionary<string, MailboxFolders> batchFolders, Dictionary<string, string> headers)
        {
            // Lowers each folder one step in place, so the reduced sizes persist in batchFolders
            // for later batches. Example: a folder at 0 with mailbox default 250 becomes 150, and
            // a folder at 1 is left alone.
            foreach (var folder in batchFolders.Values)
            {
                // 1 is the smallest page size
                if (folder.pageSize != 1)
                    folder.pageSize = ModifyPageSize(folder.pageSize != 0 ? folder.pageSize : thisMailbox.pageSize, thisMailbox.pageSize, increase: false);
            }

            // Serialized the same way as the first body in CollectMessageBatch.
            return JsonConvert.SerializeObject(GenerateBatchRequestBody(thisMailbox, batchFolders.Values.ToList(), headers));
        }

        /// <summary>
        /// $batch stream-read timeout policy, overridable via AppConfig: emailDIBatchHeadersTimeoutSeconds,
        /// emailDIBatchIdleTimeoutSeconds and emailDIBatchTotalTimeoutSeconds (0 or absent = no total deadline).
        /// </summary>
        private static BatchStreamTimeouts ReadBatchStreamTimeouts()
        {
            // Headers and Idle fall back to the BatchStreamTimeouts.Default values, truncated to
            // whole seconds by the int cast.
            BatchStreamTimeouts defaults = BatchStreamTimeouts.Default;
            // Zero or any negative value gives an infinite total timeout. Example: 300 gives a
            // five-minute cap.
            int totalSeconds = AppConfig.ReadConfig("emailDIBatchTotalTimeoutSeconds", 0);
            return new BatchStreamTimeouts
            {
                Headers = TimeSpan.FromSeconds(AppConfig.ReadConfig("emailDIBatchHeadersTimeoutSeconds", (int)defaults.Headers.TotalSeconds)),
                Idle = TimeSpan.FromSeconds(AppConfig.ReadConfig("emailDIBatchIdleTimeoutSeconds", (int)defaults.Idle.TotalSeconds)),
                Total = totalSeconds > 0 ? TimeSpan.FromSeconds(totalSeconds) : Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Parses a complete, non-streamed $batch response into pages keyed by folder cacheId. A
        /// 504 lowers the folder's page size without counting a retry; a 410 or a fifth retry drops
        /// the folder and sets isInterrupted; other failures add a retry. Any exception, such as an
        /// id missing from batchFolders, is logged and the pages parsed so far are returned.
        /// </summary>
        public Dictionary<string, GraphResponse<MailboxMessages>> ParseResult(GraphResponse<BatchResponse> allResponse, Dictionary<string, MailboxFolders> batchFolders, ExchangeMailboxEntity thisMailbox)
        {
            Dictionary<string, GraphResponse<MailboxMessages>> repeaterDictionary = new Dictionary<string, GraphResponse<MailboxMessages>>();

            try
            {
                foreach (BatchResponse response in allResponse.responses)
                {
                    // folder id from the batch response id
                    var thisFolderId = RemovePrefix(response.id);

                    if (response?.status == (int)HttpStatusCode.GatewayTimeout)
                    {
                        // modify the page size for next iteration, in next iteration it calls request again for page size folders
                        batchFolders[thisFolderId].pageSize = ModifyPageSize(batchFolders[thisFolderId].pageSize, thisMailbox.pageSize, false);
                    }
                    else if (response.status != (int)HttpStatusCode.OK)
                    {
                        if (batchFolders[thisFolderId].retryCount >= 5 || response?.status == (int)HttpStatusCode.Gone)
                        {
                            // if retried 5 times the remove the folder from the batch request
                            if (response?.status == (int)HttpStatusCode.Gone)
                            {
                                ExchAnalyticsLogger.ExchLog.Error($" Error : respponse Status : {response?.status} : ResponseJson -> {response?.ToJsonString(false)}");
                            }

                            ExchAnalyticsLogger.ExchLog.Error($"Skipping Folder : {batchFolders[thisFolderId].maskedFolderReference} from batch after retrying {batchFolders[thisFolderId].retryCount} times ...");

                            // interrupt the current cycle when a folder is removed
                            batchFolders.Remove(thisFolderId);
                            isInterrupted = true;
                        }
                        else
                        {
                            ExchAnalyticsLogger.ExchLog.Error($" Error : respponse Status : {response?.status} : ResponseJson -> {response?.ToJsonString(false)}");

                            batchFolders[thisFolderId].retryCount += 1;
                        }
                    }
                    else
                    {
                        // successful
                        GraphResponse<MailboxMessages> result = response.body.ToJsonString().DeserializeFromJson<GraphResponse<MailboxMessages>>();

                        // The body reaches here through a JSON round trip into the typed page;
                        // each message is then prepared with its folder.
                        foreach (MailboxMessages message in result.value)
                        {
                            //  Prepare data for query generation
                            message.TransformBasic(batchFolders[thisFolderId]);
                        }

                        // Add throws on a second response for the same folder, which the catch
                        // turns into a partial result.
                        repeaterDictionary.Add(thisFolderId, result);
                    }
                }
            }
            catch(Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($" Exception : {ex.ToJsonString(false)} - BatchResponseJson -> {allResponse?.ToJsonString(false)}");
            }

            return repeaterDictionary;
        }

        /// <summary>
        /// Picks the URL for a folder's next request: the next link whenever it is non-null,
        /// otherwise the delta link when it has text, otherwise the initial delta query from
        /// MessageRequestUrl.
        /// </summary>
        public string GetMessageEndpointRelativeUrl(ExchangeMailboxEntity thisMailbox, MailboxFolders thisFolder)
        {
            //Calling MessageRequestUrl if deltalink & nextlink are not presenet in folder
            string relativeUrl = string.IsNullOrWhiteSpace(thisFolder.deltalink) ?
                    thisFolder.nextlink == null ? MessageRequestUrl(thisMailbox, thisFolder.id)
                                            : GetRelativeUrl(thisFolder.nextlink)
                                    :
                    thisFolder.nextlink == null ? GetRelativeUrl(thisFolder.deltalink)
                                            : GetRelativeUrl(thisFolder.nextlink);

            return relativeUrl;
        }

        public string GetRelativeUrl(string absoluteUrl)
        {
            // Define the base URLs
            string baseUrlBeta = "https://graph.microsoft.com/beta/";
            string baseUrlV1 = "https://graph.microsoft.com/v1.0/";

            // Parse the base URLs and the input absolute URL
            Uri baseUriBeta = new Uri(baseUrlBeta);
            Uri baseUriV1 = new Uri(baseUrlV1);
            Uri inputUri = new Uri(absoluteUrl);

            // Check which base URL the input URL starts with
            if (baseUriV1.IsBaseOf(inputUri))
            {
                // If it starts with v1.0, calculate the relative URL for v1.0
                Uri relativeUri = baseUriV1.MakeRelativeUri(inputUri);
                return relativeUri.ToString();
            }
            else if (baseUriBeta.IsBaseOf(inputUri))
            {
                // If it starts with beta, calculate the relative URL for beta
                Uri relativeUri = baseUriBeta.MakeRelativeUri(inputUri);
                return relativeUri.ToString();
            }
            else
            {
                // Return the original URL as relative if neither base URL matches
                return inputUri.ToString();
            }
        }

        /// <summary>
        /// Only the first dash is cut, so a cacheId that itself contains dashes survives: "3-a-b"
        /// gives "a-b".
        /// </summary>
        public string RemovePrefix(string id)
        {
            // The responseId is prefixed with a sequential integer for $batch order preservation (e.g. "0-inbox")
            // Split at first '-' and return remainder; if no '-' exists, return as-is
            int dashIndex = id.IndexOf('-');

            if (dashIndex >= 0)
            {
                return id.Substring(dashIndex + 1);
            }

            return id;
        }

        /// <summary>
        /// Example: page size 50 without CollectEmailBody gives IdType
        /// ="ImmutableId",odata.maxpagesize=50; with that setting the html body-content-type
        /// preference is appended.
        /// </summary>
        private string BuildPreferHeader(ExchangeMailboxEntity thisMailbox, int pageSize)
        {
            string prefer = $"IdType =\"ImmutableId\",odata.maxpagesize={pageSize}";

            if (thisMailbox.HasSetting(MailboxEntitySetting.CollectEmailBody))
                prefer = prefer + ",outlook.body-content-type=\"html\"";

            return prefer;
        }

        /// <summary>
        /// Moves a page size one step along the 1, 10, 50, 150, 250 ladder. Example downward: 250,
        /// 150, 50, 10, 1, and 1 stays 1. Upward from 1: 10, 50, 150, 250, and 250 stays 250.
        /// </summary>
        public int ModifyPageSize(int PageSize, int PageSizeDefault, bool increase)
        {
            if (increase)
            {
                // 1 -> 10 -> 50, then step by 100 up to 250
                PageSize = PageSize switch { 1 => 10, 10 => 50, _ => (PageSize < 250 ? PageSize + 100 : 250) };
                ExchAnalyticsLogger.ExchLog.Info($" Notice : Page Size Increased - Current Page Size : {PageSize} ");
            }
            else
            {
                // Only when decreasing does 0 stand for PageSizeDefault, so the step down starts
                // from that value.
                if (PageSize == 0)
                {
                    PageSize = PageSizeDefault;
                }

                // step down by 100, 50 -> 10, below 50 -> 1
                PageSize = PageSize < 50 ? 1 : (PageSize == 50 ? 10 : PageSize - 100);
                ExchAnalyticsLogger.ExchLog.Info($" Notice : Page Size Reduced - Current Page Size : {PageSize} ");
            }

            return PageSize;
        }

       
    }
}
