using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Calendar;
using Quartz.Impl.Matchers;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Builds Quartz triggers and schedules jobs. Every ScheduleJob call gets a scheduler of its
    /// own, so a caller may shut its scheduler down without touching other jobs. Schedulers made
    /// before StartStandbySchedulers wait in standby until the start-up has finished; later ones
    /// start at once.
    /// </summary>
    public partial class SchedulerUtil
    {
        private static readonly ConcurrentDictionary<string, IScheduler> Schedulers = new();
        private static readonly object StartLock = new();
        private static bool standbySchedulersStarted;
        private static int schedulerCount;

        public const string WeekEndCalendarName = "WeekEndCalendar";

        /// <summary>
        /// Schedules job T under (jobName, groupName) with the trigger and returns the scheduler
        /// that holds it. A trigger without a group of its own joins the job's group, so
        /// UnScheduleJob(triggerName, groupName) finds it. The job data map is given to each run.
        /// </summary>
        public static IScheduler ScheduleJob<T>(string jobName, string groupName, IDictionary<string, object> jobDataMap = null, ITrigger trigger = null) where T : IJob
        {
            var jobBuilder = JobBuilder.Create<T>().WithIdentity(jobName, groupName);
            if (jobDataMap != null)
                jobBuilder = jobBuilder.UsingJobData(new JobDataMap(jobDataMap));
            IJobDetail job = jobBuilder.Build();

            trigger ??= PrepareTrigger(jobName, groupName, PeriodType.None);
            var triggerBuilder = trigger.GetTriggerBuilder().ForJob(job);
            if (trigger.Key.Group == SchedulerConstants.DefaultGroup && !string.IsNullOrEmpty(groupName))
                triggerBuilder = triggerBuilder.WithIdentity(trigger.Key.Name, groupName);
            trigger = triggerBuilder.Build();

            var scheduler = CreateScheduler(job.Key);
            scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();

            lock (StartLock)
            {
                if (standbySchedulersStarted)
                    scheduler.Start().GetAwaiter().GetResult();
            }
            Log.Info($"Scheduled {typeof(T).Name} as {job.Key}, next fire time (UTC): {trigger.GetNextFireTimeUtc()?.UtcDateTime}");
            return scheduler;
        }

        /// <summary>
        /// Starts every scheduler that waits in standby; from now on ScheduleJob starts new
        /// schedulers itself.
        /// </summary>
        public static void StartStandbySchedulers()
        {
            lock (StartLock)
            {
                standbySchedulersStarted = true;
                foreach (var scheduler in Schedulers.Values)
                {
                    try
                    {
                        if (!scheduler.IsShutdown && !scheduler.IsStarted)
                            scheduler.Start().GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, scheduler.SchedulerName);
                    }
                }
            }
            Log.Info($"Started {Schedulers.Count} schedulers");
        }

        /// <summary>
        /// Removes the trigger (triggerName, groupName) from whichever scheduler holds it; a
        /// scheduler left without jobs is shut down. Unknown triggers are ignored.
        /// </summary>
        public static void UnScheduleJob(string triggerName, string groupName)
        {
            var triggerKey = new TriggerKey(triggerName, groupName);
            foreach (var entry in Schedulers.ToList())
            {
                var scheduler = entry.Value;
                if (scheduler.IsShutdown)
                {
                    Schedulers.TryRemove(entry.Key, out _);
                    continue;
                }
                if (!scheduler.CheckExists(triggerKey).GetAwaiter().GetResult())
                    continue;

                scheduler.UnscheduleJob(triggerKey).GetAwaiter().GetResult();
                Log.Info($"Unscheduled trigger {triggerKey}");
                if (scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).GetAwaiter().GetResult().Count == 0)
                {
                    scheduler.Shutdown().GetAwaiter().GetResult();
                    Schedulers.TryRemove(entry.Key, out _);
                }
            }
        }

        private static IScheduler CreateScheduler(JobKey jobKey)
        {
            var properties = new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = $"{jobKey}#{Interlocked.Increment(ref schedulerCount)}",
                ["quartz.scheduler.instanceId"] = "AUTO"
            };
            var scheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
            Schedulers[scheduler.SchedulerName] = scheduler;
            return scheduler;
        }

        /// <summary>
        /// Builds a trigger for a period:
        /// minute and hour periods repeat every repeatInterval minutes or hours (1 when not given);
        /// daily, weekly, monthly and yearly periods fire at hour:minute:seconds local time, on
        /// the weekdays of the bitmask day (bit 0 = Sunday; today when not given) for weekly, on day
        /// date of the month for monthly and yearly (the last day when date is past 28 for the
        /// months that are shorter), on the weekdays of the bitmask day for monthly without a
        /// date; custom and cron
        /// periods use cronExpression, else customExpression.
        /// An hour below 0 starts the period now instead of at a time of day. A null name gets a
        /// unique one; a null group leaves the trigger to join the job's group in ScheduleJob.
        /// Times are local time unless inLocalTime is false, then UTC.
        /// </summary>
        public static ITrigger PrepareTrigger(string triggerName = null, string groupName = null, PeriodType type = PeriodType.Daily,
            int hour = -1, int minute = -1, int date = -1, int day = -1, int repeatInterval = -1, int seconds = 0,
            string cronExpression = null, string customExpression = null, bool inLocalTime = true)
        {
            var timeZone = inLocalTime ? TimeZoneInfo.Local : TimeZoneInfo.Utc;
            var builder = TriggerBuilder.Create().WithIdentity(triggerName ?? Guid.NewGuid().ToString(), groupName);
            int second = Math.Clamp(seconds, 0, 59);
            int minuteOfHour = minute < 0 ? 0 : minute;

            switch (NormalizePeriodName(type))
            {
                case "NONE":
                    return builder.StartNow().Build();
                case "SECOND":
                    return builder.StartNow().WithSimpleSchedule(s => s.WithIntervalInSeconds(Positive(repeatInterval)).RepeatForever()).Build();
                case "MINUTE":
                case "MINUTES":
                case "ALERTMINUTE":
                    return builder.StartAt(DateTimeOffset.UtcNow.AddSeconds(Math.Max(seconds, 0)))
                        .WithSimpleSchedule(s => s.WithIntervalInMinutes(Positive(repeatInterval)).RepeatForever()).Build();
                case "ONEMINUTE":
                case "ONEMINUTES":
                    return builder.StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
                        .WithSimpleSchedule(s => s.WithIntervalInMinutes(1).RepeatForever()).Build();
                case "FIVEMINS":
                case "FIVEMINUTES":
                    return builder.StartAt(DateTimeOffset.UtcNow.AddSeconds(Math.Max(seconds, 0)))
                        .WithSimpleSchedule(s => s.WithIntervalInMinutes(5).RepeatForever()).Build();
                case "HALFHOURLY":
                    return builder.StartNow().WithSimpleSchedule(s => s.WithIntervalInMinutes(30).RepeatForever()).Build();
                case "HOUR":
                case "HOURLY":
                case "HOURLYBASED":
                    if (minute >= 0)
                        return builder.WithCronSchedule($"{second} {minuteOfHour} 0/{Math.Min(Positive(repeatInterval), 23)} * * ?", c => c.InTimeZone(timeZone)).Build();
                    return builder.StartNow().WithSimpleSchedule(s => s.WithIntervalInHours(Positive(repeatInterval)).RepeatForever()).Build();
                case "DAY":
                case "DAILY":
                    if (hour < 0)
                        return builder.StartNow().WithSimpleSchedule(s => s.WithIntervalInHours(24).RepeatForever()).Build();
                    return builder.WithCronSchedule($"{second} {minuteOfHour} {hour} * * ?", c => c.InTimeZone(timeZone)).Build();
                case "WEEK":
                case "WEEKLY":
                    // day is a bitmask of weekdays (bit 0 = Sunday), as a weekly scheduled report keeps its days.
                    string daysOfWeek = day > 0 ? DaysOfWeek(day) : ((int)TimeZoneInfo.ConvertTime(DateTime.UtcNow, timeZone).DayOfWeek + 1).ToString();
                    return builder.WithCronSchedule($"{second} {minuteOfHour} {Math.Max(hour, 0)} ? * {daysOfWeek}", c => c.InTimeZone(timeZone)).Build();
                case "MONTH":
                case "MONTHLY":
                    // With no date, day is a bitmask of weekdays (bit 0 = Sunday), as PgsqlMaintenanceJob gives it:
                    // the trigger fires on those weekdays every week.
                    if (date < 1 && day > 0)
                        return builder.WithCronSchedule($"{second} {minuteOfHour} {Math.Max(hour, 0)} ? * {DaysOfWeek(day)}", c => c.InTimeZone(timeZone)).Build();
                    return builder.WithCronSchedule($"{second} {minuteOfHour} {Math.Max(hour, 0)} {DayOfMonth(date, day)} * ?", c => c.InTimeZone(timeZone)).Build();
                case "YEAR":
                case "YEARLY":
                    int month = TimeZoneInfo.ConvertTime(DateTime.UtcNow, timeZone).Month;
                    return builder.WithCronSchedule($"{second} {minuteOfHour} {Math.Max(hour, 0)} {DayOfMonth(date, day)} {month} ?", c => c.InTimeZone(timeZone)).Build();
                case "CUSTOM":
                case "CRON":
                case "CUSTOMEXPRESSION":
                    var expression = !string.IsNullOrWhiteSpace(cronExpression) ? cronExpression : customExpression;
                    if (string.IsNullOrWhiteSpace(expression))
                        throw new ArgumentException($"A cron expression is needed for period {type}");
                    return builder.WithCronSchedule(expression.Trim(), c => c.InTimeZone(timeZone)).Build();
                default:
                    throw new ArgumentException($"Period {type} cannot be scheduled");
            }
        }

        /// <summary>
        /// A trigger that fires once at dateTime (read as UTC when its kind is UTC, else as local
        /// time); a time already past fires at once.
        /// </summary>
        public static ITrigger PrepareTriggerForParticularTime(string triggerName, DateTime dateTime)
        {
            var at = dateTime.Kind == DateTimeKind.Utc ? new DateTimeOffset(dateTime) : new DateTimeOffset(dateTime.ToUniversalTime());
            return TriggerBuilder.Create().WithIdentity(triggerName).StartAt(at).Build();
        }

        /// <summary>
        /// Period enum names differ in case and underscores between callers ("Daily", "DAILY",
        /// "Five_Mins"); they are compared in one form.
        /// </summary>
        private static string NormalizePeriodName(PeriodType type)
        {
            return type.ToString().Replace("_", "").ToUpperInvariant();
        }

        private static int Positive(int value)
        {
            return value > 0 ? value : 1;
        }

        /// <summary>
        /// The cron weekdays (1 = Sunday) of a bitmask with one bit per weekday (bit 0 = Sunday).
        /// </summary>
        private static string DaysOfWeek(int dayBits)
        {
            return string.Join(",", Enumerable.Range(0, 7).Where(i => (dayBits & (1 << i)) != 0).Select(i => i + 1));
        }

        private static string DayOfMonth(int date, int day)
        {
            int dayOfMonth = date >= 1 ? date : day >= 1 ? day : 1;
            return dayOfMonth > 28 ? "L" : dayOfMonth.ToString();
        }

        /// <summary>
        /// The days of the week on which no work is done, which scheduled reports skip. The product
        /// keeps no such days, so the result is the shared empty array (callers test for that
        /// instance).
        /// </summary>
        public static DayOfWeek[] GetLastWorkingDay()
        {
            return Array.Empty<DayOfWeek>();
        }

        /// <summary>
        /// A calendar that excludes the given days of the week.
        /// </summary>
        public static WeeklyCalendar PrepareWeekDayCalendar(DayOfWeek[] excludedDays)
        {
            var calendar = new WeeklyCalendar();
            foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
                calendar.SetDayExcluded(dayOfWeek, excludedDays.Contains(dayOfWeek));
            return calendar;
        }

        /// <summary>
        /// Makes every trigger of the scheduler skip the non-working days; does nothing when there
        /// are none.
        /// </summary>
        public static void SetWeekEndCalendar(IScheduler scheduler)
        {
            var excludedDays = GetLastWorkingDay();
            if (scheduler == null || excludedDays.Length == 0)
                return;

            scheduler.AddCalendar(WeekEndCalendarName, PrepareWeekDayCalendar(excludedDays), true, true).GetAwaiter().GetResult();
            foreach (var triggerKey in scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).GetAwaiter().GetResult())
            {
                var trigger = scheduler.GetTrigger(triggerKey).GetAwaiter().GetResult();
                if (trigger == null || trigger.CalendarName == WeekEndCalendarName)
                    continue;
                scheduler.RescheduleJob(triggerKey, trigger.GetTriggerBuilder().ModifiedByCalendar(WeekEndCalendarName).Build()).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// A "last day of the month" cron (day-of-month "L") made to fire on the last working day
        /// instead, when the non-working days are the weekend ("LW" is the last weekday).
        /// </summary>
        public static string AdjustCronForLastWorkingDay(string cronExpression, DayOfWeek[] missedDays)
        {
            if (string.IsNullOrWhiteSpace(cronExpression) || missedDays == null || missedDays.Length == 0)
                return cronExpression;

            var fields = cronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool weekendOnly = missedDays.All(d => d == DayOfWeek.Saturday || d == DayOfWeek.Sunday);
            if (fields.Length >= 4 && fields[3] == "L" && weekendOnly)
                fields[3] = "LW";
            return string.Join(" ", fields);
        }

        /// <summary>
        /// Turns a Quartz cron expression ("s m h dom mon dow [year]") into the form Cronos reads:
        /// the year field is dropped, and so is the seconds field unless includeSeconds.
        /// </summary>
        public static string TrimCronExpression(string cronExpression, bool includeSeconds)
        {
            if (string.IsNullOrWhiteSpace(cronExpression))
                return cronExpression;

            var fields = cronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (fields.Count == 7)
                fields.RemoveAt(6);
            if (!includeSeconds && fields.Count == 6)
                fields.RemoveAt(0);
            return string.Join(" ", fields);
        }

        private static Cronos.CronExpression ParseCron(string cronExpression)
        {
            var fieldCount = cronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            return Cronos.CronExpression.Parse(cronExpression, fieldCount == 6 ? Cronos.CronFormat.IncludeSeconds : Cronos.CronFormat.Standard);
        }

        /// <summary>
        /// The first occurrence of the (trimmed) cron expression after time, in local time;
        /// DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime GetNextOccurrence(DateTime time, string cronExpression)
        {
            var next = ParseCron(cronExpression).GetNextOccurrence(ToUtc(time), TimeZoneInfo.Local);
            return next.HasValue ? next.Value.ToLocalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// The last occurrence of the (trimmed) cron expression before time, in local time,
        /// looked for up to five years back; DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime GetPreviousOccurrence(DateTime time, string cronExpression)
        {
            var expression = ParseCron(cronExpression);
            var to = ToUtc(time);
            for (var window = TimeSpan.FromHours(1); window <= TimeSpan.FromDays(5 * 366); window *= 2)
            {
                var from = to - window;
                var occurrences = expression.GetOccurrences(from, to, TimeZoneInfo.Local, fromInclusive: true, toInclusive: false);
                if (occurrences.Any())
                    return occurrences.Last().ToLocalTime();
            }
            return DateTime.MinValue;
        }

        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
        }
    }
}
