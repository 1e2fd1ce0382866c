/*
 * Runs data-retention cleanup on Quartz schedules, with one job for each RetentionConfig and the
 * schedulers kept in the static _schedulers dictionary under the config id. Initialize unschedules
 * jobs left from an earlier call, rebuilds the dictionary and schedules every stored config.
 * ModifySchedule saves a new frequency and rebuilds one config's scheduler. When a trigger fires,
 * Execute reads the config id from the job data and calls
 * RetentionHandler.ExecuteRetentionFromConfig. GetNextRunTime reads the next fire time back for
 * the controller's status message.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;

using Quartz;
using Quartz.Util;

namespace Zalmevan.ProductCore.DataBase.Retention
{
    public class DbRetentionScheduler : IJob
    {
        /// <summary>
        /// Null until Initialize runs. Lookups made before that throw and are caught, so
        /// ModifySchedule returns false and GetNextRunTime returns null.
        /// </summary>
        private static Dictionary<int, IScheduler> _schedulers;

        /// <summary>
        /// Config id 3 gives "dbRetentionJob_3". This name is both the job name and the trigger
        /// name.
        /// </summary>
        private static string GetJobName(int configId)
        {
            return $"dbRetentionJob_{configId}";
        }

        private static string GetGroupName(int configId)
        {
            return $"dbRetentionGroup_{configId}";
        }

        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing DB Retention schedulers.");

                if (_schedulers != null)
                {
                    foreach (int conId in _schedulers.Keys)
                    {
                        string jbName = GetJobName(conId);
                        string grpName = GetGroupName(conId);
                        // These arguments match the first two that ScheduleConfig passes to
                        // PrepareTrigger, so each earlier job is removed before the dictionary is
                        // replaced.
                        ProductCore.Essentials.Reporting.Scheduler.SchedulerUtil.UnScheduleJob(jbName, grpName);
                    }
                }

                _schedulers = new Dictionary<int, IScheduler>();

                var configList = DBService.GetSession().QueryOver<RetentionConfig>().List<RetentionConfig>();
                if (configList != null && configList.Count > 0)
                {
                    foreach (RetentionConfig config in configList)
                    {
                        Log.Info("Creating Schedule: " + config.ConfigName);
                        ScheduleConfig(config);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static bool ModifySchedule(int configId, ScheduleFrequency frequency)
        {
            // The config is loaded outside the try, so errors from GetConfig reach the caller. A
            // null config fails at the next line, is caught, and returns false.
            var config = RetentionConfig.GetConfig(configId);
            try
            {
                config.Frequency = frequency;
                DBService.Update(config);

                return UpdateSchedule(config);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error when updating Retention Schedule: {configId}. ");
                return false;
            }
        }

        /// <summary>
        /// Shuts down the whole existing scheduler instead of unscheduling one job, then schedules
        /// again. It returns true unconditionally, and an exception from ScheduleConfig reaches
        /// ModifySchedule after the database update has already been saved.
        /// </summary>
        private static bool UpdateSchedule(RetentionConfig config)
        {
            if (_schedulers.ContainsKey(config.ConfigId))
            {
                _schedulers[config.ConfigId].Shutdown();
            }

            ScheduleConfig(config);
            return true;
        }

        private static void ScheduleConfig(RetentionConfig retentionConfig)
        {
            string jobName = GetJobName(retentionConfig.ConfigId);
            string groupName = GetGroupName(retentionConfig.ConfigId);

            var scheduler = retentionConfig.Frequency;
            // Trigger fields come from the stored Frequency. The positional 24 and 0 fill the
            // parameters the backup job passes by name as repeatInterval and seconds, and no cron
            // expression is given.
            var trigger = SchedulerUtil.PrepareTrigger(
                jobName,
                groupName,
                scheduler.ScheduleType,
                scheduler.Hour,
                scheduler.Minute,
                scheduler.Date,
                scheduler.Weekdays,
                24,
                0);

            // Only the config id goes into the job data, under the "ConfigID" key that Execute
            // reads.
            var scheduler1 = SchedulerUtil.ScheduleJob<DbRetentionScheduler>(jobName, groupName, new Dictionary<string, object>() { { "ConfigID", retentionConfig.ConfigId } }, trigger);
            _schedulers[retentionConfig.ConfigId] = scheduler1;
        }

        /// <summary>
        /// The fire time is converted to local time. A missing entry or an uninitialized dictionary
        /// is logged and gives null.
        /// </summary>
        public static DateTime? GetNextRunTime(int configId)
        {
            try
            {
                DateTime ndTime = Zalmevan.Common.Utils.QuartzUtil.GetNextFireTime(_schedulers[configId], GetJobName(configId), GetGroupName(configId));
                return ndTime.ToLocalTime();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        public Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;
            int configId = dataMap.GetIntValue("ConfigID");
            // Unlike the runNow endpoint, no profile id is passed here.
            RetentionHandler.ExecuteRetentionFromConfig(configId);

            Log.Info("Completed Retention Schedule - " + dataMap.GetString("ConfigName"));
            return Task.CompletedTask;
        }
    }
}
