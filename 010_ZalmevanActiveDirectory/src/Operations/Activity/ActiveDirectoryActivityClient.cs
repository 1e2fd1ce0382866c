/*
 * Collects Windows security audit events from one domain machine and stores them in the database.
 * FetchEvents is the entry point: it builds a client for the machine, runs a pass over the stored
 * background ranges and then, if the task may still continue, a regular pass from each record
 * type's last saved time. Afterwards it writes counts, times and status back to the machine
 * entity. Each pass opens an EventLogSession and, for every record type of the module, builds an
 * XPath filter with GetFilter, reads the matching events, flattens each one with
 * TransformEventRecord, deserializes it into the record type's class and inserts it. Per-machine
 * state lives in instance fields, while collection progress is shared per scope id and is closed
 * out when its last machine finishes.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using static Zalmevan.ActiveDirectory.Operations.Activity.Schema.ActiveDirectoryAuditLogRecordClasses;
using Zalmevan.ActiveDirectory.Operations.Activity.Statistics;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using ZalmeVan.Essentials.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity
{
    public class ActiveDirectoryActivityClient
    {
        /// <summary>
        /// Sets the window in days that a regular pass reads when no time is saved, and the limit
        /// on how far back a saved time may reach. It is 30 unless the config key is set.
        /// </summary>
        static ActiveDirectoryActivityClient()
        {
            adAuditCollectionDays = 30;
            if (AppConfig.HasConfig("adAuditCollectionDays"))
                adAuditCollectionDays = AppConfig.ReadConfig<int>("adAuditCollectionDays");
        }
        private ADDomains domain;
        private string domainName;
        private readonly int tenantId;
        private SecureString password;
        private string machineName;
        private int machineId;
        private String userName;
        private Stopwatch TimeTaken;
        private string ErrorMessage;
        private string ErrorReason;
        /// <summary>
        /// Holds the bookmark value for the current record type. It is reloaded from the bookmark
        /// map before each type and is 0 when nothing is stored.
        /// </summary>
        private long? recordId = -1;
        private long EventCollectedForPreviousMachine;
        /// <summary>
        /// Cleared before each record type. The bookmark map is written back in FetchAuditData's
        /// finally block only when this is non-null.
        /// </summary>
        private EventBookmark tempBookMark;
        private string machineType;
        /// <summary>
        /// Set by FetchEventForAllWorkloads for the length of one pass so that every query in
        /// FetchAuditData runs on the same session. The session is disposed when the pass ends.
        /// </summary>
        private EventLogSession session;
        private string recordTypeName;
        /// <summary>
        /// Maps module name, then record type id (or the type name when the id is -1), to a record
        /// id. It is loaded from the entity, and an empty map is used when the entity has none.
        /// </summary>
        private Dictionary<string, Dictionary<string, long?>> evtBookMark;
        /// <summary>
        /// Holds the resume time of regular passes, keyed by record type name. It is read from the
        /// entity's JSON copy in FetchEvents and saved back after both passes.
        /// </summary>
        private Dictionary<string, DateTime> recentDataTime;
        /// <summary>
        /// Class info for the current record type. Its class type drives deserialization, and its
        /// id drives the filter and the bookmark key.
        /// </summary>
        private ActiveDirectoryAuditLogRecordClassInfo _recordType;
        /// <summary>
        /// Shared by every client with the same scope id. Its totalCount counts records across that
        /// scope, and relatedSyncInfos holds the ids of machines still running.
        /// </summary>
        private ActiveDirectoryAuditCollectionProgress _auditCollectionProgress;
        private ActiveDirectoryAuditCollectionProgress.ModuleInfo _moduleInfo;
        /// <summary>
        /// The background range being read, kept so FetchAuditData can move its start forward after
        /// the pass.
        /// </summary>
        private ADAuditBackgroundSyncInfo adAuditBackgroundSyncInfo;
        public static readonly int adAuditCollectionDays;

        /// <summary>
        /// Loads tenant, machine, domain details and credentials for one machine. The password is
        /// decrypted and wrapped only when the domain has an account name; with none, GetSession
        /// later opens a session without explicit credentials. A failure is logged and reported to
        /// the shared progress, and the fields after the failing step stay unset.
        /// </summary>
        private ActiveDirectoryActivityClient(ADComputersEntity entity)
        {
            try
            {
                _auditCollectionProgress = ActiveDirectoryAuditCollectionProgress.GetInstance(entity.ScopeId);
                tenantId = entity.ScopeId;
                machineName = entity.DnsHostName;
                machineId = entity.MachineId;
                domain = ADCommonFunctions.GetDomainDetails(tenantId);
                domainName = domain.DistinguishedName;
                userName = domain.SamAccountName;
                password = userName != null ? ActiveDirectoryAuditValueTransformer.GetSecurePassword(SecurityHelper.Decrypt(domain.PassWord)) : null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                _auditCollectionProgress.Failure(ex.ToString());
            }
        }

        /// <summary>
        /// This function use to manage <code>EventLogSession</code> and Configure Filter from Machine<br></br>
        /// <br></br>
        /// @param ADComputersEntity entity:
        /// entity class to Store essential configurations related to Auditing.<br></br>
        /// @param Boolean manualTrigger<br></br>
        /// @Desc
        /// Fetch Audit Data using Windows <code>EventLogSession</code>
        /// </summary>
        public static (bool StatusFlag, int RecordCount) FetchEvents(ADComputersEntity entity, bool manualTrigger = false)
        {
            ActiveDirectoryActivityClient ActivityClient = null;
            bool StatusFlag = false;
            string StatusMessage;
            try
            {
                // Marks the machine as in process in the database before any work starts; the
                // outcome written below replaces this status.
                DBService.DynamicUpdate(entity, d =>
                {
                    d.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.IN_PROCESS;
                });
                ActivityClient = new(entity);
                // Module info supplies the record types for both passes and collects the event
                // count that is saved and returned below.
                ActivityClient._moduleInfo = ActiveDirectoryAuditCollectionProgress.GetModuleInfo(entity);
                ActivityClient._moduleInfo.syncInfo.Start();
                ActivityClient._moduleInfo.Started();
                // The machine id stays in the shared set until the end of this method, so only the
                // last machine of the scope finishes the domain-level sync.
                ActivityClient._auditCollectionProgress.relatedSyncInfos.Add(entity.MachineId);
                // A null map on the entity becomes an empty one, so a first run has no bookmarks
                // and no resume times.
                ActivityClient.evtBookMark = entity.BookMark == null ? new Dictionary<string, Dictionary<string, long?>>() : entity.BookMark;
                ActivityClient.recentDataTime = entity.RecentDataTime == null ? new Dictionary<string, DateTime>() : entity.RecentDataTimeString.DeserializeFromJson<Dictionary<string, DateTime>>(true);
                // Background ranges are read first, and the regular pass runs only if the task may
                // still continue after them. Both passes share this client, so an error from
                // either pass decides the status below.
                ActivityClient.FetchEventForAllWorkloads(entity, true);
                if (TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, entity.TenantId))
                {
                    ActivityClient.FetchEventForAllWorkloads(entity, false);
                }
                DynamicUpdateExtension.Load(ref entity);
                // The count comes from the module info filled during the passes. The previous-sync
                // figure is replaced, while the running total grows by the same amount.
                entity.EventsCollectedInPreviousSync = ActivityClient._moduleInfo.count;
                entity.TotalEventsCollected += ActivityClient._moduleInfo.count;
                entity.RecentDataTime = ActivityClient.recentDataTime;
                entity.RecentDataTimeString = entity.RecentDataTime.ToJsonString(false);
                // Each pass starts a new stopwatch, so this is the time of the last pass that ran,
                // not of both passes.
                entity.TimeTakenForPreviousSync = ActivityClient.TimeTaken.ElapsedMilliseconds;
                if (manualTrigger)
                {
                    entity.LastSyncTime = DateTime.UtcNow;
                }
                // The sync counts as a success only when no pass recorded an error message.
                if (string.IsNullOrWhiteSpace(ActivityClient.ErrorMessage))
                {
                    StatusFlag = true;
                    // totalCount belongs to the scope's shared progress, not only to this machine.
                    if (ActivityClient._auditCollectionProgress.totalCount == 0)
                    {
                        StatusMessage = "Sync completed successfully (No new data found during the last sync).";
                    }
                    else
                        StatusMessage = "Sync completed successfully.";
                    entity.LastSuccessfulSyncTime = DateTime.UtcNow;
                    entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.SUCCESS;
                    entity.StatusMessage = StatusMessage;
                    entity.FailureReason = ActivityClient.ErrorReason;
                }
                else
                {
                    entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.FAILED;
                    entity.StatusMessage = ActivityClient.ErrorMessage;
                    entity.FailureReason = ActivityClient.ErrorReason;
                }
                entity.DynamicUpdate();

            }
            catch (Exception e)
            {
                DBService.DynamicUpdate(entity, d =>
                {
                    if (manualTrigger)
                    {
                        d.LastSyncTime = DateTime.UtcNow;
                    }
                    d.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.FAILED;
                    d.StatusMessage = e.Message;
                    d.FailureReason = e.ToString();
                });
                Log.Exception(e, " ");
            }
            if (ActivityClient?._moduleInfo == null)
            {
                // Without module info the machine's task is still finished, as the module's is
                // below, so it does not stay in preparation.
                TaskInfo.Get<ActiveDirectoryAuditSyncJob>(entity.MachineId * -1).Finish(new TaskResult(StatusFlag, 0));
                ADCommonFunctions.EntryDisposeAfterSync(entity.TenantId);
                ADCommonFunctions.ResolvedSidClearCache(entity.TenantId);
                return (StatusFlag, 0);
            }
            // Once the module info is set, this runs whether the sync succeeded or failed, so the
            // module and machine are always marked finished.
            ActivityClient._moduleInfo.syncInfo.Finish(new TaskResult(StatusFlag, ActivityClient._moduleInfo.count));
            // Module info is fetched again for the entity before Finished is called, and the count
            // returned at the end is read from this fetched object.
            ActivityClient._moduleInfo = ActiveDirectoryAuditCollectionProgress.GetModuleInfo(entity);
            ActivityClient._moduleInfo.Finished();
            ActivityClient._auditCollectionProgress.relatedSyncInfos.Remove(entity.MachineId);
            // Only the last machine of the scope finishes the domain-level sync and removes the
            // shared progress instance for the scope.
            if (ActivityClient._auditCollectionProgress.relatedSyncInfos.Count == 0)
            {
                ActivityClient._auditCollectionProgress.GetSyncInfo()
                    .Finish(new TaskResult(true, "AD Audit Collection finished successfully for domain " + TableCache.Get<ADDomains>(entity.ScopeId.ToString()).DistinguishedName));
                ActiveDirectoryAuditCollectionProgress.RemoveInstance(entity.ScopeId);
            }
            // Per-tenant caches are cleared on both return paths.
            ADCommonFunctions.EntryDisposeAfterSync(entity.TenantId);
            ADCommonFunctions.ResolvedSidClearCache(entity.TenantId);
            return (StatusFlag, ActivityClient._moduleInfo.count);
        }


        /// <summary>
        /// This function use to open the machine's <code>EventLogSession</code> and fetch the audit data for all record types<br></br>
        /// <br></br>
        /// @param ADComputersEntity adAuditEntity : entity class to Store essential configurations related to Auditing.<br></br>
        /// @param Boolean isBackgroundSync : To fetch the audit data for background sync or not
        /// </summary>
        private void FetchEventForAllWorkloads(ADComputersEntity adAuditEntity, bool isBackgroundSync = false)
        {
            try
            {

                // A new stopwatch is started on every pass. It is stopped only when no exception
                // escapes the block below.
                TimeTaken = Stopwatch.StartNew();
                // The session is stored in the field so the queries in FetchAuditData reuse it.
                // The using block disposes it at the end of the pass, so the field must not be
                // used after that.
                using (var session = this.session = GetSession(machineName, domainName, userName, password))
                {
                    // Audit log properties for the machine are read through the same session
                    // before any record type is queried.
                    AuditLogProperties.GetAuditLogProperties(session, adAuditEntity);
                    FetchForAllRecordTypes(adAuditEntity, isBackgroundSync);
                }
                TimeTaken.Stop();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // An unauthorized-operation message is replaced with a hint to update the
                // credentials; any other error keeps its own message. Either one overwrites an
                // earlier ErrorMessage on this client.
                if (e.Message.Contains("Attempted to perform an unauthorized operation."))
                {
                    ErrorMessage = "The Password is wrong or might be changed. Kindly change your credentails.";
                }
                else
                {
                    ErrorMessage = e.Message;
                }
                ErrorReason = e.ToString();
            }
        }

        /// <summary>
        /// This function use to fetch recordTypes and call function <code>FetchAuditData</code> <br></br>
        /// <br></br>
        /// @param ADComputersEntity adAuditEntity:
        /// entity class to Store essential configurations related to Auditing.<br></br>
        /// @param bool isBackgroundSync : To fetch the audit data for background sync or not
        /// </summary>
        private void FetchForAllRecordTypes(ADComputersEntity adAuditEntity, bool isBackgroundSync)
        {
            try
            {
                // Record types come from the module info. Each type is read in turn through one
                // shared set of fields: current type, bookmark and window.
                foreach (ActiveDirectoryAuditLogRecordType auditLogRecordType in _moduleInfo.recordTypes)
                {
                    // Checked before each type, so a stop request, or an entity that may not
                    // continue, skips all remaining types while the loop still runs to its end
                    // normally.
                    if (TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, adAuditEntity.TenantId) && adAuditEntity.CanContinueSync())
                    {
                        DateTime startDate;
                        DateTime endDate;
                        tempBookMark = null;
                        recordTypeName = auditLogRecordType.RecordTypeName;
                        // Class info is looked up by the type's name in the statically imported
                        // Items table.
                        _recordType = Items[recordTypeName];
                        // Bookmark for this module and type id, or 0 when none is stored.
                        recordId = GetEventRecordID(evtBookMark, _moduleInfo.moduleName, _recordType.id.ToString());
                        if (!isBackgroundSync)
                        {
                            if (recentDataTime.ContainsKey(recordTypeName))
                            {
                                // The window resumes one second after the saved time. The limit
                                // uses TimeSpan.Days, which counts whole days. With
                                // adAuditCollectionDays at 30, a gap of 30 days 23 hours is kept,
                                // while a gap of 31 days moves the start to exactly 30 days before
                                // now.
                                startDate = recentDataTime[recordTypeName].AddSeconds(1);
                                endDate = DateTime.UtcNow;
                                if ((endDate.Subtract(startDate)).Days > adAuditCollectionDays)
                                {
                                    Log.Info($"Domain Name:{domainName} and Machine Name:{machineName}, LastFetchTime for {recordTypeName} is beyond auditCollectionDays:{adAuditCollectionDays}, CurrentLastFetchTime:{startDate}");
                                    startDate = endDate.AddDays(-adAuditCollectionDays);
                                    Log.Info($"Domain Name:{domainName} and Machine Name:{machineName}, Resetting LastFetchTime for {recordTypeName} : {startDate}.");

                                }
                            }
                            else
                            {
                                // With no saved time, the last adAuditCollectionDays days are
                                // read. MinValue is added as a placeholder that setRecordTime
                                // replaces after the read. If a stop keeps it from being replaced,
                                // the next run's window, which starts at MinValue plus one second,
                                // exceeds the limit and is cut back.
                                startDate = DateTime.UtcNow.AddDays(adAuditCollectionDays * -1);
                                endDate = DateTime.UtcNow;
                                recentDataTime.Add(recordTypeName, DateTime.MinValue);
                            }
                            Log.Info($"Audit sync started for '{auditLogRecordType.Category.CamelCaseToSpaceSeparated()}' category. Collecting '{recordTypeName.CamelCaseToSpaceSeparated()}' data from {startDate.ToLocalTime()} to {endDate.ToLocalTime()}.");
                            // The status message is stored on the entity so progress shows which
                            // category and window is being read.
                            DBService.DynamicUpdate(adAuditEntity, b =>
                            {
                                b.StatusMessage = $"Audit sync started for '{auditLogRecordType.Category.CamelCaseToSpaceSeparated()}' category. Collecting '{recordTypeName.CamelCaseToSpaceSeparated()}' data from {startDate.ToLocalTime()} to {endDate.ToLocalTime()}.";
                            });
                            FetchAuditData(auditLogRecordType, adAuditEntity, startDate, endDate, isBackgroundSync);
                        }
                        else
                        {
                            // Background ranges are stored per machine. Only the ranges for this
                            // record type are read, each with its own start and end.
                            var backgroundSyncInfos = ADAuditBackgroundSyncInfo.GetAllAuditBackgroundSyncInfos(machineId).Where(info => info.RecordType == recordTypeName).ToList();
                            foreach (var backgroundSyncInfo in backgroundSyncInfos)
                            {
                                adAuditBackgroundSyncInfo = backgroundSyncInfo;
                                startDate = backgroundSyncInfo.StartDate;
                                endDate = backgroundSyncInfo.EndDate;
                                Log.Info($"Audit background sync started for '{auditLogRecordType.Category.CamelCaseToSpaceSeparated()}' category. Collecting '{recordTypeName.CamelCaseToSpaceSeparated()}' data from {startDate.ToLocalTime()} to {endDate.ToLocalTime()}.");
                                DBService.DynamicUpdate(adAuditEntity, c =>
                                {
                                    c.StatusMessage = $"Audit background sync started for '{auditLogRecordType.Category.CamelCaseToSpaceSeparated()}' category. Collecting '{recordTypeName.CamelCaseToSpaceSeparated()}' data from {startDate.ToLocalTime()} to {endDate.ToLocalTime()}.";
                                });
                                FetchAuditData(auditLogRecordType, adAuditEntity, startDate, endDate, isBackgroundSync);
                                // ErrorMessage belongs to the whole client, so once any read
                                // records an error, no later range is marked completed in this
                                // pass. Those ranges stay stored for a later run.
                                if (ErrorMessage == null)
                                {
                                    ADAuditBackgroundSyncInfo.MarkAuditBackgroundSyncAsCompleted(machineId, adAuditBackgroundSyncInfo.SyncId);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // An error that escapes FetchAuditData ends the loop for all remaining types and
                // is recorded as the pass error.
                Log.Exception(e);
                ErrorMessage = e.Message;
                ErrorReason = e.ToString();
            }
        }

        /// <summary>
        /// This function use to fetch audit logs using <code>EventLogReader</code> and <code>EventLogQuery</code>,<br/> based on the record type<br></br>
        /// also transform the fetch event based on respective mapping classes<br/>
        /// <br></br>
        /// @param ADComputersEntity adAuditEntity:
        /// entity class to Store essential configurations related to Auditing.<br></br>
        /// @param DateTime startDate, DateTime endDate:
        /// time range of the events to fetch.
        /// </summary>
        private void FetchAuditData(ActiveDirectoryAuditLogRecordType auditLogRecordType, ADComputersEntity adAuditEntity, DateTime startDate, DateTime endDate, bool isBackgroundSync)
        {
            // The filter combines the type's path, provider, task id, event ids and the window.
            string filter = GetFilter(_recordType.id, auditLogRecordType.Path, auditLogRecordType.ProviderName, recordId, auditLogRecordType.EventIds, startDate, endDate);
            EventLogQuery query = new("Security", PathType.LogName, filter);
            // The query runs on the session opened for this pass.
            query.Session = session;
            // Two trackers start at startDate. lastRecordDateTime follows the event log's creation
            // times and drives background ranges. lastConsumedTimeByModel follows the deserialized
            // model's time and drives regular resume times. A tracker still equal to startDate
            // means no progress was made.
            DateTime lastRecordDateTime = startDate;
            DateTime lastConsumedTimeByModel = startDate;
            using (var reader = new EventLogReader(query))
            {
                var record = reader.ReadEvent();
                try
                {
                    // The task's continue flag is checked again for every record. A stop leaves
                    // record non-null, and the code after the loop uses that to tell a stop apart
                    // from reading to the end.
                    while (record != null && TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, adAuditEntity.TenantId))
                    {
                        // A serializer for the current type's class is built for each record.
                        XmlSerializer xmler = new(_recordType.classType);
                        // When the type has element names for this event id, unnamed Data values
                        // are named from that list in order. Otherwise an unnamed value makes
                        // TransformEventRecord fail and return null.
                        XmlReader xr = auditLogRecordType.ElementNames != null && auditLogRecordType.ElementNames.ContainsKey(record.Id)
                            ? TransformEventRecord(record.ToXml(), _recordType.classType, auditLogRecordType.ElementNames[record.Id])
                            : TransformEventRecord(record.ToXml(), _recordType.classType);
                        // A record that cannot be transformed is skipped without being counted,
                        // and the loop still disposes it and reads the next one.
                        if (xr != null)
                        {
                            ActiveDirectoryAuditRecord adObject = (ActiveDirectoryAuditRecord)xmler.Deserialize(xr);
                            xr.Dispose();
                            ActiveDirectoryAuditRecord userClaimToken = null;
                            // For event 5136 with operation type %%14675, the next record is read
                            // at once so it can be paired. If the stream ends there, record
                            // becomes null, this record falls through to the checks below, and the
                            // loop stops after it.
                            if (adObject.EventID == 5136 && ((UserAccountManagement)adObject).OperationType == "%%14675" && (record = reader.ReadEvent()) != null)
                            {
                                // The paired record is transformed without the per-event element
                                // names.
                                userClaimToken = (ActiveDirectoryAuditRecord)xmler.Deserialize(TransformEventRecord(record.ToXml(), _recordType.classType));
                                // When the next record has operation type %%14674 and the same
                                // correlation id, the two are merged. Only the second record is
                                // stored, with the first record's value as OldValue and its own
                                // value as NewValue.
                                if (((UserAccountManagement)userClaimToken).OperationType == "%%14674"
                                && ((UserAccountManagement)userClaimToken).OpCorrelationID.Equals(((UserAccountManagement)adObject).OpCorrelationID))
                                {
                                    ((UserAccountManagement)userClaimToken).OldValue = ((UserAccountManagement)adObject).AttributeValue;
                                    ((UserAccountManagement)userClaimToken).NewValue = ((UserAccountManagement)userClaimToken).AttributeValue;
                                    userClaimToken.TenantId = tenantId;
                                    userClaimToken.MachineId = adAuditEntity.MachineId;
                                    userClaimToken.MachineType = adAuditEntity.MachineType;
                                    userClaimToken.TaskDisplayName = auditLogRecordType.TaskCategoryName;
                                    userClaimToken.Transform();
                                    if (DBService.Insert(userClaimToken, false))
                                    {
                                        _moduleInfo.ReceivedEvent(userClaimToken);
                                    }
                                }
                                else
                                {
                                    // Records that do not pair are each stored on their own.
                                    adObject.TenantId = tenantId;
                                    adObject.MachineId = adAuditEntity.MachineId;
                                    adObject.MachineType = adAuditEntity.MachineType;
                                    adObject.TaskDisplayName = auditLogRecordType.TaskCategoryName;
                                    adObject.Transform();
                                    if (DBService.Insert(adObject, false))
                                    {
                                        _moduleInfo.ReceivedEvent(adObject);
                                    }
                                    userClaimToken.TenantId = tenantId;
                                    userClaimToken.MachineId = adAuditEntity.MachineId;
                                    userClaimToken.MachineType = adAuditEntity.MachineType;
                                    userClaimToken.TaskDisplayName = auditLogRecordType.TaskCategoryName;
                                    userClaimToken.Transform();
                                    if (DBService.Insert(userClaimToken, false))
                                    {
                                        _moduleInfo.ReceivedEvent(userClaimToken);
                                    }
                                }
                                // This increment counts the second record; the increment after the
                                // branches counts the first.
                                _auditCollectionProgress.totalCount++;
                            }
                            else if (adObject.EventID == 5136 && ((UserAccountManagement)adObject).AttributeLDAPDisplayName == "sIDHistory")
                            {
                                // Following records are folded into this one while they are also
                                // sIDHistory changes with the same correlation id and object DN,
                                // and their values are joined with ', '. For example, values A, B
                                // and C in a row give 'A, B, C' on the first record.
                                while ((record = reader.ReadEvent()) != null && ((UserAccountManagement)(userClaimToken = (ActiveDirectoryAuditRecord)xmler.Deserialize(TransformEventRecord(record.ToXml(), _recordType.classType)))).AttributeLDAPDisplayName == "sIDHistory"
                                 && ((UserAccountManagement)userClaimToken).OpCorrelationID == ((UserAccountManagement)adObject).OpCorrelationID
                                 && ((UserAccountManagement)userClaimToken).ObjectDN == ((UserAccountManagement)adObject).ObjectDN)
                                {
                                    ((UserAccountManagement)adObject).AttributeValue += ", " + ((UserAccountManagement)userClaimToken).AttributeValue;
                                    if (record.TimeCreated.HasValue && lastRecordDateTime < record.TimeCreated.Value)
                                    {
                                        lastRecordDateTime = record.TimeCreated.Value;
                                    }
                                    // Each folded record is counted once, although none of them is
                                    // stored on its own.
                                    _auditCollectionProgress.totalCount++;
                                }
                                // The record that ended the run has already been read, so it is
                                // stored here as a plain record, without the pairing checks above.
                                // The same conditions are tested again so that a last folded
                                // record, left in userClaimToken when the stream ends, is not
                                // stored a second time.
                                if (userClaimToken != null && (((UserAccountManagement)userClaimToken).AttributeLDAPDisplayName == null
                                   || ((UserAccountManagement)userClaimToken).AttributeLDAPDisplayName != "sIDHistory" || ((UserAccountManagement)userClaimToken).OpCorrelationID != ((UserAccountManagement)adObject).OpCorrelationID
                                   || ((UserAccountManagement)userClaimToken).ObjectDN != ((UserAccountManagement)adObject).ObjectDN))
                                {
                                    userClaimToken.TenantId = tenantId;
                                    userClaimToken.MachineId = adAuditEntity.MachineId;
                                    userClaimToken.MachineType = adAuditEntity.MachineType;
                                    userClaimToken.TaskDisplayName = auditLogRecordType.TaskCategoryName;
                                    userClaimToken.Transform();
                                    if (DBService.Insert(userClaimToken, false))
                                    {
                                        _moduleInfo.ReceivedEvent(userClaimToken);
                                    }
                                    if (record.TimeCreated.HasValue && lastRecordDateTime < record.TimeCreated.Value)
                                    {
                                        lastRecordDateTime = record.TimeCreated.Value;
                                    }
                                    _auditCollectionProgress.totalCount++;
                                }
                                // The first record is stored after its run, carrying all the
                                // joined values.
                                adObject.TenantId = tenantId;
                                adObject.MachineId = adAuditEntity.MachineId;
                                adObject.MachineType = adAuditEntity.MachineType;
                                adObject.TaskDisplayName = auditLogRecordType.TaskCategoryName;
                                adObject.Transform();
                                if (DBService.Insert(adObject, false))
                                {
                                    _moduleInfo.ReceivedEvent(adObject);
                                }
                            }
                            else
                            {
                                adObject.TenantId = tenantId;
                                adObject.MachineId = adAuditEntity.MachineId;
                                adObject.MachineType = adAuditEntity.MachineType;
                                // Only this path falls back to 'None' when the task category name
                                // is missing.
                                adObject.TaskDisplayName = auditLogRecordType.TaskCategoryName ?? "None";
                                adObject.Transform();
                                if (DBService.Insert(adObject, false))
                                {
                                    _moduleInfo.ReceivedEvent(adObject);
                                }
                            }
                            // record may by now be a later record read by the pairing or folding
                            // steps, so the tracker moves to the newest record read.
                            if (record != null && record.TimeCreated.HasValue && lastRecordDateTime < record.TimeCreated.Value)
                            {
                                lastRecordDateTime = record.TimeCreated.Value;
                            }
                            // The regular resume time follows only the first record of each step,
                            // not the paired or folded records.
                            if (adObject != null && adObject.TimeCreated_SystemTime != null && lastConsumedTimeByModel < adObject.TimeCreated_SystemTime)
                            {
                                lastConsumedTimeByModel = adObject.TimeCreated_SystemTime;
                            }
                            // Each processed step counts its first record here.
                            _auditCollectionProgress.totalCount++;
                        }
                        // A null record means a pairing or folding step reached the end of the
                        // stream, so there is nothing left to read.
                        if (record != null)
                        {
                            record.Dispose();
                            record = reader.ReadEvent();
                        }
                    }
                    // A regular pass saves its resume time in the time map once it read to the end,
                    // or got past its start before a stop; stopped before that, it keeps the old
                    // time. A background pass instead advances its stored range start, but only
                    // forward.
                    if (!isBackgroundSync && (record == null || lastConsumedTimeByModel != startDate))
                    {
                        setRecordTime(recentDataTime, lastConsumedTimeByModel, startDate, endDate, recordTypeName);
                    }
                    else if (isBackgroundSync && DateTime.Compare(adAuditBackgroundSyncInfo.StartDate, lastRecordDateTime) < 0)
                    {
                        adAuditBackgroundSyncInfo.StartDate = lastRecordDateTime.ToUniversalTime();
                        ADAuditBackgroundSyncInfo.UpdateAuditBackGroundSync(adAuditBackgroundSyncInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Progress a regular pass reached before the failure is still saved, so a later
                    // run resumes instead of starting over; with none, the window is read again. A
                    // background range is left pending and is read again.
                    if (!isBackgroundSync && lastConsumedTimeByModel != startDate)
                    {
                        setRecordTime(recentDataTime, lastConsumedTimeByModel, startDate, endDate, recordTypeName);
                    }
                    Log.Exception(ex);
                    ErrorMessage = ex.Message;
                    ErrorReason = ex.ToString();
                }
                finally
                {
                    // The last record read is disposed whether the loop ended, was stopped or
                    // failed.
                    if (record != null)
                    {
                        record.Dispose();
                    }
                    // The bookmark map is written back only when tempBookMark is set. The key is
                    // the type id, or the type name when the id is -1.
                    if (tempBookMark != null)
                    {
                        if (_recordType.id != -1)
                        {
                            UpdateEventBookmark(evtBookMark, _moduleInfo.moduleName, _recordType.id.ToString(), recordId);
                        }
                        else
                        {
                            UpdateEventBookmark(evtBookMark, _moduleInfo.moduleName, _recordType.name, recordId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Saves where the next regular sync should start for one record type. If no event moved
        /// the time past startDate, the whole range counts as done, and endDate cut to whole seconds,
        /// less one second, is stored. Example: range 09:00 to 12:00 with no events stores 11:59:59;
        /// if the last event was at 11:15, 11:15 is stored.
        /// </summary>
        public static void setRecordTime(Dictionary<string, DateTime> recentDataTime, DateTime lastRecordDateTime, DateTime startDate, DateTime endDate, string recordTypeName)
        {
            // Equality with startDate is the no-progress signal passed in by FetchAuditData.
            if (lastRecordDateTime != startDate)
            {
                recentDataTime[recordTypeName] = lastRecordDateTime;
            }
            else
            {
                // The regular pass adds one second back before reading. So an end of 12:00:00.400
                // stores 11:59:59, and the next window starts at 12:00:00. A stored event time
                // likewise resumes one second after that event.
                recentDataTime[recordTypeName] = endDate.AddTicks(-(endDate.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(-1);
            }
        }

        /// <summary>
        /// This function use to return Filter Xml based on TaskID, Provider, EventIDs and time range<br></br>
        /// <br></br>
        /// @params int taskId
        /// @params List string eventIds
        /// @params DateTime startDate, DateTime endDate
        /// </summary>
        public string GetFilter(int taskId, string path, string providerName, long? recordId, List<string> eventIds, DateTime startDate, DateTime endDate)
        {
            // Times are written in invariant culture to whole seconds with no zone suffix, so
            // fractions are dropped: 09:00:00.750 becomes '09:00:00'.
            string startDateTime = startDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            string endDateTime = endDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // Event ids are joined into an XPath or-list. For example, ids 4720 and 4722 give
            // 'EventID=4720 or EventID=4722'.
            if (eventIds != null)
            {
                string xpathQuery = "";
                for (int index = 0; index < eventIds.Count; index++)
                {
                    xpathQuery = xpathQuery + "EventID=" + eventIds[index];
                    if (index != eventIds.Count - 1)
                    {
                        xpathQuery += " or ";
                    }
                }
                // There are three forms, most specific first: provider plus task when a task id is
                // set, provider alone when only a name is given, and otherwise time and ids only.
                // -1 means no task id. The time range is inclusive at both ends and is written
                // with &gt; and &lt; because the query sits inside XML.
                if (taskId != -1)
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[Provider[@Name='{providerName}'] and Task={taskId} and ({xpathQuery}) and TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                              </QueryList>";
                }
                else if (providerName != null)
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[Provider[@Name='{providerName}'] and ({xpathQuery}) and TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                              </QueryList>";
                }
                else
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[({xpathQuery}) and TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                               </QueryList>";
                }

            }
            else
            {
                // These are the same three forms without the event-id clause. With the last form,
                // every event on the path within the window matches.
                if (taskId != -1)
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[Provider[@Name='{providerName}'] and Task={taskId} and TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                              </QueryList>";
                }
                else if (providerName != null)
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[Provider[@Name='{providerName}'] and TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                              </QueryList>";
                }
                else
                {
                    return $@"<QueryList>
                                <Query Id=""0"" Path=""{path}"">
                                    <Select Path=""{path}"">*[System[TimeCreated[@SystemTime&gt;='{startDateTime}' and @SystemTime&lt;='{endDateTime}']]]</Select>
                                </Query>
                               </QueryList>";
                }
            }


        }
        /// <summary>
        /// This function use to transform audit log to respective domain model classes<br></br>
        /// <br></br>
        /// @param string eventXml : Audit fetch EventXml<br></br>
        /// @param Class classType : Type of domain model class<br></br>
        /// @param List string ElementNames : Naming
        /// </summary>
        public XmlReader TransformEventRecord(string eventXml, Type classType, List<string> ElementNames = null)
        {
            try
            {
                // The output is one flat element named after the target class, with one child per
                // leaf value, so XmlSerializer can map the children to properties by name.
                XElement transformed_event_xml = new(classType.Name);
                XElement event_xml = XElement.Parse(eventXml);
                List<string> toBeModifiedElementNames = new List<string>();
                string elementName;
                int ElementIndex = 0;
                // Every descendant is visited, but only elements without child elements produce
                // output. Container elements add nothing of their own except their names as
                // prefixes for repeated names.
                foreach (XNode node in event_xml.DescendantNodes().ToList())
                {
                    if (node.GetType().ToString() == "System.Xml.Linq.XElement")
                    {
                        XElement x = (XElement)node;
                        if (!x.HasElements)
                        {
                            if (x.Name.LocalName == "Data")
                            {
                                // A Data element takes its name from its Name attribute. Without
                                // one, the next entry of ElementNames is used, so the list must
                                // follow the order of the unnamed Data elements. A null or
                                // too-short list throws, and the method returns null.
                                elementName = x.Attribute("Name")?.Value ?? "";
                                if (elementName == "")
                                {
                                    elementName = ElementNames[ElementIndex++];
                                }
                                // A name seen before gets its parent's name as a prefix. For
                                // example, a second Data leaf named X under EventData becomes
                                // 'EventData_X'.
                                if (toBeModifiedElementNames.Contains(elementName))
                                {
                                    elementName = x.Parent.Name.LocalName + "_" + elementName;
                                }
                                transformed_event_xml.Add(new XElement(elementName, x?.Value ?? ""));
                                toBeModifiedElementNames.Add(elementName);
                            }
                            else
                            {
                                // Other leaves use their local name, and each of their attributes
                                // becomes a child named element_attribute: a Provider leaf with a
                                // Name attribute yields 'Provider_Name'. Names built from
                                // attributes are not tracked for repeats.
                                elementName = x.Name.LocalName ?? "";
                                if (toBeModifiedElementNames.Contains(elementName))
                                {
                                    elementName = x.Parent.Name.LocalName + "_" + elementName;
                                }
                                transformed_event_xml.Add(new XElement(elementName, x.Value ?? ""));
                                toBeModifiedElementNames.Add(elementName);
                                foreach (var attribute in x.Attributes())
                                {
                                    transformed_event_xml.Add(new XElement(x.Name?.LocalName + "_" + attribute.Name?.LocalName, attribute.Value ?? ""));
                                }
                            }
                        }
                    }
                }
                XmlReaderSettings config = new XmlReaderSettings();
                // Character checking is turned off so the reader does not reject event values
                // containing characters that XML does not allow.
                config.CheckCharacters = false;
                XmlReader xmlReader = XmlReader.Create(new StringReader(transformed_event_xml.ToString()), config);
                return xmlReader;
            }
            catch (Exception ex)
            {
                // Any failure, including an element name that XML cannot hold, is logged together
                // with the raw event XML and returns null. FetchAuditData skips a null on its main
                // path.
                Log.Exception(ex);
                Log.Info(eventXml);
                return null;
            }
        }


        /// <summary>
        /// This function use to return recentlyfetchRecordID based on module name and TaskID<br></br>
        /// <br></br>
        /// @params string moduleName
        /// @params string taskId
        /// </summary>
        public long? GetEventRecordID(Dictionary<string, Dictionary<string, long?>> eventBookmarkCollection, string moduleName, string taskId)
        {
            // Returns the stored value, which may itself be null, or 0 when the module key or the
            // task key is absent.
            if (eventBookmarkCollection.ContainsKey(moduleName) && eventBookmarkCollection[moduleName].ContainsKey(taskId))
            {
                return eventBookmarkCollection[moduleName][taskId];
            }
            else
            {
                return 0;
            }
        }
        public static void UpdateEventBookmark(Dictionary<string, Dictionary<string, long?>> eventBookmark, string moduleName, string taskId, long? bookMark)
        {
            // Overwrites an existing entry or adds a new one, creating the module's inner map on
            // first use.
            if (eventBookmark.ContainsKey(moduleName) && eventBookmark[moduleName].ContainsKey(taskId))
            {
                eventBookmark[moduleName][taskId] = bookMark;
            }
            else
            {
                if (!eventBookmark.ContainsKey(moduleName))
                {
                    eventBookmark.Add(moduleName, new Dictionary<string, long?> { { taskId, bookMark } });
                }
                else
                {
                    eventBookmark[moduleName].Add(taskId, bookMark);
                }
            }
        }

        /// <summary>
        /// This function use to return EventLogSession based on MachineName,UserName and Password
        /// </summary> 
        public static EventLogSession GetSession(string MachineName, string DomainName, string UserName, SecureString Password)
        {
            EventLogSession session;

            // Without an account name, the session is opened to the machine under the process's
            // own credentials. Otherwise it logs on with the domain, account and password using
            // default authentication. The domain passed in by this class is the domain's
            // distinguished name.
            if (UserName == null)
            {
                session = new(MachineName);
            }
            else
            {
                session = new(MachineName, DomainName, UserName, Password, SessionAuthentication.Default);
            }
            return session;
        }
      
        /// <summary>
        /// This function use to update collection progress
        /// </summary>
        public static void UpdateCollectionProgress(ActiveDirectoryActivityClient ActivityClient)
        {
            // Maps this client's error state onto the shared progress: no message means success,
            // and otherwise the progress is marked failed with the message.
            if (string.IsNullOrWhiteSpace(ActivityClient.ErrorMessage))
            {
                ActivityClient._auditCollectionProgress.Success();
            }
            else
            {
                ActivityClient._auditCollectionProgress.Failure(ActivityClient.ErrorMessage, false);
            }
        }


    }
}
