/*
 * Collects Exchange Online data for one tenant in two stages and stores it in per-tenant table
 * partitions. The constructor opens an ExchangeClient. Collect then runs every
 * DataCollectionConfig, streaming each PowerShell result through DataCollection_DataAdded into a
 * fresh partition, unless it is resuming an interrupted job, in which case it goes straight to the
 * second stage. StartBackgroundJob and InitiatePostMailboxDataCollection page through the stored
 * mailboxes on one thread or several that share a page counter, and CollectPostMailboxData fetches
 * statistics, permissions, devices, inbox rules and message settings for each mailbox. Job
 * progress is saved after each mailbox so a later run can resume, and old partitions are dropped
 * and report views rebuilt only when the whole pass succeeds.
 */
#nullable enable
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Reflection;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class ExchangeDataProcessor
    {
        /// <summary>
        /// Retry count passed to the mailbox and recipient permission cmdlets below; the static
        /// constructor replaces this default of 1 with the configured value.
        /// </summary>
        public static readonly int exoRetryForNullResponse = 1;
        /// <summary>
        /// Number of parallel workers for the per-mailbox stage: 5 by default for the REST client
        /// and fixed at 1 for any other client type. Static field initializers run before the
        /// static constructor body, so this value is the fallback the constructor passes when it
        /// reads the configured value.
        /// </summary>
        private static readonly int maxPostMailboxDataCollectionTask = ExchangeClient.DefaultClientType == ExchangeClientType.RestAPI ? 5: 1;
        /// <summary>
        /// Upper bound on rows per page in the per-mailbox stage, read from configuration with 1000
        /// as the default; InitiatePostMailboxDataCollection may shrink the working page size below
        /// it.
        /// </summary>
        private static readonly int maxPostMailboxDataCollectionPageSize = AppConfig.ReadConfig("maxPostMailboxDataCollectionPageSize", 1000);
        /// <summary>
        /// Shared by every instance in the process: the latest count of mailboxes awaiting the
        /// per-mailbox stage, keyed by tenant id, summed by ChangeExchLogConfig to size log
        /// rollover.
        /// </summary>
        private static Dictionary<int, int> tenantIdsWithMailboxCount = new Dictionary<int, int>();
        /// <summary>
        /// Each skip mask is ANDed with the mailbox's RecipientTypeDetails value; any shared bit
        /// makes that mailbox skip the matching cmdlet, while a zero result lets the collection
        /// run.
        /// </summary>
        private static long skipMailboxPermissionsCollectionFor = 1099511627776L;

        private static long skipMobileDeviceCollectionFor = 1099511627776L;

        private static long skipMobileDeviceStatsCollectionFor = 1168231104512L;

        private static long skipInboxRuleCollectionFor = 1168231104512L;

        private static long skipMailboxMessageConfigCollectionFor = 68719476736L;

        /// <summary>
        /// Cached reflection handles: the open generic CollectByConfig, invoked per source type in
        /// Collect, and the static ProcessObject parser, invoked per source type for every incoming
        /// record.
        /// </summary>
        private static MethodInfo CollectMethodInfo;
        private static MethodInfo PowerShellObjectParser;
        /// <summary>
        /// Guards the shared page counter so parallel workers never receive the same page number.
        /// </summary>
        private static object _lockObject = new object();

        /// <summary>
        /// Runs once per process before first use, so the worker count and retry count are fixed
        /// for every instance created afterwards.
        /// </summary>
        static ExchangeDataProcessor()
        {
            ExchLog = ExchangeClient.ExchLog;

            CollectMethodInfo = typeof(ExchangeDataProcessor).GetMethod(nameof(CollectByConfig), BindingFlags.Instance | BindingFlags.Public)!;
            PowerShellObjectParser = typeof(PowerShellDataParser).GetMethod(nameof(PowerShellDataParser.ProcessObject), BindingFlags.Static | BindingFlags.Public)!;
            
            // Only the REST client may use the configured worker count; any other client type is
            // forced to a single worker whatever the configuration says.
            maxPostMailboxDataCollectionTask = ExchangeClient.DefaultClientType == ExchangeClientType.RestAPI ?
                AppConfig.ReadConfig(nameof(maxPostMailboxDataCollectionTask), maxPostMailboxDataCollectionTask) : 1;

            ExchLog.Info($"Default{nameof(ExchangeClientType)}:{ExchangeClient.DefaultClientType} | {nameof(maxPostMailboxDataCollectionTask)}:{maxPostMailboxDataCollectionTask}");

            exoRetryForNullResponse = AppConfig.ReadConfig(nameof(exoRetryForNullResponse), exoRetryForNullResponse);
            ExchLog.Info($"Retrying count has configured to : {exoRetryForNullResponse}");
        }

        private int tenantId;
        private long initiator;
        private ExchangeClient exchClient;
        private DateTime date;
        /// <summary>
        /// Running totals for this tenant's run. On a resumed job it is replaced by the copy
        /// restored from the saved job info, and parallel workers update it only while holding its
        /// LockObject.
        /// </summary>
        private DataCollectionProgress dataCollectionProgress;
        /// <summary>
        /// Config currently being streamed; DataCollection_DataAdded reads it to know which type to
        /// parse records into, so configs must be collected one at a time.
        /// </summary>
        private DataCollectionConfig? currentConfig;
        /// <summary>
        /// Set once in the constructor. When true, the per-mailbox stage writes a MailboxTrend row
        /// for each live mailbox, and a successful pass that processed mailboxes records the day as
        /// synced.
        /// </summary>
        public bool isFirstSyncOfToday;
        public bool isManualSync;
        private int processedItems;
        /// <summary>
        /// Per source type, whether any config of that type has succeeded in this pass. It is built
        /// only for a new job, and CollectByConfig uses it to decide whether to create a partition.
        /// </summary>
        private Dictionary<Type, bool> executeStatus = null!;
        /// <summary>
        /// Saved job state passed to Collect when resuming; null means a new job.
        /// </summary>
        private Dictionary<string, object?>? interruptedJobInfo = null;
        /// <summary>
        /// Serialises writes to the shared job-info dictionary and its persistence between parallel
        /// workers.
        /// </summary>
        private object _lockObjectMailboxDataCollectionJobInfo = new object();
        private DateTime postMailboxDataCollectionStartTime;

        public static CustomLogger ExchLog;

        /// <summary>
        /// Output buffer of the cmdlet in progress; it is replaced on each CollectByConfig call, so
        /// records of one config never mix with the next.
        /// </summary>
        private PSDataCollection<PSObject>? dataCollection;
        /// <summary>
        /// Number of mailboxes finished in the per-mailbox stage; it is reset at the start of that
        /// stage and saved in job info after each mailbox.
        /// </summary>
        private int count;
        /// <summary>
        /// Gathers external forwarding addresses per user during the per-mailbox stage and is
        /// committed only after the whole pass succeeds.
        /// </summary>
        private ExternalForwardingAnalyzer externalForwardingAnalyzer = null!;
        /// <summary>
        /// Job state persisted through ExchangeDataCollector.UpdatePostDataCollectionProgress:
        /// initiator, progress, the postCollection flag and the running mailbox count. This is what
        /// comes back as interruptedJobInfo on a resume.
        /// </summary>
        private Dictionary<string, object?>? mailboxDataCollectionJobInfo;
        /// <summary>
        /// Stop signal for the paging loop, set when a page comes back short or when any worker
        /// fails.
        /// </summary>
        private bool isAllMailboxDataFetchedFromDb;
        /// <summary>
        /// Next page number to hand out; incremented under _lockObject.
        /// </summary>
        private int page;
        /// <summary>
        /// Rows per page for this run, fixed before any worker starts.
        /// </summary>
        private int pageSize;

        /// <summary>
        /// Prepares a run for one tenant; a nonzero initiator marks it as a manual sync. When the
        /// client fails to initialize, the constructor returns before setting the date and the
        /// first-sync flag, and Collect detects that state through IsInitialized and skips the run.
        /// </summary>
        public ExchangeDataProcessor(int tenantId, long initiator)
        {
            this.tenantId = tenantId;
            this.initiator = initiator;

            this.isManualSync = initiator != 0;
            bool isInitialSync = ExchangeDataCollector.IsInitialSync(tenantId);
            this.dataCollectionProgress = new DataCollectionProgress(tenantId, this.isManualSync, isInitialSync);

            // The client receives the same initial-sync flag that was handed to the progress
            // tracker just above.
            this.exchClient = new ExchangeClient(tenantId, ExchangeClient.DefaultClientType, isInitialSync); 
            if (!this.exchClient.IsInitialized)
            {
                ExchLog.Error($"T:{tenantId} Skiping Exchange Data Collection due to PS Error. psErr:{this.exchClient.PsClient.isPSRemotingTransportException} authErr:{this.exchClient.PsClient.isAccessDeniedError}");
                Tracker.UpdateAppEvent($"T:{tenantId} ExchangeDataCollection-Err", $"psErr:{this.exchClient.PsClient.isPSRemotingTransportException} authErr:{this.exchClient.PsClient.isAccessDeniedError}");
                return;
            }

            // Stepping back one minute from midnight and truncating gives yesterday's date at
            // midnight, whatever the current time, so trend rows are stamped with the previous
            // day.
            this.date = DateTime.Today.AddMinutes(-1).Date;
            this.isFirstSyncOfToday = ExchangeDataCollector.IsFirstSyncOfDay(tenantId);
            if (this.isFirstSyncOfToday)
                ExchLog.Info($"T:{tenantId} First Sync of the Day");
        }

        /// <summary>
        /// Entry point of a run. With no saved job info it runs every configured cmdlet and then
        /// starts the per-mailbox stage. With saved job info it skips the first stage, whose rows
        /// already sit in the updating partitions, and resumes the second stage.
        /// </summary>
        public void Collect(Dictionary<string, object?>? interruptedJobInfo = null)
        {
            if (!this.exchClient.IsInitialized)
            {
                ExchLog.Error($"T:{tenantId} Skipping exchange data collection as PsClient is not initialized and Default{nameof(ExchangeClientType)}:{ExchangeClient.DefaultClientType}");
                // Only a new job is marked complete here, so an interrupted job keeps its pending
                // state when the client cannot connect.
                if (interruptedJobInfo == null)
                    ExchangeDataCollector.MarkPostDataCollectionCompletion(tenantId);
                return;
            }

            // Records whether ownership of the client has passed to StartBackgroundJob, which
            // disposes it in its own finally; the finally below disposes the client only when that
            // hand-off never happened.
            bool isBackgroundJobStarted = false;
            try
            {
                this.interruptedJobInfo = interruptedJobInfo;

                if (interruptedJobInfo == null)
                {
                    DateTime initializingTime = DateTime.Now;

                    // A fresh map for each pass, so partition creation in CollectByConfig starts
                    // anew for every source type.
                    this.executeStatus = new Dictionary<Type, bool>();
                    foreach (var config in DataCollectionConfig.Items)
                    {
                        if (!this.executeStatus.ContainsKey(config.sourceType))
                            this.executeStatus[config.sourceType] = false;

                        ExchLog.Info($"T:{this.tenantId} Collecting '{config.cmdlet}' with {config.parameters?.ToJsonString()}...");

                        // Calls CollectByConfig with config.sourceType as its type argument and
                        // retries allowed; the result says whether the cmdlet ran successfully.
                        bool isExecuted = (bool)GenericUtil.InvokeGenericMethod(CollectMethodInfo, config.sourceType, this, config, true);

                        // A failed Mailbox config aborts the whole run. The exception lands in the
                        // catch below, which writes a failed stat, and the client is disposed
                        // without starting the per-mailbox stage, which reads the mailbox rows
                        // collected here.
                        if (!isExecuted && config.sourceType == typeof(Office365.Exchange.PersistentObjects.Mailbox))
                            throw new Exception();

                        // OR-ing keeps a type marked as succeeded once any of its configs has run,
                        // even if a later config of the same type fails; for example, false then
                        // true then false ends as true.
                        this.executeStatus[config.sourceType] |= isExecuted;
                    }

                    ExchLog.Dev($"T:{tenantId} Time taken to finish Mailbox Sync: {DateTime.Now - initializingTime}");
                }

                // Set before the call, so that even if StartBackgroundJob throws, this method's
                // finally does not dispose the client a second time.
                isBackgroundJobStarted = true;
                StartBackgroundJob();
            }
            catch (Exception exception)
            {
                this.dataCollectionProgress.WriteStat(false);
                ExchLog.Exception(exception);
            }
            finally
            {
                if (!isBackgroundJobStarted)
                    this.exchClient.Dispose();
            }
        }

        /// <summary>
        /// Runs the per-mailbox stage and settles the outcome of the run. On success it marks
        /// post-collection complete and writes a stat that is positive only when at least one
        /// mailbox was processed. On failure it asks ExchangeDataCollector whether the interrupted
        /// job will be retried, and writes a failed stat only when it will not. A
        /// CustomPowerShellException is rethrown after the finally block has run and reaches
        /// Collect's catch.
        /// </summary>
        private void StartBackgroundJob()
        {
            int count = 0;
            bool success = true;

            ExchLog.Info($"T:{tenantId} Starting Mailbox DataCollection Background Thread...");
            TaskInfo task = TaskContext.GetCurrent()!;
            task.Background();

            // On the task's first execution the user view is built before mailbox processing
            // begins.
            if (task.isFirstExecution)
                ExchangeUserViewMap.CreateView(true);

            try
            {
                // Progress is persisted up front only for a new initial sync; a resumed job
                // restores its progress from the job info instead.
                if (ExchangeDataCollector.IsInitialSync(tenantId) && interruptedJobInfo == null)
                    this.dataCollectionProgress.Persist();

                this.postMailboxDataCollectionStartTime = DateTime.Now;

                // Returns the number of processed mailboxes, or 0 when the stage failed or found
                // nothing to process.
                count = InitiatePostMailboxDataCollection();

                ExchLog.Dev($"Time taken to complete PostMailboxDataCollection for T:{this.tenantId} Tenant : {DateTime.Now - this.postMailboxDataCollectionStartTime} Default{nameof(ExchangeClientType)}:{ExchangeClient.DefaultClientType}");
            }
            catch (Exception exception)
            {
                success = false;
                Tracker.UpdateAppEvent($"T:{tenantId} ExchPsClient.PostCollectionErr", exception.Message);
                // PowerShell failures propagate so the caller treats the run as interrupted; other
                // exceptions are only logged.
                if(exception is CustomPowerShellException)
                    throw exception;
                ExchLog.Exception(exception);
            }
            finally
            {
                // The client is disposed whether or not the stage succeeded, because this method
                // owns it once Collect has handed it off.
                this.exchClient.Dispose();
                FinalExecuteChangeTrack();
                ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false, AuditDataModule.Exchange);

                if (success)
                {
                    ExchangeDataCollector.MarkPostDataCollectionCompletion(tenantId);
                    // The first-sync marker is updated only when mailboxes were actually
                    // processed, so an empty run does not record the day as synced.
                    if (isFirstSyncOfToday && count > 0)
                        ExchangeDataCollector.UpdateFirstSyncOfToday(tenantId);
                    // A success path with a count of 0, such as no pending mailboxes, still writes
                    // a failed stat.
                    this.dataCollectionProgress.WriteStat(count > 0);
                }
                else
                {
                    bool isInterruptedJobRetrying = ExchangeDataCollector.RetryInterruptedJob(tenantId);
                    if(!isInterruptedJobRetrying)
                        this.dataCollectionProgress.WriteStat(false);
                }

                ExchLog.Info($"T:{tenantId} Exiting MailboxStatistics DataCollection Thread...");
            }
        }

        /// <summary>
        /// Runs one cmdlet config for source type T and streams its records into storage through
        /// the DataAdded handler, returning whether the client reported success. It relies on
        /// executeStatus having been built by Collect, and because it sets currentConfig and
        /// replaces dataCollection, calls must not overlap.
        /// </summary>
        public bool CollectByConfig<T>(DataCollectionConfig config, bool canRetry = true) 
            where T: IPartitionRecord, new()
        {
            currentConfig = config;

            this.dataCollection = new PSDataCollection<PSObject>();
            // Records are handled as each batch arrives rather than after the cmdlet finishes.
            this.dataCollection.DataAdded += DataCollection_DataAdded;

            // A new partition for T is created only while no earlier config of T has succeeded in
            // this pass; once one has, later configs of T add to that same partition.
            if (!this.executeStatus[typeof(T)])
                MultiTenantTableManager.CreateNewPartition<T>(tenantId);

            bool success = exchClient.CollectByConfig<T>(config, this.dataCollection, canRetry);
            return success;
        }

        /// <summary>
        /// Handles each batch the PowerShell collection reports. It drains all buffered records,
        /// parses each one into currentConfig's source type, stamps the tenant id, transforms it,
        /// updates progress and inserts it into the tenant's partition. Exceptions are logged and
        /// swallowed, so a bad record ends processing of the rest of that batch without failing the
        /// cmdlet run.
        /// </summary>
        private void DataCollection_DataAdded(object? sender, DataAddedEventArgs e)
        {
            try
            {
                PSDataCollection<PSObject> collection = (PSDataCollection<PSObject>)sender!;
                TaskInfo task = TaskContext.GetCurrent()!;
                // ReadAll drains the buffer, so records already handled are not seen again when
                // the next batch arrives.
                var arrItem = collection.ReadAll();

                foreach (PSObject record in arrItem)
                {
                    // ProcessObject, invoked for the config's source type, builds the typed record
                    // from the PSObject using the config's property map; the result serves both as
                    // a transformable record and as a partition record.
                    var transformRecord = (ITransformRecord)GenericUtil.InvokeGenericMethod(PowerShellObjectParser, currentConfig!.sourceType, null, currentConfig.propertyInfo, record, false)!;
                    var partitionRecord = (IPartitionRecord)transformRecord;

                    // The tenant id is set through the reflected property before Transform, so
                    // both the transform and the insert see it.
                    currentConfig.propertyInfo["TenantId"]!.SetValue(partitionRecord, this.tenantId);
                    transformRecord.Transform();
                    this.dataCollectionProgress.UpdateProgress(partitionRecord, currentConfig.sourceType);

                    MultiTenantTableManager.Insert(partitionRecord);

                    #region Task Based Memory 
                    // On a task's first execution each mailbox is also queued for initial-sync
                    // statistics and added to the mailbox cache that the per-mailbox stage later
                    // queries through GetUpn.
                    if (currentConfig.sourceType == typeof(Mailbox))
                    {
                        if (task.isFirstExecution)
                        {
                            InitialSyncStatsController.AddToQueue(transformRecord, task.id);
                            ExchangeMailboxCache.UpdateCacheByMailbox(transformRecord as Mailbox);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception exception)
            {
                ExchLog.Exception(exception);
            }
        }

        private void PostMobileDeviceDataCollection()
        {
            try
            {
                ExchLog.Info($"T:{tenantId} Starting MobileDeviceConfiguration DataCollection Thread...");
                foreach (MobileDevice device in DBService.FetchDatabaseItems<MobileDevice>(Restrictions.Eq($"{nameof(MobileDevice.partitionId)}", PartitionRecordManager.GetUpdatingPartitionId<MobileDevice>(-1)), null, 1000))
                {
                    List<MobileDeviceConfiguration> mobileDeviceConfigs = exchClient.CollectByConfig2<MobileDeviceConfiguration>(
                        new DataCollectionConfig("Get-MobileDeviceStatistics", typeof(MobileDeviceConfiguration), new Dictionary<string, object?>
                        {
                            { "Identity", device.Id }
                        })
                    );

                    if (mobileDeviceConfigs.Count > 0)
                    {
                        device.UpdateMobileDeviceConfiguration(mobileDeviceConfigs[0]);
                        DBService.Update(device);
                    }
                }
                MultiTenantTableManager.DeleteOldPartition<MobileDevice>(tenantId);
            }
            catch (Exception exception)
            {
                ExchLog.Exception(exception);
            }
        }

        /// <summary>
        /// Drives the per-mailbox stage. It prepares partitions and job info for a new job or
        /// restores them for a resumed one, counts the mailboxes still to process, sizes the pages
        /// and runs one or more workers over them. Only a fully successful pass marks mailboxes
        /// done, drops old partitions, commits forwarding data, rebuilds views and returns the
        /// processed count. Any other outcome returns 0, except a CustomPowerShellException, which
        /// is rethrown.
        /// </summary>
        private int InitiatePostMailboxDataCollection()
        {
            bool success = true;
            this.count = 0;

            // A new analyzer for each run; for a resumed job it is refilled below from mailboxes
            // that already finished, so the committed data covers the whole tenant.
            this.externalForwardingAnalyzer = new ExternalForwardingAnalyzer(tenantId);

            // Built fresh for a new job; for a resumed job it is replaced by the saved dictionary
            // below.
            this.mailboxDataCollectionJobInfo = new Dictionary<string, object?>();
            this.mailboxDataCollectionJobInfo[nameof(initiator)] = this.initiator;

            try
            {
                ExchLog.Info($"T:{tenantId} Starting MailboxStatistics DataCollection Thread...");

                this.pageSize = maxPostMailboxDataCollectionPageSize;
                this.page = 0;

                if (interruptedJobInfo == null) // New Job
                {
                    // Partitions for every type written in this stage are created here; the
                    // Mailbox partition was created during the first stage.
                    MultiTenantTableManager.CreateNewPartition<MailboxPermission>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<InboxRule>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<MailboxMessageConfiguration>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<MobileDevice>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<ForwardingRecipient>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<MailboxPermissionOneToOne>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<UsersWisePermission>(tenantId);
                    this.mailboxDataCollectionJobInfo[nameof(dataCollectionProgress)] = dataCollectionProgress;
                    // The progress object and the postCollection flag saved here are what a later
                    // resume reads back.
                    this.mailboxDataCollectionJobInfo["postCollection"] = true;
                }
                else
                {
                    ExchLog.Info($"T:{tenantId} Loading ExternalForwarding Data for Already Interrupted Job...");
                    // Selects this tenant's mailboxes in the updating partition that already
                    // finished the stage and have external forwarding addresses saved as JSON.
                    var criteria = Restrictions.And(
                        Restrictions.And(
                            Restrictions.And(
                                Restrictions.Eq(nameof(Mailbox.TenantId), tenantId),
                                    Restrictions.Eq($"{nameof(IPartitionRecord.partitionId)}", MultiTenantTableManager.GetUpdatingPartitionId<Mailbox>(tenantId))
                            ),
                            Restrictions.IsNotNull(nameof(Mailbox.ExtForwardingEmails))
                        ),
                        Restrictions.Eq(nameof(Mailbox.HasDonePostDataCollection), true)
                    );

                    int count = 0;
                    foreach (Mailbox mailbox in DBService.FetchDatabaseItems<Mailbox>(criteria, null, 1000))
                    {
                        try
                        {
                            // A mailbox whose saved JSON fails to parse is logged and skipped, and
                            // loading continues with the rest.
                            mailbox.ExtForwardingEmailsSet = mailbox.ExtForwardingEmails!.DeserializeFromJson<HashSet<string>>()!;
                            externalForwardingAnalyzer.Add(mailbox.UserPrincipalName, mailbox.ExtForwardingEmailsSet);
                            count++;
                        }
                        catch (Exception exception)
                        {
                            ExchLog.Exception(exception, $"T:{tenantId} Error while populating ExternalForwardingInfo(Mailbox:{mailbox.UserPrincipalName})");
                        }
                    }

                    ExchLog.Info($"T:{tenantId} Finished Loading ExternalForwarding Data for Already Interrupted Job. [Total Collected Item: {count}");

                    ExchLog.Info($"T:{tenantId} Loading Interrupted Job Info...");
                    ExchLog.Info(interruptedJobInfo.ToJsonString());

                    this.mailboxDataCollectionJobInfo = interruptedJobInfo;
                    // Serialising the saved entry and deserialising it as DataCollectionProgress
                    // yields a typed object whatever form the stored entry has. It replaces the
                    // constructor's instance and is put back into the job info.
                    dataCollectionProgress = this.mailboxDataCollectionJobInfo[nameof(dataCollectionProgress)]!.ToJsonString().DeserializeFromJson<DataCollectionProgress>()!;
                    this.mailboxDataCollectionJobInfo[nameof(dataCollectionProgress)] = dataCollectionProgress;
                    // The saved count is reset to the field's fresh value of 0, so the count for a
                    // resumed job covers only mailboxes processed in this run.
                    this.mailboxDataCollectionJobInfo[nameof(count)] = this.count;
                    // Flags mailboxes that already finished, so the count and the paging below see
                    // only mailboxes still pending.
                    MarkPostDataCollectionJobCompletion();
                }
                // Persisting the job info now means an interruption before any mailbox finishes
                // still leaves resumable state.
                ExchangeDataCollector.UpdatePostDataCollectionProgress(tenantId, this.mailboxDataCollectionJobInfo);

                int updatableMailboxCount;
                // Counts this tenant's mailboxes in the updating partition that are not yet marked
                // done; the row-count projection returns a single value.
                using (var session = DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria<Mailbox>()
                        .Add(Restrictions.Eq(nameof(IPartitionRecord.partitionId), MultiTenantTableManager.GetUpdatingPartitionId<Mailbox>(tenantId)))
                        .Add(Restrictions.Eq(nameof(Mailbox.TenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(Mailbox.HasDonePostDataCollectionJob), false))
                        .SetProjection(Projections.RowCount());

                    updatableMailboxCount = criteria.List<int>()[0];
                }

                ExchLog.Info($"Total updatable mailbox count:{updatableMailboxCount}");

                // No pending mailbox is treated as a failure: nothing is marked done, no old
                // partition is dropped, and the returned 0 makes StartBackgroundJob write a failed
                // stat.
                if (updatableMailboxCount == 0)
                {
                    ExchLog.Info($"T:{tenantId} No Mailbox Data Found. Marking Error Status.");
                    success = false;
                    return count;
                }

                // Only a new job records its count; a resumed job leaves the stored count of its
                // original run.
                if (interruptedJobInfo == null &&
                    (!tenantIdsWithMailboxCount.ContainsKey(tenantId) || !tenantIdsWithMailboxCount[tenantId].Equals(updatableMailboxCount)))
                    tenantIdsWithMailboxCount[tenantId] = updatableMailboxCount;

                // Called after the shared count map is updated, so log rollover is sized on totals
                // that include this tenant.
                ChangeExchLogConfig();

                            
                this.isAllMailboxDataFetchedFromDb = false;
                // With more than one worker, the page size is recomputed so the pending mailboxes
                // spread over the workers in pages no larger than the configured maximum.
                if (maxPostMailboxDataCollectionTask > 1)
                {
                    if (updatableMailboxCount >= maxPostMailboxDataCollectionTask)
                    {
                        int multiplier = 1;
                        // Example with 5 workers, a page limit of 1000 and 12,000 mailboxes:
                        // 12,000/5 = 2400 and 12,000/10 = 1200 are not below 1000, but 12,000/15 =
                        // 800 is. Multiplier 3 therefore gives a pageSize of 801, which yields 15
                        // pages, the last holding 786 rows and so ending the loop.
                        while (updatableMailboxCount/(maxPostMailboxDataCollectionTask * multiplier) >= this.pageSize)
                            multiplier++;

                        ExchLog.Dev($"Changing the pageSize as pageSize = updatableMailboxCount:{updatableMailboxCount}/(maskPostMailboxDataCollectionTask:{maxPostMailboxDataCollectionTask}*multiplier:{multiplier}) + 1 => ({updatableMailboxCount / (maxPostMailboxDataCollectionTask * multiplier) + 1}) from pageSize:{this.pageSize}");
                        pageSize = updatableMailboxCount / (maxPostMailboxDataCollectionTask * multiplier) + 1;
                    }
                    else
                    {
                        ExchLog.Dev($"As the updatableMailboxCount:{updatableMailboxCount} is less than the maxPostMailboxDataCollectionTask:{maxPostMailboxDataCollectionTask}, changing the pageSize to 1 from {pageSize}");
                        // With fewer mailboxes than workers, each page holds one mailbox; for
                        // example, 3 mailboxes give pages 0 to 2 with one row each, and page 3
                        // comes back empty, which stops the workers.
                        pageSize = 1;
                    }

                    // Every worker runs the same loop and pulls page numbers from the shared
                    // counter, so pages spread across the workers as each one finishes its
                    // previous page.
                    var tasks = new Task[maxPostMailboxDataCollectionTask];
                    for (int i = 0; i < maxPostMailboxDataCollectionTask; i++)
                        tasks[i] = Task.Run(() =>
                        {
                            try
                            {
                                CollectPostMailboxData();
                            }
                            catch
                            {
                                // A failing worker raises the stop flag, so the others end after
                                // their current page instead of continuing.
                                this.isAllMailboxDataFetchedFromDb = true;
                                throw;
                            }
                        });

                    try
                    {
                        Task.WaitAll(tasks);
                    }
                    catch (AggregateException aggregateException)
                    {
                        // A PowerShell failure is pulled out of the aggregate and rethrown on its
                        // own so the catch below recognises it; any other failure rethrows the
                        // aggregate, which is only logged.
                        var psException = aggregateException.InnerExceptions.OfType<CustomPowerShellException>().FirstOrDefault();
                        if (psException != null)
                            throw psException;
                        throw;
                    }
                }
                else
                {
                    CollectPostMailboxData();
                }

                // Clears this tenant's delegation cache once every worker has finished.
                UsersWisePermission.ClearDelegationAccessCache(tenantId);
            }
            catch (Exception exception)
            {
                success = false;
                // A PowerShell failure marks the progress as interrupted and propagates, leaving
                // the mailboxes marked done so far for a resume; no partition is dropped here.
                if (exception is CustomPowerShellException)
                {
                    this.dataCollectionProgress.UpdateInterruptStatus();
                    throw exception;
                }
                // Any other failure leaves success false, so the cleanup below is skipped and 0 is
                // returned.
                ExchLog.Exception(exception, " ");
            }

            try
            {
                if (success)
                {
                    // Mailboxes are marked done before the old partitions are dropped; the update
                    // touches only the updating partition.
                    MarkPostDataCollectionJobCompletion();
                    MultiTenantTableManager.DeleteOldPartition<MailboxPermission>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<InboxRule>(tenantId);

                    MultiTenantTableManager.DeleteOldPartition<Mailbox>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<MailboxMessageConfiguration>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<MobileDevice>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<ForwardingRecipient>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<MailboxPermissionOneToOne>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<UsersWisePermission>(tenantId);

                    // Forwarding data gathered by all workers, plus any reloaded on resume, is
                    // committed only at this point.
                    this.externalForwardingAnalyzer.Commit();

                    //Construct missing dimension view
                    ExchangeUserViewMap.CreateView(true);
                    MailboxPermissionViewMap.CreateView(-1);
                    MailboxUnusedPermissionViewMap.CreateView();
                    MailboxPermissionExplorerViewMap.CreateView();// For Explorer
                    MailFolderViewMap.CreateView(); // Explorer page
                    
                    return count;
                }
            }
            catch (Exception exception)
            {
                ExchLog.Exception(exception);
            }
            // Reached on failure, or when the cleanup threw.
            return 0;
        }

        /// <summary>
        /// Worker loop of the per-mailbox stage. It claims a page number, loads that page of
        /// pending mailboxes ordered by Guid, and for each mailbox runs the follow-up cmdlets,
        /// updates progress and saves the mailbox. It stops when a page comes back short, when any
        /// worker sets the stop flag, or when the client is no longer initialized. Several copies
        /// run in parallel, so shared state is touched only under the locks used below.
        /// </summary>
        private void CollectPostMailboxData()
        {
            IList<Mailbox> arrMailbox;
            int pageNo = 0;

            while (!this.isAllMailboxDataFetchedFromDb && exchClient.IsInitialized)
            {
                // Each worker takes a distinct page number; with 3 workers they might take pages
                // 0, 1 and 2, and whichever finishes first takes page 3.
                lock (_lockObject)
                {
                    pageNo = this.page++;
                }

                using (var session = DBService.GetSession(false))
                {
                    // Ordering by Guid keeps pages stable, so the offset pageSize*pageNo addresses
                    // the same slice for every worker; for example, page 2 with a pageSize of 801
                    // skips 1602 rows.
                    var criteria = session.CreateCriteria<Mailbox>()
                        .AddOrder(Order.Asc(nameof(Mailbox.Guid)))
                        .SetFirstResult(this.pageSize * pageNo)
                        .SetMaxResults(this.pageSize)
                        .Add(Restrictions.Eq(nameof(IPartitionRecord.partitionId), MultiTenantTableManager.GetUpdatingPartitionId<Mailbox>(tenantId)))
                        .Add(Restrictions.Eq(nameof(Mailbox.TenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(Mailbox.HasDonePostDataCollectionJob), false));

                    arrMailbox = criteria.List<Mailbox>();
                }

                // A short or missing page means the end has been reached; workers already inside a
                // later page still finish it.
                if (arrMailbox?.Count != this.pageSize)
                    this.isAllMailboxDataFetchedFromDb = true;

                var resultFetched = $"T:{tenantId} Page:{pageNo} count:{arrMailbox!.Count} partition:{MultiTenantTableManager.GetUpdatingPartitionId<Mailbox>(tenantId)}";
                ExchLog.Info(resultFetched);
                Tracker.UpdateAppEvent($"T:{tenantId}-MailboxStatistics-Progress", resultFetched, pageNo);

                foreach (Mailbox mailbox in arrMailbox)
                {
                    if (!mailbox.GrantSendOnBehalfTo.IsNullOrEmpty())
                    {
                        var tempArrayList = new ArrayList();
                        // GrantSendOnBehalfTo holds a JSON array; each entry is replaced by the
                        // UPN the cache returns for it, and the array is stored back as JSON.
                        foreach (var upnObject in mailbox.GrantSendOnBehalfTo?.DeserializeFromJson<ArrayList>()!)
                        {
                            tempArrayList.Add(ExchangeMailboxCache.GetUpn(mailbox.TenantId, upnObject.ToString()));
                        }
                        mailbox.GrantSendOnBehalfTo = tempArrayList.ToJsonString();
                    }

                    // Any deletion type other than None counts as soft-deleted. Such mailboxes
                    // skip recipient permissions, devices, inbox rules, message settings, trend
                    // rows and live progress stats.
                    bool isSoftDeleted = mailbox.MailboxDeletionType != (int)MailboxDeletionType.None;

                    ExchLog.Info($"T:{this.tenantId} Processing MailboxStatistics for {mailbox.DisplayName} - {mailbox.Guid}");

                    // Statistics are requested by mailbox Guid with up to 3 tries, and
                    // soft-deleted recipients are included so those mailboxes still get
                    // statistics.
                    List<MailboxStatistics> arrMailboxStatistics = exchClient.CollectByConfig2<MailboxStatistics>(
                        new DataCollectionConfig(
                            "Get-MailboxStatistics",
                            typeof (MailboxStatistics),
                            new Dictionary<string, object?>
                            {
                                { "Identity", mailbox.Guid.ToString() },
                                { "Verbose", true },//Bug 148789 - soft deleted mailbox traceability
                                { "IncludeSoftDeletedRecipients", true } //Bug 148789 - soft deleted mailbox traceability
                            }
                        ),
                        3
                    );

                    MailboxStatistics? mailboxStatistics = arrMailboxStatistics.Count > 0 ? arrMailboxStatistics[0] : null;
                    // A missing result still updates the mailbox, with the second argument telling
                    // it whether statistics were found; the archive call further down passes true
                    // as the third argument where this one passes false.
                    mailbox.UpdateMailboxStatistics(mailboxStatistics, mailboxStatistics is not null, false);

                    int totalPermissionCount = 0;

                    // Trend rows are written only on the day's first sync and only for live
                    // mailboxes, all stamped with the constructor's date.
                    if (!isSoftDeleted && isFirstSyncOfToday)
                    {
                        var mailboxTrend = new MailboxTrend(this.date, mailbox);
                        bool success = DBService.Insert(mailboxTrend);
                        // In debug mode, a failed trend insert logs the last collection info.
                        if (AppConfig.IsDebugMode && !success)
                        {
                            ExchLog.Info($"{mailboxTrend.WindowsLiveID} date:{date} lastCollection:{ProfileTypeTenantManager.Get("EXO-LastDataCollection", ModulesEnum.Exchange, tenantId)?.ToJsonString()}");
                        }
                    }

                    if (!isSoftDeleted)
                    {
                        // Progress is shared by all workers, so every update to it takes its
                        // LockObject.
                        lock (dataCollectionProgress.LockObject)
                        {
                            this.dataCollectionProgress.UpdateMailboxStat(mailbox, false);
                        }
                    }

                    // Shared by the permission analysis steps below, which add their entries to it
                    // by key before all of them are bulk-inserted together.
                    var oneToOnePermissions = new Dictionary<string, MailboxPermissionOneToOne>();

                    //No Mailbox Permission For External Mail User, Event Mailbox, Resource Mailbox - Too Many Errors. So disallow.
                    if ((skipMailboxPermissionsCollectionFor & (long)mailbox.RecipientTypeDetails) == 0)
                    {
                        // Mailbox permissions are fetched only when the skip mask shares no bit
                        // with the mailbox's RecipientTypeDetails, and soft-deleted mailboxes are
                        // queried with SoftDeletedMailbox set.
                        CustomPowerShellException.Try(
                            () =>
                            {
                                ExchLog.Troubleshoot($"T:{tenantId} Fetching MailboxPermissions for - {mailbox.Alias}");
                                var parameters = new Dictionary<string, object?>
                                {
                                    { "Identity", mailbox.Guid.ToString() }
                                };
                                if (isSoftDeleted)
                                    parameters.Add("SoftDeletedMailbox", true);

                                List<MailboxPermission> mailboxPermissionsTemp = exchClient.CollectByConfig2<MailboxPermission>(
                                    new DataCollectionConfig(
                                        "Get-MailboxPermission",
                                        typeof(MailboxPermission),
                                        parameters
                                    ),
                                    retryCount: exoRetryForNullResponse
                                );

                                MailboxPermission.Analyze(mailboxPermissionsTemp, mailbox, oneToOnePermissions);
                                // totalPermissionCount sums the raw cmdlet results from both
                                // permission sources and is handed to the progress update after
                                // all sections have run.
                                totalPermissionCount += mailboxPermissionsTemp.Count;
                            }
                        );
                    }
                    else
                    {
                        ExchLog.Troubleshoot($"T:{tenantId} Skipping MailboxPermissions Collection for - {mailbox.DisplayName}");
                    }

                    if (!isSoftDeleted)
                    {
                        CustomPowerShellException.Try(
                            () =>
                            {
                                ExchLog.Troubleshoot($"T:{tenantId} Fetching RecipientPermissions for - {mailbox.Alias}");
                                var recipientPermissions = exchClient.CollectByConfig2<RecipientPermission>(
                                    new DataCollectionConfig(
                                        "Get-RecipientPermission",
                                        typeof(RecipientPermission),
                                        new Dictionary<string, object?> { { "Identity", mailbox.Guid.ToString() } }
                                    ),
                                    retryCount: exoRetryForNullResponse
                                );

                                RecipientPermission.Analyze(recipientPermissions, mailbox, oneToOnePermissions);
                                totalPermissionCount += recipientPermissions.Count;
                            }
                        );
                    }

                    // Send-on-behalf grants come from the mailbox itself, already mapped to UPNs
                    // above, and are analysed into the same one-to-one map.
                    if(!string.IsNullOrEmpty(mailbox.GrantSendOnBehalfTo))
                    {
                        ExceptionUtil.Try(() =>RecipientPermission.AnalyzeMailbox(mailbox, oneToOnePermissions));
                    }

                    {
                        #region MailboxPermissionOneToOne
                        List<MailboxPermissionOneToOne> mailboxPermissionOneToOnes = oneToOnePermissions.Values.ToList();
                        // Entries from all permission sources are saved in one bulk call.
                        DBService.BulkInsertOrUpdatePartitionRecord(mailboxPermissionOneToOnes, false, true);

                        if (mailbox.SendAs != 0 || mailbox.SendOnBehalfOf != 0)
                        {
                            /*Rules
                            each user shoutd be counter only once with access/perm
                            For example Mailbox Permission as FullAccess to Same User & Recipient permission as SendAs to Same user.
                            Sp count shoutd be only 1 not 2*/

                            IEnumerable<string> all_users_with_rights = (mailbox.AllUsersWithRights?.DeserializeFromJson<HashSet<string>>() ?? Enumerable.Empty<string>())
                                .Concat(mailbox.SendAsRights?.DeserializeFromJson<HashSet<string>>() ?? Enumerable.Empty<string>())
                                .Concat(mailbox.SendOnBehalfOfRights?.DeserializeFromJson<HashSet<string>>() ?? Enumerable.Empty<string>());
                            // The three JSON sets are concatenated and loaded into a HashSet, and
                            // both the stored list and its count are overwritten with the
                            // deduplicated result; a missing set contributes nothing.
                            var distinctUsersWithRights = new HashSet<string>(all_users_with_rights);
                            mailbox.AllUsersWithRights = distinctUsersWithRights.ToJsonString();
                            mailbox.AllUsersWithRightsCount = distinctUsersWithRights.Count;
                        }

                        // This inner count holds the result of UsersWisePermission.UpdateProps and
                        // is separate from the field that counts processed mailboxes.
                        int count = 0;

                        lock (dataCollectionProgress.LockObject)
                        {
                            count = new UsersWisePermission().UpdateProps(mailboxPermissionOneToOnes, tenantId, mailbox);
                        }

                        // The delegated flag is set when any rights list is non-empty or
                        // send-on-behalf is granted; it is never cleared here.
                        if (!mailbox.DeleteItemRights.IsNullOrEmpty()
                            || !mailbox.ChangeOwnerRights.IsNullOrEmpty()
                            || !mailbox.ChangePermissionRights.IsNullOrEmpty()
                            || !mailbox.FullAccessRights.IsNullOrEmpty()
                            || !mailbox.ReadPermissionRights.IsNullOrEmpty()
                            || !mailbox.SendAsRights.IsNullOrEmpty()
                            || mailbox.SendOnBehalfOf != 0
                            || !mailbox.ExternalAccountRights.IsNullOrEmpty())
                            mailbox.isMailboxHaveDelegatedPermission = true;

                        lock (dataCollectionProgress.LockObject)
                        {
                            this.dataCollectionProgress.UpdatePermissionDetails(mailbox, count);
                        }
                    }
                    #endregion

                    // Devices are fetched for live mailboxes whose type passes the device skip
                    // mask; a second mask decides whether their statistics are fetched too.
                    if (!isSoftDeleted && (skipMobileDeviceCollectionFor & (long)mailbox.RecipientTypeDetails) == 0)
                    {
                        CustomPowerShellException.Try(
                            () =>
                            {
                                ExchLog.Troubleshoot($"T:{tenantId} Fetching Mobile Devices for - {mailbox.Alias}");

                                List<MobileDevice> mobileDevices = exchClient.CollectByConfig2<MobileDevice>(
                                    new DataCollectionConfig(
                                        "Get-MobileDevice",
                                        typeof(MobileDevice),
                                        new Dictionary<string, object?>
                                        {
                                            { "Mailbox", mailbox.Guid.ToString() }
                                        }
                                    )
                                );

                                ExchLog.Troubleshoot($"T:{tenantId} Mobile Devices Count {mobileDevices.Count}- {mailbox.Alias} {mailbox.Guid.ToString()}: Found");


                                // When statistics are allowed, each device returned by
                                // MobileDevice.Analyze is matched to its statistics by device id
                                // before insert and change tracking.
                                if ((skipMobileDeviceStatsCollectionFor & (long)mailbox.RecipientTypeDetails) == 0)
                                {
                                    var mobileDeviceConfigs = exchClient.CollectByConfig2<MobileDeviceConfiguration>(
                                        new DataCollectionConfig(
                                            "Get-MobileDeviceStatistics",
                                            typeof(MobileDeviceConfiguration),
                                            new Dictionary<string, object?>
                                            {
                                            { "Mailbox", mailbox.Guid.ToString() }
                                            }
                                        )
                                    );

                                    var newMobileDevices = MobileDevice.Analyze(mobileDevices, mailbox);

                                    foreach (var mobileDevice in newMobileDevices)
                                    {
                                        // Find returns the first statistics entry whose DeviceID
                                        // equals the device's DeviceId, or null when none matches.
                                        var mobileDeviceConfig = mobileDeviceConfigs.Find((s) => s.DeviceID == mobileDevice.DeviceId);

                                        if (mobileDeviceConfig != null)
                                        {
                                            ExchLog.Troubleshoot($"T:{tenantId} Fetching Mobile Devices for - {mailbox.Alias} : Found");
                                            mobileDevice.UpdateMobileDeviceConfiguration(mobileDeviceConfig);
                                        }
                                        else
                                        {
                                            // When no statistics match, the device id is used as
                                            // the friendly name if none is set.
                                            if (mobileDevice.FriendlyName.IsNullOrEmpty()) mobileDevice.FriendlyName = mobileDevice.DeviceId;
                                            ExchLog.Troubleshoot($"T:{tenantId} Unable to find matching device statistics for the device:{mobileDevice.Id} user:{mailbox.UserPrincipalName}");
                                        }

                                        MultiTenantTableManager.Insert(mobileDevice);
                                        ChangeTrackPuRule.AddToChangeTrack(mobileDevice, typeof(MobileDevice), AuditDataModule.Exchange, true);
                                    }
                                }
                                else
                                {
                                    // When statistics are skipped, the raw cmdlet results are
                                    // change-tracked in bulk first and then inserted one by one,
                                    // without going through MobileDevice.Analyze.
                                    ExchLog.Troubleshoot($"T:{tenantId} Skipping MobileDeviceStatistics Collection for - {mailbox.DisplayName} - {mailbox.Guid} - However, Inserting MobileDevice Records.");
                                    
                                    ChangeTrackPuRule.BulkUpdate(mobileDevices.ToList<object>(), typeof(MobileDevice), AuditDataModule.Exchange);
                                    foreach (var mobileDevice in mobileDevices)
                                    {
                                        MultiTenantTableManager.Insert(mobileDevice);
                                    }
                                }
                            }
                        );
                    }
                    else
                    {
                        ExchLog.Troubleshoot($"T:{tenantId} Skipping MobileDevice Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                    }

                    if (!isSoftDeleted && (skipInboxRuleCollectionFor & (long)mailbox.RecipientTypeDetails) == 0)
                    {
                        CustomPowerShellException.Try(
                            () =>
                            {
                                ExchLog.Troubleshoot($"T:{tenantId} Fetching Inbox Rules for - {mailbox.Alias}");

                                var inboxRules = exchClient.CollectByConfig2<InboxRule>(
                                    new DataCollectionConfig(
                                        "Get-InboxRule",
                                        typeof(InboxRule),
                                        new Dictionary<string, object?>
                                        {
                                            { "Mailbox", mailbox.Guid.ToString() }
                                        }
                                    )
                                );

                                // Whether the forwarding values were already set is captured
                                // before InboxRule.Analyze may fill them, and the result is passed
                                // to the progress update.
                                bool isAddedFwd = mailbox.ForwardingEmails != null;
                                bool isAddedExtFwd = mailbox.ExtForwardingEmails != null;

                                InboxRule.Analyze(inboxRules, mailbox);

                                // The analyzer is shared by all workers, so additions to it take
                                // its lock.
                                lock (externalForwardingAnalyzer.LockObject)
                                {
                                    externalForwardingAnalyzer.Add(mailbox.UserPrincipalName, mailbox.ExtForwardingEmailsSet);
                                }

                                ExchLog.Troubleshoot($"T:{tenantId} ExternForward: {mailbox.UserPrincipalName} {mailbox.ExtForwardingEmailsSet.ToJsonString()}");
                            
                                lock (dataCollectionProgress.LockObject)
                                {
                                    this.dataCollectionProgress.UpdateInboxForwardingRules(mailbox, isAddedFwd, isAddedExtFwd);
                                }

                                // Forwarding recipients found by the rule analysis are saved in
                                // one bulk call.
                                DBService.BulkInsertOrUpdatePartitionRecord(mailbox.ForwardingRecipients.Values.ToList(), false, false);
                            }
                        );
                    }
                    else
                    {
                        ExchLog.Troubleshoot($"T:{tenantId} Skipping InboxRule Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                    }

                    #region MailboxMessageConfiguration & AutoReplyConfiguration
                    {
                        // Message configuration is fetched for live mailboxes that pass the skip
                        // mask. The auto-reply configuration is fetched, and the record inserted,
                        // only when a message configuration was returned.
                        if (!isSoftDeleted && (skipMailboxMessageConfigCollectionFor & (long)mailbox.RecipientTypeDetails) == 0)
                        {
                            CustomPowerShellException.Try(
                                () =>
                                {
                                    ExchLog.Troubleshoot($"T:{tenantId} Fetching MailboxMessageConfig for - {mailbox.Alias}");

                                    MailboxMessageConfiguration? mailboxMessageConfiguration = exchClient.CollectItemByConfig2<MailboxMessageConfiguration>(
                                        new DataCollectionConfig(
                                            "Get-MailboxMessageConfiguration",
                                            typeof(MailboxMessageConfiguration),
                                            new Dictionary<string, object?>
                                            {
                                                { "Identity", mailbox.Guid.ToString() }
                                            }
                                        ),
                                        false
                                    );

                                    if (mailboxMessageConfiguration != null)
                                    {
                                        mailboxMessageConfiguration.UpdateProps(mailbox);

                                        ExchLog.Troubleshoot($"T:{tenantId} Fetching AutoReplyConfig for - {mailbox.Alias}");

                                        MailboxAutoReplyConfiguration? autoReplyConfiguration = exchClient.CollectItemByConfig2<MailboxAutoReplyConfiguration>(
                                            new DataCollectionConfig(
                                                "Get-MailboxAutoReplyConfiguration",
                                                typeof(MailboxAutoReplyConfiguration),
                                                new Dictionary<string, object?>
                                                {
                                                    { "Identity", mailbox.Guid.ToString() }
                                                }
                                            ),
                                            false
                                        );

                                        mailboxMessageConfiguration.UpdateAutoReplyConfiguration(autoReplyConfiguration);
                                        MultiTenantTableManager.Insert(mailboxMessageConfiguration);
                                    }
                                }
                            );
                        }
                        else
                        {
                            ExchLog.Troubleshoot($"T:{tenantId} Skipping MailboxMessageConfiguration and AutoReplyConfiguration Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                        }
                    }
                    #endregion

                    lock (dataCollectionProgress.LockObject)
                    {
                        dataCollectionProgress.UpdateMailboxStuffs(mailbox, totalPermissionCount);
                    }

                    // An active archive status, or an archive database together with a non-empty
                    // archive Guid, marks the mailbox as having an archive and triggers archive
                    // statistics.
                    if (mailbox.ArchiveStatus == (int)ArchiveStatusFlags.Active || (!mailbox.ArchiveDatabase.IsNullOrEmpty() && mailbox.ArchiveGuid != Guid.Empty))
                    {
                        mailbox.isArchiveMailboxInternal = true;

                        // Archive statistics are requested by the owner's AD Guid with Archive
                        // set, rather than by the mailbox Guid used above.
                        var arrMailboxArchiveStatistics = exchClient.CollectByConfig2<MailboxStatistics>(
                            new DataCollectionConfig(
                                "Get-MailboxStatistics",
                                typeof(MailboxStatistics),
                                new Dictionary<string, object?>
                                {
                                    { "Identity", mailbox.OwnerADGuid.ToString() },
                                    { "Archive", true },
                                    { "IncludeSoftDeletedRecipients", true } //Bug 148789 - soft deleted mailbox traceability
                                }
                            )
                        );

                        MailboxStatistics? mailboxArchiveStatistics = arrMailboxArchiveStatistics.Count > 0 ? arrMailboxArchiveStatistics[0] : null;
                        mailbox.UpdateMailboxStatistics(mailboxArchiveStatistics, mailboxArchiveStatistics != null, true);

                        if (!isSoftDeleted)
                        {
                            lock (dataCollectionProgress.LockObject)
                            {
                                dataCollectionProgress.UpdateMailboxStat(mailbox, true);
                            }
                        }
                    }
                        
                    // Live mailboxes are marked on hold when any hold is enabled, the in-place
                    // hold list is not the empty JSON array, or an archive was found above; OnHold
                    // is never reset to false here.
                    if (!isSoftDeleted && (mailbox.RetentionHoldEnabled || mailbox.LitigationHoldEnabled || mailbox.InPlaceHolds != "[]" || mailbox.isArchiveMailboxInternal))
                    {
                        mailbox.OnHold = true;
                    }

                    // The mailbox row is saved after all sections, so it carries every field they
                    // set.
                    DBService.Update(mailbox);

                    lock (_lockObjectMailboxDataCollectionJobInfo)
                    {
                        // The post-increment stores the count before this mailbox and then
                        // advances the shared field; for example, the tenth mailbox finished saves
                        // 9.
                        mailboxDataCollectionJobInfo!["count"] = count++;
                    }

                    lock (_lockObjectMailboxDataCollectionJobInfo)
                    {
                        // Job info is persisted after every mailbox, so an interrupted run can
                        // resume from this point.
                        ExchangeDataCollector.UpdatePostDataCollectionProgress(tenantId, this.mailboxDataCollectionJobInfo!);
                    }

                    // The mailbox is change-tracked last, after it has been saved.
                    ChangeTrackPuRule.AddToChangeTrack(mailbox, typeof(Mailbox), AuditDataModule.Exchange);
                }
                ExchLog.Dev($"T:{this.tenantId} Time taken to complete PostMailboxDataCollection for page:{pageNo} count:{arrMailbox?.Count} mailboxes : {DateTime.Now - this.postMailboxDataCollectionStartTime}");
                // Reports the running total across all workers after each page.
                Tracker.UpdateAppEvent($"T:{tenantId} MailboxStatistics", this.count.ToString());
            }
        }

        /// <summary>
        /// Sizes log rollover from the summed pending mailbox counts of all tenants seen in this
        /// process. Above 100,000 it sets one backup per 50,000 mailboxes, capped at 21; for
        /// example, 180,000 gives 3, and 1,500,000 gives 30, which is cut to 21. A total of 100,000
        /// or fewer leaves the log configuration unchanged.
        /// </summary>
        private void ChangeExchLogConfig()
        {
            long totalMailboxCount = 0;
            foreach (var temp in tenantIdsWithMailboxCount)
                totalMailboxCount += temp.Value;

            if (totalMailboxCount > 100_000)
            {
                int rollBackups = Convert.ToInt32(totalMailboxCount / 50_000);
                rollBackups = rollBackups <= 20 ? rollBackups : 21;
                Log.Info($"Reconfiguring ExchLog with MaxSizeRollBackups:{rollBackups}");
                ExchLog.ReconfigureWithMaxSizeRollBackups(rollBackups);
            }
            else
            {
                Log.Info($"No need to change the ExchLog RollBackups as the configured tenants has mailbox count:{totalMailboxCount} <= 100_000");
            }
        }

        /// <summary>
        /// Bulk HQL update that flags every mailbox in this tenant's updating partition whose
        /// HasDonePostDataCollection is already true as done for the job, so the count and paging
        /// queries skip it. It is called when resuming and after a successful pass.
        /// </summary>
        private void MarkPostDataCollectionJobCompletion()
        {
            using (var session = DBService.GetSession(false))
            {
                var queryStr =
                    $"update {nameof(Mailbox)} set {nameof(Mailbox.HasDonePostDataCollectionJob)}=true where {nameof(IPartitionRecord.partitionId)}={MultiTenantTableManager.GetUpdatingPartitionId<Mailbox>(tenantId)} and {nameof(Mailbox.HasDonePostDataCollection)}=true and {nameof(Mailbox.TenantId)}={tenantId}";
                var updateStatusQuery = session.CreateQuery(queryStr);

                // Returns the number of rows changed, which is then logged.
                int totalUpdated = updateStatusQuery.ExecuteUpdate();
                ExchLog.Dev(queryStr);
                ExchLog.Info($"T:{tenantId} Total Updated: {totalUpdated}");
            }
        }

        public static void FinalExecuteChangeTrack()
        {
        }
    }
}
