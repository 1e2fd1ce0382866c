/*
 * Tracks audit collection progress for one parent sync task, keeping one instance per parent task
 * id in a static dictionary. Creating an instance builds a ModuleInfo for each computer in that
 * scope whose sync is marked in process, pushes a first progress update and starts the parent
 * TaskInfo. Each ModuleInfo reports back through its parent, changing its status or count and
 * pushing the module list and totals to clients. RemoveInstance drops the cached instance, so the
 * next GetInstance builds and starts a fresh one.
 */
using System.Collections.Concurrent;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Statistics
{
    public class ActiveDirectoryAuditCollectionProgress
    {
        static ConcurrentDictionary<int, ActiveDirectoryAuditCollectionProgress> auditCollectionProgressInstances = new ConcurrentDictionary<int, ActiveDirectoryAuditCollectionProgress>();

        private TaskInfo syncInfo;
        /// <summary>
        /// Holds the parent task id passed to the constructor.
        /// </summary>
        public int domainId { get; private set; }
        public List<ModuleInfo> info;

        string progressText;

        /// <summary>
        /// Sent to clients as totalEvents, used as the result count when the task finishes, and
        /// tested for tracker milestones; the shown code never changes it.
        /// </summary>
        public int totalCount;

        public bool isInitialSync;

        public List<int> relatedSyncInfos;

        /// <summary>
        /// Any exception is logged and swallowed, so GetInstance still caches the instance even if
        /// the module list or task start did not complete.
        /// </summary>
        private ActiveDirectoryAuditCollectionProgress(int parentTaskId)
        {
            try
            {
                this.domainId = parentTaskId;
                syncInfo = TaskInfo.Get<ActiveDirectoryAuditSyncJob>(parentTaskId);
                info = new List<ModuleInfo>();
                relatedSyncInfos = new List<int>();

                var adComputers = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.And(Restrictions.Eq("ScopeId", parentTaskId), Restrictions.Eq("IsPreviousSyncSuccess", (int)ADComputersEntity.SyncStatus.IN_PROCESS))).List<ADComputersEntity>();

                foreach (var adComputer in adComputers)
                {
                    // Each module's task is looked up under the negated machine id, so machine 42
                    // uses task id -42. Every module covers the Security and System record types,
                    // and a missing sheet of either name makes the indexer throw.
                    info.Add(new ModuleInfo(this, adComputer.DnsHostName, ((List<ActiveDirectoryAuditLogRecordType>)ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload["Security"]).Concat((List<ActiveDirectoryAuditLogRecordType>)ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload["System"]).ToList(), TaskInfo.Get<ActiveDirectoryAuditSyncJob>(adComputer.MachineId * -1)));
                }

                // Modules are still at status 0 here, so this first push sends an empty module
                // list.
                PushProgressToBrowser();

                syncInfo.PrepareNew(0L, nameof(ActiveDirectoryAuditSyncJob));

                syncInfo.Start();

                Log.Info("SyncInfo: " + syncInfo.ToJsonString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
        }

        public static ActiveDirectoryAuditCollectionProgress GetInstance(int parentTaskId)
        {
            return auditCollectionProgressInstances.GetOrAdd(parentTaskId, id => new ActiveDirectoryAuditCollectionProgress(id));
        }

        /// <summary>
        /// Looks in the instance for the computer's scope, creating that instance if needed, for
        /// the module whose task id is the negated MachineId. If none matches, it adds a new
        /// module, for example for a computer that joined the scope later or whose module was
        /// removed after finishing.
        /// </summary>
        public static ModuleInfo GetModuleInfo(ADComputersEntity adComputersEntity)
        {
            var instance = GetInstance(adComputersEntity.ScopeId);

            var moduleInfosCount = instance.info.Where(x => x.syncInfo.taskId == adComputersEntity.MachineId * -1).Count();

            ModuleInfo moduleInfo;

            if (moduleInfosCount > 0)
            {
                moduleInfo = instance.info.Where(x => x.syncInfo.taskId == adComputersEntity.MachineId * -1).First();
            }
            else
            {
                moduleInfo = new ModuleInfo(instance, adComputersEntity.DnsHostName, ((List<ActiveDirectoryAuditLogRecordType>)ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload["Security"]).Concat((List<ActiveDirectoryAuditLogRecordType>)ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload["System"]).ToList(), TaskInfo.Get<ActiveDirectoryAuditSyncJob>(adComputersEntity.MachineId * -1));

                instance.info.Add(moduleInfo);
            }

            return moduleInfo;
        }

        /// <summary>
        /// Only drops the cached instance; it does not finish its task.
        /// </summary>
        public static void RemoveInstance(int parentTaskId)
        {
            auditCollectionProgressInstances.TryRemove(parentTaskId, out ActiveDirectoryAuditCollectionProgress ADAuditCollectionProgress);
        }

        private void PushProgressToBrowser()
        {
            var taskProgress = new TaskProgress(GetProgressData());
            syncInfo.UpdateClients(progressText, taskProgress);
        }

        /// <summary>
        /// Finished (status 2) modules are removed from the list for good; never-started (status 0)
        /// modules stay in the list but are not sent, so only running modules are sent.
        /// </summary>
        private object GetProgressData()
        {
            // Because removal shrinks info itself, a later GetModuleInfo for a finished machine
            // adds a new module starting from count 0.
            info.RemoveAll(new Predicate<ModuleInfo>(tempInfo => tempInfo.status == 2));
            var runningModules = info.Where(tempInfo => tempInfo.status != 0).ToList();
            return new Dictionary<string, object> { { "modules", runningModules }, { "totalEvents", totalCount }, { "progressText", progressText } };
        }

        public void UpdateProgress(string progress)
        {
            progressText = progress;

            PushProgressToBrowser();

        }

        /// <summary>
        /// Success and Failure both end the parent TaskInfo with totalCount as the result count.
        /// </summary>
        public void Success()
        {
            syncInfo.Finish(new TaskResult(true, totalCount));
        }

        public void Failure(string errorMessage, bool updateServiceAccountRequired = false)
        {
            syncInfo.Finish(new TaskResult(false, totalCount));
        }
        public TaskInfo GetSyncInfo()
        {
            return syncInfo;
        }

        /// <summary>
        /// Per-computer progress; status is 0 before Started, 1 while running and 2 after Finished,
        /// and the next push after Finished removes the module from the parent's list.
        /// </summary>
        public class ModuleInfo
        {
            ActiveDirectoryAuditCollectionProgress parent;
            public List<ActiveDirectoryAuditLogRecordType> recordTypes;

            public string moduleName;

            public int count;

            public DateTime startTime;
            public DateTime finishTime;
            public int duration;

            public int status;

            public TaskInfo syncInfo;

            public ModuleInfo(ActiveDirectoryAuditCollectionProgress parent, string moduleName, List<ActiveDirectoryAuditLogRecordType> auditLogRecordTypes, TaskInfo taskInfo)
            {
                this.parent = parent;
                this.moduleName = moduleName;
                recordTypes = auditLogRecordTypes;
                syncInfo = taskInfo;
            }

            public void Started()
            {
                status = 1;
                startTime = DateTime.UtcNow;

                parent.UpdateProgress("Fetching Audit Events");
            }

            public void Finished()
            {
                status = 2;


                finishTime = DateTime.UtcNow;

                // Whole minutes, truncated: a run of 90 seconds gives 1.
                duration = (int)(finishTime - startTime).TotalMinutes;

                parent.PushProgressToBrowser();
            }

            public void ReceivedEvent(ActiveDirectoryAuditRecord auditRecord)
            {
                count++;
                // Pushes on every 100th event of this module, such as the 100th and 200th, so
                // clients get one update per 100 events.
                if (count % 100 == 0)
                {
                    parent.PushProgressToBrowser();
                }

                // The milestone test uses the parent's totalCount, not this module's count, and
                // runs only during an initial sync.
                if (parent.isInitialSync && (parent.totalCount.EqualsAnyOf(1, 1000, 3000, 5000) || parent.totalCount % 10000 == 0))
                {
                    Tracker.UpdateAppEvent("AuditSync-Progress", moduleName, (int)parent.totalCount);
                }
            }
        }

        /// <summary>
        /// Returns a new list of every loaded workload name; machineId does not affect the result.
        /// </summary>
        public static List<string> GetAuditWorkLoads(int machineId = 0)
        {
            return ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload.Keys.ToList();
        }

        /// <summary>
        /// A known workload name returns the cache's own list, so changes to it alter the cache. A
        /// null or unknown name returns a new list joining all workloads in dictionary order.
        /// </summary>
        public static List<ActiveDirectoryAuditLogRecordType> GetAuditLogRecordTypesListByWorkLoad(int machineId, string workLoadName = null)
        {
            var workloads = ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload;

            if (workLoadName != null && workloads.ContainsKey(workLoadName))
            {
                return workloads[workLoadName];
            }
            else
            {
                var auditLogRecordTypes = new List<ActiveDirectoryAuditLogRecordType>();

                foreach (var workload in workloads)
                {
                    auditLogRecordTypes = auditLogRecordTypes.Concat(workload.Value).ToList();
                }

                return auditLogRecordTypes;
            }
        }
    }
}
