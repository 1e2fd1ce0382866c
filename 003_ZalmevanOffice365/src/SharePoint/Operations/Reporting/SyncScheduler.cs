/*
 * Registers a recurring Quartz job that starts SharePoint data collection. Initialize must run
 * first: it builds an hour-period trigger, schedules SyncJob under a fixed job and group name, and
 * keeps the scheduler that GetNextSyncTime later queries. If Initialize fails, the error is only
 * logged and scheduler stays null.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
    public class SyncScheduler
    {
        static String jobName = "SpoDailySyncJob";
        static String groupName = "firstGroup";
        static ITrigger trigger;
        static IScheduler scheduler;

        public static void Initialize()
        {
            try
            {
                trigger = SchedulerUtil.PrepareTrigger(null, null, Common.Constants.PeriodType.Hour, 0, 0, -1, -1, 24, 0);
                scheduler = SchedulerUtil.ScheduleJob<SyncJob>(jobName, groupName, null, trigger);
                Log.Info("SPO SyncSchedule is Initialized");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static DateTime GetNextSyncTime()
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }
    }

    class SyncJob : IJob
    {
        /// <summary>
        /// Catches and logs every exception and always returns a completed task, so Quartz never
        /// sees a run fail.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("SharePoint Sync Job Invoked");
                DataCollector.Start(1, false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return Task.CompletedTask;
        }
    }
}
