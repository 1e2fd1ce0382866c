/*
 * Quartz job that once a day calls DailyMorningJob on every loaded plugin, following the
 * maintenance job's pattern: Initialize builds a daily trigger and stores the scheduler that
 * GetNextFireTime queries, and Execute starts the work on a background task and returns at once.
 */
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.Maintenance
{
    public class MorningJob : IJob
    {
        private static string scheduleJobName = "Zalmevan.ProductCore.Essentials.Maintenance.MorningJob.Job";
        private static string groupName = "Zalmevan.ProductCore.Essentials.Maintenance.MorningJob.ScheduleGroup";

        private static IScheduler scheduler;

        public static bool isPaused;
        public static bool isRunning;

        public static void Initialize()
        {
            try
            {
                Log.Info("ProductMaintenance MorningJob Job Initializing...");
                ITrigger trigger = SchedulerUtil.PrepareTrigger("Zalmevan.ProductCore.Essentials.Maintenance.MorningJob.DailyTrigger",
                null, PeriodType.Daily, 8, 0, -1, -1, 24, 0, null, null);
                scheduler = SchedulerUtil.ScheduleJob<MorningJob>(scheduleJobName, groupName, null, trigger);
                Log.Enabled("Next Fire Time: " + GetNextFireTime().ToLocalTime().ToString());
            }
            catch (Exception ex)
            {
                // Scheduling errors are logged and not rethrown, so startup goes on.
                Log.Exception(ex, writeStackFrame: true);
            }
        }

        public static DateTime GetNextFireTime()
        {
            return QuartzUtil.GetNextFireTime(scheduler, scheduleJobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            // Not awaited, so Quartz treats the run as finished immediately and does not see its
            // exceptions.
            Task.Run(() => ExecuteJob());
            return Task.CompletedTask;
        }

        public static void ExecuteJob()
        {
            Log.Info("Executing Morning Job...");

            foreach (KeyValuePair<string, PluginStateController> plugin in PluginManager.LoadedPlugins())
            {
                // A try around each plugin keeps one plugin's failure from stopping the others.
                try
                {
                    plugin.Value.DailyMorningJob();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error while invoking morning job for plugin '" + plugin.Key + "'");
                }
            }
        }

    }
}
