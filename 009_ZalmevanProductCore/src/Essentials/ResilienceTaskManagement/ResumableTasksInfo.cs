/*
 * Persisted record of a resilience task: where to find its type, its last saved state, its
 * checkpoint and retry counters, its hold flag, and the delegation and task context it ran under.
 */
using System;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.ProductCore.Essentials.ResilienceTaskManagement
{
    public class ResumableTasksInfo 
    {
        public virtual int stateId
        {
            get;
            set;
        }
        public virtual string state {get;set;}
        public virtual string type{ get; set;}
        public virtual string assembly{ get; set; }
        public virtual DateTime addedTime{ get; set; }
        public virtual DateTime lastCheckPointTime{get; set;}
        public virtual int checkPointCount { get; set; }
        public virtual DateTime lastRetryTime{get; set;}
        public virtual int retryCount{get; set;}
        public virtual bool onHold{ get; set; }
        public virtual bool isAutoResume{ get; set; }
        public virtual DelegationContext delegationContext{ get; set; }
        public virtual int taskId { get; set; }

        public virtual string taskType { get; set; }

        public virtual TaskInfo taskInfo { get; set; }

        public ResumableTasksInfo()
        {
        }

        /// <summary>
        /// Stores the type's full name and its assembly's full name, which
        /// ResilienceTaskManager.Resume matches against loaded assemblies to rebuild the task. The
        /// task fields come from the current TaskContext, so this constructor must be called while
        /// one is set. DateTime.MinValue marks that no checkpoint or retry has happened yet.
        /// </summary>
        public ResumableTasksInfo(Type type)
        {
            this.type = type.FullName;
            this.assembly = type.Assembly.FullName;
            this.addedTime = DateTime.UtcNow;
            this.lastCheckPointTime = DateTime.MinValue;
            this.lastRetryTime = DateTime.MinValue;
            taskInfo = Essentials.PeriodicTaskManagement.TaskContext.GetCurrent();
            taskType = taskInfo.taskType;
            taskId = taskInfo.taskId;
        }
    }

}
