/*
 * Collects unified audit log records for a tenant and stores them as AuditRecord entities. Records
 * come either from the Exchange Search-UnifiedAuditLog cmdlet, run through a REST client or a
 * PowerShell session, or from Microsoft Graph audit log queries. FetchAuditEvents runs a
 * background-sync pass and then a normal-sync pass. Each pass builds a pool of client instances,
 * walks the workloads and their record types, and starts one task per record type (or per
 * background sync entry) on a free client slot. Each task splits its time range into chunks and
 * windows, then fetches, parses, deduplicates, inserts, runs PU rules and moves a checkpoint
 * forward. When every task has ended, the first client merges the time bounds, aggregates and
 * posts the pass status.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.ExchangeAnalytics.Sync_Data;
using Zalmevan.Office365.MonitoringEntities;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using ExchPsClient = Zalmevan.Office365.Util.ExchPsClient;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using log4net.Core;
using NHibernate.Mapping;
using NHibernate.Util;
using Npgsql;
using Quartz;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace Zalmevan.Office365.Operations.Activity
{
    public class PsActivityClient
    {

        /// <summary>
        /// Static logger shared by every instance and by the static entry points; it writes to
        /// auditUtil.txt under the product's webapp log folder.
        /// </summary>
        public static CustomLogger AuditLog = new CustomLogger("AuditLog", ProductFolder.logRoot + "\\webapp\\auditUtil.txt");
        /// <summary>
        /// A random id for each instance. It appears in log lines so entries from one client slot
        /// can be told apart while the slot is reused for several record types.
        /// </summary>
        private readonly Guid id = Guid.NewGuid();
        /// <summary>
        /// Passed as ResultSize to the cmdlet for real fetches. The 5000 thresholds used for
        /// splitting windows elsewhere are literals and do not follow this value.
        /// </summary>
        private static readonly int auditCollectionDefaultPageSize = 5000;
        /// <summary>
        /// Limits how far back a fetch may reach. With 30, a checkpoint 40 days before the end time
        /// is replaced by end time minus 30 days, and a first fetch starts no earlier than 30 days
        /// before today.
        /// </summary>
        private static readonly int auditCollectionDays = 30;
        /// <summary>
        /// Minutes taken off the current UTC time to form each end time. With 60, collection stops
        /// one hour before now.
        /// </summary>
        private static readonly int auditCollectionDelay = 60;
        /// <summary>
        /// How many extra fetches of one window CheckForDataLoss makes when fewer rows arrived than
        /// the reported ResultCount.
        /// </summary>
        private static readonly int auditDataLossRetry = 3;
        /// <summary>
        /// How many times GetResultCount asks again when ResultCount is smaller than the number of
        /// rows returned.
        /// </summary>
        private static readonly int gettingResultCountRetry = 3;
        /// <summary>
        /// Number of client instances created per pass. This is also the most record-type tasks
        /// that run at once, because each task occupies one client slot.
        /// </summary>
        private static readonly int maxAuditDataCollectionTaskCount = 5;
        /// <summary>
        /// When true, cmdlets go through ExchRestApiClient and no PowerShell session is created, so
        /// psClient stays null. Every health check of the form "useExoV3RestApi || psClient..."
        /// then passes without looking at a session.
        /// </summary>
        private static readonly bool useExoV3RestApi = true;
        /// <summary>
        /// When true, fetches send HighCompleteness instead of ResultSize. SetTimeInterval then
        /// returns at once, and the data-loss check is not called.
        /// </summary>
        private static readonly bool useAuditHighCompleteNess = false;
        private static Dictionary<int, object> aggregationLocksByTenant = new Dictionary<int, object>();
        /// <summary>
        /// Format is "count:PeriodType". The static constructor splits it into
        /// auditCollectionPeriodCount and auditCollectionPeriodType, which size the PowerShell
        /// chunks.
        /// </summary>
        private static readonly string auditCollectionInterval = "1:Daily";
        private static readonly PeriodType auditCollectionPeriodType = PeriodType.Daily;
        private static readonly int auditCollectionPeriodCount = 1;
        /// <summary>
        /// Chooses between the cmdlet path (PowerShell, with either transport) and the Graph query
        /// path. isPowerShellCollection caches that choice for the many checks in
        /// FetchEventsForRecordType.
        /// </summary>
        private static readonly AuditCollectionType auditCollectionType = AuditCollectionType.PowerShell;
        private static readonly bool isPowerShellCollection = auditCollectionType == AuditCollectionType.PowerShell;
        /// <summary>
        /// When true, and the client is not in upsert mode, parsed records are buffered per page
        /// and written in one streamed bulk call. PU rules for those records run after the write.
        /// </summary>
        private static bool useBulkStreamInsertForAudit = true;
        /// <summary>
        /// Largest span one Graph audit query may cover. Longer ranges are cut into equal parts no
        /// longer than this.
        /// </summary>
        private static TimeSpan maxAllowableSearchDurationForGraphAuditQuery = TimeSpan.FromDays(182);
        /// <summary>
        /// MaxValue and MinValue act as "nothing received" markers. Each processed record narrows
        /// the pair, SetActivityClientValues merges the pairs across clients, and
        /// CallAggregateAuditEventsIfNeed skips aggregation while a marker is still in place.
        /// </summary>
        private DateTime oldestDataReceived = DateTime.MaxValue;
        private DateTime newestDataReceived = DateTime.MinValue;
        /// <summary>
        /// Set when a PowerShell call leaves errors in its error stream. It ends the window and
        /// chunk loops, and it makes the dispatcher stop giving further record types to this slot.
        /// </summary>
        private bool psErrorOccur = false;

        private readonly int tenantId;
        private readonly ExchPsClient psClient;
        /// <summary>
        /// Metadata of the record type currently being collected, such as its enum, its name and
        /// the entity class. It is set in FetchEventsAsTask before the task starts.
        /// </summary>
        private AuditLogRecordClasses.AuditLogRecordClassInfo recordType;
        /// <summary>
        /// Normal-sync checkpoint for this tenant and record type; its recentDataTime is the newest
        /// stored creation time. It is null before the first fetch of that type.
        /// </summary>
        private AuditLogCollectionInfo auditCollectionInfo;
        /// <summary>
        /// Background sync entry being worked on. Its StartDate advances as records arrive, so an
        /// interrupted sync resumes after the last record.
        /// </summary>
        private AuditBackgroundSyncInfo auditBackgroundSyncInfo;
        /// <summary>
        /// Progress record for the tenant, fetched in the constructor. The first client's instance
        /// receives the module list and is the one the pass reads totals and status from.
        /// </summary>
        private AuditCollectionProgress auditCollectionProgress;
        /// <summary>
        /// Workload entry that received events are counted into. The dispatcher assigns it before
        /// each task is started on this client.
        /// </summary>
        private AuditCollectionProgress.ModuleInfo moduleInfo;
        private int totalNumberOfRecordsProcessed;
        private int duplicateRecords;
        /// <summary>
        /// Last ResultCount seen, from a count query or from a fetched page. SetTimeInterval,
        /// CheckForDataLoss and the lost-data tally all share it.
        /// </summary>
        private int resultCount;
        /// <summary>
        /// Streak of count queries that returned zero or fewer than 3000 results. At 5,
        /// SetTimeInterval recomputes the window length from what is left of the chunk.
        /// </summary>
        private int lowRecordLoopCount;
        /// <summary>
        /// First valid ResultCount seen in the current chunk, taken as the chunk's total. The total
        /// minus collectedResultCount gives the "balanced" records still expected.
        /// </summary>
        private int resultCountForOneDay;
        /// <summary>
        /// Rows fetched so far in the current chunk, summed page by page.
        /// </summary>
        private int collectedResultCount;
        /// <summary>
        /// Total of ResultCount minus rows fetched, summed over every window of the task where the
        /// page came back short.
        /// </summary>
        private int lostDataCount;
        /// <summary>
        /// Records whose insert reported false (the bulk write included), counted apart from
        /// duplicates that were detected by id.
        /// </summary>
        private int unIdentifiedDuplicate;
        /// <summary>
        /// Streak of windows where every data-loss retry was used and none returned more rows. It
        /// reaching 3 sets ignoreDataLossRetry.
        /// </summary>
        private int unsuccessfulRetryCounter;
        /// <summary>
        /// Start of the window that SetTimeInterval last sized. CheckForDataLoss rewinds to it
        /// because by then the caller's start already points past that window.
        /// </summary>
        private DateTime previousStart;
        /// <summary>
        /// Set by an invalid runspace state or an empty Graph query id. It blocks the two-day
        /// checkpoint jump and the marking of a background sync as complete.
        /// </summary>
        private bool dataFetchError;
        /// <summary>
        /// Whether the current window is fetched. For PowerShell it is false when the count query
        /// found nothing.
        /// </summary>
        private bool fetchData;
        /// <summary>
        /// Set when ResultCount stayed smaller than the returned rows after retries. It forces a
        /// fetch of the window and is cleared after each window.
        /// </summary>
        private bool invalidResultCount;
        /// <summary>
        /// True when the invalid count was the chunk's first count. SetTimeInterval then uses
        /// one-hour windows instead of balancing against an unknown total.
        /// </summary>
        private bool invalidResultCountAtFirst;
        private bool isBackgroundSync;
        /// <summary>
        /// Upsert mode: each record goes through TryInsertOrUpdateUsingEntityState, and the bulk
        /// path is bypassed. It is on for background sync, and on for a first-time fetch unless the
        /// task is running for the first time.
        /// </summary>
        private bool useTryInsertOrUpdate = false;
        /// <summary>
        /// Once set, CheckForDataLoss stops refetching short pages for the rest of this task. It is
        /// reset at the start of each task.
        /// </summary>
        private bool ignoreDataLossRetry;
        /// <summary>
        /// Current PowerShell window length. It is shrunk by SetTimeInterval and CheckForDataLoss
        /// and carried across the windows of a chunk.
        /// </summary>
        private double timeDurationInSeconds;
        /// <summary>
        /// Graph audit query endpoints, built in the static constructor. recordEndpoint holds a {0}
        /// slot for the query id.
        /// </summary>
        private static readonly string queryEndpoint;
        private static readonly string recordEndpoint;
        /// <summary>
        /// Ids seen in the current window. It is cleared after every window, so repeats are only
        /// detected within one window's pages.
        /// </summary>
        private HashSet<Guid> identifyDuplicate = new HashSet<Guid>();
        /// <summary>
        /// Buffer for the bulk path. It is filled while a page is parsed and cleared once that page
        /// has been written.
        /// </summary>
        private List<object> bulkInsertAuditRecords = new List<object>();
        /// <summary>
        /// Process-status strings for newly tracked records. They are persisted and cleared after
        /// every page.
        /// </summary>
        private List<string> auditProcessedData = new List<string>();

        /// <summary>
        /// Applies configuration overrides. Field initializers run first, so each setting keeps its
        /// default unless the key is present.
        /// </summary>
        static PsActivityClient()
        {
            if (AppConfig.HasConfig("auditCollectionDays"))
                auditCollectionDays = AppConfig.ReadConfig<int>("auditCollectionDays");

            if (AppConfig.HasConfig("auditCollectionDelay"))
                auditCollectionDelay = AppConfig.ReadConfig<int>("auditCollectionDelay");

            if (AppConfig.HasConfig("auditCollectionDefaultPageSize"))
                auditCollectionDefaultPageSize = AppConfig.ReadConfig<int>("auditCollectionDefaultPageSize");

            if (AppConfig.HasConfig("auditDataLossRetry"))
                auditDataLossRetry = AppConfig.ReadConfig<int>("auditDataLossRetry");

            if (AppConfig.HasConfig("gettingResultCountRetry"))
                gettingResultCountRetry = AppConfig.ReadConfig<int>("gettingResultCountRetry");

            if (AppConfig.HasConfig("useExoV3RestApi"))
                useExoV3RestApi = AppConfig.ReadConfig<bool>("useExoV3RestApi");

            if (AppConfig.HasConfig("maxAuditDataCollectionTaskCount"))
                maxAuditDataCollectionTaskCount = AppConfig.ReadConfig<int>("maxAuditDataCollectionTaskCount");

            if (AppConfig.HasConfig("useAuditHighCompleteNess"))
                useAuditHighCompleteNess = AppConfig.ReadConfig<bool>("useAuditHighCompleteNess");

            if (AppConfig.HasConfig("auditCollectionInterval"))
            {
                // The value must look like "count:type". For "6:Hourly", the count is 6 and the
                // type is Hourly, giving 360-minute PowerShell chunks. The type is parsed
                // case-insensitively with Daily as fallback.
                auditCollectionInterval = AppConfig.ReadConfig<string>("auditCollectionInterval");
                string [] args = auditCollectionInterval.Split(':');
                auditCollectionPeriodCount = int.Parse(args[0]);
                auditCollectionPeriodType = EnumUtil.EnumParser(args[1], PeriodType.Daily, true);
            }

            if (AppConfig.HasConfig("auditCollectionType"))
            {
                // Parsed case-insensitively with PowerShell as fallback. The cached flag is
                // recomputed because its initializer ran against the default value.
                auditCollectionType = EnumUtil.EnumParser(AppConfig.ReadConfig<string>("auditCollectionType"), AuditCollectionType.PowerShell, true);
                isPowerShellCollection = auditCollectionType == AuditCollectionType.PowerShell;
            }

            if (AppConfig.HasConfig("useBulkStreamInsertForAudit"))
                useBulkStreamInsertForAudit = AppConfig.ReadConfig<bool>("useBulkStreamInsertForAudit");

            // Graph endpoints are built on the beta base address from the application settings.
            queryEndpoint = AzureAppSettings.microsoftGraphBetaEndPoint + "/security/auditLog/queries";
            recordEndpoint = queryEndpoint + "/{0}/records";
        }

        /// <summary>
        /// Only the pass dispatcher creates instances. It passes isInitialSync as
        /// isLongRetryHandling for the PowerShell session. Upsert mode starts on for background
        /// sync.
        /// </summary>
        private PsActivityClient(int tenantId, bool isLongRetryHandling, bool isBackgroundSync)
        {
            this.isBackgroundSync = isBackgroundSync;
            this.tenantId = tenantId;
            auditCollectionProgress = AuditCollectionProgress.GetAuditCollectionProgress(tenantId);
            useTryInsertOrUpdate = isBackgroundSync;
            // A PowerShell session is opened per client only for the session transport.
            // UseServiceAcc picks the account it signs in with.
            if (!useExoV3RestApi)
            {
                bool useServiceAccount = AppConfig.HasConfig("UseServiceAcc") && AppConfig.ReadConfig<bool>("UseServiceAcc");
                psClient = new ExchPsClient(tenantId, isLongRetryHandling, useServiceAccount);
            }
        }

        /// <summary>
        /// Entry point for one collection run of a tenant. It returns the events counted by both
        /// passes. Exceptions are logged and the count reached so far is returned.
        /// </summary>
        public static int FetchAuditEvents(int tenantId, bool isInitialSync)
        {          
            int auditEventsCount = 0;
            try
            {
                // While the user id cache for the tenant is not loaded, a callback is queued so
                // AuditRecord user GUIDs are filled in once it is loaded.
                if (!UserIdCache.HasLoaded(tenantId))
                {
                    AuditLog.Info($"T:{tenantId}, {nameof(UserIdCache)}: Registering in {nameof(UserIdCache.ExecuteAfterLoading)} as {nameof(UserIdCache)} has not initialized yet");
                    UserIdCache.ExecuteAfterLoading(tenantId, () =>
                    {
                        AuditLog.Info($"T:{tenantId}, {nameof(UserIdCache)}: Started Updating UserGuid in AuditRecords After UserId Cache Initialization");
                        AuditRecord.UpdateUserGuid(tenantId);
                        return true;

                    }, nameof(AuditRecord.UpdateUserGuid));
                }


                PrintAuditConfigDetail();
                // The background pass runs before the normal pass, and the event counts of the two
                // are added.
                auditEventsCount = FetchEventsForBackgroundAndNormalSync(tenantId, isInitialSync, true);
                auditEventsCount += FetchEventsForBackgroundAndNormalSync(tenantId, isInitialSync, false);
              

                // Entities queued for PU rules are resynced once, after both passes.
                Office365PuRuleUtil.resynQueuedEntity(tenantId);
                AuditLog.Info($"T:{tenantId}, taskExecutionId:{TaskContext.GetCurrent().lastTaskExecutionId}, TotalUpdatedEvents:{auditEventsCount}, useBulkStreamInsertForAudit: {useBulkStreamInsertForAudit}");
            }
            catch (Exception e)
            {
                AuditLog.Exception(e, " ", true);
            }

            return auditEventsCount;
        }

        /// <summary>
        /// Runs one pass, either background or normal. It builds the client pool, schedules a task
        /// per record type on free slots, waits for them, then merges results into the first
        /// client. It returns that client's progress total. Any exception is logged, and the
        /// finally block still waits for started tasks and disposes sessions.
        /// </summary>
        public static int FetchEventsForBackgroundAndNormalSync(int tenantId, bool isInitialSync, bool isBackgroundSync)
        {
            int eventsFetchedTillNow = 0;
            int auditTaskIndex;
            List<PsActivityClient> psActivityClients = new List<PsActivityClient>();
            PsActivityClient? firstPsActivityClient = null;
            List<string> auditWorkLoads = null;
            List<Task> auditTasks = new List<Task>();

            try
            {
                // Background pass: workloads come from the background sync entries. With no
                // entries at all, the pass returns 0 before any client is created.
                if (isBackgroundSync)
                {
                    auditWorkLoads = AuditBackgroundSyncInfo.GetWorkLoadFromAuditBackgroundSyncInfo(tenantId);
                    var auditBackgroundSyncInfos = AuditBackgroundSyncInfo.GetAllAuditBackgroundSyncInfos(tenantId);
                    if (auditBackgroundSyncInfos.Count == 0)
                    {
                        AuditLog.Info($"T:{tenantId}, Audit background sync not found.");
                        return eventsFetchedTillNow;
                    }
                }
                else 
                    auditWorkLoads = AuditCollectionProgress.GetAuditWorkLoads(tenantId);

                // The pool size is fixed by configuration, whatever the number of workloads or
                // record types.
                for (auditTaskIndex = 1; auditTaskIndex <= maxAuditDataCollectionTaskCount; auditTaskIndex++)
                    psActivityClients.Add(new PsActivityClient(tenantId, isInitialSync, isBackgroundSync));

                // Only the first client loads module info. Its progress object carries the
                // workload list, and it later reports totals and status.
                firstPsActivityClient= psActivityClients[0];
                firstPsActivityClient.LoadModuleInfoForSync(auditWorkLoads);

                auditTaskIndex = 0;

                // When an Initial background sync exists, the analytics context end time is set to
                // the first such entry's EndDate and the trend key gets "-Initial". Trend entries
                // from this run are then kept apart from the regular ones.
                if (isBackgroundSync && auditWorkLoads.Count > 0)
                {
                    List<AuditBackgroundSyncInfo>  initialSync = AuditBackgroundSyncInfo.GetAllAuditBackgroundSyncInfos(tenantId).Where(info => info.SyncType == AuditBackgroundSyncInfo.AuditBackgroundSyncType.Initial).ToList();
                    if (initialSync.Count > 0)
                    {
                        var context = DataAnalyticsContext.GetCurrent();
                        context.endTime =  initialSync[0].EndDate;
                        context.trendEntityKey += "-Initial";
                        TrendPuRule.trendLog.Info($"PSsync with end dateTime {context.trendEntityKey}...{context.endTime}");
                    }
                }
     

                // Workloads are handled in order. Tasks of later workloads may start while earlier
                // ones still run, because slots are freed one at a time.
                for (int workLoadIndex = 0; workLoadIndex < auditWorkLoads.Count; workLoadIndex++)
                {
                    var auditWorkLoad = auditWorkLoads[workLoadIndex];
                    var workLoadInfo = firstPsActivityClient.auditCollectionProgress.info.FirstOrDefault(m => m.moduleName == auditWorkLoad);
                    // Marks the workload started. Finished() is called from a separate task once
                    // its record-type tasks end.
                    workLoadInfo.Started();

                    try
                    {
                        List<Task> recordTypeBasedCollectionTasks = new List<Task>();

                        // This helper picks which client slot the next task uses. When all slots
                        // are busy, it blocks until one task finishes and returns its slot so the
                        // idle client is reused; the next task replaces the finished one there.
                        // Otherwise it moves to the next free slot. Task positions in auditTasks
                        // match client indexes because each task is placed at its client's index.
                        Func<List<Task>, int, int> setTaskIndex = (tasks, index) =>
                        {
                            if (tasks.Count == maxAuditDataCollectionTaskCount)
                            {
                                index = Task.WaitAny(tasks.ToArray());
                                return index;
                            }

                            index++;
                            return index;
                        };

                        for (int recordTypeIndex = 0; recordTypeIndex < workLoadInfo.recordTypes.Count; recordTypeIndex++)
                        {
                            var recordType = workLoadInfo.recordTypes[recordTypeIndex];

                            var psActivityClient = psActivityClients[auditTaskIndex];
                            psActivityClient.moduleInfo = workLoadInfo;

                            // A slot whose session failed to initialize, or that hit a PowerShell
                            // error, stops scheduling of the remaining record types of this
                            // workload. With the REST transport psClient is null, so only
                            // psErrorOccur can trigger this.
                            if (psActivityClient.psClient is { isInitialized: false } || psActivityClient.psErrorOccur) break; // initialization failed

                            if (isBackgroundSync)
                            {
                                // Background pass: one task per sync entry for this record type.
                                // Each entry gets the next slot from setTaskIndex, so several
                                // entries of one type can run in parallel.
                                var auditBackgroundSyncInfos = AuditBackgroundSyncInfo.GetAllAuditBackgroundSyncInfos(tenantId).Where(info => info.RecordType ==recordType).ToList();

                                foreach (var auditBackgroundSyncInfo in auditBackgroundSyncInfos){
                                psActivityClient = psActivityClients[auditTaskIndex];
                                psActivityClient.moduleInfo = workLoadInfo;
                                psActivityClient.FetchEventsForBackgroundSync(recordType, auditTaskIndex, auditBackgroundSyncInfo, auditTasks, recordTypeBasedCollectionTasks);
                                auditTaskIndex = setTaskIndex(auditTasks, auditTaskIndex);
                                }
                            }else
                            {
                                // Normal pass: one task per record type, after which the slot
                                // index moves on.
                                psActivityClient.FetchEventsForNormalSync(recordType, auditTaskIndex, auditTasks, recordTypeBasedCollectionTasks);
                                auditTaskIndex = setTaskIndex(auditTasks, auditTaskIndex);
                            }                           
                        }
                        
                        // Not awaited. It only flips the workload to finished when its own tasks
                        // end, while the dispatcher moves on to the next workload.
                        Task.Run(() =>
                        {
                            Task.WaitAll(recordTypeBasedCollectionTasks.ToArray());
                            workLoadInfo.Finished();
                        });
                    }
                    catch (Exception e)
                    {
                        AuditLog.Exception(e);
                    }

                    // Waiting happens only after the last workload has been scheduled. Earlier
                    // workloads rely on setTaskIndex blocking when every slot is busy.
                    if (workLoadIndex == auditWorkLoads.Count - 1) // Last workLoad
                    {
                        if(useExoV3RestApi)
                        {
                            // With the REST transport there is no session to release, so all tasks
                            // are awaited together.
                            Task.WaitAll(auditTasks.ToArray());
                        }
                        else 
                        {
                        // Session transport: each task is awaited in turn, and its slot's session
                        // is disposed as soon as that task ends instead of after the slowest one.
                        List<int> completedTaskIndexes = new List<int>();
                        if (auditTasks.Count > 0)
                        do
                        {
                            var runningTasks = auditTasks.Where((auditTask, index) => !completedTaskIndexes.Contains(index)).ToList();
                            // WaitAny returns a position in runningTasks. It is mapped back to the
                            // position in auditTasks, which is also the client's index.
                            auditTaskIndex = Task.WaitAny(runningTasks.ToArray());
                            var completedTask = runningTasks[auditTaskIndex];
                            auditTaskIndex = auditTasks.IndexOf(completedTask);

                            var psActivityClient = psActivityClients[auditTaskIndex];
                            if (psActivityClient.psClient != null)
                                psActivityClient.psClient.Dispose();
                            completedTaskIndexes.Add(auditTaskIndex);
                        }
                        while (completedTaskIndexes.Count != auditTasks.Count);
                        }
                    }
                }
                // Merges the time bounds and session flags of all clients into the first one
                // before aggregation and status posting read them.
                SetActivityClientValues(ref firstPsActivityClient, psActivityClients);
                eventsFetchedTillNow = firstPsActivityClient.auditCollectionProgress.totalCount;

                // Background results are aggregated here without posting a collection status.
                // PostingAuditCollectionStatus aggregates as well and then posts success or
                // failure.
                if (isBackgroundSync)
                {
                    AuditLog.Info($"T:{tenantId}, Aggregating audit events collected by background sync.");
                    firstPsActivityClient.CallAggregateAuditEventsIfNeed();
                }
                else
                    firstPsActivityClient.PostingAuditCollectionStatus();

                // Progress for the tenant is dropped after status is posted, so the next pass or
                // run fetches a new one.
                AuditCollectionProgress.RemoveAuditCollectionProgress(tenantId);
                
            }
            catch (Exception e)
            {
                AuditLog.Exception(e);
            }
            finally
            {
                // Every session is released once all tasks have ended.
                Task.WaitAll(auditTasks.ToArray());
                // psClient is null under the REST transport, hence the null-conditional call.
                foreach (var activityClient in psActivityClients)
                    activityClient.psClient?.Dispose();
            }

            return eventsFetchedTillNow;
        }

        /// <summary>
        /// Adds one ModuleInfo per workload to this client's progress, with record types from the
        /// background sync entries or from the progress configuration. It then marks the progress
        /// as running. Any exception is logged, and the workloads added before the failure remain.
        /// </summary>
        private void LoadModuleInfoForSync(List<string> auditWorkLoads)
        {
            try
            {
                foreach (var auditWorkLoad in auditWorkLoads)
                {
                    List<AuditLogRecordType> recordTypes = isBackgroundSync? 
                        AuditBackgroundSyncInfo.GetRecordTypesByTenantAndWorkload(tenantId, GetAuditLogWorkLoad.GetAuditWorkLoadTypeByName(auditWorkLoad)) :
                        AuditCollectionProgress.GetAuditLogRecordTypesListByWorkLoad(tenantId, auditWorkLoad);

                    auditCollectionProgress.info.Add(new AuditCollectionProgress.ModuleInfo(auditCollectionProgress, auditWorkLoad, recordTypes));
                }

                auditCollectionProgress.UpdateStatus(Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Running);

                // The progress message is only set when more than one slot exists.
                if (maxAuditDataCollectionTaskCount > 1)
                    auditCollectionProgress.UpdateProgress("Fetching audit events for all workLoads");
            }
            catch (Exception e)
            {
                AuditLog.Error("Error while loading the module info.");
                AuditLog.Exception(e, displayErrorInConsole: true);
            }
        }

        /// <summary>
        /// Aggregates, then marks progress as succeeded or failed. Under the REST transport it
        /// always reports success. With sessions, the merged flags from SetActivityClientValues
        /// decide: initialized means every client initialized, and access denied means every client
        /// was denied.
        /// </summary>
        private void PostingAuditCollectionStatus()
        {
            try
            {
                CallAggregateAuditEventsIfNeed();

                var isCollectionSucceeded = false;
                if (psClient != null)
                {
                    isCollectionSucceeded = psClient.isInitialized && !psClient.isAccessDeniedError;
                }

                if (useExoV3RestApi || isCollectionSucceeded)
                {
                    auditCollectionProgress.UpdateProgress("Audit Data Collected Successfully");
                    auditCollectionProgress.Success();
                }
                else
                {
                    auditCollectionProgress.UpdateProgress("Please Retry Audit Data Collection");
                    auditCollectionProgress.Failure(psClient.errMsg, false);
                }
                AuditLog.Info($"T:{tenantId}, TotalRequest:{auditCollectionProgress.totalRequest}");
            }
            catch (Exception e)
            {
                AuditLog.Exception(e, displayErrorInConsole: true);
            }
        }

        /// <summary>
        /// Loads the normal-sync checkpoint for this tenant and record type into the client before
        /// its task starts; it is null when none exists yet.
        /// </summary>
        private void FetchEventsForNormalSync(AuditLogRecordType auditLogRecordType, int taskIndex, List<Task> auditTasks, List<Task> recordTypeBasedCollectionTasks)
        {
            auditCollectionInfo = AuditLogCollectionInfo.Get(tenantId, (int) auditLogRecordType);
            FetchEventsAsTask(auditLogRecordType, taskIndex, auditTasks, recordTypeBasedCollectionTasks);
        }

        /// <summary>
        /// Stores the background sync entry on the client. The task reads its start, end and type,
        /// and moves its StartDate forward.
        /// </summary>
        private void FetchEventsForBackgroundSync(AuditLogRecordType auditLogRecordType,int taskIndex, AuditBackgroundSyncInfo auditBackgroundSyncInfo, List<Task> auditTasks, List<Task> recordTypeBasedCollectionTasks)
        {
            this.auditBackgroundSyncInfo = auditBackgroundSyncInfo;
            FetchEventsAsTask(auditLogRecordType, taskIndex, auditTasks, recordTypeBasedCollectionTasks);
        }

        /// <summary>
        /// Sets the record type and starts a task that runs FetchEventsForRecordType on this
        /// instance's fields. The slot therefore stays unusable until the task ends, which
        /// setTaskIndex guarantees. The task also joins the workload's list so Finished() can wait
        /// for it.
        /// </summary>
        private void FetchEventsAsTask(AuditLogRecordType auditLogRecordType, int taskIndex, List<Task> auditTasks, List<Task> recordTypeBasedCollectionTasks)
        {
            recordType = AuditLogRecordClasses.Items[auditLogRecordType];

            var auditLogRecordTypeTask = new Task((() => FetchEventsForRecordType()));
            recordTypeBasedCollectionTasks.Add(auditLogRecordTypeTask);
            // The slot's finished task is replaced in place. Insert at an index equal to Count
            // appends, which is how the list grows to the pool size.
            if (taskIndex < auditTasks.Count)
                auditTasks[taskIndex] = auditLogRecordTypeTask;
            else
                auditTasks.Insert(taskIndex, auditLogRecordTypeTask);
            auditLogRecordTypeTask.Start();

            AuditLog.Info($"PsActivityClient object assigned. RecordType:{recordType.enumName}, PsActivityClientId:{id}");
        }

        /// <summary>
        /// Collects one record type over its whole range on this client. It works out start and end
        /// from the checkpoint, the first-fetch rules or the background entry. Then it walks chunks
        /// (outer loop) and windows (inner loop), fetching and storing records and saving progress
        /// after each window. Exceptions are logged with a state snapshot and not rethrown, so the
        /// waiting code never sees them.
        /// </summary>
        private void FetchEventsForRecordType()
        {
            try
            {
                // A stop requested in the task settings is honoured before any work, and again in
                // both loop conditions.
                if (!TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, tenantId)) return;

                Stopwatch stopwatch = new Stopwatch();
                // Defaults: start from the checkpoint if one exists, and end at now minus the
                // delay. Both are replaced below for every case.
                var startTime = auditCollectionInfo != null ? auditCollectionInfo.recentDataTime : default;
                var endTime = DateTime.UtcNow.AddMinutes(auditCollectionDelay * -1);
                DateTime recentDataTime = default;
                TimeSpan maxDurationForEachAuditQuery = maxAllowableSearchDurationForGraphAuditQuery;

                if (!isBackgroundSync)
                {
                    if (auditCollectionInfo != null)
                    {
                        // recentDataTime starts at the checkpoint. Only records newer than it move
                        // the saved checkpoint.
                        recentDataTime = auditCollectionInfo.recentDataTime;
                        // One second past the newest stored record, because windows use
                        // whole-second bounds.
                        startTime = auditCollectionInfo.recentDataTime.AddSeconds(1);

                        var currentUTC = DateTime.UtcNow;
                        endTime = currentUTC.AddMinutes(auditCollectionDelay * -1);
                        var daysDiff = endTime.Subtract(startTime).Days;

                        // TimeSpan.Days is whole days, so a gap of 30 days and 23 hours with
                        // auditCollectionDays 30 is not trimmed.
                        if (daysDiff > auditCollectionDays)
                        {
                            AuditLog.Info($"T:{tenantId}, LastFetchTime for {recordType.enumName} is beyond auditCollectionDays:{auditCollectionDays}, CurrentLastFetchTime:{startTime}");
                            startTime = endTime.AddDays(-auditCollectionDays);
                            AuditLog.Info($"T:{tenantId}, Resetting LastFetchTime for {recordType.enumName} : {startTime}.");
                        }

                    }
                    else //first time fetching
                    {
                        AuditLog.Info($"T:{tenantId}, First time fetching for : {recordType.enumName}");

                        auditCollectionInfo = new AuditLogCollectionInfo(tenantId, recordType.enumId);
                        // The first fetch starts at the later of two dates: today's UTC midnight
                        // minus auditCollectionDays, or the day before the opt-in date. With 30
                        // days and an opt-in 10 days ago, it starts 11 days ago.
                        var uninstalledCutOffDate = DateTime.UtcNow.Date.AddDays(-auditCollectionDays);
                        var optInDate = AuditStatusInfo.GetAuditStatus(tenantId).optInTime.ToUniversalTime().Date.AddDays(-1);

                        startTime = uninstalledCutOffDate < optInDate ? optInDate : uninstalledCutOffDate;
                        var currentUTC = DateTime.UtcNow;
                        endTime = currentUTC.AddMinutes(auditCollectionDelay * -1);
                        // The checkpoint begins at the cutoff so that any record collected
                        // advances it and gets it saved.
                        auditCollectionInfo.recentDataTime = recentDataTime = uninstalledCutOffDate;
                        
                        var uniqueLog = $"T:{tenantId}, InitAuditFetch";
                        Tracker.UpdateAppEvent(uniqueLog, $"{startTime} - {endTime}");
                        
                        // On a repeat run of the task, a first-time fetch upserts because rows for
                        // this range may already be stored.
                        useTryInsertOrUpdate = !auditCollectionProgress.TaskInfo.isFirstExecution;
                    }
                }
                else
                {
                    // One second past StartDate, which is either the sync's original start or the
                    // newest record stored by an earlier run of this entry.
                    startTime = auditBackgroundSyncInfo.StartDate.AddSeconds(1);
                    endTime = auditBackgroundSyncInfo.EndDate;
                    AuditLog.Info($"T:{tenantId}, SyncId:{auditBackgroundSyncInfo.SyncId}, Audit backgroundsync started, Period: {startTime} --> {endTime}, RecordType:{recordType.enumName}");
                }

                // Kept because startTime is moved chunk by chunk; the logs and the CPanel resync
                // need the original start.
                var collectionStartTime = startTime;

                // An empty or inverted range (the checkpoint already at or past now minus the
                // delay) ends the task without touching any state.
                if (endTime <= startTime)
                {
                    AuditLog.Info($"T:{tenantId} Skipping the Audit Data collection for {recordType.enumName} recordType due to time duration mismatch (StartTime:{startTime} EndTime:{endTime})");
                    return;
                }

                if(!isPowerShellCollection)
                {
                    var auditQueryDuration = endTime - startTime;
                    if(auditQueryDuration > maxAllowableSearchDurationForGraphAuditQuery)
                    {
                        // Equal split: a 400-day range gives ceil(400/182) = 3 queries of about
                        // 133.3 days each.
                        var maxAuditQueryCount = Math.Ceiling(auditQueryDuration /maxDurationForEachAuditQuery);
                        maxDurationForEachAuditQuery = auditQueryDuration/maxAuditQueryCount;
                        AuditLog.Info($"T:{tenantId} Trimming the Audit Data collection for {recordType.enumName} recordType into {maxAuditQueryCount} Audit Graph Queries of each {ToReadableTimeFormat(maxDurationForEachAuditQuery)} Duration, Since Total Input Duration {ToReadableTimeFormat(auditQueryDuration)} [ (StartTime:{startTime} EndTime:{endTime}] is greater than maxAllowableSearchDurationForGraphAuditQuery : {ToReadableTimeFormat(maxAllowableSearchDurationForGraphAuditQuery)}  )");
                    }
                }
                
                AuditLog.Info($"T:{tenantId}, startTime:{startTime} --> endTime:{endTime}, RecordType:{recordType.enumName}");

                // The per-record-type counters, the retry-skip flag and the fetch-error flag start
                // fresh for each task run, because clients are reused.
                ignoreDataLossRetry = false;
                dataFetchError = false;
                totalNumberOfRecordsProcessed = 0;
                duplicateRecords = 0;
                lostDataCount = 0;
                unIdentifiedDuplicate = 0;
                unsuccessfulRetryCounter = 0;
                List<Type> classTypes = new List<Type>();
                // The class hierarchy is gathered once per task for the bulk writer. Upsert mode
                // does not use it.
                if (useBulkStreamInsertForAudit && !useTryInsertOrUpdate)
                    GetParentClassTypes(recordType.classType, classTypes);
                DateTime currentEndDate;
                bool rangeCollected = false;
                // Outer loop: one chunk per pass, advancing startTime. Inner loop: windows inside
                // the chunk, advancing start.
                do
                {
                    // Chunk-level counters for ResultCount balancing start again for every chunk.
                    resultCountForOneDay = 0;
                    collectedResultCount = 0;
                    lowRecordLoopCount = 0;
                    invalidResultCountAtFirst = false;

                    DateTime currentStartDate = startTime;
                    AuditLog.Info($"T:{tenantId}, Day Diff > {endTime.Subtract(startTime).Days}, RecordType:{recordType.enumName}");

                    if (isPowerShellCollection)
                    {
                        var complete = endTime - startTime;
                        // Period type gives minutes per unit (1440 daily, 60 hourly, otherwise 1).
                        // It is multiplied by the count. With "1:Daily" and 2.5 days left, the
                        // chunks are 1 day, 1 day and 0.5 day.
                        int interval = auditCollectionPeriodType == PeriodType.Daily ? (int)TimeSpan.FromDays(1).TotalMinutes :
                            auditCollectionPeriodType == PeriodType.Hourly ? (int)TimeSpan.FromHours(1).TotalMinutes :
                            1;
                        int partial = auditCollectionPeriodCount * interval;
                        currentEndDate = complete.TotalMinutes > partial ? startTime.AddMinutes(partial) : endTime;
                        // The next chunk starts at this chunk's end. The inner loop decides where
                        // windows inside the chunk begin.
                        startTime = currentEndDate;
                    }
                    else
                    {                        
                        currentEndDate = endTime;
                        
                        var auditQueryEndDate = currentEndDate; 
                        
                        var queryDuration = auditQueryEndDate - currentStartDate;

                        // Only the part past maxDurationForEachAuditQuery is cut off, and the
                        // query end never passes endTime.
                        if (queryDuration > maxDurationForEachAuditQuery)
                        {
                            auditQueryEndDate = startTime.Add(maxDurationForEachAuditQuery);

                            if(auditQueryEndDate > endTime)
                                auditQueryEndDate = endTime;
                            
                        }

                        // The next Graph chunk starts one second after this query's end. It is
                        // clamped so the last chunk ends exactly at endTime, which ends the outer
                        // loop.
                        startTime = auditQueryEndDate.AddSeconds(1);
                        if(startTime > endTime)
                            startTime = endTime;

                        currentEndDate = auditQueryEndDate;
                    }

                    // start and end are the current window. For PowerShell, SetTimeInterval
                    // shrinks end and moves start past the window it chose.
                    var start = currentStartDate;
                    var end = currentEndDate;
                    do
                    {
                        string strStart = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        string strEnd = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

                        // Graph windows are always fetched. For PowerShell, a window whose count
                        // is zero is skipped, while SetTimeInterval still moves start forward.
                        fetchData = !isPowerShellCollection || SetTimeInterval(ref start, ref end, ref strStart, ref strEnd, currentEndDate);

                        if (fetchData)
                        {
                            AuditLog.Info($"T:{tenantId}, Fetch audit data for duration {strStart} to {strEnd}, RecordType : {recordType.enumName}");
                            int currentPageFetchCount = 0;
                            List<List<AuditLogRecord>> pageWiseAuditRecordsResult = new List<List<AuditLogRecord>>();
                            string auditQueryId = string.Empty;
                            if (isPowerShellCollection)
                            {
                                // One PowerShell fetch per window. CheckForDataLoss may rewind,
                                // shrink and refetch it, replacing the collection and the window
                                // bounds.
                                var auditDataAsPsObjects = FetchAuditDataByExchPowerShell(strStart, strEnd, auditCollectionDefaultPageSize);
                                if (!useAuditHighCompleteNess)
                                    CheckForDataLoss(ref auditDataAsPsObjects, ref start, ref end, ref strStart, ref strEnd, currentEndDate);

                                // PSObjects that do not convert to AuditLogRecord are dropped, and
                                // the whole window becomes a single page.
                                pageWiseAuditRecordsResult.Add((from psObject in auditDataAsPsObjects select psObject.PsObjectToCSObject<AuditLogRecord>() into record where record != null select record).ToList());
                            }
                            else
                            {
                                // A Graph chunk is one window, so start is set to the chunk end to
                                // end the inner loop after this pass.
                                start = currentEndDate;
                                // Blocks while the query runs. An empty id marks a fetch error.
                                auditQueryId = CreateAuditLogQuery(strStart, strEnd);
                                if (auditQueryId.IsNullOrEmpty())
                                    dataFetchError = true;                              
                            }
                            
                            // Holds the first fragment of each split record until every fragment
                            // has arrived. It lives for one window, across its pages.
                            var splitParents = new Dictionary<Guid?, AuditRecord>();
                            // For Graph, the records are a lazy iterator, so HTTP paging happens
                            // as this loop advances.
                            var fetchedData = !isPowerShellCollection ? FetchAuditRecordsByGraph(auditQueryId) : pageWiseAuditRecordsResult;
                            foreach (var auditLogRecords in fetchedData)
                            {
                                currentPageFetchCount += auditLogRecords.Count;
                                foreach (AuditLogRecord record in auditLogRecords)
                                {
                                    try
                                    {
                                        // Audit data not ending in "}" is treated as truncated.
                                        string jsonParser = record.AuditData.ToString();
                                        bool isTruncated = !jsonParser.EndsWith("}");

                                        // If parsing fails, the JSON is cleaned and parsed again.
                                        // A record that still fails is skipped and not counted as
                                        // processed.
                                        var direAuditRecord = GetAuditRecord(jsonParser);

                                        if (direAuditRecord == null)
                                        {
                                            jsonParser = jsonParser.CleanTruncatedJson();                                          
                                            direAuditRecord = GetAuditRecord(jsonParser);
                                            isTruncated = true;

                                            if (direAuditRecord == null)
                                            {
                                                AuditLog.Dev($"T:{tenantId}, ERROR: Found Truncated Audit Data & Unable to Parse");
                                                AuditLog.Troubleshoot($"T:{tenantId}, Parse Complexity: {jsonParser}");
                                                continue;
                                            }
                                            else
                                            {
                                                AuditLog.Dev($"T:{tenantId}, Found Truncated Audit Data & Handled");
                                            }                                              
                                        }

                                        // A repeated Id within the window counts as processed and
                                        // as a duplicate, but is not stored again.
                                        if (!identifyDuplicate.Add(direAuditRecord.Id))
                                        {
                                            duplicateRecords++;
                                            totalNumberOfRecordsProcessed++;
                                            continue;
                                        }

                                        direAuditRecord.TenantId = tenantId;
                                        // The cmdlet rows carry CreationDate, while Graph rows
                                        // carry CreatedDateTime.
                                        direAuditRecord.CreationTime = isPowerShellCollection ? record.CreationDate: record.CreatedDateTime.DateTime;

                                        // Split records are joined before storage. The first
                                        // fragment for a splitId becomes the parent, and later
                                        // fragments add their data under their sequence number.
                                        // When the parent holds totalSplitRecord parts, it goes on
                                        // as this record; until then each fragment is skipped.
                                        if (direAuditRecord.IsSplit())
                                        {
                                            AuditLog.Dev($"T:{tenantId}, This Record was Split. SplitId:{direAuditRecord.splitId}");

                                            if (splitParents.ContainsKey(direAuditRecord.splitId))
                                            {
                                                splitParents[direAuditRecord.splitId].splitData.Add(direAuditRecord.seqNumber, direAuditRecord.splitData[direAuditRecord.seqNumber]);                                             
                                                if (splitParents[direAuditRecord.splitId].splitData.Count == direAuditRecord.totalSplitRecord)
                                                {
                                                    direAuditRecord = splitParents[direAuditRecord.splitId];
                                                    splitParents.Remove(direAuditRecord.splitId);
                                                }
                                                else
                                                {
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                splitParents.Add(direAuditRecord.splitId, direAuditRecord);
                                                continue;
                                            }

                                        }

                                        // Transform runs after any merge of split parts. An
                                        // isInserted value already set on the record skips storage
                                        // and PU rules.
                                        direAuditRecord.Transform();
                                        direAuditRecord.IsTruncated = isTruncated;
                                        bool isInserted = direAuditRecord.isInserted;
                                        if (!isInserted)
                                        {
                                            DBOperation dbOperation = DBOperation.None;
                                            // Upsert reports whether a row was written and which
                                            // operation happened. PU rules below run only when the
                                            // reported operation is None.
                                            if(useTryInsertOrUpdate)
                                            {
                                                Tuple<bool, DBOperation> recordInsertState = DBService.TryInsertOrUpdateUsingEntityState(direAuditRecord);
                                                isInserted = recordInsertState.Item1;
                                                dbOperation = recordInsertState.Item2;
                                            }
                                            else
                                            {
                                                 stopwatch.Start();
                                                // In bulk mode the record is only buffered, so
                                                // isInserted stays false. Tracking and PU rules for
                                                // it run after the page's bulk write.
                                                if (useBulkStreamInsertForAudit)
                                                {
                                                    bulkInsertAuditRecords.Add(direAuditRecord);
                                                    isInserted = false;
                                                }
                                                else
                                                {
                                                    isInserted = DBService.Insert(direAuditRecord);                                                  
                                                }
                                                stopwatch.Stop();
                                            }
                                            

                                            if (isInserted && dbOperation == DBOperation.None)
                                            {
                                                // The tracking filter decides whether a
                                                // process-status row is recorded. The same flag is
                                                // passed to PU rules as the newly-inserted
                                                // indicator.
                                                bool isNewlyInserted = TrackedEntityFilter.isAllowedToTrack(direAuditRecord, recordType.classType, direAuditRecord.InsertTime);
                                                if (isNewlyInserted)
                                                {
                                                    string processData = AuditRecordProcessStatus.PrepareAuditProcessData(direAuditRecord.TenantId, direAuditRecord.Id, direAuditRecord.CreationTime);
                                                    auditProcessedData.Add(processData);
                                                }

                                                // CPanel background syncs limit PU recording to
                                                // period-cumulative records. Other syncs pass null
                                                // for the recording types.
                                                if (isBackgroundSync && auditBackgroundSyncInfo.SyncType == AuditBackgroundSyncInfo.AuditBackgroundSyncType.CPanel)
                                                {
                                                    PuRuleExecution.Execute(direAuditRecord, AuditDataSource.AuditLogs, AuditDataModule.Office365, direAuditRecord.Workload, recordType.classType, recordType.enumName, direAuditRecord.OperationId, changedAttributes: null, new List<PURecordingTypes> { PURecordingTypes.period_cumulative_pu_records }, isNewlyInserted);
                                                }else
                                                {
                                                    PuRuleExecution.Execute(direAuditRecord, AuditDataSource.AuditLogs, AuditDataModule.Office365, direAuditRecord.Workload, recordType.classType, recordType.enumName, direAuditRecord.OperationId, changedAttributes: null, null, isNewlyInserted);
                                                }      
                                            }
                                        }
                                        // Newest creation time in the task, used as the checkpoint
                                        // or as the background StartDate.
                                        if (recentDataTime < direAuditRecord.CreationTime)
                                        {
                                            recentDataTime = direAuditRecord.CreationTime;
                                        }

                                        // Instance bounds for aggregation. They cover every record
                                        // that reached this point, whether or not it was stored.
                                        if (oldestDataReceived > direAuditRecord.CreationTime) oldestDataReceived = direAuditRecord.CreationTime;
                                        if (newestDataReceived < direAuditRecord.CreationTime) newestDataReceived = direAuditRecord.CreationTime;

                                        // The bulk path counts received events after the write, so
                                        // here only upsert and single inserts are counted.
                                        if (!useBulkStreamInsertForAudit || useTryInsertOrUpdate)
                                        {
                                           if (isInserted) moduleInfo.ReceivedEvent(direAuditRecord);
                                           else unIdentifiedDuplicate++;
                                        }

                                        totalNumberOfRecordsProcessed++;
                                    }catch(Exception e)
                                    {
                                        AuditLog.Exception(e);
                                    } 
                                }
                                if(useBulkStreamInsertForAudit && !useTryInsertOrUpdate)
                                {
                                    stopwatch.Start();
                                    // Each buffered record maps to whether it was written. Written
                                    // ones get the same tracking, PU rules and counting as the
                                    // single-insert path, and the others count as unidentified
                                    // duplicates.
                                    Dictionary<object, bool> bulkInsertedAuditRecords = DBService.BulkInsertStreamWriterForAudit(bulkInsertAuditRecords, classTypes);
                                    stopwatch.Stop();
                                    foreach (KeyValuePair<object,bool> data in bulkInsertedAuditRecords)
                                    {
                                        bool value = data.Value;
                                        AuditRecord auditRecord = (AuditRecord) data.Key;
                                        if(value)
                                        {
                                            bool isAllowedToTrack = TrackedEntityFilter.isAllowedToTrack(auditRecord, recordType.classType, auditRecord.InsertTime);
                                            if (isAllowedToTrack)
                                            {
                                                string processData = AuditRecordProcessStatus.PrepareAuditProcessData(auditRecord.TenantId, auditRecord.Id, auditRecord.CreationTime);
                                                auditProcessedData.Add(processData);
                                            }

                                            if (isBackgroundSync && auditBackgroundSyncInfo.SyncType == AuditBackgroundSyncInfo.AuditBackgroundSyncType.CPanel)
                                            {
                                                PuRuleExecution.Execute(auditRecord, AuditDataSource.AuditLogs, AuditDataModule.Office365, auditRecord.Workload, recordType.classType, recordType.enumName, auditRecord.OperationId, changedAttributes: null, new List<PURecordingTypes> { PURecordingTypes.period_cumulative_pu_records }, isAllowedToTrack);
                                            }
                                            else
                                            {
                                                PuRuleExecution.Execute(auditRecord, AuditDataSource.AuditLogs, AuditDataModule.Office365, auditRecord.Workload, recordType.classType, recordType.enumName, auditRecord.OperationId, changedAttributes: null, null, isAllowedToTrack);
                                            }
                                            moduleInfo.ReceivedEvent(auditRecord);
                                        }
                                        else
                                        {
                                            unIdentifiedDuplicate++;
                                            AuditLog.Info($"Data Not Executed the PuRule RecordType:{recordType.enumName} Id: {auditRecord.Id}");
                                        }
                                    }
                                    // The buffer is per page and emptied after the write, so a
                                    // record is never written twice.
                                    bulkInsertAuditRecords.Clear();
                                }

                                 // Process-status rows are persisted once per page and then
                                 // cleared.
                                 AuditRecordProcessStatus.persistToTable(auditProcessedData, tenantId,recordType.enumName);
                                 auditProcessedData.Clear();
                            }

                            collectedResultCount += currentPageFetchCount;
                            AuditLog.Info($"T:{tenantId}, CurrentPageFetchCount:{currentPageFetchCount}, TotalUpdatedCount:{auditCollectionProgress.totalCount}, {(isPowerShellCollection ? $"BalancedRecords: {resultCountForOneDay - collectedResultCount}, " : "")}, RecordType: {recordType.enumName}");

                            // When the last ResultCount is larger than the rows on the page, the
                            // gap is added to the lost-data tally; with 4800 reported and 4500
                            // fetched, 300 are added.
                            if (isPowerShellCollection && resultCount > currentPageFetchCount)
                            {
                                lostDataCount += resultCount - currentPageFetchCount;
                                AuditLog.Info($"T:{tenantId}, Data loss occur. LostDataCount : {resultCount - currentPageFetchCount}, RecordType: {recordType.enumName}");
                            }
                        }

                        // The invalid-count flag and the dedup set apply to one window only.
                        invalidResultCount = false;
                        identifyDuplicate.Clear();

                        // For PowerShell, start passes the chunk end once the last window is done.
                        // Progress is then set to the chunk end, and start is pinned there so the
                        // inner loop ends.
                        if (start > currentEndDate)
                        {
                            moduleInfo.UpdateCollectedUptoTime(currentEndDate);
                            start = currentEndDate;
                            AuditLog.Info($"T:{tenantId}, Audit data collection completed till {currentEndDate}, RecordType: {recordType.enumName}, {(isPowerShellCollection ? $"UnCollectedData: {resultCountForOneDay - collectedResultCount}" : "")}");

                        }

                        // The checkpoint is written only when it moved forward. Background sync
                        // moves the entry's StartDate instead.
                        if (!isBackgroundSync && recentDataTime > auditCollectionInfo.recentDataTime)
                        {
                            auditCollectionInfo.recentDataTime = recentDataTime;
                            AuditLogCollectionInfo.Put(auditCollectionInfo);
                        }
                        else if (isBackgroundSync && recentDataTime > auditBackgroundSyncInfo.StartDate)
                        {
                            auditBackgroundSyncInfo.StartDate = recentDataTime;
                            AuditBackgroundSyncInfo.UpdateAuditBackGroundSync(auditBackgroundSyncInfo);
                        }

                    } while ((TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, tenantId)) && start != currentEndDate && (useExoV3RestApi || (psClient.isInitialized && !psErrorOccur)));
                    // True only when the last chunk was reached and fully walked. Stopping through
                    // a task setting or a session failure leaves it false.
                    rangeCollected = currentEndDate == endTime && start == currentEndDate;

                    // Reaching endTime ends the range; the summary is logged once per task.
                    if (currentEndDate == endTime)
                    {
                        AuditLog.Info($"T:{tenantId}, Completed, Period: {collectionStartTime} --> {endTime}, RecordType: {recordType.enumName}, TotalCollectedRecords:{totalNumberOfRecordsProcessed}, UpdatedRecords: {totalNumberOfRecordsProcessed - unIdentifiedDuplicate - duplicateRecords}, UnIdentifiedDuplicate: {unIdentifiedDuplicate}, DuplicateRecords : {duplicateRecords}, psActivityClientId:{id}");

                        if (isBackgroundSync)
                        {
                            AuditLog.Info($"T:{tenantId}, SyncId:{auditBackgroundSyncInfo.SyncId}, Audit backgroundsync completed, Period: {collectionStartTime} --> {auditBackgroundSyncInfo.EndDate}, RecordType:{recordType.enumName}");
                        }

                        if (isPowerShellCollection && lostDataCount > 0)
                        {
                            AuditLog.Info($"T:{tenantId}, TotalLostData : {lostDataCount}, RecordType: {recordType.enumName}");
                        }
                    }
                } while ((TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType,tenantId))&& currentEndDate != endTime && (useExoV3RestApi || (psClient.isInitialized && !psErrorOccur)));

                AuditLog.Info($"useBulkStreamInsertForAudit: {useBulkStreamInsertForAudit}, RecordType: {recordType.enumName}, UpdatedRecords: {totalNumberOfRecordsProcessed - unIdentifiedDuplicate - duplicateRecords}, Time Taken For DB Insert : {stopwatch.Elapsed:hh\\:mm\\:ss\\.fff}");

                // Under the session transport, a failed initialization is logged because the loops
                // ended early.
                if (psClient != null && !psClient.isInitialized)
                {
                    AuditLog.Error($"T:{tenantId}, Data Collection Interrupted due to PsClient Initialization Failure.");
                }

                // Midnight UTC at the start of the day two days before today.
                var yesterdayEndDateUTC = DateTime.UtcNow.AddDays(-2).Date;
                // A normal sync that found no records and has a checkpoint older than that
                // midnight jumps the checkpoint there, so later runs start closer to now. This
                // happens only without session or fetch errors.
                if (!isBackgroundSync && totalNumberOfRecordsProcessed == 0 && recentDataTime < yesterdayEndDateUTC && (useExoV3RestApi || (psClient.isInitialized && !dataFetchError && !psErrorOccur)))
                {
                    auditCollectionInfo.recentDataTime = yesterdayEndDateUTC;
                    AuditLogCollectionInfo.Put(auditCollectionInfo);
                }

                // Background sync is marked complete only when its whole range was collected and
                // the session stayed healthy.
                if (isBackgroundSync && rangeCollected && !dataFetchError && (useExoV3RestApi || (psClient != null && psClient.isInitialized && !psErrorOccur)))
                    AuditBackgroundSyncInfo.MarkAuditBackgroundSyncAsCompleted(tenantId, auditBackgroundSyncInfo.SyncId);

                // CPanel syncs rerun PU rules for this record type over the whole collected range,
                // by creation time.
                if (isBackgroundSync && auditBackgroundSyncInfo.SyncType == AuditBackgroundSyncInfo.AuditBackgroundSyncType.CPanel)
                {
                    TrendPuRule.trendLog.Info($"Cpanel sync triggered");
                    Office365PuRuleUtil.resyncForAuditRecordType(tenantId, collectionStartTime, endTime, recordType.classType, nameof(AuditRecord.CreationTime), AuditDataSource.AuditLogs);
                }

            }
            catch (Exception e)
            {
              
                // The snapshot includes tenant, record type, module count, progress total and
                // client id.
                AuditLog.Exception(e,LogCurrentState(),true);
            }
        }

        /*
             Parent Class Types will be filled in order. Example (AuditRecord,AzureActiveDirectoryAccountLogonRecord)
         */

        private void GetParentClassTypes(Type classType, List<Type> parentTypes, bool removeObjectClass = true)
        {
            // With classType Foo whose base is AuditRecord, the walk adds Foo and AuditRecord,
            // then object. It removes object and reverses to AuditRecord, Foo. A null type yields
            // AuditRecord alone. Reverse covers the whole list, so callers pass an empty one.
            if (classType != null)
            {
                parentTypes.Add(classType);

                for (var type = classType.BaseType; type != null && type.IsClass; type = type.BaseType)
                {
                    parentTypes.Add(type);
                }

                if (removeObjectClass)
                {
                    parentTypes.Remove(typeof(object));
                }

                parentTypes.Reverse();
            }
            else
                parentTypes.Add(typeof(AuditRecord));
        }

        /// <summary>
        /// Builds the typed record from one audit data JSON string. The two DLP record types are
        /// built from a deserialized DLP object whose properties are then copied onto the record.
        /// Other types deserialize straight into their class. Without a class type, the base
        /// AuditRecord is used and the raw JSON kept in Details.
        /// </summary>
        private AuditRecord GetAuditRecord(string auditData)
        {
            AuditRecord record;

            if (recordType.classType != null)
            {
                if(recordType.enumType == AuditLogRecordType.ComplianceDLPExchange)
                {
                    var dlpRecord = auditData.DeserializeFromJson<DLP>();
                    record = new ComplianceDLPExchange(dlpRecord);
                    dlpRecord.CopyPropertiesTo(record);
                } 
                else if(recordType.enumType == AuditLogRecordType.ComplianceDLPSharePoint)
                {
                    var dlpRecord = auditData.DeserializeFromJson<DLP>();
                    record = new ComplianceDLPSharePoint(dlpRecord);
                    dlpRecord.CopyPropertiesTo(record);                
                }
                else
                {
                    record = (AuditRecord) auditData.DeserializeFromJsonUsingType(recordType.classType);
                }
                
                
            }               
            else
            {
                record = auditData.DeserializeFromJson<AuditRecord>();  
                record.Details = auditData;
            }

            return record;
        }

        /// <summary>
        /// Runs Search-UnifiedAuditLog for this record type over the given window. Every call
        /// counts as a request in the progress. Under the REST transport the rows come from
        /// ExchRestApiClient. Otherwise the command runs in the client's session, and an
        /// uninitialized session yields an empty collection, which counting treats as "no records".
        /// </summary>
        private Collection<PSObject> FetchAuditDataByExchPowerShell(string startDate, string endDate, int resultSize)
        {
            auditCollectionProgress.totalRequest++;

            string cmdlet = "Search-UnifiedAuditLog";

            // ReturnLargeSet is sent with every call.
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                {"StartDate", startDate}, {"EndDate", endDate}, {"RecordType", recordType.enumName},
                {"SessionCommand", "ReturnLargeSet"}
            };

            // HighCompleteness replaces ResultSize, so the window is not limited to the page size.
            if (useAuditHighCompleteNess)
                parameters.Add("HighCompleteness", true);
            else
                parameters.Add("ResultSize", resultSize);

            if (useExoV3RestApi)
            {
                var psObjects = ExchRestApiClient.Collect<PSObject>(tenantId, cmdlet, parameters);
                return new Collection<PSObject>(psObjects);
            }
            else
            {
                if (psClient.isInitialized)
                {
                    using PowerShell powerShellInstance = PowerShell.Create();
                    powerShellInstance.AddCommand(cmdlet);
                    powerShellInstance.AddParameters(parameters);
                    Collection<PSObject> auditLogObjects = psClient.Execute(powerShellInstance);

                    // Overwritten on every call, so it reflects only the most recent PowerShell
                    // call.
                    dataFetchError = psClient.isInvalidRunspaceStateException;

                    // Any error-stream entry marks the client as failed. Later loop conditions and
                    // the dispatcher check stop on it.
                    if (powerShellInstance.Streams.Error.Count > 0)
                    {
                        Log.Preview($"T:{tenantId}, Skipped audit data collection due to powershell streams error.");
                        psErrorOccur = true;
                    }

                    // Streams are printed and cleared before the instance is disposed at the end
                    // of the block.
                    PowerShellUtil.PrintStreamsAndClear(powerShellInstance);

                    return auditLogObjects;
                }

                AuditLog.Info($"T:{tenantId}, Skipped fetching audit data as runspace initialization failed\n currentState:" + LogCurrentState());
                return new Collection<PSObject>();
            }
        }


        /// <summary>
        /// Creates a Graph audit log query for the window and record type. It waits two minutes,
        /// then polls every two minutes until WaitForComplete is false. It returns the query id, or
        /// an empty string on a failed request or an unreadable response. Each HTTP call counts as
        /// a request, and the task's thread is blocked during the waits.
        /// </summary>
        private string CreateAuditLogQuery(string startDate, string endDate)
        {
            string queryId = string.Empty;

            auditCollectionProgress.totalRequest++;
            Stopwatch stopwatch= new Stopwatch();
            stopwatch.Start();
            AuditLogQuery auditLogQuery = new AuditLogQuery(startDate, endDate, recordType.enumName);
            HttpResponseMessage response = HttpClientUtil.Post(queryEndpoint, tenantId, auditLogQuery);

                if (!response.IsSuccessStatusCode)
                {
                    AuditLog.Error($"T:{tenantId}, Error while creating the audit query, recordType:{recordType.enumName}, Error:{response.Content.ReadAsStringAsync().Result}");
                    return queryId;
                }
                // The created query is read back to get its Id for polling.
                auditLogQuery = response.Content.ReadAsStringAsync().Result.DeserializeFromJson<AuditLogQuery>();
                if(auditLogQuery == null) return queryId ;
                Thread.Sleep(120000);//sleeping for 2 min
                
                while (true)
                {
                    auditCollectionProgress.totalRequest++;
                    response = HttpClientUtil.Get(queryEndpoint + "/" + auditLogQuery.Id, tenantId);
                    
                    if (!response.IsSuccessStatusCode) return queryId;
                    
                    auditLogQuery = response.Content.ReadAsStringAsync().Result.DeserializeFromJson<AuditLogQuery>();

                    if (auditLogQuery == null) return queryId;

                    // WaitForComplete decides between stopping and polling again after another two
                    // minutes.
                    if (!auditLogQuery.WaitForComplete) 
                    {
                        stopwatch.Stop();
                        AuditLog.Info($"T:{tenantId}, Audit query has completed, Interval: {auditLogQuery.FilterStartDateTime} -> {auditLogQuery.FilterEndDateTime}, Id:{auditLogQuery.Id}, Name:{auditLogQuery.DisplayName}, Status:{auditLogQuery.Status}, TotalTimeTaken:{stopwatch.Elapsed.TotalMinutes}");
                           break;
                    }
                    else
                    {
                        AuditLog.Info($"T:{tenantId}, Audit query not completed yet, Interval: {auditLogQuery.FilterStartDateTime} -> {auditLogQuery.FilterEndDateTime}, Id:{auditLogQuery.Id}, Name:{auditLogQuery.DisplayName}, Status:{auditLogQuery.Status}");
                    Thread.Sleep(120000);
                    }
                }
                queryId=auditLogQuery.Id;
            

            return queryId;
        }

        /// <summary>
        /// Lazily pages through the records of a completed Graph query, 1000 per request, following
        /// nextLink. It yields batches once they hold 5000 or more: 12 full pages give batches of
        /// 5000, 5000 and 2000. A failed request or a response without value stops paging, and the
        /// records already gathered are still yielded.
        /// </summary>
        private IEnumerable<List<AuditLogRecord>> FetchAuditRecordsByGraph(string queryId)
        {
            List<AuditLogRecord> auditRecordsBatch = new List<AuditLogRecord>();
            string recordFetchingEndpoint = string.Format(recordEndpoint, queryId)+"?$top=1000";

                do
                {
                    auditCollectionProgress.totalRequest++;
                    HttpResponseMessage response = HttpClientUtil.Get(recordFetchingEndpoint, tenantId);
                                     

                    if (!response.IsSuccessStatusCode)
                        break;

                    Graph.GraphResponse<AuditLogRecord> graphResponse = response.Content.ReadAsStringAsync().Result.DeserializeFromJson<Graph.GraphResponse<AuditLogRecord>>();
                    if (graphResponse?.value != null)
                    {
                    
                        auditRecordsBatch.AddRange(graphResponse.value);
                        if (auditRecordsBatch.Count >= 5000)
                        {
                            yield  return auditRecordsBatch;
                            auditRecordsBatch = new List<AuditLogRecord>();
                        }
                        // An empty nextLink becomes null and ends the loop.
                        recordFetchingEndpoint = !graphResponse.nextLink.IsNullOrEmpty() ? graphResponse.nextLink : null;
                    }
                    else
                    {
                        break;
                    }
                } while (!recordFetchingEndpoint.IsNullOrEmpty());

            // Yields the remainder smaller than 5000, including a lone page when the query had
            // fewer records.
            if (auditRecordsBatch.Count > 0)
            {
                yield return auditRecordsBatch;
            }

        }

        /*
         * Get the number of records in the specified time interval. This method will call FetchAuditDataByExchPowerShell with resultsize = 1.
         * If the resultcount is>=5000- The search will be further divided into multiple time intervals
         */

        private bool SetTimeInterval(ref DateTime currentStartDate, ref DateTime currentEndDate, ref string start, ref string end, DateTime finalEndDate)
        {
            // Sizes the next PowerShell window using ResultSize 1 count queries, shrinks it until
            // it holds fewer than 5000 records, and moves the caller's start past it. The strings
            // keep the window to fetch. With HighCompleteness it returns true and leaves the
            // window as it is.
            if (useAuditHighCompleteNess)
                return true;

            // The length starts from the caller's window and is carried in a field across calls.
            timeDurationInSeconds = (currentEndDate - currentStartDate).TotalSeconds;

            while (true)
            {
                resultCount = GetResultCount(start, end);

                if (resultCount >= 5000)
                {
                    // Shrinks by the needed factor and counts again. A 86400-second window with
                    // 12000 records becomes 86400/3 = 28800 seconds; if that still reports 5000 or
                    // more, it is divided again.
                    int multiple = Convert.ToInt32(Math.Ceiling((double)resultCount / 5000));

                    AuditLog.Info($"T:{tenantId}, ResultCount >= 5000;  {start} --> {end}. TimeDuration is reduced to {multiple} intervals, RecordType: {recordType.enumName}");

                    timeDurationInSeconds /= multiple;

                    currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);
                    end = currentEndDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    continue;
                }

                break;
            }

            // The fetched window's start is saved so CheckForDataLoss can rewind to it.
            previousStart = currentStartDate;

            // The next window begins one second after the fetched one. The caller keeps using
            // strStart and strEnd for this window.
            currentStartDate = currentEndDate.AddSeconds(1);

            // After five low counts in a row, the next window is resized. If the records still
            // expected fit in one page and the chunk total is known, it runs to the chunk end.
            // Otherwise the remaining time is split to about 5000 records per window, or set to
            // one hour when the total is unknown. Without the streak, the next window keeps the
            // same length.
            if (lowRecordLoopCount >= 5)
            {
                // Expected remainder: chunk total minus collected rows minus this window's count.
                // With a total of 20000, 8000 collected and 1000 here, 11000 remain.
                int balancedRecord = resultCountForOneDay - (collectedResultCount + resultCount);

                if (balancedRecord <= 5000 && !invalidResultCountAtFirst)
                {
                    currentEndDate = finalEndDate;
                    AuditLog.Info($"T:{tenantId}, BalancedRecord : {balancedRecord}, RecordType : {recordType.enumName}");
                }
                else if (!invalidResultCountAtFirst)
                {
                    // The remaining time is split into ceil(balanced/5000) parts: 11000 gives 3
                    // windows.
                    var result = Convert.ToInt32(Math.Ceiling((double)balancedRecord / 5000));
                    timeDurationInSeconds = (finalEndDate - currentStartDate).TotalSeconds;
                    timeDurationInSeconds /= result;
                    currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);
                }
                else
                {
                    timeDurationInSeconds = TimeSpan.FromHours(1).TotalSeconds;
                    currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);
                }

                AuditLog.Info($"T:{tenantId}, Due to consistent low record. The timeDuration is changed. TimeDurationInMinutes : {timeDurationInSeconds / 60}, RecordType: {recordType.enumName}");
               
                lowRecordLoopCount = 0;
            }
            else
                currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);

            // No window may pass the chunk end.
            if (currentEndDate > finalEndDate)
                currentEndDate = finalEndDate;

            // An unresolved invalid count still fetches, because the real number of rows is
            // unknown.
            return invalidResultCount || resultCount > 0;
        }

        /*
         * This Method is used to get the resultCount
         */

        private int GetResultCount(string startDate, string endDate)
        {
            // Counts the records in a window with a ResultSize 1 fetch and reads ResultCount from
            // the first row. An empty result returns 0 and extends the low streak. It also sets
            // the chunk total and the invalid-count flags used by SetTimeInterval.
            Collection<PSObject> auditDataAsPsObjects = FetchAuditDataByExchPowerShell(startDate, endDate, 1);

            if (auditDataAsPsObjects.Count < 1)
            {
                lowRecordLoopCount ++;
                AuditLog.Info($"T:{tenantId}, No audit record found. {startDate} --> {endDate} , RecordType : {recordType.enumName} , lowRecordLoopCount : {lowRecordLoopCount}");
                return 0;
            }

            // ResultCount is parsed from a property value and must be an integer string.
            int resultCount = int.Parse(auditDataAsPsObjects[0].Properties["ResultCount"].Value.ToString());
            
            int attempts = gettingResultCountRetry;

            // Asks again while ResultCount is smaller than the rows returned, up to
            // gettingResultCountRetry times. A retry that returns no rows keeps the previous
            // count.
            while (attempts != 0 && resultCount < auditDataAsPsObjects.Count)
            {
                AuditLog.Info($"T:{tenantId}, ResultCount value is incorrect, ResultCount : {resultCount} , AuditRecordsCount : {auditDataAsPsObjects.Count}, RecordType: {recordType.enumName}");
                auditDataAsPsObjects = FetchAuditDataByExchPowerShell(startDate, endDate, 1);

                if(auditDataAsPsObjects.Count >= 1)
                    resultCount = int.Parse(auditDataAsPsObjects[0].Properties["ResultCount"].Value.ToString());
                attempts--;
            }

            // Still inconsistent: the window is flagged invalid. The flag is marked "at first"
            // only when no chunk total exists yet, and the low streak is left unchanged.
            if (resultCount < auditDataAsPsObjects.Count)
            {
                invalidResultCount = true;
                invalidResultCountAtFirst = resultCountForOneDay == 0;
                AuditLog.Info($"T:{tenantId}, Incorrect ResultCount value not resolved. ResultCount : {resultCount} , AuditRecordsCount : {auditDataAsPsObjects.Count}, invalidResultCountAtFirst : {invalidResultCountAtFirst}, RecordType: {recordType.enumName}");
                return resultCount;
            }

            // The chunk's first valid count becomes its total. Later counts in the chunk do not
            // replace it.
            if (resultCountForOneDay == 0 && !invalidResultCountAtFirst)
            {
                resultCountForOneDay = resultCount;
                AuditLog.Info($"T:{tenantId}, ResultCountForOneDay : {resultCountForOneDay}, RecordType : {recordType.enumName}");
            }

            AuditLog.Info($"T:{tenantId}, Result Count {startDate} --> {endDate} : {resultCount}, RecordType : {recordType.enumName}");

            // Fewer than 3000 records extends the low streak; any larger count resets it.
            if(resultCount < 3000)
                lowRecordLoopCount ++;
            else
                lowRecordLoopCount = 0;

            return resultCount;
        }

        // This function will be used only in Powershell collection
        private void CheckForDataLoss(ref Collection<PSObject> auditRecords, ref DateTime currentStartDate, ref DateTime currentEndDate, ref string start, ref string end, DateTime finalEndDate)
        {
            // Checks a fetched window against its ResultCount. While the count is over 5000, or a
            // full 5000-row page reports another count, it rewinds to the window start, shrinks
            // the window and refetches. Short pages are then retried up to auditDataLossRetry
            // times, keeping the largest result.
            int retryValue = auditDataLossRetry;
            bool isLostDataRecovered = false;

            // ResultCount is read from the last row. An empty page keeps the count from
            // GetResultCount.
            if (auditRecords.Count >= 1)
                resultCount = int.Parse(auditRecords[auditRecords.Count-1].Properties["ResultCount"].Value.ToString());

            while (resultCount > 5000 || (auditRecords.Count == 5000 && resultCount != 5000))
            {
                // This if condition is to handle a rare occurence where the api sometimes give resultCount>5000.
                AuditLog.Info($"T:{tenantId}, CurrentPageFetchCount:{auditRecords.Count} Due to incorrect result count. ResultCount : {resultCount}");
                // Rewinds because SetTimeInterval already moved the start past this window.
                currentStartDate = previousStart;
                start = currentStartDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // The window is divided by ceil(count/5000): 7500 gives 2 halves. A zero count
                // also halves it.
                int multiple = resultCount != 0 ? Convert.ToInt32(Math.Ceiling((double)resultCount / 5000)) : 2;
                timeDurationInSeconds /= multiple;
                currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);
                end = currentEndDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // The refetched rows replace the caller's collection, and the strings are updated
                // to the new window.
                auditRecords = FetchAuditDataByExchPowerShell(start, end, auditCollectionDefaultPageSize);
                if (auditRecords.Count >= 1)
                    resultCount = int.Parse(auditRecords[auditRecords.Count - 1].Properties["ResultCount"].Value.ToString());
                else
                    resultCount = 0;

                
                    
                // When the refetch is consistent, the caller's dates are set to the window after
                // it. The loop condition then fails, and this page is kept.
                if (resultCount <= 5000  && (auditRecords.Count != 5000 || resultCount == 5000))
                {
                    currentStartDate = currentEndDate.AddSeconds(1);
                    currentEndDate = currentStartDate.AddSeconds(timeDurationInSeconds);

                    if (currentEndDate > finalEndDate)
                        currentEndDate = finalEndDate;
                    
                   continue;
                }

            }

            // Each retry fetches the same window again and keeps it only if it has more rows. With
            // 4800 reported and 4500 fetched, a retry returning 4700 replaces the page.
            while (!ignoreDataLossRetry && auditRecords.Count < resultCount && retryValue != 0)
            {
                AuditLog.Info($"T:{tenantId}, Fetch Data one more time  {start} --> {end}. LostDataCount : {resultCount - auditRecords.Count}, RecordType: {recordType.enumName}");
                var lossRecovered = FetchAuditDataByExchPowerShell(start, end, auditCollectionDefaultPageSize);

                if (lossRecovered.Count > auditRecords.Count)
                {
                    isLostDataRecovered = true;
                    auditRecords = lossRecovered;
                }

                retryValue--;
            }

            // Three windows in a row that used every retry without gaining rows switch retries off
            // for the rest of the task. Any other window resets the streak.
            if (!ignoreDataLossRetry)
            {
                unsuccessfulRetryCounter = retryValue == 0 && !isLostDataRecovered ? unsuccessfulRetryCounter + 1 : 0;
                if (unsuccessfulRetryCounter == 3)
                {
                    ignoreDataLossRetry = true;
                    AuditLog.Info($"T:{tenantId}, Three consecutive unsuccessful data loss retries have occurred. Skipping data loss retry for record type:{recordType}");
                }
            }
        }

        /// <summary>
        /// One-line summary of the client's state for error logs: tenant, record type, module
        /// count, progress total and client id.
        /// </summary>
        private string LogCurrentState()
        {
            return $"{nameof(tenantId)}:{tenantId} {nameof(recordType)}:{recordType.enumType} {nameof(moduleInfo.count)}:{moduleInfo.count} {nameof(auditCollectionProgress.totalCount)}:{auditCollectionProgress.totalCount} {nameof(id)}:{id}";
        }



        /// <summary>
        /// Aggregation needs a received record on this client (after merging, on any client) and a
        /// non-zero progress total.
        /// </summary>
        private void CallAggregateAuditEventsIfNeed()
        {
            if (oldestDataReceived != DateTime.MaxValue && newestDataReceived != DateTime.MinValue && auditCollectionProgress.totalCount != 0)
            {
                auditCollectionProgress.UpdateProgress("Preparing Audit Statistics");
                AggregateAuditEvents();
            }else
                AuditLog.Info($"T:{tenantId}, No audit events found to aggregate.");
        }

        /// <summary>
        /// Updates the stored aggregation range and runs aggregation over it. The first time, the
        /// range runs from the oldest stored record to the newest one received. Later runs widen
        /// the start back to older received data and set the end to the newest received. Times are
        /// converted to local time. Errors are logged, not rethrown.
        /// </summary>
        private void AggregateAuditEvents()
        {
            try
            {
                AuditLogAggregationInfo aggregationInfo = AuditLogAggregationInfo.Get(tenantId);

                if (aggregationInfo == null)
                {
                    DateTime oldestCreationTime = AuditRecord.GetOldestCreationTime(tenantId);
                    aggregationInfo = new AuditLogAggregationInfo(tenantId, oldestCreationTime.ToLocalTime(), newestDataReceived.ToLocalTime());
                }
                else
                {
                    if (aggregationInfo.startTime > oldestDataReceived.ToLocalTime())
                        aggregationInfo.startTime = oldestDataReceived.ToLocalTime();

                    aggregationInfo.endTime = newestDataReceived.ToLocalTime();
                }

                AuditLog.Info($"T:{tenantId}, Aggregating audit stats, Period: {aggregationInfo.startTime} ---> {aggregationInfo.endTime}.");
                
                AuditAggregation.Do(aggregationInfo);
                // Only normal sync saves the updated range. A background run aggregates over it
                // without storing it.
                if(!isBackgroundSync)
                  AuditLogAggregationInfo.Put(aggregationInfo);
            }
            catch (Exception e)
            {
                AuditLog.Error($"T:{tenantId}, Error while aggregating the audit records.");
                AuditLog.Exception(e);
            }
        }

        /// <summary>
        /// Copies merged values into the first client. Oldest is the minimum and newest the maximum
        /// over all clients, and clients that saw nothing keep the markers. Under the session
        /// transport, initialized is true only if every session initialized, and access denied only
        /// if every session was denied.
        /// </summary>
        private static void SetActivityClientValues(ref PsActivityClient firstPsActivityClient, List<PsActivityClient> psActivityClients)
        {
            firstPsActivityClient.oldestDataReceived = psActivityClients.Select(activityClient => activityClient.oldestDataReceived).Min();
            firstPsActivityClient.newestDataReceived = psActivityClients.Select(activityClient => activityClient.newestDataReceived).Max();

            if(!useExoV3RestApi)
            {
                firstPsActivityClient.psClient.isInitialized = psActivityClients.All(client => client.psClient.isInitialized);
                firstPsActivityClient.psClient.isAccessDeniedError = psActivityClients.All(client => client.psClient.isAccessDeniedError);
            }
        }

        /// <summary>
        /// Logs the effective settings once per run, after the static overrides have been applied.
        /// </summary>
        private static void PrintAuditConfigDetail()
        {
            AuditLog.Info($"taskExecutionId:{TaskContext.GetCurrent().currentTaskExecutionId}, auditCollectionDays:{auditCollectionDays}, auditCollectionDelay:{auditCollectionDelay}, defaultPageSize:{auditCollectionDefaultPageSize}, auditDataLossRetry:{auditDataLossRetry}, gettingResultCountRetry:{gettingResultCountRetry}, useExoV3RestApi:{useExoV3RestApi}, maxAuditDataCollectionTaskCount:{maxAuditDataCollectionTaskCount}, auditCollectionPeriodType:{auditCollectionPeriodType}, auditCollectionPeriodCount:{auditCollectionPeriodCount}, auditCollectionType:{auditCollectionType}, isBulkInsert: {useBulkStreamInsertForAudit}");
        }

        /// <summary>
        /// When records were received, the tenant's email delegation resync time is set to the
        /// oldest received creation time.
        /// </summary>
        private void CallEmailDelegationUpdate(int tenantId)
        {
            if (oldestDataReceived != DateTime.MaxValue && auditCollectionProgress.totalCount != 0)
            {
                SyncEmailDelegation.UpdateResyncDateTime(tenantId, oldestDataReceived);
            }
        }

        /// <summary>
        /// Seconds and smaller units are dropped: 1.5 days prints as "1 days, 12 hours, 0 minutes".
        /// </summary>
        private string ToReadableTimeFormat(TimeSpan span){
            return string.Format("{0} days, {1} hours, {2} minutes", span.Days, span.Hours, span.Minutes);
        }
    }
}
