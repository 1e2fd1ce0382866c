/*
 * Keeps one lazily created Quartz scheduler factory for the process, hands out its scheduler, and
 * logs every job trigger's fire times. GetScheduler creates the factory on its first call, under
 * the app delegation context. GetDefaultSchedulerFactory and LogAllJobs only see a factory after
 * that call and otherwise get null or log a notice.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class SchedulerFactoryUtil
    {
        /// <summary>
        /// Null until GetScheduler first runs.
        /// </summary>
        private static ISchedulerFactory SchedulerFactory;

        public static ISchedulerFactory GetDefaultSchedulerFactory()
        {
            return SchedulerFactory;
        }

        public static IScheduler GetScheduler()
        {
            using (DelegationContext.App)
            {
                SchedulerFactory ??= new StdSchedulerFactory();
                // Blocks on the asynchronous result so callers receive the scheduler
                // synchronously.
                return SchedulerFactory.GetScheduler().Result;
            }
        }

        public static void LogAllJobs()
        {

            // Logs and returns instead of creating the factory, so a call made before GetScheduler
            // lists no jobs.
            if (SchedulerFactory == null)
            {
                Log.Info("SchedulerFactory is not initialized.");
                return;
            }

            var scheduler = SchedulerFactory.GetScheduler().GetAwaiter().GetResult();

            var jobGroups = scheduler.GetJobGroupNames().GetAwaiter().GetResult();

            foreach (var group in jobGroups)
            {
                var jobKeys = scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(group)).GetAwaiter().GetResult();

                foreach (var jobKey in jobKeys)
                {
                    var triggers = scheduler.GetTriggersOfJob(jobKey).GetAwaiter().GetResult();

                    foreach (var trigger in triggers)
                    {
                        // Fire times are stored in UTC and converted to local time; the
                        // null-conditional leaves the text empty when a trigger has no next or
                        // previous fire.
                        Log.Info($"Job: {jobKey.Name}, Group: {jobKey.Group}, Trigger: {trigger.Key.Name}, " +
                                 $"NextFireTime: {trigger.GetNextFireTimeUtc()?.ToLocalTime()}, " +
                                 $"PreviousFireTime: {trigger.GetPreviousFireTimeUtc()?.ToLocalTime()}");
                    }
                }
            }
        }
    }
}
