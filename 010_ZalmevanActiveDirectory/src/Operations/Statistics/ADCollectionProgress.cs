/*
 * Tracks one Active Directory collection run for the periodic task framework. The constructor
 * takes the current TaskContext's task info, registers one ActiveDirectory module covering eight
 * record types, and starts the task. Success or Failure later finishes that task, reporting
 * totalCount as its result count. Each ModuleInfo keeps a reference to its parent, so Started and
 * Finished can stamp their own times and status and also push a progress text into the parent.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Newtonsoft.Json;

namespace Zalmevan.ActiveDirectory.Operations.Statistics
{
    public class ADCollectionProgress
    {
        public TaskInfo adSyncInfo;

        [JsonIgnore]
        private string progressText;

        public List<ModuleInfo> info;

        public int id;

        public int totalCount;

        public bool isInitialSync;

        /// <summary>
        /// Any exception, including one from TaskContext.GetCurrent or Start, is only logged. The
        /// object can then come back with adSyncInfo or info unset, and a later Success or Failure
        /// call would hit a null adSyncInfo.
        /// </summary>
        public ADCollectionProgress(int id)
        {
            try
            {
                adSyncInfo = TaskContext.GetCurrent();
                this.id = id;
                info = new List<ModuleInfo>();
                info.Add(new ModuleInfo(this, "ActiveDirectory", new List<ADCollectionType> { ADCollectionType.organizationalUnit, ADCollectionType.user, ADCollectionType.computer, ADCollectionType.group, ADCollectionType.msfve_recoveryinformation , ADCollectionType.contact,ADCollectionType.printQueue,ADCollectionType.trustedDomain}));

                adSyncInfo.Start();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
        }

        public void UpdateProgress(string progress)
        {
            progressText = progress;
        }

        public void Success()
        {
            // totalCount is reported as it stands, and nothing in this class assigns it, so
            // callers must set it before finishing.
            adSyncInfo.Finish(new TaskResult(true, totalCount, null));
        }

        public void Failure(string errorMessage, bool updateServiceAccountRequired = false)
        {
            adSyncInfo.Finish(new TaskResult(false, totalCount, errorMessage));
        }

        public class ModuleInfo
        {
            [JsonIgnore]
            private ADCollectionProgress parent;

            [JsonIgnore]
            public List<ADCollectionType> recordTypes;

            public string moduleName;

            public int count;

            public DateTime startTime;

            public DateTime finishTime;

            public int duration;

            public int status;

            public ModuleInfo(ADCollectionProgress parent, string moduleName, List<ADCollectionType> auditLogRecordTypes)
            {
                this.parent = parent;
                this.moduleName = moduleName;
                this.recordTypes = auditLogRecordTypes;
            }

            public void Started()
            {
                status = 1; // Running;
                startTime = DateTime.UtcNow;
                parent.UpdateProgress($"Fetching AD collcetion for {moduleName}");
            }

            public void Finished()
            {
                status = 2; // Finished;
                finishTime = DateTime.UtcNow;
                // Truncates to whole minutes, so a run from 10:00:00 to 10:02:59 gives 2. Started
                // must run first, or startTime is still DateTime.MinValue.
                duration = (int)(finishTime - startTime).TotalMinutes;
                parent.UpdateProgress($"Initializing {moduleName} Collection");
            }
        }
    }
}
