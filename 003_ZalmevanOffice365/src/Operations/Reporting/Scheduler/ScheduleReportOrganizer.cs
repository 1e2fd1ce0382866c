/*
 * Keeps Quartz jobs in step with the stored scheduled-report records. Initialize registers the
 * export address generator, loads every ScheduledReportInfo and calls CreateScheduler for each.
 * AddNew, Update and Delete change the database and then add, replace or remove the matching
 * trigger. CreateScheduler turns a record's period type, time, weekday mask and month day into a
 * trigger for a ScheduledReportJob, which carries the record in its data map. Job and trigger keys
 * come from the record id, and Schedulers records which ids were scheduled in this process.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporting.Scheduler
{
    public class ScheduleReportOrganizer
    {
        private static readonly ISchedulerFactory SchedulerFactory = new StdSchedulerFactory();
        /// <summary>
        /// Keyed by record id, and Update and Delete consult it before unscheduling. In the code
        /// here entries are only added, never removed.
        /// </summary>
        private static readonly IDictionary<int, IScheduler> Schedulers = new Dictionary<int, IScheduler>();

        public static void Initialize()
        {
            try
            {
                PhantomExportHelper.Initialize();
                using (var session = DBService.GetSession())
                {
                    var scheduleInfo = session.CreateCriteria<ScheduledReportInfo>().List<ScheduledReportInfo>();
                    foreach (var scheduledReportInfo in scheduleInfo)
                    {
                        CreateScheduler(scheduledReportInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, "Exception occurred while initializing Scheduler in ScheduleReportOrganizer.");
            }
        }

        private static void CreateScheduler(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                var scheduler = SchedulerFactory.GetScheduler();

                var jobName = "{0}_job".FormatWith(scheduledReportInfo.id);
                // The job name and group are both "<id>_job", and the trigger is "<id>_trigger" in
                // that group. Unschedule rebuilds the same keys, so the two formats must stay in
                // sync.
                var job = JobBuilder.Create<ScheduledReportJob>().WithIdentity(jobName, jobName).Build();
                // ScheduledReportJob.Execute reads the record back from this "data" entry.
                job.JobDataMap["data"] = scheduledReportInfo;

                var scheduleType = (PeriodType)scheduledReportInfo.scheduleType;

                int hour, minutes;
                // hour already includes the evening shift from ParseTime, so 7 evening arrives
                // here as 19.
                ParseTime(scheduledReportInfo.time, out hour, out minutes);

                ITrigger trigger = null;
                string triggerName = "{0}_trigger".FormatWith(scheduledReportInfo.id);

                if (scheduleType == PeriodType.daily)          //Called everyday at specific {hour} and {minute}
                {
                    trigger = TriggerBuilder.Create()
                        .WithIdentity(triggerName, jobName)
                        .WithDailyTimeIntervalSchedule(x => x.StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(hour, minutes)).WithIntervalInHours(24))
                        .StartNow()
                        .Build();
                }
                else if (scheduleType == PeriodType.weekly)    //Called every week at specific {hour} and {minute} and {day of week}
                {
                    trigger = TriggerBuilder.Create()
                        .WithIdentity(triggerName, jobName)
                        .WithCronSchedule(GetCronExpression(hour, minutes, scheduledReportInfo.days, 0))
                        .StartNow()
                        .Build();
                }
                else if (scheduleType == PeriodType.monthly)   //Called every month at specific {hour} and {minute} and {day of month}
                {
                    trigger = TriggerBuilder.Create().WithIdentity(triggerName, jobName).WithSchedule(CronScheduleBuilder.MonthlyOnDayAndHourAndMinute(scheduledReportInfo.date, hour, minutes)).StartNow().Build();
                }
                else if (scheduleType == PeriodType.hourly)    //Called every x hours
                {
                    trigger = TriggerBuilder.Create()
                        .WithIdentity(triggerName, jobName)
                        .WithCronSchedule("0 0 0/{0} * * ?".FormatWith(hour))
                        .StartNow()
                        .Build();
                }
                else
                {
                    LogUtil.ErrorWriter(Logger.Util, "Unhandled ScheduleType - '{0}'".FormatWith(scheduleType));
                }
                scheduler.ScheduleJob(job, trigger);
                scheduler.Start();

                // This is reached only when scheduling succeeded, so an id appears here only after
                // its trigger was registered.
                Schedulers[scheduledReportInfo.id] = scheduler;
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
        }
        private static void Unschedule(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                var jobName = "{0}_job".FormatWith(scheduledReportInfo.id);
                var triggerName = "{0}_trigger".FormatWith(scheduledReportInfo.id);

                var scheduler = SchedulerFactory.GetScheduler();
                // In Quartz, removing the only trigger of a non-durable job also removes the job.
                // That lets CreateScheduler register the same keys again. The record id is the
                // only field used here.
                scheduler.UnscheduleJob(new TriggerKey(triggerName, jobName));
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, scheduledReportInfo.id.ToString());
            }
        }

        public static string GetDefaultExportLocation()
        {
            return ProductFolder.installedRoot + "\\ScheduledReports\\Office365\\";
        }

        public static void AddNew(ScheduledReportInfo scheduledReportInfo)
        {
            // Defaults are filled before the insert, so the stored row and the scheduled job carry
            // the same export location.
            VerifyDefaultProperties(scheduledReportInfo);
            changeSerialDefaultValue(scheduledReportInfo);
            DBService.Insert(scheduledReportInfo);

            CreateScheduler(scheduledReportInfo);
        }
        
        public static void Update(ScheduledReportInfo scheduledReportInfo)
        {
            VerifyDefaultProperties(scheduledReportInfo);
            DBService.Update(scheduledReportInfo);

            if (Schedulers.ContainsKey(scheduledReportInfo.id))
            {
                // The old trigger is removed before CreateScheduler adds the new one under the
                // same keys. An id unknown to this process is logged and scheduled afresh.
                Unschedule(scheduledReportInfo);
            }
            else
            {
                LogUtil.ErrorWriter(Logger.Util, "Schedule info not found for id " + scheduledReportInfo.id);
            }
            CreateScheduler(scheduledReportInfo);

            var action = "Schedule-Update";
            var info = string.Format("{0}-{1}-{2}-{3}-{4}", (PeriodType)scheduledReportInfo.scheduleType, scheduledReportInfo.date, scheduledReportInfo.days, scheduledReportInfo.time, scheduledReportInfo.mailReportAs);
            // reportIds holds a JSON list, so "[3,7]" splits into two parts and result becomes 3.
            var result = scheduledReportInfo.reportIds.Split(',').Length + 1;
            Tracker.Update(action, info, result);
        }

        public static void Delete(int id)
        {
            if (Schedulers.ContainsKey(id))
            {
                // Only the id is set on this stub, which is all Unschedule uses. The tracking text
                // below therefore carries whatever a new ScheduledReportInfo holds for the other
                // fields.
                ScheduledReportInfo scheduledReportInfo = new ScheduledReportInfo();
                scheduledReportInfo.id = id;
                Unschedule(scheduledReportInfo);
                DBService.Delete(scheduledReportInfo);

                var action = "Schedule-Delete";
                var info = string.Format("{0}-{1}-{2}-{3}-{4}", (PeriodType)scheduledReportInfo.scheduleType, scheduledReportInfo.date, scheduledReportInfo.days, scheduledReportInfo.time, scheduledReportInfo.mailReportAs);
                Tracker.Update(action, info);
            }
        }

        /// <summary>
        /// A record that arrives with id 0 is given id 1 before DBService.Insert.
        /// </summary>
        private static void changeSerialDefaultValue(ScheduledReportInfo scheduledReportInfo)
        {
            if (scheduledReportInfo.id == 0)
            {
                scheduledReportInfo.id = 1;
            }
        }

        /// <summary>
        /// Fills an empty export location with GetDefaultExportLocation. The result is always true,
        /// and callers do not read it.
        /// </summary>
        private static bool VerifyDefaultProperties(ScheduledReportInfo scheduledReportInfo)
        {
            if (scheduledReportInfo.exportLocation.IsNullOrEmpty())
            {
                scheduledReportInfo.exportLocation = GetDefaultExportLocation();
            }
            return true;
        }

        /// <summary>
        /// Builds a Quartz cron string "sec min hour ? month weekday" from bit masks: bit i of days
        /// selects weekday i+1, and bit i of months selects month i+1. A mask of 0 leaves its field
        /// as "*". Day-of-month is "?" because Quartz needs one of the two day fields unspecified.
        /// </summary>
        private static string GetCronExpression(int hour, int minutes, int days, int months)
        {
            string daysExpression = "*";
            string monthsExpression = "*";

            try
            {
                if (days > 0)
                {
                    List<string> selectedDays = new List<string>();
                    for (int i = 0; i < 7; i++)
                    {
                        if ((days & (1 << i)) != 0)
                        {
                            selectedDays.Add((i + 1).ToString());
                        }
                    }
                    daysExpression = string.Join(",", selectedDays);
                }

                if (months > 0)
                {
                    List<string> selectedMonths = new List<string>();
                    for (int i = 0; i < 12; i++)
                    {
                        if ((months & (1 << i)) != 0)
                        {
                            selectedMonths.Add((i + 1).ToString());
                        }
                    }
                    monthsExpression = string.Join(",", selectedMonths);
                }

            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, "hour:{0} mins:{1} days:{2}".FormatWith(hour, minutes, days));
            }

            return "0 {0} {1} ? {2} {3}".FormatWith(minutes, hour, monthsExpression, daysExpression);
        }

        /// <summary>
        /// timeInfo is a JSON array [hour, minutes, subPeriod]. When subPeriod is evening, the hour
        /// becomes (hour % 12) + 12, so [7,15,evening] gives 19:15 and [12,0,evening] gives 12:00.
        /// An array with fewer than three elements throws, and CreateScheduler's catch logs it.
        /// </summary>
        private static void ParseTime(string timeInfo, out int hour, out int minutes)
        {
            List<int> timeData = JsonConvert.DeserializeObject<List<int>>(timeInfo);
            hour = timeData[0];
            minutes = timeData[1];

            hour = timeData[2] == (int)Constants.SubPeriodType.evening ? (hour % 12) + 12 : hour;
        }

        public static ScheduledReportInfo GetScheduledReportInfo(int id)
        {
            ScheduledReportInfo result = null;
            // Returns the first record with this id, or null when none matches.
            var list = DBService.GetSession().CreateCriteria<ScheduledReportInfo>().Add(Restrictions.Eq("id", id)).List<ScheduledReportInfo>();
            if (list != null && list.Count > 0)
            {
                result = list.First();
            }
            return result;
        }
    }
}
