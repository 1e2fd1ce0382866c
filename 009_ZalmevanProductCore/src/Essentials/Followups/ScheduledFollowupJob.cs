using System;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Collections.Concurrent;
using Quartz;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Quartz.Util;

namespace Zalmevan.ProductCore.Essentials.Followups
{
    /// <summary>
    /// Quartz entry point for a rule with a followupTime. It hands the work to TaskManager, which
    /// calls CanStart and then Start.
    /// </summary>
    class ScheduledFollowupJob : IJob, IPeriodicTask
    {
        public TaskResult CanStart(int followupRuleId, Dictionary<string, object> taskData)
        {
            FollowupRule followupRule = FollowupHandler.GetRule(followupRuleId);
            if (followupRule == null)
            {
                Log.Info($"Followup will not be invoked as followup rules are missing or deleted : {followupRuleId}");
                // The rule has been deleted but its trigger remains, so the run is refused here.
                return TaskResult.Error;
            }

            return TaskResult.Success;
        }

        public Task Execute(IJobExecutionContext context)
        {
            JobDataMap jobDataMap = context.JobDetail.JobDataMap;
            // The rule id is read from the job data set in FollowupHandler.ScheduleFollowupRule,
            // because the job is rebuilt by Quartz from that data.
            int followupRuleId = (int)jobDataMap["followupRuleId"];
            TaskManager.Run<ScheduledFollowupJob>(followupRuleId, 0, taskData: new ()
            {
                //these values should be added manually..since offline jobs are sent to quartz to schedule
                ["followupRuleId"] = followupRuleId,
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Method should be static only, As static has one instance tru the app cycle and will be called any times the task manager needs for validation. Be curious about this and do not make mistakes. 
        /// </summary>
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return VerifyAccess;
        }

        /// <summary>
        /// Method should be static only, As static has one instance tru the app cycle and will be called any times the task manager needs for validation. Be curious about this and do not make mistakes. 
        /// </summary>
        public static bool VerifyAccess(int followupRuleId, long userId)
        {
            try
            {
                // userId 0 always gets access. For ids of 0 or more, every other user is refused
                // by the final line.
                if (userId == 0) return true;
                if (followupRuleId < 0)
                {
                    //manual running only
                    return  TaskInfo.Get<ScheduledFollowupJob>(followupRuleId)?.executedBy == userId;
                }
                
                return userId == 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"ScheduleId:{followupRuleId} UserId:{userId}");
                return false;
            }
        }

        /// <summary>
        /// Method should be static only, As static has one instance tru the app cycle and will be called any times the task manager needs for validation. Be curious about this and do not make mistakes. 
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextRunTime;
        }

        /// <summary>
        /// Method should be static only, As static has one instance tru the app cycle and will be called any times the task manager needs for validation. Be curious about this and do not make mistakes. 
        /// </summary>
        public static DateTime GetNextRunTime(int eventId)
        {
            try
            {
                // There is no next run time; MinValue is always returned.
                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"EventId:{eventId}");
                return DateTime.MinValue;
            }
        }

        public void Start(int followupRuleId, Dictionary<string, object> taskData)
        {
            Log.Info($"Running scheduled followupRule - {followupRuleId}");
            FollowupRule rule = FollowupHandler.GetRule(followupRuleId);
            
            FollowupHandler.ExecuteFollowupRule(rule);
            // The trigger is removed after each run, so the rule runs again only when
            // DailyFollowupCheck schedules it again.
            FollowupHandler.UnScheduleFollowups(followupRuleId); //Unscheduling task cause now followup has been executed
        }
    }
}
