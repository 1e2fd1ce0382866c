/*
 * Base class for tasks that can survive interruption by persisting their progress as a
 * ResumableTasksInfo record. A subclass supplies its state as a string and says how to resume from
 * it. MarkInitialization inserts a fresh record, or InitializeInterrupted attaches an existing
 * one. One of these must run before Checkpoint, MarkInterruption or MarkCompletion, since all of
 * them use that record. On completion the record is deleted unless it was put on hold.
 */
using System;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;


namespace Zalmevan.ProductCore.Essentials.ResilienceTaskManagement
{
    public abstract class ResilienceTask
    {
        private ResumableTasksInfo resilienceTaskInfo;

        public abstract string GetTaskState();

        public abstract void Resume(string taskState);

        public void MarkInitialization()
        {
            resilienceTaskInfo = new ResumableTasksInfo(this.GetType());
            // The captured context is later restored by ResilienceTaskManager.Resume when the task
            // is restarted.
            resilienceTaskInfo.delegationContext = DelegationContext.GetCurrentContext();
            DBService.Insert(resilienceTaskInfo);
        }

        public void InitializeInterrupted(ResumableTasksInfo resilienceTaskInfo)
        {
            this.resilienceTaskInfo = resilienceTaskInfo;
        }

        public void Checkpoint()
        {
            string state = GetTaskState();

            resilienceTaskInfo.state = state;
            resilienceTaskInfo.lastCheckPointTime = DateTime.UtcNow;
            resilienceTaskInfo.checkPointCount += 1;

            DBService.Update(resilienceTaskInfo);
        }

        public void MarkInterruption()
        {
            resilienceTaskInfo.onHold = true;
            DBService.Update(resilienceTaskInfo);
        }

        public void MarkCompletion()
        {
            //This conditional check is added because for DataMigrationTask, MarkInterruption will be called from DataMigrationTask and MarkCompletion will be called from ResilienceTask
            if(!resilienceTaskInfo.onHold)
                DBService.Delete(resilienceTaskInfo);
        }
    }
}
