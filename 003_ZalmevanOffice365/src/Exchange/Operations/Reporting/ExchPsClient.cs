/*
 * Collects mailbox-related data for one tenant by running PowerShell cmdlets over the runspace
 * held by a PsClient and storing the parsed results as partitioned database records. The
 * constructor sets up progress tracking and the PowerShell connection. Collect first runs each
 * configured DataCollectionConfig through CollectByConfig<T>, called by reflection, which streams
 * that cmdlet's output through DataCollection_DataAdded into the database. Collect then starts a
 * background task that runs PostMailboxDataCollection, which pages through the stored mailboxes
 * and calls CollectByConfig2 per mailbox for statistics, permissions, mobile devices, inbox rules
 * and message settings. When that pass succeeds, it deletes old partitions, commits forwarding
 * analysis and rebuilds a view. currentConfig and dataCollection are shared between
 * CollectByConfig and the DataAdded handler, so configs must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    /// <summary>
    /// Per-tenant collector: one instance owns one PsClient for a single run and disposes it when
    /// the background post-collection task ends, so an instance cannot be reused for a second run.
    /// </summary>
    public class ExchPsClient
    {
        /// <summary>
        /// Open generic CollectByConfig&lt;T&gt;, closed over each config's sourceType at call time
        /// because the record type is only known as a Type value.
        /// </summary>
        private static MethodInfo CollectMethodInfo;
        /// <summary>
        /// Static generic PowerShellDataParser.ProcessObject&lt;T&gt;, invoked with a null target
        /// and closed over currentConfig.sourceType to turn one PSObject into a typed record.
        /// </summary>
        private static MethodInfo PowerShellObjectParser;
        /// <summary>
        /// Bit masks tested against mailbox.RecipientTypeDetails: if the AND is non-zero, that
        /// mailbox's matching collection step is skipped, and if it is zero the step runs.
        /// </summary>
        private static long skipMailboxPermissionsCollectionFor;
        private static long skipMobileDeviceCollectionFor;
        private static long skipMobileDeviceStatsCollectionFor;
        private static long skipInboxRuleCollectionFor;
        private static long skipMailboxMessageConfigCollectionFor;
        private int tenantId;
        private PsClient psClient;
        /// <summary>
        /// Day stamped on MailboxTrend rows and passed to DataCruncher; set only when the
        /// PowerShell connection initialized.
        /// </summary>
        private DateTime date;
        /// <summary>
        /// Replaced by a deserialized copy when an interrupted job is resumed, so later progress
        /// updates go to the restored object.
        /// </summary>
        private DataCollectionProgress dataCollectionProgress;
        /// <summary>
        /// Written by CollectByConfig before a cmdlet starts and read by DataCollection_DataAdded
        /// for parsing, tenant stamping and progress, so it must match the cmdlet whose output is
        /// streaming.
        /// </summary>
        private DataCollectionConfig currentConfig; //-- Current Command Object
        public bool isFirstSyncOfToday = false;
        public bool isManualSync;
        /// <summary>
        /// Reset to zero at the start of each streamed cmdlet.
        /// </summary>
        private int processedItems;
        /// <summary>
        /// For every DataCollectionConfig Class for the given Partion Record, One DataCollectionConfig.cs Entry has to be present. 
        /// The default value for every Nested List in this Dictionary will be 'false'.
        /// </summary>
        private Dictionary<Type, bool> executeStatus;
        /// <summary>
        /// Output buffer of the running streamed cmdlet; the DataAdded handler empties it with
        /// ReadAll, and CollectByConfig waits for it to be empty.
        /// </summary>
        private PSDataCollection<PSObject> dataCollection;

        /// <summary>
        /// Using Static Constructor To Prevent Repeatetive Reflection Calling on CollectByConfig Methods
        /// </summary>
        static ExchPsClient()
        {
            // Any RecipientTypeDetails bit shared with a mask skips that collection; the mobile
            // device statistics and inbox rule masks hold the same value, as do the permission and
            // mobile device masks.
            skipMailboxPermissionsCollectionFor = 1099511627776L;
            skipMobileDeviceCollectionFor = 1099511627776L;
            skipMobileDeviceStatsCollectionFor = 1168231104512L;
            skipInboxRuleCollectionFor = 1168231104512L;
            skipMailboxMessageConfigCollectionFor = 68719476736L;

            // Resolved once per process so the per-config generic invocation in Collect does no
            // repeated method lookup.
            CollectMethodInfo =
                typeof(ExchPsClient).GetMethod("CollectByConfig", BindingFlags.Public | BindingFlags.Instance);
            PowerShellObjectParser =
                typeof(PowerShellDataParser).GetMethod("ProcessObject", BindingFlags.Public | BindingFlags.Static);
        }

        /// <summary>
        /// On a PowerShell connection failure the constructor logs and returns early, leaving date
        /// and isFirstSyncOfToday at their defaults; Collect then checks psClient.isInitialized
        /// before doing anything.
        /// </summary>
        public ExchPsClient(int tenantId, bool isManualSync)
        {
            this.tenantId = tenantId;
            this.isManualSync = isManualSync;
            // Initial-sync state is read once here and handed to both the progress tracker and the
            // PsClient so they agree for this run.
            var isInitialSync = ExchangeDataCollector.IsInitialSync(tenantId);
            dataCollectionProgress = new DataCollectionProgress(tenantId, isManualSync, isInitialSync);

            psClient = new PsClient(tenantId, isInitialSync);
            if (!psClient.isInitialized)
            {
                Log.Error(
                    $"Skiping Exchange Data Collection due to PS Error. psErr:{psClient.isPSRemotingTransportException} authErr:{psClient.isAccessDeniedError}");
                Tracker.UpdateAppEvent("ExchangeDataCollection-Err",
                    $"psErr:{psClient.isPSRemotingTransportException} authErr:{psClient.isAccessDeniedError}");
                return;
            }

            // Today is midnight, so subtracting one minute lands on 23:59 of the previous day and
            // .Date trims it: a run at any time on day D yields D-1.
            date = DateTime.Today.AddMinutes(-1).Date;
            // Controls whether each active mailbox gets a MailboxTrend row in this run and whether
            // the first-sync marker is advanced after success.
            isFirstSyncOfToday = ExchangeDataCollector.IsFirstSyncOfDay(tenantId);
            if (isFirstSyncOfToday)
            {
                Log.Info("First Sync of the Day");
            }
        }

        /// <summary>
        /// A null interruptedJobInfo means a fresh run; a saved job dictionary resumes the mailbox
        /// post-collection pass and skips the config pass.
        /// </summary>
        public void Collect(Dictionary<string, object> interruptedJobInfo = null)
        {
            // Only a fresh run is skipped on a failed connection; a resumed job continues, and the
            // post-collection loop ends once psClient.isInitialized is false.
            if (interruptedJobInfo == null && !psClient.isInitialized)
            {
                Log.Debug("Skipping exchange data collection as PsClient is not initialized");
                // Recorded as complete even though nothing was collected, matching what the
                // background task records after a successful pass.
                ExchangeDataCollector.MarkPostDataCollectionCompletion(tenantId);
                return;
            }

            try
            {
                // Stored on the instance because StartBackgroundJob and PostMailboxDataCollection
                // read it later on the background task.
                this.interruptedJobInfo = interruptedJobInfo;
                if (interruptedJobInfo == null)
                {
                    #region Checking and Initializing the Execution List based on DataCollectionConfig(Model) Configuration

                    // Keyed by record type because several configs can share one sourceType; each
                    // entry ends true if any config for that type succeeded.
                    executeStatus = new Dictionary<Type, bool>();
                    foreach (var dataCollectionConfig in DataCollectionConfig.Items)
                    {
                        // First config of a type starts at false, which tells CollectByConfig to
                        // create a new partition for it.
                        if (!executeStatus.ContainsKey(dataCollectionConfig.sourceType))
                            executeStatus[dataCollectionConfig.sourceType] = false;

                        Log.Info($"Collecting '{dataCollectionConfig.cmdlet}' with {dataCollectionConfig.parameters?.ToJsonString()}...");
                        // ORed result decides partitioning for later configs of the same type: if
                        // config A of a type fails (false), config B creates a new partition
                        // again; if A succeeded (true), B appends into A's partition.
                        executeStatus[dataCollectionConfig.sourceType] |= (bool)GenericUtil.InvokeGenericMethod(CollectMethodInfo, dataCollectionConfig.sourceType,
                            this, new object[] { dataCollectionConfig });
                    }

                    #endregion
                }

                // Reached only when the config loop finishes; a CustomPowerShellException rethrown
                // by CollectByConfig lands in the catch below and no background job starts.
                StartBackgroundJob();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Starts an unawaited task and returns immediately; count and isSuccess are captured
        /// locals written inside the task and read in its finally block.
        /// </summary>
        private void StartBackgroundJob()
        {
            int count = 0;
            var isSuccess = true;
            new System.Threading.Tasks.Task(() =>
            {
                Log.Info("Starting MailboxStatistics DataCollection Thread...");
                try
                {
                    // Initial progress is persisted only on the first-ever sync of a fresh run; a
                    // resumed job restores its progress from interruptedJobInfo instead.
                    if (ExchangeDataCollector.IsInitialSync(tenantId) && interruptedJobInfo == null)
                    {
                        dataCollectionProgress.Persist();
                    }
                    count = PostMailboxDataCollection();
                }
                catch (Exception e)
                {
                    isSuccess = false;
                    Tracker.UpdateAppEvent("ExchPsClient.PostCollectionErr", e.Message);
                    // CustomPowerShellException leaves the task after the finally block runs;
                    // other errors are only logged, and both paths set isSuccess false first.
                    if (e is CustomPowerShellException)
                    {
                        throw e;
                    }
                    Log.Exception(e);
                }
                finally
                {
                    // Disposed on every path, so no cmdlet can run on this instance afterwards.
                    psClient.Dispose();
                    // isSuccess stays true when PostMailboxDataCollection swallows its own errors
                    // and returns 0; it is false only when that method throws.
                    if (isSuccess)
                    {
                        ExchangeDataCollector.MarkPostDataCollectionCompletion(tenantId);
                        // The first-sync marker advances only if at least one mailbox was counted,
                        // so a run with no mailboxes leaves the next sync still counted as the
                        // day's first.
                        if (isFirstSyncOfToday && count > 0)
                        {
                            ExchangeDataCollector.UpdateFirstSyncOfToday(tenantId);
                        }
                        dataCollectionProgress.WriteStat(true);
                    }
                    else if (!ExchangeDataCollector.RetryInterruptedJob(tenantId))
                    {
                        dataCollectionProgress.WriteStat(false);
                    }
                    Log.Info("Exiting MailboxStatistics DataCollection Thread...");
                }
            }).Start();
        }

        /// <summary>
        /// Saved job state for a resumed run, holding at least "dataCollectionProgress", which
        /// PostMailboxDataCollection reads back; null for a fresh run.
        /// </summary>
        private Dictionary<string, object> interruptedJobInfo;

        /// <summary>
        /// Runs one configured cmdlet asynchronously and streams its output into the database as T
        /// records through DataCollection_DataAdded. Returns true when execution finished without
        /// an exception and false when another exception was logged. CustomPowerShellException is
        /// rethrown to the caller.
        /// </summary>
        public bool CollectByConfig<T>(DataCollectionConfig config) where T : IPartitionRecord, new()
        {
            try
            {
                var isInitialSyncOfExchange = ExchangeDataCollector.IsInitialSync(tenantId);
                currentConfig = config;
                // Process memory is recorded before each cmdlet under an event keyed by the cmdlet
                // name.
                Tracker.UpdateAppEvent($"{config.cmdlet}-RAM-Bf", ProcessUtil.GetCurrentProcessMemoryUsage().ToString());
                IList<PSObject> results = new List<PSObject>(2);

                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = psClient._runspace;
                    powerShell.AddCommand(config.cmdlet);

                    // A parameter with a null value is added by name only, which PowerShell treats
                    // as a switch; any other value is bound as an argument.
                    if (config.parameters != null)
                    {
                        foreach (var parameter in config.parameters)
                        {
                            if (parameter.Value == null)
                                powerShell.AddParameter(parameter.Key);
                            else
                                powerShell.AddParameter(parameter.Key, parameter.Value);
                        }
                    }

                    // A fresh buffer per call keeps the handler subscription tied to this cmdlet's
                    // output only.
                    dataCollection = new PSDataCollection<PSObject>();
                    dataCollection.DataAdded += DataCollection_DataAdded;

                    var async = psClient.ExecuteAsync(powerShell, dataCollection, addToHistory: false);
                    processedItems = 0;

                    // A new partition is created only while no earlier config of type T has
                    // succeeded (see executeStatus); otherwise records join the existing
                    // partition.
                    if (!executeStatus[typeof(T)])
                    {
                        PartitionRecordManager.CreateNewPartition<T>();
                    }

                    // Both conditions are needed: a completed pipeline can still have buffered
                    // objects the handler has not yet drained, so the loop polls once a second
                    // until the pipeline is done and the buffer is empty.
                    while (!async.IsCompleted || dataCollection.Count != 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (AppConfig.IsDebugMode)
                        {
                            Log.Debug($"Sleeping until result is completed");
                        }

                        // Losing the connection is only recorded as an app event here; the loop
                        // condition itself does not look at it.
                        if (!psClient.isInitialized)
                        {
                            Tracker.UpdateAppEvent("ExchangeDataCollectionError", "Breaking the Stream");
                        }
                    }

                    Log.Info($"{typeof(T)} IsCompleted:{async.IsCompleted}");
                    Log.Info($"{typeof(T)} {dataCollection.Count} {results.Count}");
                    Log.Debug($"{typeof(T)} Execution has stopped. The pipeline state: " + powerShell.InvocationStateInfo.ToJsonString(true));

                    // The post-collection task runs after every streamed record has been drained
                    // and inserted.
                    if (currentConfig.hasPostCollectionTask)
                    {
                        DataCollectionConfig.PostCollectionTask<T>();
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                if (exception is CustomPowerShellException)
                {
                    throw exception;
                }
                Tracker.UpdateAppEvent("PsExecErr-", exception.ToJsonString());
                Log.Exception(exception, " ");
            }
            return false;
        }

        /// <summary>
        /// ReadAll removes the items it returns, bringing Count back to zero, which CollectByConfig
        /// waits for. Each object is parsed into currentConfig.sourceType, transformed, stamped
        /// with this tenant's id through the property map, counted in progress and inserted without
        /// caching. An exception is logged and ends the current batch; objects already read from
        /// the buffer are not read again.
        /// </summary>
        private void DataCollection_DataAdded(object sender, DataAddedEventArgs e)
        {
            try
            {
                var sourceCollection = ((PSDataCollection<PSObject>)sender).ReadAll();
                foreach (var psObject in sourceCollection)
                {
                    var transformRecord = (ITransformRecord)GenericUtil.InvokeGenericMethod(PowerShellObjectParser, currentConfig.sourceType,
                        null, new object[] { currentConfig.propertyInfo, psObject });
                    transformRecord.Transform();

                    var record = (IPartitionRecord)transformRecord;
                    // TenantId is set through the reflected property map because the record is
                    // only known as IPartitionRecord here.
                    currentConfig.propertyInfo["TenantId"].SetValue(record, tenantId);
                    dataCollectionProgress.UpdateProgress(record, currentConfig.sourceType);

                    DBService.InsertPartitionRecord(record, cacheIt: false);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Returns the first parsed item, or default(T) (null for reference types) when the cmdlet
        /// returned nothing or failed with a logged error.
        /// </summary>
        public T CollectItemByConfig2<T>(DataCollectionConfig config) where T : new()
        {
            var output = CollectByConfig2<T>(config);
            return output.Count > 0 ? output[0] : default(T);
        }

        /// <summary>
        /// Runs a cmdlet synchronously and returns all parsed items. Unlike CollectByConfig it
        /// writes nothing to the database and does not touch currentConfig, so it can run while no
        /// streamed cmdlet is active. Returns an empty list for null or empty output and for logged
        /// errors; CustomPowerShellException is rethrown.
        /// </summary>
        public List<T> CollectByConfig2<T>(DataCollectionConfig config) where T : new()
        {
            try
            {
                Collection<PSObject> results;

                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = psClient._runspace;
                    powerShell.AddCommand(config.cmdlet);

                    if (config.parameters != null)
                    {
                        foreach (var parameter in config.parameters)
                        {
                            if (parameter.Value == null)
                            {
                                powerShell.AddParameter(parameter.Key);
                            }
                            else
                            {
                                powerShell.AddParameter(parameter.Key, parameter.Value);
                            }
                        }
                    }
                    results = psClient.Execute(powerShell);
                }

                if (results == null || results.Count == 0)
                {
                    return new List<T>();
                }

                // Each PSObject is mapped to T using the config's property map.
                var returnObjects = PowerShellDataParser.ProcessObjects<T>(config.propertyInfo, results);
                return returnObjects;
            }
            catch (Exception exception)
            {
                if (exception is CustomPowerShellException)
                {
                    throw exception;
                }
                Tracker.UpdateAppEvent("PsExecErr-", exception.ToJsonString());
                Log.Exception(exception, " ");
            }
            return new List<T>();
        }

        /// <summary>
        /// Refreshes MobileDevice rows in the partition being updated with statistics looked up per
        /// device Id, then deletes the old MobileDevice partition. Devices with no returned
        /// statistics are left unchanged; any exception is logged and stops the pass before the old
        /// partition is deleted.
        /// </summary>
        private void PostMobileDeviceDataCollection()
        {
            try
            {
                Log.Info($"Starting MobileDeviceConfiguration DataCollection Thread...");
                var oldMobileDevices = DBService.FetchDatabaseItems<MobileDevice>(Restrictions.Eq("partitionId",
                    PartitionRecordManager.GetUpdatingPartitionId<MobileDevice>()), 1000);

                foreach (var device in oldMobileDevices)
                {
                    var mobileDevices = CollectByConfig2<MobileDeviceConfiguration>(new DataCollectionConfig("Get-MobileDeviceStatistics", typeof(MobileDeviceConfiguration),
                                                    new Dictionary<string, string> { { "Identity", device.Id } }));
                    if (mobileDevices.Count > 0)
                    {
                        device.UpdateMobileDeviceConfiguration(mobileDevices[0]);
                        DBService.Update(device);
                    }
                }

                PartitionRecordManager.DeleteOldPartition<MobileDevice>();
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Per-mailbox second pass that returns the number of processed mailboxes on success and 0
        /// otherwise. Mailbox rows from the partition being updated are read in pages, and for each
        /// one the follow-up cmdlets run, progress is updated and the row is saved. Only after a
        /// successful full pass are old partitions deleted and the view and crunched data rebuilt.
        /// </summary>
        private int PostMailboxDataCollection()
        {
            var status = true;
            var externalForwardingAnalyzer = new ExternalForwardingAnalyzer(tenantId);

            #region Var Initialization

            int count = 0;
            Dictionary<string, object> dataToCache = new Dictionary<string, object>();

            #endregion

            try
            {
                Log.Info("Starting MailboxStatistics DataCollection Thread...");
                var pageSize = 1000;
                var page = 0;
                IList<Mailbox> mailboxes;

                // A fresh run opens new partitions for the four record types written per mailbox;
                // the Mailbox partition itself comes from the streamed config pass.
                if (interruptedJobInfo == null)
                {
                    PartitionRecordManager.CreateNewPartition<MailboxPermission>();
                    PartitionRecordManager.CreateNewPartition<InboxRule>();
                    PartitionRecordManager.CreateNewPartition<MailboxMessageConfiguration>();
                    PartitionRecordManager.CreateNewPartition<MobileDevice>();

                    dataToCache["dataCollectionProgress"] = dataCollectionProgress;
                    dataToCache["postCollection"] = true;
                }
                else
                {
                    #region Load External Forwarding Data For Already Collected Mailboxes

                    Log.Info("Loading ExternalForwarding Data for Already Interrupted Job...");
                    // Resuming: external forwarding sets from mailboxes already handled before the
                    // interruption are reloaded so the analyzer's commit covers every mailbox, not
                    // just those handled in this run.
                    var extForwardingInfoCriterion = Restrictions
                        .And(Restrictions.And(Restrictions.Eq("partitionId", PartitionRecordManager.GetUpdatingPartitionId<Mailbox>()),
                        Restrictions.IsNotNull("ExtForwardingEmails")), Restrictions.Eq("HasDonePostDataCollection", true));

                    int count2 = 0;
                    foreach (var mailbox in DBService.FetchDatabaseItems<Mailbox>(extForwardingInfoCriterion, 1000))
                    {
                        try
                        {
                            // A mailbox with unparseable forwarding JSON is logged and skipped;
                            // loading continues with the rest.
                            mailbox.ExtForwardingEmailsSet = mailbox.ExtForwardingEmails.DeserializeFromJson<HashSet<string>>();
                            externalForwardingAnalyzer.Add(mailbox.UserPrincipalName, mailbox.ExtForwardingEmailsSet);
                            count2++;
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e, $"Error while populating ExternalForwardingInfo(Mailbox:{mailbox.UserPrincipalName})");
                        }
                    }
                    Log.Info($"Finished Loading ExternalForwarding Data for Already Interrupted Job. [Total Collected Item: {count2}");

                    #endregion

                    #region Load Already Interrupted JobInfo

                    Log.Info($"Loading Interrupted Job Info...");
                    Log.Info(interruptedJobInfo.ToJsonString());

                    dataToCache = interruptedJobInfo;
                    // A JSON round trip turns whatever object the saved dictionary holds into a
                    // typed DataCollectionProgress, which then replaces the stored entry.
                    dataCollectionProgress = dataToCache["dataCollectionProgress"].ToJsonString().DeserializeFromJson<DataCollectionProgress>();
                    dataToCache["dataCollectionProgress"] = dataCollectionProgress;
                    // The mailbox counter resumes from the saved progress instead of zero.
                    count = dataCollectionProgress.mailbox.count;
                    dataToCache["count"] = count;
                    // Flags already finished mailboxes as done so the page query, which filters on
                    // HasDonePostDataCollectionJob being false, skips them.
                    MarkPostDataCollectionJobCompletion();

                    #endregion
                }
                // The progress state is written once before any mailbox is processed.
                ExchangeDataCollector.UpdatePostDataCollectionProgress(weight: 1, data: dataToCache);

                do
                {
                    #region GetMailBoxes To Process

                    using (var session = DBService.GetSession())
                    {
                        // Ordering by Guid keeps page boundaries stable between queries; with
                        // pageSize 1000, page 2 reads rows 2000 to 2999 of the filtered list.
                        mailboxes = session.CreateCriteria<Mailbox>().AddOrder(Order.Asc("Guid")).
                            SetFirstResult(pageSize * page).SetMaxResults(pageSize).
                            Add(Restrictions.Eq("partitionId", PartitionRecordManager.GetUpdatingPartitionId<Mailbox>())).
                            Add(Restrictions.Eq("HasDonePostDataCollectionJob", false)).List<Mailbox>();
                    }

                    // No mailboxes on the first page marks the run failed, so old partitions are
                    // kept and 0 is returned.
                    if (page == 0 && !mailboxes.Any())
                    {
                        Log.Info("No Mailbox Data Found. Marking Error Status.");
                        status = false;
                    }

                    #region Logging

                    var logMsg = $"Page:{page} count:{mailboxes.Count} partition:{PartitionRecordManager.GetUpdatingPartitionId<Mailbox>()}";
                    Log.Debug(logMsg);
                    Tracker.UpdateAppEvent("MailboxStatistics-Progress", logMsg, page);

                    #endregion

                    #endregion

                    foreach (var mailbox in mailboxes)
                    {
                        #region Procssing Mailbox Statistics

                        Log.Info($"Processing MailboxStatistics for {mailbox.DisplayName} - {mailbox.Guid}");
                        var mailBoxStatistics = CollectByConfig2<MailboxStatistics>(new DataCollectionConfig("Get-MailboxStatistics", typeof(MailboxStatistics),
                                                new Dictionary<string, string> { { "Identity", mailbox.Guid.ToString() } }));
                        // A missing statistics result is passed as null, and populateEmpty is then
                        // false.
                        MailboxStatistics statistics = mailBoxStatistics.Count > 0 ? mailBoxStatistics[0] : null;
                        mailbox.UpdateMailboxStatistics(statistics, populateEmpty: statistics != null);

                        #endregion

                        #region Procssing Mailbox Stuffs

                        int totalPermissionCount = 0;
                        // Only mailboxes whose deletion type is None get trends, permissions,
                        // devices, rules and message settings; every mailbox still gets its
                        // statistics, progress update and database save.
                        if (mailbox.MailboxDeletionType == (int)Data.MailboxDeletionType.None)
                        {
                            #region Storing MailboxTrends 

                            // At most one trend row per mailbox per day, written only on the day's
                            // first sync and stamped with date.
                            if (isFirstSyncOfToday)
                            {
                                var mailBoxTrends = new MailboxTrend(date, mailbox);
                                var inserted = DBService.Insert(mailBoxTrends, cacheIt: true);

                                // In debug mode a failed trend insert logs the cached
                                // last-collection entry for this tenant.
                                if (AppConfig.IsDebugMode && !inserted)
                                    Log.Info($"{mailBoxTrends.WindowsLiveID} date:{date} lastCollection:{CacheManager.Get($"{tenantId.ToString("D3")}-{DevHelper.TablePrefix}dataCollection").ToJsonString()}");
                            }

                            #endregion

                            dataCollectionProgress.UpdateMailboxStat(mailbox);

                            #region Procssing MailboxPermissions

                            // Permission collection runs only when the mailbox's
                            // RecipientTypeDetails shares no bit with its mask.
                            if ((skipMailboxPermissionsCollectionFor & mailbox.RecipientTypeDetails) == 0)
                            {
                                CustomPowerShellException.Try(() =>
                                {
                                    Log.Dev($"Fetching MailboxPermissions for - {mailbox.Alias}");

                                    var mailBoxPermissionList = CollectByConfig2<MailboxPermission>(new DataCollectionConfig("Get-MailboxPermission", typeof(MailboxPermission),
                                                                        new Dictionary<string, string> { { "Identity", mailbox.Guid.ToString() } }));
                                    MailboxPermission.Analyze(mailBoxPermissionList, mailbox);
                                    // Mailbox and recipient permission counts are summed and
                                    // passed to UpdateMailboxStuffs after all steps.
                                    totalPermissionCount += mailBoxPermissionList.Count;
                                });
                            }
                            else
                            {
                                Log.Troubleshoot($"Skipping MailboxPermissions Collection for - {mailbox.DisplayName}");
                            }

                            CustomPowerShellException.Try(() =>
                            {
                                Log.Dev($"Fetching RecipientPermissions for - {mailbox.Alias}");

                                var recipientPermissionList = CollectByConfig2<RecipientPermission>(new DataCollectionConfig("Get-RecipientPermission", typeof(RecipientPermission),
                                                                    new Dictionary<string, string> { { "Identity", mailbox.Guid.ToString() } }));
                                RecipientPermission.Analyze(recipientPermissionList, mailbox);
                                totalPermissionCount += recipientPermissionList.Count;
                            });

                            #endregion

                            #region Procssing MobileDevices and MobileDeviceStatistics

                            if ((skipMobileDeviceCollectionFor & mailbox.RecipientTypeDetails) == 0)
                            {
                                CustomPowerShellException.Try(() =>
                                {
                                    Log.Dev($"Fetching Mobile Devices for - {mailbox.Alias}");

                                    var mobileDevices = CollectByConfig2<MobileDevice>(new DataCollectionConfig("Get-MobileDevice", typeof(MobileDevice),
                                                            new Dictionary<string, string> { { "Mailbox", mailbox.Guid.ToString() } }));
                                    Log.Dev($"Mobile Devices Count {mobileDevices.Count}- {mailbox.Alias} {mailbox.Guid.ToString()}: Found");
                                    // When statistics are collected, only devices returned by
                                    // MobileDevice.Analyze that match a statistics entry by
                                    // DeviceID are inserted; unmatched devices are logged and not
                                    // stored.
                                    if ((skipMobileDeviceStatsCollectionFor & mailbox.RecipientTypeDetails) == 0)
                                    {
                                        var mobileDeviceConfigurations = CollectByConfig2<MobileDeviceConfiguration>(new DataCollectionConfig("Get-MobileDeviceStatistics", typeof(MobileDeviceConfiguration),
                                                                        new Dictionary<string, string> { { "Mailbox", mailbox.Guid.ToString() } }));
                                        foreach (var mobileDevice in MobileDevice.Analyze(mobileDevices, mailbox))
                                        {
                                            var statistic = mobileDeviceConfigurations.Find(s => s.DeviceID == mobileDevice.DeviceId);
                                            if (statistic != null)
                                            {
                                                Log.Dev($"Fetching Mobile Devices for - {mailbox.Alias} : Found");
                                                mobileDevice.UpdateMobileDeviceConfiguration(statistic);
                                                DBService.InsertPartitionRecord(mobileDevice);
                                            }
                                            else
                                            {
                                                Log.Debug($"Unable to find matching device statistics for the device:{mobileDevice.Id} user:{mailbox.UserPrincipalName}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.Troubleshoot($"Skipping MobileDeviceStatistics Collection for - {mailbox.DisplayName} - {mailbox.Guid} - However, Inserting MobileDevice Records.");
                                        // Without statistics, every device returned by the cmdlet
                                        // is inserted as is, without going through Analyze.
                                        foreach (var mobileDevice in mobileDevices)
                                        {
                                            DBService.InsertPartitionRecord(mobileDevice);
                                        }
                                    }
                                });
                            }
                            else
                            {
                                Log.Troubleshoot($"Skipping MobileDevice Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                            }

                            #endregion

                            #region Procssing InboxRules

                            if ((skipInboxRuleCollectionFor & mailbox.RecipientTypeDetails) == 0)
                            {
                                CustomPowerShellException.Try(() =>
                                {
                                    Log.Dev($"Fetching Inbox Rules for - {mailbox.Alias}");

                                    var inboxRules = CollectByConfig2<InboxRule>(new DataCollectionConfig("Get-InboxRule", typeof(InboxRule),
                                                            new Dictionary<string, string> { { "Mailbox", mailbox.Guid.ToString() } }));

                                    #region Logging

                                    // Forwarding state is captured before InboxRule.Analyze
                                    // changes the mailbox, so the progress update can compare
                                    // before and after.
                                    var isForwardingEligibleBefore = mailbox.ForwardingEmails != null;
                                    var isExternalForwardingEligibleBefore = mailbox.ExtForwardingEmails != null;

                                    #endregion

                                    InboxRule.Analyze(inboxRules, mailbox);
                                    // The analyzer receives the forwarding set left on the mailbox
                                    // after the rules are analyzed.
                                    externalForwardingAnalyzer.Add(mailbox.UserPrincipalName, mailbox.ExtForwardingEmailsSet);
                                    Log.Dev($"ExternForward: {mailbox.UserPrincipalName} {mailbox.ExtForwardingEmailsSet.ToJsonString()}");

                                    dataCollectionProgress.UpdateInboxForwardingRules(mailbox, isForwardingEligibleBefore, isExternalForwardingEligibleBefore);
                                });
                            }
                            else
                            {
                                Log.Troubleshoot($"Skipping InboxRule Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                            }

                            #endregion

                            #region Processing MailboxMessageConfiguration and AutoReplyConfiguration

                            if ((skipMailboxMessageConfigCollectionFor & mailbox.RecipientTypeDetails) == 0)
                            {
                                CustomPowerShellException.Try(() =>
                                {
                                    Log.Dev($"Fetching MailboxMessageConfig for - {mailbox.Alias}");

                                    var mailboxMessageConfiguration = CollectItemByConfig2<MailboxMessageConfiguration>(
                                                                        new DataCollectionConfig("Get-MailboxMessageConfiguration", typeof(MailboxMessageConfiguration),
                                                                            new Dictionary<string, string> { { "Identity", mailbox.Guid.ToString() } }));
                                    // With no message configuration result, the auto-reply cmdlet
                                    // is skipped and no record is inserted for this mailbox.
                                    if (mailboxMessageConfiguration != null)
                                    {
                                        mailboxMessageConfiguration.UpdateProps(mailbox);

                                        Log.Dev($"Fetching AutoReplyConfig for - {mailbox.Alias}");
                                        var autoReply = CollectItemByConfig2<MailboxAutoReplyConfiguration>(new DataCollectionConfig("Get-MailboxAutoReplyConfiguration",
                                                        typeof(MailboxAutoReplyConfiguration), new Dictionary<string, string> { { "Identity", mailbox.Guid.ToString() } }));

                                        // autoReply may be null when the auto-reply cmdlet
                                        // returned nothing.
                                        mailboxMessageConfiguration.UpdateAutoReplyConfiguration(autoReply);
                                        DBService.InsertPartitionRecord(mailboxMessageConfiguration);
                                    }
                                });
                            }
                            else
                            {
                                Log.Troubleshoot($"Skipping MailboxMessageConfiguration and AutoReplyConfiguration Collection for - {mailbox.DisplayName} - {mailbox.Guid}");
                            }

                            #endregion
                        }

                        dataCollectionProgress.UpdateMailboxStuffs(mailbox, totalPermissionCount);

                        #endregion

                        #region Update Database

                        // Saving after every mailbox, together with the progress update below,
                        // lets a resumed run continue from the saved count and skip finished
                        // mailboxes.
                        DBService.Update(mailbox);

                        #endregion

                        // The counter advances by one per processed mailbox, including deleted
                        // ones, and is stored in the job state written out just after.
                        dataToCache["count"] = count++;
                        ExchangeDataCollector.UpdatePostDataCollectionProgress(weight: 1, data: dataToCache);
                    }
                    Tracker.UpdateAppEvent("MailboxStatistics", count.ToString());
                    page++;

                } while ((mailboxes == null || mailboxes.Count != 0) && psClient.isInitialized);
            }
            catch (Exception exception)
            {
                status = false;
                // CustomPowerShellException marks progress as interrupted and propagates to
                // StartBackgroundJob; the cleanup block below is skipped because the method exits
                // here.
                if (exception is CustomPowerShellException)
                {
                    dataCollectionProgress.UpdateInterruptStatus();
                    throw exception;
                }
                Log.Exception(exception, " ");
            }

            try
            {
                // Cleanup runs only after a full successful pass: flag mailboxes done, drop the
                // old partitions of all five record types, commit forwarding analysis, rebuild the
                // view, then crunch data.
                if (status)
                {
                    MarkPostDataCollectionJobCompletion();
                    PartitionRecordManager.DeleteOldPartition<MailboxPermission>();
                    PartitionRecordManager.DeleteOldPartition<InboxRule>();
                    PartitionRecordManager.DeleteOldPartition<Mailbox>();
                    PartitionRecordManager.DeleteOldPartition<MailboxMessageConfiguration>();
                    PartitionRecordManager.DeleteOldPartition<MobileDevice>();
                    externalForwardingAnalyzer.Commit();
                    Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserViewMap.CreateView(dropOldView: true);
                    // DataCruncher depends on the view created just before it.
                    new DataCruncher(tenantId).Do(typeof(Mailbox).Name, tenantId, date: date); // To Run after creating ExchangeUserViewMap.
                    return count;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Reached when the pass failed or cleanup threw, so callers see no mailboxes counted.
            return 0;
        }

        /// <summary>
        /// A single bulk HQL update sets HasDonePostDataCollectionJob to true for every mailbox in
        /// the partition being updated whose HasDonePostDataCollection is already true, so the
        /// paging query no longer returns them.
        /// </summary>
        private void MarkPostDataCollectionJobCompletion()
        {
            using (var session = DBService.GetSession())
            {
                var q = $"update {nameof(Mailbox)} set {nameof(Mailbox.HasDonePostDataCollectionJob)}=true " +
                        $"where partitionId={PartitionRecordManager.GetUpdatingPartitionId<Mailbox>()} and " +
                        $"{nameof(Mailbox.HasDonePostDataCollection)}=true";
                var updatedMailboxCount = session.CreateQuery(q).ExecuteUpdate();
                Log.Dev(q);
                Log.Info($"Total Updated: {updatedMailboxCount}");
            }
        }
    }
}
