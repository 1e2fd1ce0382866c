/*
 * Tracks the progress of one audit-log collection run per tenant, reports it to connected clients,
 * and holds the map from audit workloads to record types. A static dictionary keeps one instance
 * per tenant id. The private constructor binds the instance to the current task context, starts
 * that task if needed and pushes a first snapshot. Each ModuleInfo calls back into its parent to
 * update counters and push a snapshot of the modules, the total events and the progress text.
 * Success or Failure finishes the task and, on an initial sync, posts metrics and writes an init
 * file. InitializeAuditWorkLoadsAndRecordTypes must run before the static lookups, because until
 * then the map is null.
 */
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Office365Microservices;
using System;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Extensions;
using System.Threading.Tasks;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class AuditCollectionProgress
    {
        /// <summary>
        /// Task context captured once at construction; every status change, client update and
        /// finish goes through it.
        /// </summary>
        private TaskInfo syncInfo;
        private string progressText;
        /// <summary>
        /// Serialized as "modules" in every snapshot. This class never adds to it itself, so a
        /// ModuleInfo reaches clients only once a caller puts it in this list.
        /// </summary>
        public List<ModuleInfo> info;
        public int tenantId;
        /// <summary>
        /// Incremented by every ModuleInfo.ReceivedEvent across all modules. It is reported as
        /// totalEvents and becomes the count in the final TaskResult.
        /// </summary>
        public int totalCount;
        public bool isInitialSync;
        public bool isBackgroundSync;
        public TaskInfo TaskInfo { get { return syncInfo; } }

        /// <summary>
        /// Workload name mapped to its record types. It stays null until
        /// InitializeAuditWorkLoadsAndRecordTypes has run.
        /// </summary>
        private static Dictionary<string, List<AuditLogRecordType>> AuditWorkLoadsWithRecordTypes;
        /// <summary>
        /// Instances stay here until RemoveAuditCollectionProgress is called for their tenant.
        /// </summary>
        private static readonly Dictionary<int, AuditCollectionProgress> auditCollectionProgressForTenant = new Dictionary<int, AuditCollectionProgress>();

        /// <summary>
        /// Creates the instance only on the first request for a tenant. The constructor's side
        /// effects (starting the task, pushing the first progress) therefore happen once per tenant
        /// until it is removed.
        /// </summary>
        public static AuditCollectionProgress GetAuditCollectionProgress(int tenantId)
        {
            if (!auditCollectionProgressForTenant.ContainsKey(tenantId))
            {
                auditCollectionProgressForTenant[tenantId] = new AuditCollectionProgress(tenantId);
            }

            return auditCollectionProgressForTenant[tenantId];
        }

        /// <summary>
        /// Removing a tenant that has no entry only logs an error. The next Get builds a fresh
        /// instance bound to whatever task context is current then.
        /// </summary>
        public static void RemoveAuditCollectionProgress(int tenantId)
        {
            if (auditCollectionProgressForTenant.ContainsKey(tenantId))
                auditCollectionProgressForTenant.Remove(tenantId);
            else
                Log.Error($"T:{tenantId} Error while removing the auditcollection progress.");
        }

        public int totalRequest = 0;
        /// <summary>
        /// Stays true when the maxAuditDataCollectionTaskCount key is absent. A configured value of
        /// 1 gives false, and then each module's start and finish rewrites progressText.
        /// </summary>
        public bool usedMultiThreading = true;

        private AuditCollectionProgress(int tenantId)
        {
            // Any exception is logged and swallowed, so the caller can receive a partly set-up
            // instance; for example, syncInfo stays null if GetCurrent throws.
            try
            {
                syncInfo = TaskContext.GetCurrent();
                this.tenantId = tenantId;
                // Copied from the task's first-execution flag. It gates the status post and every
                // Tracker event below.
                this.isInitialSync = syncInfo.isFirstExecution;
                info = new List<ModuleInfo>();
                isBackgroundSync = false;
                // The task is started only when its runStatus is not already Running.
                if (syncInfo.runStatus != (int)TaskStatus.Running)
                    syncInfo.Start();
                progressText = "Connecting to Microsoft 365...";
                UpdateStatus(TaskStatus.Running);
                PushProgressToBrowser();
                if (AppConfig.HasConfig("maxAuditDataCollectionTaskCount"))
                {
                    usedMultiThreading = AppConfig.ReadConfig<int>("maxAuditDataCollectionTaskCount") > 1;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
        }

        /// <summary>
        /// Wraps the current snapshot in a TaskProgress and sends it together with the current
        /// progressText.
        /// </summary>
        private void PushProgressToBrowser()
        {
            var progress = new TaskProgress(GetProgressData());
            syncInfo.UpdateClients(progressText, progress);
        }

        private object GetProgressData()
        {
            // The module list is put in by reference, so each push reflects the modules' current
            // counters.
            return new Dictionary<string, object>()
            {
                { "modules", info },
                { "totalEvents", totalCount },
                { "progressText", this.progressText }
            };
        }

        public void UpdateProgress(string progress)
        {
            progressText = progress;
            PushProgressToBrowser();
        }

        public void UpdateStatus(TaskStatus taskStatus)
        {
            syncInfo.UpdateStatus(taskStatus);
        }

        public void Success()
        {
            Log.Enabled($"Posting Success.. isInitialSync:{isInitialSync}");
            syncInfo.Finish(new TaskResult(true, totalCount));

            // Posts only on an initial sync where either the stored status has no events or this
            // run collected some. For example, stored 500 with totalCount 0 posts nothing, while
            // stored 0 with totalCount 0 posts.
            if (isInitialSync && (AuditStatusInfo.GetAuditStatus(tenantId).totalEvents == 0 || totalCount != 0))
                SendStatusMail("Success");
        }

        public void Failure(string errorMessage, bool updateServiceAccountRequired = false)
        {
            Log.Enabled($"Posting Failure.. {isInitialSync}");
            // Unlike Success, a failure on an initial sync always posts, whatever the counts.
            syncInfo.Finish(new TaskResult(false, totalCount));
            if (isInitialSync)
                SendStatusMail("Failure");
        }

        /// <summary>
        /// Sends metrics to the installation log endpoint, then writes the result into the tenant's
        /// initCollection-audit.info file and logs it.
        /// </summary>
        private void SendStatusMail(string result)
        {
            // The post runs on a background task and is not awaited. Its errors never reach this
            // method, and its snapshot is serialized separately from finalInitialResult.
            Task.Run(() =>
            {
                HttpUtil.Post(WebSiteLink.installationLogUrl + "postMetrics", null, null,
                    new Dictionary<string, string>() { { "id", Tracker.installationId }, { "statType", "auditSyncStat - " + result }, { "metrics", GetProgressData().ToJsonString() } },
                    "application/json; utf-8");
            });
            string finalInitialResult = $"Result:{result} \nMetrics: {GetProgressData().ToJsonString()}";

            Plugin.Office365.CreateInitFile($"{tenantId}\\initCollection-audit.info", finalInitialResult);
            Log.Info($"InitCollection-Audit:\n{finalInitialResult}");
        }

        public static void InitializeAuditWorkLoadsAndRecordTypes()
        {
            try
            {
                // When reading the config file yields null, the built-in map below is used.
                AuditWorkLoadsWithRecordTypes = Plugin.Office365.ReadConfigFile<Dictionary<string, List<AuditLogRecordType>>>("AuditWorkLoadsAndRecordTypes.json");
                if (AuditWorkLoadsWithRecordTypes == null)
                {
                    // Built-in defaults: seven workloads, each mapped to its record types.
                    AuditWorkLoadsWithRecordTypes = new Dictionary<string, List<AuditLogRecordType>>
                    {
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.AzureActiveDirectory), new List<AuditLogRecordType>() {
                            AuditLogRecordType.AzureActiveDirectory,
                            AuditLogRecordType.AzureActiveDirectoryStsLogon
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.SharePoint), new List<AuditLogRecordType>() {
                            AuditLogRecordType.SharePoint,
                            AuditLogRecordType.SharePointFileOperation,
                            AuditLogRecordType.SharePointSharingOperation,
                            AuditLogRecordType.ComplianceDLPSharePoint,
                            AuditLogRecordType.OneDrive
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.MicrosoftTeams), new List<AuditLogRecordType>() {
                            AuditLogRecordType.MicrosoftTeams,
                            AuditLogRecordType.MicrosoftTeamsAdmin
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.MicrosoftStream), new List<AuditLogRecordType>() {
                            AuditLogRecordType.MicrosoftStream
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.PowerBI), new List<AuditLogRecordType>() {
                            AuditLogRecordType.PowerBIAudit
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.SecurityComplianceCenter), new List<AuditLogRecordType>() {
                            AuditLogRecordType.SecurityComplianceCenterEOPCmdlet,
                            AuditLogRecordType.SecurityComplianceAlerts
                            } },
                        { GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(AuditLogWorkloadType.Exchange), new List<AuditLogRecordType>() {
                            AuditLogRecordType.ExchangeAdmin,
                            AuditLogRecordType.ExchangeItem,
                            AuditLogRecordType.ExchangeItemGroup,
                            AuditLogRecordType.ComplianceDLPExchange,
                            AuditLogRecordType.ExchangeAggregatedOperation
                            } },
                        }; 
                }

            }
            catch (Exception e)
            {
                // On an exception the map keeps its previous value, which is null if this is the
                // first call.
                Log.Error("Error while loading the audit workloads and record types.");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the workload names left after filtering the map by the microservices enabled for
        /// the tenant.
        /// </summary>
        public static List<string> GetAuditWorkLoads(int tenantId = 0)
        {
            var workLoadsWithRecordTypes = Office365DelegatedFeaturesLookup.GetAuditWorkLoadTypeForEnabledMicroservice(tenantId, AuditWorkLoadsWithRecordTypes);
            return workLoadsWithRecordTypes.Keys.ToList();
        }

        /// <summary>
        /// Returns the named workload's list when the filtered map contains it. A null or unknown
        /// name instead returns every filtered workload's record types combined.
        /// </summary>
        public static List<AuditLogRecordType> GetAuditLogRecordTypesListByWorkLoad(int tenantId, string workLoadName = null)
        {
            var workLoadsWithRecordTypes = Office365DelegatedFeaturesLookup.GetAuditWorkLoadTypeForEnabledMicroservice(tenantId, AuditWorkLoadsWithRecordTypes);
            if (workLoadName != null && workLoadsWithRecordTypes.ContainsKey(workLoadName))
            {
                return workLoadsWithRecordTypes[workLoadName];
            }
            else
            {
                var recordTypeList = new List<AuditLogRecordType>();
                foreach (var record in workLoadsWithRecordTypes)
                {
                    // Each pass builds a new list, so the result follows the dictionary's
                    // enumeration order and keeps any duplicates.
                    recordTypeList = recordTypeList.Concat(record.Value).ToList();
                }
                return recordTypeList;
            }
        }

        /// <summary>
        /// Searches the unfiltered map, and the first workload that contains the type wins. With
        /// the default map, SharePointFileOperation resolves to the SharePoint workload name; a
        /// type found in no workload gives null.
        /// </summary>
        public static string GetWorkLoadByAuditLogRecordType(AuditLogRecordType recordType)
        {
            foreach (KeyValuePair<string, List<AuditLogRecordType>> kv in AuditWorkLoadsWithRecordTypes)
            {
                if (kv.Value.Contains(recordType))
                {
                    return kv.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Holds one module's collection state, which is serialized inside the parent's snapshot;
        /// its methods push changes through the parent.
        /// </summary>
        public class ModuleInfo
        {
            private AuditCollectionProgress parent;
            public List<AuditLogRecordType> recordTypes;
            public string moduleName;
            public int count;
            public DateTime startTime;
            public DateTime finishTime;
            public int duration;
            /// <summary>
            /// 0 until Started, 1 while running, 2 after Finished.
            /// </summary>
            public int status;
            public DateTime collectedUpto;

            public ModuleInfo(AuditCollectionProgress parent, string moduleName, List<AuditLogRecordType> auditLogRecordTypes)
            {
                this.parent = parent;
                this.moduleName = moduleName;
                this.recordTypes = auditLogRecordTypes;
            }

            public void Started()
            {
                status = 1;
                startTime = DateTime.UtcNow;

                // With a single collector the progress text names this module. With several, only
                // a snapshot is pushed, leaving progressText unchanged.
                if (!parent.usedMultiThreading)
                    parent.UpdateProgress($"Fetching audit events for {moduleName}");
                else
                    parent.PushProgressToBrowser();
            }

            public void Finished()
            {
                status = 2;
                finishTime = DateTime.UtcNow;
                // Truncated to whole minutes, so a 90-second run gives 1. It relies on Started
                // having set startTime.
                duration = (int)(finishTime - startTime).TotalMinutes;


                if (!parent.usedMultiThreading)
                    parent.UpdateProgress($"Finished {moduleName} Audit Data Collection");
                else
                    parent.PushProgressToBrowser();

                // The per-module count is sent to Tracker only on an initial sync.
                if (parent.isInitialSync)
                {
                    Tracker.UpdateAppEvent("AuditSync-Progress-Module", moduleName, this.count);
                }
            }

            public void ReceivedEvent(AuditRecord auditRecord)
            {
                count++;
                parent.totalCount++;
                // Pushes every 100th event of this module, not every event, so clients see counts
                // in steps of 100.
                if (count % 100 == 0)
                {
                    parent.PushProgressToBrowser();
                }

                if (parent.isInitialSync)
                {
                    // Milestones are totals of 1, 1000, 3000 and 5000 and every multiple of 10000.
                    // For example, 20000 reports and 7000 does not, and the event is tagged with
                    // whichever module reached the milestone.
                    if (parent.totalCount.EqualsAnyOf(1, 1000, 3000, 5000) || parent.totalCount % 10000 == 0)
                    {
                        Tracker.UpdateAppEvent("AuditSync-Progress", moduleName, parent.totalCount);
                    }
                }
            }

            /// <summary>
            /// Unlike event counting, this pushes a snapshot on every call.
            /// </summary>
            public void UpdateCollectedUptoTime(DateTime collectedUpto)
            {
                this.collectedUpto = collectedUpto;
                parent.PushProgressToBrowser();
            }
        }
    }
}
