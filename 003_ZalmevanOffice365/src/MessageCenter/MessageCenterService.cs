/*
 * Pulls service-announcement messages from the Microsoft Graph endpoint for one tenant and stores
 * them in the MessageCenter table. FetchMessageCenterRecords follows the paging links and groups
 * pages into batches. CollectMessageCenterData stamps each record with the tenant, bulk-saves each
 * batch as it arrives, and stops the sync on the first failed save. Each HTTP page request goes
 * through ExecuteWithRetry. That method retries only the status codes IsTransientError accepts.
 * Delete removes all of a tenant's rows.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Utils;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Exceptions;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterService
    {
        private static readonly string messageEndpoint = "https://graph.microsoft.com/v1.0/admin/serviceAnnouncement/messages";
        /// <summary>
        /// A batch is handed to the caller once its accumulated count reaches this threshold, not
        /// at each HTTP page.
        /// </summary>
        private static int MessageCenterCollectionDefaultPageSize = 5000;
        /// <summary>
        /// This header asks Graph for pages of up to 1000 messages. At full pages, about five pages
        /// build each 5000-record batch.
        /// </summary>
        private static readonly Dictionary<string, object> messageCenterRequestHeaders = new Dictionary<string, object>
        {
            { "Prefer", "odata.maxpagesize=1000" }
        };

        /// <summary>
        /// This is a lazy iterator. Each page is fetched only when the caller asks for more, so one
        /// batch is saved before the next pages are downloaded.
        /// </summary>
        private static IEnumerable<List<MessageCenter>> FetchMessageCenterRecords(int tenantId)
        {
            string? recordFetchingEndpoint = messageEndpoint;
            List<MessageCenter> messageCenterRecordsBatch = new List<MessageCenter>();

            do
            {
                var response = ExecuteWithRetry(() => HttpClientUtil.Get<MessageCenterResponse>(recordFetchingEndpoint, tenantId, true, messageCenterRequestHeaders, true));
                // A null response ends paging silently. Records already gathered are still yielded
                // by the final block.
                if (response == null)
                {
                    break;
                }

                if (response.Value != null && response.Value.Count > 0)
                {
                    messageCenterRecordsBatch.AddRange(response.Value);
                    // Whole pages are added before the check, so a batch can exceed the threshold.
                    // For example, 4800 records plus a 1000-record page yields a batch of 5800.
                    if (messageCenterRecordsBatch.Count >= MessageCenterCollectionDefaultPageSize)
                    {
                        yield return messageCenterRecordsBatch;
                        messageCenterRecordsBatch = new List<MessageCenter>();
                    }
                }

                // An empty or missing next link ends the do-while loop after this page.
                recordFetchingEndpoint = !response.NextLink.IsNullOrEmpty() ? response.NextLink : null;
            }
            while (!recordFetchingEndpoint.IsNullOrEmpty());

            // This yields the final partial batch. Given pages of 1000, 1000 and 300, it yields
            // one batch of 2300 here.
            if (messageCenterRecordsBatch.Count > 0)
            {
                yield return messageCenterRecordsBatch;
            }
        }

        public static int CollectMessageCenterData(int tenantId)
        {
            var stopwatch = Stopwatch.StartNew();
            int totalRecordsProcessed = 0;
            int batchNumber = 0;
            var buffer = new List<object>();

            Log.Info($"[MessageCenter] Starting sync for tenant {tenantId}");

            // Each batch is persisted before the iterator fetches further pages.
            foreach (var batch in FetchMessageCenterRecords(tenantId))
            {
                batchNumber++;
                totalRecordsProcessed += batch.Count;

                Log.Info($"[MessageCenter] Processing batch {batchNumber}: {batch.Count} records");

                foreach (var messageCenter in batch)
                {
                    if (messageCenter == null) continue;

                    // TenantId is assigned after Transform. Whatever Transform does, every saved
                    // record therefore carries the tenantId passed in, which is part of the
                    // composite key.
                    messageCenter.Transform(null, null);
                    messageCenter.TenantId = tenantId;

                    buffer.Add(messageCenter);
                }

                // Persist immediately after transform
                var batchStopwatch = Stopwatch.StartNew();
                var isSuccess = DBService.BulkSaveOrUpdate(buffer);
                batchStopwatch.Stop();

                Log.Info($"[MessageCenter] Batch {batchNumber} inserted in {batchStopwatch.ElapsedMilliseconds}ms");

                // Release memory immediately
                buffer.Clear();

                // The buffer is already cleared when this check runs. Batches saved earlier remain
                // stored when this exception ends the sync. MessageCenterSyncJob.Start catches it
                // and finishes the task with an error.
                if (!isSuccess)
                {
                    // Design Decision: Treat any DB failure as fatal for this tenant sync.
                    // If a batch fails, subsequent batches are likely to fail (DB issue) 
                    // or result in a partial/corrupt dataset.
                    throw new Exception($"[MessageCenter] Batch {batchNumber} failed to persist for tenant {tenantId}. Stopping the sync.");
                }
            }

            stopwatch.Stop();
            Log.Info($"[MessageCenter] Completed tenant {tenantId}: {totalRecordsProcessed} records, {batchNumber} batches, {stopwatch.ElapsedMilliseconds}ms total");

            return totalRecordsProcessed; // Return count only
        }

        /// <summary>
        /// Executes an operation with exponential backoff retry logic for transient failures.
        /// </summary>
        /// <typeparam name="T">Return type of the operation</typeparam>
        /// <param name="operation">Delegate performing the INVOCATION</param>
        /// <param name="maxRetries">Maximum number of retry attempts</param>
        /// <returns>Result of the operation</returns>
        private static T ExecuteWithRetry<T>(Func<T> operation, int maxRetries = 3)
        {
            int attempt = 0;
            Exception? lastException = null;

            // maxRetries counts total attempts. With the default of 3, the operation runs at most
            // three times. It sleeps 2s after the first failure and 4s after the second. There is
            // no sleep after the third failure.
            while (attempt < maxRetries)
            {
                try
                {
                    // Exceptions that IsTransientError rejects pass through the filter uncaught.
                    // They propagate immediately, without wrapping or delay.
                    return operation();
                }
                catch (Exception ex) when (IsTransientError(ex))
                {
                    lastException = ex;
                    attempt++;

                    if (attempt < maxRetries)
                    {
                        TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, attempt)); // Exponential backoff: 2s, 4s, 8s
                        Log.Warn($"[MessageCenter] Attempt {attempt} failed. Retrying in {delay.TotalSeconds}s...");
                        System.Threading.Thread.Sleep(delay);
                    }
                }
            }

            // The last transient exception becomes the inner exception. When maxRetries is zero or
            // less, no attempt is made and the inner exception is null.
            throw new Exception($"Operation failed after {maxRetries} attempts", lastException);
        }

        /// <summary>
        /// Determines if an exception represents a transient error that may succeed on retry.
        /// </summary>
        /// <param name="ex">Exception to evaluate</param>
        /// <returns>True if transient, false otherwise</returns>
        private static bool IsTransientError(Exception ex)
        {
            // Only HttpClientUtilException with status 429, 503 or 504 counts as transient. Other
            // status codes and every other exception type fail on the first attempt.
            if (ex is ProductCore.Utils.HttpClientUtilException httpEx)
            {
                // Retry on throttling and service unavailable
                return httpEx.HttpStatusCode == System.Net.HttpStatusCode.TooManyRequests ||
                       httpEx.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                       httpEx.HttpStatusCode == System.Net.HttpStatusCode.GatewayTimeout;
            }

            return false;
        }

        public static void Delete(int tenantId)
        {
            // Every MessageCenter row whose TenantId matches is removed.
            DBService.DeleteDatabaseItems<MessageCenter>(Restrictions.Eq("TenantId", tenantId));
        }
    }
}
