/*
 * Sets up one Quartz job that runs AzureSyncJob every 10 minutes on every day, first firing 15
 * seconds after Initialize, and exposes that job's next fire time to the sync operation records.
 * Initialize must run first, because GetNextSyncTime reads the scheduler it stores.
 */
using System;
using Zalmevan.Common.Utils;
using Quartz;
using Quartz.Impl;

namespace Zalmevan.Office365.Operations.Sync.Scheduling
{
    public static class AzureSyncScheduler
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "azureADSyncJob";
        private static string groupName = "firstGroup";
        public static void Initialize()
        {
            try
            {
                // Blocks on the asynchronous factory call; any failure from here to ScheduleJob is
                // logged and leaves setup incomplete.
                scheduler = new StdSchedulerFactory().GetScheduler().Result;
                scheduler.Start();
                var job = JobBuilder.Create<AzureSyncJob>().WithIdentity(jobName, groupName).Build();
                trigger = TriggerBuilder.Create()
                    .WithDailyTimeIntervalSchedule(schedule => schedule.WithIntervalInMinutes(10).OnEveryDay())
                    .StartAt(DateTimeOffset.Now.AddSeconds(15))
                    .Build();
                scheduler.ScheduleJob(job, trigger);
                LogUtil.InfoWriter(Logger.Util, "AzureAdSyncSchedule is Initialized");
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
            }
        }

        public static DateTime GetNextSyncTime()
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }
    }
}
