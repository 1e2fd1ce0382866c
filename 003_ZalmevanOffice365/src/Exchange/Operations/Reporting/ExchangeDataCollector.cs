/*
 * Holds counter containers for Exchange report totals and a static per-tenant registry of
 * post-data-collection progress. At startup, Initialize reloads that registry from the cache and
 * reruns each interrupted sync job on a background task. RetryInterruptedJob resumes one tenant's
 * collection after a ten-minute wait, using the progress dictionary stored for it. The update and
 * completion methods change the registry and then write the whole dictionary back to the cache in
 * a finally block, so the cached copy follows every attempt. A stored per-tenant date decides
 * whether a run counts as the initial sync or the first one of the day.
 */
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class MailboxMetaInfo
    {
        public int count;
        public int total;
        public int Inactive;

        public int AuditEnabled;
        public int AuditAdmin;
        public int AuditDelegate;
        public int AuditOwner;
        public int[] AuditAdminDetails;
        public int[] AuditDelegateDetails;
        public int[] AuditOwnerDetails;

        public int[] ForwardingEnabled;

        public int onHold;
        public int LitigationHoldEnabled;
        public int RetentionHoldEnabled;
        public int InPlaceHold;

        public int HiddenFromAddressLists;
        public int MailboxEnabled;
        public int UMEnabled;

        public int ActiveArchive;

        public int[] ExternalOofOptions;

        public int[] SoftDeleted;

        public int[] RecipientTypeDetails;

        /// <summary>
        /// The array sizes are fixed here, so each counter array already exists before anything
        /// increments it.
        /// </summary>
        public MailboxMetaInfo()
        {
            ExternalOofOptions = new int[2];
            SoftDeleted = new int[2];

            // This array has one slot for each name in the RecipientTypeDetails enum.
            RecipientTypeDetails = new int[Enum.GetNames(typeof(RecipientTypeDetails)).Length];
            ForwardingEnabled = new int[3];

            // The three audit detail arrays share one length: the number of names in
            // MailboxAuditOperations.
            var auditLength = Enum.GetNames(typeof(MailboxAuditOperations)).Length;
            AuditAdminDetails = new int[auditLength];
            AuditDelegateDetails = new int[auditLength];
            AuditOwnerDetails = new int[auditLength];
        }
    }
    public class MailboxStatInfo
    {
        public int total;
        public int inactive7;
        public int inactive30;
        public int inactive180;
        public int totalItemCount;
        public int totalItemSize;
        public int totalDeletedItemCount;
        public int totalDeletedItemSize;
        public int overQuota;
        public int overWarningQuota;
        public int recoverableItemsOverQuota;
        public int recoverableItemsOverWarningQuota;
        public int neverLoggedIn;
        public int totalMailboxSize;
        public int totalArchiveSize;
    }
    public class CASMailboxInfo
    {
        public int total;
        public int activeSyncEnabled;
        public int owaEnabled;
        public int ecpEnabled;
        public int popEnabled;
        public int imapEnabled;
        public int mapiEnabled;
        public int ewsEnabled;

    }
    public class GeneralInfo
    {
        public int total;
    }
    public class MailboxStuffs
    {
        public int mailboxScanned;

        public int externalForwarding;
        public string externalForwardingMsg;

        public int permissionScanned;
        public string permissionMsg;

        public int mobileDevicesScanned;
        public string mobileDeviceMsg;

        public string inboxRulesScanned;
        public int inboxRulesCount;
        public string inboxRulesMessage;
    }
    public class ExchangeDataCollector
    {
        /// <summary>
        /// Maps a tenant id to the progress dictionary that is later passed to
        /// ExchangeDataProcessor.Collect. A tenant that still has an entry has post-collection work
        /// pending.
        /// </summary>
        internal static Dictionary<int, Dictionary<string, object>> postDataCollectionProgress;
        static ExchangeDataCollector()
        {
            postDataCollectionProgress = new Dictionary<int, Dictionary<string, object>>();
        }
        public static void Initialize()
        {
            // The cache key here must match the one PersistPostDataCollection writes.
            var oldCollectionProgress = CacheManager.Get<Dictionary<int, Dictionary<string, object>>>("O365-Exch-PostDataCollectionProgress");
            if (oldCollectionProgress != null)
            {
                // The restart runs on a separate task, so Initialize returns without waiting for
                // any job.
                new Task(() =>
                {
                    try
                    {
                        // The cached registry replaces the static one only inside the task, so it
                        // is still empty until the task runs.
                        postDataCollectionProgress = oldCollectionProgress;
                        // The keys are copied into a list, so jobs started in the loop can change
                        // the registry without breaking the enumeration.
                        var progressIds = postDataCollectionProgress.Keys.ToList().DeepCopy();
                        foreach (var _tenantId in progressIds)
                        {
                            var taskInfo = TaskInfo.Get<ExchangeSyncJob>(_tenantId).PrepareInterrupted();
                            Log.Info($"Processing interrupted Exchange data collection for the tenant : {_tenantId}");
                            // On a first execution, the mailbox cache for the task is loaded
                            // before the job is queued again.
                            if (taskInfo.isFirstExecution)
                                ExchangeMailboxCache.LoadCacheByMailbox(taskInfo.taskId);
                            TaskManager.Run<ExchangeSyncJob>(taskInfo.taskId, taskInfo.executedBy);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one tenant ends the loop, so the tenants after it are
                        // not restarted.
                        Log.Exception(ex);
                    }
                }).Start();
            }
        }

        public static bool RetryInterruptedJob(int tenantId)
        {
            // If the entry is missing or null, it is dropped and the method returns false, so no
            // retry is scheduled for that tenant.
            if (!postDataCollectionProgress.ContainsKey(tenantId) || postDataCollectionProgress[tenantId] == null)
            {
                Log.Error($"Interrupted job information is not found for the tenant-{tenantId}");
                if (postDataCollectionProgress.ContainsKey(tenantId))
                    postDataCollectionProgress.Remove(tenantId);
                return false;
            }
            // The method returns true at once, while the wait and the collection run on the
            // background task.
            new Task(() =>
            {
                try
                {
                    Log.Info($"The interrupted job for the tenant-{tenantId} will start in 10 minute...");
                    Thread.Sleep(TimeSpan.FromMinutes(10));
                    Log.Info($"Starting interrupted Exchange data collection for the tenant : {tenantId}");
                    // The entry is read after the sleep, so updates made during the ten minutes
                    // are used.
                    var progressInfo = postDataCollectionProgress[tenantId];
                    // If the "initiator" key is missing, it falls back to 0L. A stored value is
                    // converted to long.
                    new ExchangeDataProcessor(tenantId, Convert.ToInt64(progressInfo.GetValueOrDefault("initiator") ?? 0L)).Collect(progressInfo);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }).Start();
            return true;
        }

        /// <summary>
        /// Only tenants already in the registry are updated, and false is returned for any other
        /// tenant. Even then, the finally block persists the unchanged registry.
        /// </summary>
        public static bool UpdatePostDataCollectionProgress(int tenantId, Dictionary<string, object> progressInfo)
        {
            try
            {
                if (postDataCollectionProgress.ContainsKey(tenantId))
                {
                    postDataCollectionProgress[tenantId] = progressInfo;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                PersistPostDataCollection();
            }
            return false;
        }

        public static bool MarkPostDataCollectionCompletion(int tenantId)
        {
            try
            {
                if (!postDataCollectionProgress.ContainsKey(tenantId))
                {
                    Log.Error($"Error while marking post data collection completing for the tenant {tenantId}");
                    return false;
                }
                // JustTry wraps the lookup, so a missing "count" key does not stop the entry from
                // being removed.
                Log.Info($"Marking the mailbox post data collection completion for the tenant {tenantId}, completed count:{ExceptionUtil.JustTry(() => postDataCollectionProgress[tenantId]["count"])}");
                postDataCollectionProgress.Remove(tenantId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                PersistPostDataCollection();
            }
            return false;
        }

        /// <summary>
        /// The whole registry is stored under the single key that Initialize reads back.
        /// </summary>
        private static void PersistPostDataCollection()
        {
            CacheManager.Put("O365-Exch-PostDataCollectionProgress", postDataCollectionProgress);
        }

        /// <summary>
        /// This returns true when no collection date is stored, or when the task reports its first
        /// execution. If TaskInfo.Get throws, the exception is logged and the run counts as not
        /// initial.
        /// </summary>
        public static bool IsInitialSync(int tenantId)
        {
            var lastCollectionDate = ProfileTypeTenantManager.Get("EXO-LastDataCollection", ModulesEnum.Exchange, tenantId);
            if (lastCollectionDate == null)
                return true;
            try
            {
                var taskInfo = TaskInfo.Get<ExchangeSyncJob>(tenantId);
                if (taskInfo.isFirstExecution)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        public static bool IsFirstSyncOfDay(int tenantId)
        {
            var lastCollectionDate = ProfileTypeTenantManager.Get("EXO-LastDataCollection", ModulesEnum.Exchange, tenantId);
            if (lastCollectionDate == null)
                return true;
            var previousCollectionDate = (DateTime)lastCollectionDate;
            // The stored value is a date at midnight, written by UpdateFirstSyncOfToday. For
            // example, a date stored yesterday gives 1 and returns true, and one stored today
            // gives 0 and returns false.
            var daysDifference = (DateTime.Now.Date - previousCollectionDate).Days;
            if (daysDifference >= 1)
                return true;
            return false;
        }

        public static void UpdateFirstSyncOfToday(int tenantId)
        {
            // Only the local date is stored, so every later run on the same day sees a difference
            // of 0.
            ProfileTypeTenantManager.Put("EXO-LastDataCollection", ModulesEnum.Exchange, DateTime.Now.Date, tenantId);
        }
        /// <summary>
        /// The input is split on spaces, and the enum values for the parsed names are combined with
        /// bitwise OR. For example, names that parse to 1 and 4 give 5. A null or empty string
        /// gives 0, and Enum.Parse throws on an unknown name.
        /// </summary>
        int GetMailboxAuditOperations(string value)
        {
            int result = 0;
            if (value.IsNullOrEmpty())
                return result;
            var operations = value.Split(' ');
            foreach (var operation in operations)
            {
                result |= (int)Enum.Parse(typeof(MailboxAuditOperations), operation);
            }
            return result;
        }
    }
}
