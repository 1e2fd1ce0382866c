/*
 * Coordinates the end of a change-tracking sync for the current task. completedSyncJobs keeps one
 * ChangeTrackSyncInfo per task id. A task is finalized only once both flags are true: syncStatus,
 * set by a non-normal call, and checkAndDump, set by a normal-sync call once no check-and-dump
 * work is pending. Finalizing triggers callbacks, stats and old-data cleanup once, then removes
 * the entry. toBeProcessByCheckAndDump counts outstanding check-and-dump work per key under a
 * lock.
 */
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation.UpdateStatsInfo;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.ChangeTrackObject;
using Zalmevan.Common.Extensions;
using Microsoft.Extensions.Logging;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService
{
    public class ChangeTrackPostCollection
    {
        public static ConcurrentDictionary<string, ChangeTrackSyncInfo> completedSyncJobs = new();
        public static ConcurrentDictionary<string, ReportHistoryManager> reportHistory = new();
        /// <summary>
        /// Does nothing without a current task, or on a normal-sync call during the task's first
        /// execution.
        /// </summary>
        public static void UpdatePostCollection(bool isNormalSync = false, AuditDataModule auditDataModule = AuditDataModule.M365)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo == null || (isNormalSync && taskInfo.isFirstExecution))
                return;

            // On a first or full sync, a non-normal call flushes the initial-sync stats, computes
            // final stats, updates initial data and drops ChangeTrackKey from the task data. A
            // first execution stops after that.
            if ((taskInfo.isFirstExecution || taskInfo.isFullSync) && !isNormalSync)
            {
                Aggregation.InitialSyncStatsController.ClearQueue(taskInfo.id);
                Aggregation.InitialSyncStats.InsertAndClearCache(taskInfo.id);
                Aggregation.StatsComputationFinal.ComputeForSyncJob(taskInfo.taskId, taskInfo.taskType, true);
                ChangeTrackInitialDataUpdater.UpdateForScopeId(taskInfo.taskId, taskInfo.taskType, taskInfo.taskData, false);
                if(taskInfo.taskData.ContainsKey(ChangeTrackPersistent.ChangeTrackKey))
                    taskInfo.taskData.Remove(ChangeTrackPersistent.ChangeTrackKey);
                if (taskInfo.isFirstExecution)
                    return;
            }
            if (!taskInfo.isFirstExecution || isNormalSync)
            {
                if (!isNormalSync)
                {
                    // With no change-track work executed and no existing entry, there is nothing
                    // to finalize.
                    if (!ChangeTrackPuRule.ExecuteChangeTrackForPersistent(true) && !completedSyncJobs.ContainsKey(taskInfo.id))
                        return;

                    if (completedSyncJobs.NotContainsKey(taskInfo.id))
                        ChangeTrackSyncInfo.AddSyncInfo(taskInfo.id);

                    // Safe to index here because AddSyncInfo has just ensured the entry exists.
                    completedSyncJobs[taskInfo.id].syncStatus = true;

                    if (PuRulesCache.changeTrackData.ContainsKey(taskInfo.id))
                        ChangeTrackPuRule.CheckAndDump(true);
                }
                else
                {
                    // checkAndDump is set only when PU rule processing is done, no history data is
                    // pending for the task, and CheckForCheckAndDump reports no outstanding count.
                    if (PuRulesCache.CheckPuRuleProcessStatus(taskInfo.id, true, true) && ChangeTrackPuRule.changeTrackHistoryData.NotContainsKey(taskInfo.id))
                    {
                        if (completedSyncJobs.ContainsKey(taskInfo.id) && CheckForCheckAndDump(taskInfo.id))
                            completedSyncJobs[taskInfo.id].checkAndDump = true;
                    }
                }

                if (completedSyncJobs.ContainsKey(taskInfo.id) && completedSyncJobs[taskInfo.id].CheckProgress())
                {
                    // executionStatus makes the finalization run only once, even if both flags
                    // stay true across several calls.
                    if (completedSyncJobs[taskInfo.id].executionStatus == false)
                    {
                        completedSyncJobs[taskInfo.id].executionStatus = true;
                        completedSyncJobs[taskInfo.id].endDateTime = DateTime.UtcNow;
                        ChangeManagementCallbackService.BulkTrigger(taskInfo.id, taskInfo.taskType, taskInfo.taskId, completedSyncJobs[taskInfo.id].startDateTime);
                        Aggregation.UpdateStatsInfo.PrepareStatsForTask(taskInfo.id);
                        ChangeTrack.ChangeTrackObject.RemoveOldData(taskInfo.taskType, taskInfo.taskId);
                        completedSyncJobs.TryRemove(taskInfo.id, out _);
                        reportHistory.TryRemove(taskInfo.id, out _);
                    }
                }
            }
        }
        public static Dictionary<string, int> toBeProcessByCheckAndDump = new Dictionary<string, int>();
        /// <summary>
        /// Returns true only when the key has no pending count; a key with a remaining count yields
        /// false.
        /// </summary>
        public static bool CheckForCheckAndDump(string key)
        {
            var wasRemoved = false;
            lock (toBeProcessByCheckAndDump)
            {
                if (!toBeProcessByCheckAndDump.ContainsKey(key))
                    return true;
            }
            return wasRemoved;
        }
        /// <summary>
        /// Counts add up: adding 5 and then 3 for one key leaves 8 pending.
        /// </summary>
        public static void AddToBeProccessedCount(string key, int count)
        {
            lock (toBeProcessByCheckAndDump)
            {
                if (toBeProcessByCheckAndDump.NotContainsKey(key))
                    toBeProcessByCheckAndDump[key] = count;
                else
                    toBeProcessByCheckAndDump[key] += count;
            }
        }
        /// <summary>
        /// The key is removed when its count reaches exactly zero. With 8 pending, completing 8
        /// removes it and CheckForCheckAndDump then returns true. Unknown keys are ignored.
        /// </summary>
        public static void UpdateCompletedProcessedCount(string key, int count)
        {
            lock (toBeProcessByCheckAndDump)
            {
                if (toBeProcessByCheckAndDump.ContainsKey(key))
                {
                    toBeProcessByCheckAndDump[key] -= count;
                    if(toBeProcessByCheckAndDump[key] == 0)
                        toBeProcessByCheckAndDump.Remove(key);
                }
            }
        }
    }
    public class ChangeTrackSyncInfo
    {
        public string taskId;
        public string syncJob;
        public int scopeId;
        public bool checkAndDump;
        public bool syncStatus;
        public bool executionStatus;
        public DateTime startDateTime;
        public DateTime endDateTime;
        /// <summary>
        /// Splits the id on '/': "job/42" gives syncJob "job" and scopeId 42. int.Parse throws if
        /// the last segment is not an integer.
        /// </summary>
        public ChangeTrackSyncInfo(string taskId)
        {
            this.taskId = taskId;
            var tasksInfo = taskId.Split('/');
            scopeId = int.Parse(tasksInfo.LastOrDefault());
            syncJob = tasksInfo.FirstOrDefault();
        }
        public ChangeTrackSyncInfo()
        {

        }
        /// <summary>
        /// Both halves of the handshake must have reported before UpdatePostCollection finalizes
        /// the task.
        /// </summary>
        public bool CheckProgress() => checkAndDump && syncStatus;
        /// <summary>
        /// The first call for a task id creates the entry and records its start time in UTC. Later
        /// calls leave the existing entry and its start time unchanged.
        /// </summary>
        public static void AddSyncInfo(string taskId)
        {
            if (!ChangeTrackPostCollection.completedSyncJobs.ContainsKey(taskId))
            {
                var chgTrkSyncInfo = new ChangeTrackSyncInfo(taskId);
                chgTrkSyncInfo.startDateTime = DateTime.UtcNow;
                ChangeTrackPostCollection.completedSyncJobs[taskId] = chgTrkSyncInfo;
            }
        }
    }
}
