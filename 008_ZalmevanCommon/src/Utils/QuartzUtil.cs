using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl.Calendar;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Reads fire times from Quartz schedulers and cron expressions.
    /// </summary>
    public class QuartzUtil
    {
        /// <summary>
        /// The earliest next fire time (UTC) of the triggers of the job; DateTime.MinValue when
        /// the scheduler is missing or shut down, or the job has no trigger that fires again.
        /// </summary>
        public static DateTime GetNextFireTime(IScheduler scheduler, string jobName, string groupName)
        {
            if (scheduler == null || scheduler.IsShutdown)
                return DateTime.MinValue;

            var triggers = scheduler.GetTriggersOfJob(new JobKey(jobName, groupName)).GetAwaiter().GetResult();
            var nextFireTimes = triggers.Select(t => t.GetNextFireTimeUtc()).Where(t => t.HasValue).Select(t => t.Value.UtcDateTime).ToList();
            return nextFireTimes.Count == 0 ? DateTime.MinValue : nextFireTimes.Min();
        }

        /// <summary>
        /// The next count fire times of a Quartz cron expression from now, in local time, skipping
        /// the days the calendar excludes (calendar may be null).
        /// </summary>
        public static List<string> GetNextFireTimes(string cronExpression, WeeklyCalendar calendar, int count)
        {
            var expression = new CronExpression(cronExpression) { TimeZone = TimeZoneInfo.Local };
            var fireTimes = new List<string>();
            DateTimeOffset? next = DateTimeOffset.UtcNow;
            // Bounded, so a calendar that excludes every fire time cannot loop for ever.
            for (int tried = 0; fireTimes.Count < count && tried < count * 1000; tried++)
            {
                next = expression.GetNextValidTimeAfter(next.Value);
                if (!next.HasValue)
                    break;
                if (calendar != null && !calendar.IsTimeIncluded(next.Value))
                    continue;
                fireTimes.Add(next.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return fireTimes;
        }
    }
}
