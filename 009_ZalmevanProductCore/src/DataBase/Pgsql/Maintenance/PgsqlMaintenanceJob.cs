/*
 * Runs database maintenance on a weekly Quartz trigger built from the cached
 * PgsqlMaintenanceConfig. Initialize reads the config, skips scheduling when it is paused,
 * converts Day and Time into a day bit plus hour and minute, and keeps the resulting scheduler in
 * a static field. ModifySchedule, Pause and Resume first write the config through
 * PgsqlMaintenanceConfig.Put and then shut down the scheduler, rebuild it, or both. Each trigger
 * calls PgsqlMaintenanceManager.execute.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance
{
    public class PgsqlMaintenanceJob : IJob
    {
        private static string key = "PgsqlMaintenance";
        private static string jobName = key + "Job";
        private static string groupName = key + "Group";
        /// <summary>
        /// Set only by Initialize. Pause and ModifySchedule shut it down but keep the reference,
        /// and a later Initialize replaces it.
        /// </summary>
        private static IScheduler scheduler;
        public static bool isPaused;
        public static bool isRunning;
        public static void Initialize()
        {
            // Any failure is logged and swallowed, so a bad schedule or missing config leaves the
            // job unscheduled without the caller knowing.
            try
            {
                Log.Info("PgsqlMaintanenceJob Job Initializing...");
                PgsqlMaintenanceConfig Config = PgsqlMaintenanceConfig.Get();
                if (Config.IsPaused)
                {
                    Log.Info("PgsqlMaintenanceJob is paused. Skipping initialization.");
                    return;
                }
                ParseSchedule(Config.Day, Config.Time, out int Day, out int Hour, out int Minute);

                // The day bit from ParseSchedule is passed together with the hour and minute; the
                // other arguments are fixed.
                ITrigger Trigger = SchedulerUtil.PrepareTrigger("PgsqlMaintenanceTrigger", null, PeriodType.Monthly, Hour, Minute, -1, Day, 24, 0, null, null);
                scheduler = SchedulerUtil.ScheduleJob<PgsqlMaintenanceJob>(jobName, groupName, null, Trigger);
            }catch(Exception ex)
            {
                Log.Exception(ex);

            }
        }

        public static DateTime GetNextFireTime()
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            PgsqlMaintenanceManager.execute();
            return Task.CompletedTask;
        }


        public static void ModifySchedule(string time,string day)
        {
            // Parses first only to validate. An unknown day or malformed time throws here, before
            // the config is touched.
            ParseSchedule(day, time, out _, out _, out _);
            PgsqlMaintenanceConfig db = PgsqlMaintenanceConfig.Get();
            db.Day = day;db.Time = time;
            // Saving a new schedule always un-pauses the job, even if it was paused before.
            db.IsPaused = false;
            PgsqlMaintenanceConfig.Put(db);

            // The old scheduler must be shut down before Initialize creates a new one, or the old
            // trigger would keep firing beside the new one.
            if(scheduler!=null)scheduler.Shutdown();
            Log.Info("ReInitializing PgSqlMaintenanceJob with updated Schedule: " + day+" at "+time);
            Initialize();
        }

        public static void Pause()
        {
            PgsqlMaintenanceConfig db = PgsqlMaintenanceConfig.Get();
            if(db.IsPaused)
            {
                Log.Info("PgSqlMaintenanceJob is already paused");
                return;
            }

            // The flag is saved before the shutdown, so Initialize skips scheduling even if it
            // runs again later, for example after a restart.
            db.IsPaused = true;
            PgsqlMaintenanceConfig.Put(db);
            if(scheduler!=null)
            {
                scheduler.Shutdown();
                Log.Info("PgSqlMaintenanceJob paused");
            }
        }

        public static void Resume()
        {
            PgsqlMaintenanceConfig db = PgsqlMaintenanceConfig.Get();
            if (!db.IsPaused)
            {
                Log.Info("PgSqlMaintenanceJob is not paused. Hence quitting resume.");
                return;
            }

            // The flag must be cleared and saved before Initialize, because Initialize returns
            // early while the stored config says paused.
            db.IsPaused = false;
            PgsqlMaintenanceConfig.Put(db);
            Log.Info("Resuming PgSqlMaintenanceJob");
            Initialize();
        }

        private static void ParseSchedule(string day, string time, out int dayBit, out int hr, out int min)
        {
            // The day name's value in Days becomes a single set bit: a value of 3 gives 1 << 3 =
            // 8. Enum.Parse is case-sensitive here and throws on an unknown name.
            dayBit = 1 << (int)Enum.Parse(typeof(Days), day);

            // "12:00" gives hr 12 and min 0. A time without ':' throws IndexOutOfRangeException,
            // and a non-numeric part throws FormatException. The ranges of the numbers are not
            // checked.
            string[] splitted = time.Split(':');
            hr = int.Parse(splitted[0]);
            min = int.Parse(splitted[1]);
        }
    }
}
