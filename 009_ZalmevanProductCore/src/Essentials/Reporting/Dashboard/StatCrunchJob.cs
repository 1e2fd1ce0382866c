/*
 * Runs dashboard statistic computations as background tasks through the periodic task manager. Run
 * normalizes the stat type name and checks that it is in DashboardStatsCache.TypeMap. It packs the
 * stat, the impersonation flag and the current impersonation as JSON into task data, then hands
 * that to TaskManager.Run with a negative id. Start, called back by the task manager, unpacks the
 * same keys and enters a delegation context. There it either invokes a static Compute on the
 * mapped type or falls back to StatsComputationFinal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    public class StatCrunchJob : IPeriodicTask
    {
        /// <summary>
        /// Shared by all instances. GenerateTaskId increments it and negates the result.
        /// </summary>
        private static int _taskId = 0;

        public Func<int, long, bool> RegisterAccessChecker()
        {
            // Grants access for every scope and user.
            return (scopeId, userId) => true;
        }

        /*
         * Registers a delegate function from periodic task management core to get the next schedule time for a statistic 
         * crunch database record after its computation is completed.
         */
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            // Returns DateTime.MaxValue for every id.
            return id => DateTime.MaxValue;
        }

        /*
         * Default method to check whether a task can be started in the current context.
         */
        public TaskResult CanStart(int taskId, Dictionary<string, object> taskData = null)
        {
            return TaskResult.Success;
        }

        /*
         * Actual method to start a stat compute task.
         */
        public void Start(int taskId, Dictionary<string, object> taskData = null)
        {
            // Start depends entirely on the dictionary built by Run. Without it, only a warning is
            // logged and nothing is computed.
            if (taskData == null)
            {
                Log.Warn("TaskData need to be present");
                return;
            }

            // These keys must match those written in Run. A missing key throws
            // KeyNotFoundException from the indexer.
            string statType = taskData["statType"].ToString();
            CrunchedStat stat = taskData["stat"] as CrunchedStat;
            bool isImpersonatedContext = Convert.ToBoolean(taskData["isImpersonatedContext"]);
            // Null is passed to JustTry as the fallback value for the impersonation config.
            ImpersonationConfig impersonation = ExceptionUtil.JustTry(() => taskData["impersonation"].ToString().DeserializeFromJson<ImpersonationConfig>(), null);
            // The context is chosen in this order: impersonated if flagged, otherwise the app
            // context when profileId is 0, otherwise a user context for that profile. It is
            // disposed once computation ends.
            using (isImpersonatedContext 
                ? DelegationContext.ImpersonatedContext(stat.profileId, impersonation, byInteractiveMode: false) 
                : stat.profileId == 0L ? DelegationContext.App : DelegationContext.User(stat.profileId, byInteractiveMode: false))
            {
                //custom computation logic might be defined for some stats (eg CMDB)
                MethodInfo customCompute = DashboardStatsCache.TypeMap[statType].GetMethod("Compute");
                // The method is invoked with a null target, so it must be static and accept
                // scopeType, scopeId and profileId in that order.
                if (customCompute != null)
                    customCompute.Invoke(null, new object[]{ stat.scopeType, stat.scopeId, stat.profileId });
                else
                {
                    Type type = ReportConfigCache.GetPersistentModelTypeForFullName(statType);

                    //StatsComputationFinal method is used to compute all pipes for the given stat combination.
                    StatsComputationFinal.ComputeByStatType(type, stat.scopeId, stat.profileId);  
                }
            }
        }
        
        /*
         * Adds the task into periodic task management core to start it in background context.
         */
        public static void Run(string statType, CrunchedStat stat, bool isImpersonatedContext = false)
        {
            // A name without a dot is replaced by the full name of its persistent model type when
            // one is found. Otherwise it is kept as given.
            if (!statType.Contains("."))
                statType = ReportConfigCache.GetPersistentModelType(statType)?.FullName ?? statType;
            if (DashboardStatsCache.TypeMap.NotContainsKey(statType))
            {
                Log.Error($"Unable to Run {statType} as TypeMap not initialized yet!");
                return;
            }
            // Skips types that have neither a custom Compute nor pass StatsInfo.CheckIsDPM,
            // matching the two branches in Start.
            if(DashboardStatsCache.TypeMap[statType].GetMethod("Compute") == null && !StatsInfo.CheckIsDPM(statType))
                return;

            
            Dictionary<string, object> taskData = new()
            {
                { "statType", statType },
                { "stat", stat },
                { "isImpersonatedContext", isImpersonatedContext },
                { "impersonation",DelegationContext.GetCurrentContext().impersonation.ToJsonString() }
            };
            // Negative ids: the first call yields -1, the next -2.
            int taskId = GenerateTaskId();
            TaskManager.Run<StatCrunchJob>(taskId, DelegationContext.GetCurrentContext().userId, taskData: taskData);
        }

        private static int GenerateTaskId()
        {
            return ((++_taskId) * -1);
        }
    }
}
