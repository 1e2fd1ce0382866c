/*
 * Schedules and runs PostgreSQL backups through Quartz, with one scheduler for each stored
 * PgsqlBackupConfig, kept in the shared Schedulers dictionary under the config id. Initialize
 * loads every config once and calls CreateBackupScheduler for each. AddNew and Update save a
 * config, schedule it again and write back the next fire time that GetNextFireTime reads from that
 * dictionary. When a trigger fires, Execute takes the config object from the job data, skips it if
 * disabled, and passes its id to TaskManager.Run. Start, one of the IPeriodicTask members, reloads
 * the config by id and calls PgsqlBackupManager.BackupDB.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;

using Npgsql;

using Quartz;
using Quartz.Impl;

namespace Zalmevan.ProductCore.DataBase
{
    public class PgsqlBackupJob : IJob, IPeriodicTask
    {
        private static readonly ISchedulerFactory SchedulerFactory = new StdSchedulerFactory();
        /// <summary>
        /// Maps config id to the scheduler returned by ScheduleJob, so GetNextFireTime can query
        /// it. Rescheduling overwrites the entry, and nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<int, IScheduler> Schedulers = new Dictionary<int, IScheduler>();

        /// <summary>
        /// Set before the configs load and reset only if the load throws, so repeat calls do
        /// nothing after success and a later call can retry after failure. Errors inside
        /// CreateBackupScheduler are caught there and do not reset it.
        /// </summary>
        private static bool IsInitialized = false;

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    IsInitialized = true;
                    var configs = DBService.GetSession().QueryOver<PgsqlBackupConfig>().List<PgsqlBackupConfig>();
                    if (configs != null && configs.Count > 0)
                    {
                        foreach (PgsqlBackupConfig config in configs)
                        {
                            Log.Info("Initializing PgsqlBackupJob " + config.configName);
                            CreateBackupScheduler(config);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                IsInitialized = false;
                Log.Exception(e, "Exception occurred while initializing Scheduler in PgsqlBackup.");
            }
        }

        /// <summary>
        /// Job name and group are both "PgsqlBackup_{id}" and the trigger is "{id}_trigger", the
        /// same names Unschedule uses. The config object goes into the job data under "Config", and
        /// Execute reads isEnabled from it. Exceptions are logged and swallowed, so a failed
        /// schedule leaves the Schedulers entry as it was.
        /// </summary>
        public static void CreateBackupScheduler(PgsqlBackupConfig config)
        {
            try
            {
                var jobName = GetBackupJobName(config.configId);

                int hour, minute;
                // Splits frequency.time into hour and minute for the trigger.
                ScheduleReportOrganizer.ParseTime(config.frequency.time, out hour, out minute);
                // The trigger repeats every 24 hours at second 0 of the configured time.
                var trigger = SchedulerUtil.PrepareTrigger("{0}_trigger".FormatWith(config.configId),
                    jobName,
                    (PeriodType)config.frequency.type,
                    hour,
                    minute,
                    config.frequency.date,
                    config.frequency.day,
                    repeatInterval: 24,
                    seconds: 0,
                    cronExpression: config.frequency.cronExpression);

                var scheduler = SchedulerUtil.ScheduleJob<PgsqlBackupJob>(jobName, jobName, new Dictionary<string, object>() { { "Config", config } }, trigger);
                Schedulers[config.configId] = scheduler;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// For config id 7 this gives "PgsqlBackup_7", used as both job name and group.
        /// </summary>
        private static string GetBackupJobName(int ConfigId)
        {
            return $"PgsqlBackup_{ConfigId}";
        }

        /// <summary>
        /// Schedules only after a successful insert, because configId is the scheduler key, job
        /// name and task id. The next fire time is then saved by a second update whose result is
        /// ignored, and only the insert result is returned.
        /// </summary>
        public static bool AddNew(PgsqlBackupConfig config)
        {
            bool saveResult = DBService.Insert(config);
            if (saveResult)
            {
                CreateBackupScheduler(config);

                // Create Task Info Entry
                TaskInfo.Get<PgsqlBackupJob>(config.configId);

                config.nextRunTime = GetNextFireTime(config.configId);
                DBService.Update(config);
            }

            return saveResult;
        }

        /// <summary>
        /// Unschedules only when a scheduler is known for the id, then schedules again before
        /// reading nextRunTime, so the saved time follows the new frequency. The return value
        /// covers only the database update, since scheduling errors are logged inside
        /// CreateBackupScheduler.
        /// </summary>
        public static bool Update(PgsqlBackupConfig config)
        {
            // Unschedule
            if (Schedulers.ContainsKey(config.configId))
                Unschedule(config);

            // Schedule Back
            CreateBackupScheduler(config);

            config.modifiedDate = DateTime.UtcNow;
            config.nextRunTime = GetNextFireTime(config.configId);
            bool saveResult = DBService.Update(config);

            return saveResult;
        }

        /// <summary>
        /// The Schedulers entry stays in place after unscheduling. Errors are logged with the
        /// config id and not rethrown.
        /// </summary>
        public static void Unschedule(PgsqlBackupConfig config)
        {
            try
            {
                string jobName = GetBackupJobName(config.configId);
                var triggerId = "{0}_trigger".FormatWith(config.configId);

                SchedulerUtil.UnScheduleJob(triggerId, jobName);
            }
            catch (Exception e)
            {
                Log.Exception(e, config.configId.ToString());
            }
        }

        /// <summary>
        /// Quartz entry point for each trigger firing. The backup itself runs through TaskManager,
        /// and this method returns a completed task at once.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            JobDataMap dataMap = context.JobDetail.JobDataMap;

            var config = (PgsqlBackupConfig)dataMap["Config"];

            // if Backup's State is Paused - then Cancel the Backup process.
            if (!config.isEnabled)
            {
                Log.Warn($"Backup named {config.configName} is in paused state so it will not be executed.");
                return Task.CompletedTask;
            }

            TaskManager.Run<PgsqlBackupJob>(config.configId, 0, config.configName);

            return Task.CompletedTask;
        }

        /// <summary>
        /// If no scheduler is stored for the id, the dictionary lookup throws and the method
        /// returns DateTime.MinValue. This happens, for example, when CreateBackupScheduler failed
        /// for that config, and AddNew and Update then save MinValue as nextRunTime.
        /// </summary>
        public static DateTime GetNextFireTime(int ConfigId)
        {
            try
            {
                var jobName = GetBackupJobName(ConfigId);
                return QuartzUtil.GetNextFireTime(Schedulers[ConfigId], jobName, jobName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"BackupId:{ConfigId}");
                return DateTime.MinValue;
            }
        }

        #region IPeriodicTask Functions
        /// <summary>
        /// Grants access for every config id and user id.
        /// </summary>
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return (ConfigId, userId) => true;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextFireTime;
        }

        /// <summary>
        /// Reports success for every id and task data.
        /// </summary>
        public TaskResult CanStart(int Id, Dictionary<string, object> taskData = null)
        {
            return TaskResult.Success;
        }

        /// <summary>
        /// Loads the config by id at run time rather than using the object held in the job data.
        /// </summary>
        public void Start(int ConfigId, Dictionary<string, object> taskData = null)
        {
            var config = PgsqlBackupConfig.GetConfig(ConfigId);

            Log.Info("Running Database Backup job - " + config.configName);
            PgsqlBackupManager.BackupDB(config, taskData);
        }
        #endregion
    }
}
