/*
 * Records one audit row per entity processed by a sync run. Add stamps the end time with
 * DateTime.UtcNow, and the private constructor fills base audit fields via Prepare, then the sync
 * id, start and end times, elapsed seconds and, when a task is current, its id and execution id.
 * The mapping adds these six columns to the base audit mapping.
 */
using System;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Entity.Sync
{
    public class SyncQueueEntityAudit : EntityAudit
    {
        protected internal virtual Guid SyncId { get; set; }

        protected internal virtual string TaskInfoId { get; set; }

        protected internal virtual int TaskDetailExecutionId { get; set; }

        protected internal virtual DateTime StartTime { get; set; }

        protected internal virtual DateTime EndTime { get; set; }

        protected internal virtual double TimeTaken { get; set; }

        public SyncQueueEntityAudit() { }

        SyncQueueEntityAudit(ISyncQueueEntity syncQueueEntity, Guid syncId, DateTime syncStartTime, DateTime syncEndTime)
        {
            this.Prepare(syncQueueEntity);

            SyncId = syncId;
            StartTime = syncStartTime;
            EndTime = syncEndTime;
            // Example: start 10:00:00.000 and end 10:00:02.500 give TimeTaken 2.5.
            TimeTaken = (EndTime - StartTime).TotalSeconds;
            TaskInfo taskInfo = TaskContext.GetCurrent();
            // Without a current task TaskInfoId stays null and TaskDetailExecutionId stays 0; a
            // task without taskDetail leaves only the execution id at 0.
            if (taskInfo != null)
            {
                TaskInfoId = taskInfo.id;
                if (taskInfo.taskDetail != null)
                    TaskDetailExecutionId = taskInfo.taskDetail.executionId;
            }
        }

        public static void Add<T> (T syncQueueEntity, Guid syncId, DateTime syncStartTime) where T : ISyncQueueEntity
        {
            // Construction and insert failures are logged, not rethrown, so a failed audit does
            // not propagate to the caller.
            try
            {
                DBService.Insert(new SyncQueueEntityAudit(syncQueueEntity, syncId, syncStartTime, DateTime.UtcNow));
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    public class SyncQueueEntityAuditMap : EntityAuditMapping<SyncQueueEntityAudit> 
    {
        public SyncQueueEntityAuditMap():base(true)
        {
            Property(x => x.SyncId);
            Property(x => x.TaskInfoId);
            Property(x => x.TaskDetailExecutionId);
            Property(x => x.StartTime);
            Property(x => x.EndTime);
            Property(x => x.TimeTaken);
        }
    }
}
