/*
 * Schedules alert policies as Quartz jobs and reports when each will next fire. Initialize loads
 * every non-temporary policy from the database and passes each to CreateScheduler. CreateScheduler
 * picks a trigger shape from the policy's settings type, may delay the first start so late audit
 * data can arrive, schedules a ScheduledAlertJob carrying the policy id, and records the returned
 * scheduler in a static map. GetNextFireTime reads that map, or for Notification policies the task
 * info of their expanded scopes, and CreateScheduler stores its answer as the policy's
 * nextExecution. Reschedule and Cleanup go through Unschedule, which rebuilds the same job name
 * and trigger key that CreateScheduler used.
 */
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using AppEnvironment;
    using Common.Constants;
    using Common.Extensions;
    using Common.Utils;
    using Constants;
    using Caching;
    using Persistence;
    using PeriodicTaskManagement;
    using Quartz.Impl.Matchers;
    using Reporting.Configuration;
    using Reporting.Scheduler;
    using NHibernate.Criterion;

    public class AlertScheduler
    {
        /// <summary>
        /// Maps a policy id to the scheduler its job was placed on; GetNextFireTime treats an id
        /// missing from here as not scheduled, and each CreateScheduler call overwrites the entry
        /// for its id.
        /// </summary>
        private static readonly Dictionary<long, Quartz.IScheduler> Schedulers = new Dictionary<long, Quartz.IScheduler>();
        /// <summary>
        /// Minutes the first run is held back so late-arriving audit logs are still collected;
        /// defaults to 60 unless the static constructor reads an override from config.
        /// </summary>
        public static int auditCollectionDelay = 60;
        /// <summary>
        /// Lowest interval, in minutes, for NewEvents and Threshold policies; the
        /// AlertPolicy_MinFireInterval config key can replace it.
        /// </summary>
        public static readonly int MIN_FIRE_INTERVAL = 13; // minutes
        /// <summary>
        /// While true, the Threshold interval is not scaled by severity in
        /// GetTimeSpanForFireInterval.
        /// </summary>
        public static readonly bool SeverityBasedMinFireIntervalDisabled = true;

        /// <summary>
        /// Runs once before the class is first used, so config overrides are in place before any
        /// trigger is built; keys absent from config keep the defaults above.
        /// </summary>
        static AlertScheduler()
        {
            if (AppConfig.HasConfig("auditCollectionDelay"))
            {
                auditCollectionDelay = AppConfig.ReadConfig<int>("auditCollectionDelay");
                Log.Preview($"Warning: Audit Log will be collected with {auditCollectionDelay} minutes delay.");
            }
            if (AppConfig.HasConfig("AlertPolicy_MinFireInterval"))
            {
                MIN_FIRE_INTERVAL = AppConfig.ReadConfig<int>("AlertPolicy_MinFireInterval");
            }
            if (AppConfig.HasConfig("AlertPolicy_SeverityBasedMinFireIntervalDisabled"))
            {
                SeverityBasedMinFireIntervalDisabled = AppConfig.ReadConfig<bool>("AlertPolicy_SeverityBasedMinFireIntervalDisabled");
            }
        }

        /// <summary>
        /// Set to true before loading starts, so any later call skips loading; the catch block
        /// resets it so a failed load can be retried.
        /// </summary>
        private static bool IsInitialized = false;

        /// <summary>
        /// Per-policy errors are caught inside CreateScheduler and do not stop the loop; a failure
        /// in the query or the cache put aborts the rest of the pass.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    IsInitialized = true;
                    using (var session = DBService.GetSession())
                    {
                        var allAlertPolicy = session.CreateCriteria<AlertPolicy>().Add(Restrictions.Eq("isTemporary", false)).List<AlertPolicy>();
                        Log.Info($"Initializing {allAlertPolicy.Count} Alert Policy Started. ");
                        foreach (var alertPolicy in allAlertPolicy)
                        {
                            Log.Preview($"Initializing Alert Policy for Schedule >{alertPolicy.id} {alertPolicy.name}");
                            CreateScheduler(alertPolicy);
                            TableCache.Put(alertPolicy, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Lets a later call retry; policies scheduled before the failure keep their jobs.
                IsInitialized = false;
                Log.Exception(e, "Exception occurred while initializing");
            }
        }

        /// <summary>
        /// Schedules one policy; isFirstTime makes the first run wait the full
        /// auditCollectionDelay. Exceptions are logged and not rethrown, so callers get no signal
        /// of failure.
        /// </summary>
        public static void CreateScheduler(AlertPolicy alertPolicy, bool isFirstTime = false)
        {
            try
            {
                // Internal, temporary, disabled and on-hold policies get no job; only the internal
                // case resets nextExecution, to default(DateTime).
                if (alertPolicy.isInternal)
                {

                    Log.Preview($"The alert policy " + alertPolicy.name + " is not scheduled due to demo/internal mode.");
                    alertPolicy.nextExecution = default(DateTime);
                    return;
                }
                else if (alertPolicy.isTemporary)
                {
                    Log.PreviewDetail("Alert policy is not scheduled since its created for temp purpose");
                    return;
                }
                else if (alertPolicy.status == (int)AlertPolicyStatus.Disabled)
                {
                    Log.Preview("Alert Policy is not scheduled since its paused");
                    return;
                }
                else if (alertPolicy.status == (int)AlertPolicyStatus.EnabledOnHold || alertPolicy.status == (int)AlertPolicyStatus.DisabledOnHold)
                {
                    Log.PreviewDetail("Alert policy is not scheduled since its on hold");
                    return;
                }

                Log.Preview($"Creating Scheduler for AlertPolicy - {alertPolicy.name}|{alertPolicy.id}");
                // Must come before GetTimeSpanForFireInterval, which reads accuracyMinutes for
                // Threshold policies.
                alertPolicy.SetAccuracyMinutes();
                // The same string serves as job name and job group, here and in GetNextFireTime
                // and Unschedule.
                string scheduleJobName = GetScheduleJobName(alertPolicy.id);
                var timeSpan = GetTimeSpanForFireInterval(alertPolicy);
                Quartz.ITrigger trigger;
                // NewEvents policies repeat every MIN_FIRE_INTERVAL minutes, 13 by default.
                if (alertPolicy.alertSettings.type == AlertSettingsType.NewEvents)
                {
                    trigger = SchedulerUtil.PrepareTrigger(
                        "{0}_trigger".FormatWith(alertPolicy.id),
                        scheduleJobName,
                        PeriodType.Minute,
                        -1,
                        -1,
                        -1,
                        -1,
                        (int) timeSpan.TotalMinutes,
                        0);
                    Log.Preview($"{alertPolicy.name} scheduled for every {MIN_FIRE_INTERVAL} minutes.");
                }
                else if (alertPolicy.alertSettings.type == AlertSettingsType.Threshold)
                {
                    // A Day-unit threshold runs daily at the hour taken from
                    // GetTimeSpanForFireInterval, which is 7 for this case, with 24 passed as the
                    // interval.
                    if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                    {
                        trigger = SchedulerUtil.PrepareTrigger(
                            "{0}_trigger".FormatWith(alertPolicy.id),
                            scheduleJobName,
                            PeriodType.Daily,
                            (int) timeSpan.TotalHours,
                            0,
                            -1,
                            -1,
                            24,
                            0);
                        Log.Preview($"{alertPolicy.name} scheduled for every day 7 AM as duration unit is Day");
                    }
                    else
                    {
                        // Other threshold units repeat every max(MIN_FIRE_INTERVAL,
                        // accuracyMinutes) minutes, e.g. accuracyMinutes 30 with the default 13
                        // gives 30, and accuracyMinutes 5 gives 13.
                        trigger = SchedulerUtil.PrepareTrigger(
                            "{0}_trigger".FormatWith(alertPolicy.id),
                            scheduleJobName,
                            PeriodType.Minute,
                            -1,
                            -1,
                            -1,
                            -1,
                            (int) timeSpan.TotalMinutes,
                            0);
                    }

                    Log.Preview($"{alertPolicy.name} scheduled for every {timeSpan.TotalMinutes} minutes.");
                }
                else if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                {
                    // Both daily comparisons run once a day at hour 8, the Compare span from
                    // GetTimeSpanForFireInterval.
                    if (alertPolicy.alertSettings.alertCompareTo.EqualsAnyOf(AlertCompareTo.Yesterday, AlertCompareTo.SameDayInPreviousWeek))
                    {
                        trigger = SchedulerUtil.PrepareTrigger(
                            "{0}_trigger".FormatWith(alertPolicy.id),
                            scheduleJobName,
                            PeriodType.Daily,
                            (int)timeSpan.TotalHours,
                            0,
                            -1,
                            -1,
                            24,
                            0);
                        Log.Preview(alertPolicy.name + " scheduled for every day 8 AM");
                    }
                    else if (alertPolicy.alertSettings.alertCompareTo.EqualsAnyOf(AlertCompareTo.LastWeek))
                    {
                        // adding +1 here to make doy endpoint compactiable, as dow starts from 0 here
                        var firstDayOfWeek = ((int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek) + 1;
                        Log.Preview($"FirstDayOfWeek:{CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek}");
                        // Weekly at hour 8 on the current culture's first day of the week, so the
                        // day depends on the machine's culture.
                        trigger = SchedulerUtil.PrepareTrigger(
                            "{0}_trigger".FormatWith(alertPolicy.id),
                            scheduleJobName,
                            PeriodType.Weekly,
                            (int)timeSpan.TotalHours,
                            0,
                            -1,
                            firstDayOfWeek,
                            -1,
                            0);
                        Log.Preview($"{alertPolicy.name} scheduled for {CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek} 8 AM");
                    }
                    else if (alertPolicy.alertSettings.alertCompareTo.EqualsAnyOf(AlertCompareTo.LastMonth))
                    {
                        // Monthly at hour 8, with 1 passed as the day of month.
                        trigger = SchedulerUtil.PrepareTrigger(
                            "{0}_trigger".FormatWith(alertPolicy.id),
                            scheduleJobName,
                            PeriodType.Monthly,
                            (int)timeSpan.TotalHours,
                            0,
                            1,
                            -1,
                            -1,
                            0);
                        Log.Preview(alertPolicy.name + " scheduled for every month on 1st day");
                    }
                    else
                    {
                        // An unknown compare target leaves the policy without a job and
                        // nextExecution unchanged.
                        Log.Error($"Invalid AlertCompareTo: {alertPolicy.alertSettings.alertCompareTo}");
                        return;
                    }
                }
                else if (alertPolicy.alertSettings.type == AlertSettingsType.Notification)
                {
                    // Notification policies get no Quartz job; their next time is the earliest
                    // scheduled collection of their scopes, as computed by GetNextFireTime.
                    alertPolicy.nextExecution = GetNextFireTime(alertPolicy.id);
                    Log.Preview($"AlertPolicy {alertPolicy.id} is scheduled and its next fire time is {alertPolicy.nextExecution:o}");
                    return;
                }
                else
                {
                    Log.Error($"Invalid AlertSettingType: {alertPolicy.alertSettings.type}");
                    return;
                }

                // Minutes to push the trigger's start back from now; zero keeps the start the
                // trigger was built with.
                var firstAuditCollectionDelay = 0d;
                if (isFirstTime)
                {
                    firstAuditCollectionDelay = auditCollectionDelay;
                }
                else
                {
                    //if AlertPolicy recentExecution was not there then we need to check the AlertPolicy created time & modified time diff
                    //to make a decision, like if that diff time is less than auditCollectionDelay then we need to make next collection to the auditCollectionDelay
                    //it necessary for the policy to collect the logs that were delayed and adviced about the same in the description section when scope is changed
                    if (alertPolicy.recentExecution == default(DateTime))
                    {
                        // Example: with auditCollectionDelay 60 and a policy modified 20 minutes
                        // after it was created, the first run starts 40 minutes from now; a gap of
                        // 60 minutes or more adds no delay.
                        var alertPolicyModifiedAgo = alertPolicy.modifiedDate - alertPolicy.createdDate;
                        Log.Info($"AlertPolicy recentExecution is empty and diff {alertPolicyModifiedAgo.TotalMinutes} ");
                        if (alertPolicyModifiedAgo.TotalMinutes < auditCollectionDelay)
                        {
                            firstAuditCollectionDelay = auditCollectionDelay - alertPolicyModifiedAgo.TotalMinutes;
                        }
                    }
                }

                // Rebuilds the trigger with its existing settings and only a new start time,
                // measured from UtcNow.
                if (firstAuditCollectionDelay != 0)
                    trigger = trigger.GetTriggerBuilder()
                        .StartAt(DateTime.UtcNow.AddMinutes(firstAuditCollectionDelay)).Build();

                // The job data carries only the policy id, which the job receives when it fires.
                var scheduler = SchedulerUtil.ScheduleJob<ScheduledAlertJob>(scheduleJobName, scheduleJobName,
                    new Dictionary<string, object>() {{"id", alertPolicy.id}}, trigger);

                // Stored before GetNextFireTime is called, because that method returns MinValue
                // for ids missing from this map.
                Schedulers[alertPolicy.id] = scheduler;
                var nextFireTime = GetNextFireTime(alertPolicy.id);
                alertPolicy.nextExecution = nextFireTime;
                Log.Preview($"AlertPolicy {alertPolicy.id} is scheduled and its next fire time is {nextFireTime:o}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Embedding the id gives each policy its own job, and the same id-based name lets
        /// Unschedule and GetNextFireTime find the job again.
        /// </summary>
        private static string GetScheduleJobName(long scheduleId)
        {
            return $"ZalmeVan.ProductCore.Essentials.Alerting.AlertScheduler_{scheduleId}";
        }

        /// <summary>
        /// DateTime.MinValue means no answer: the policy is unscheduled, its id is not positive,
        /// its scopes are null, or a lookup threw.
        /// </summary>
        public static DateTime GetNextFireTime(long alertPolicyId)
        {
            try
            {
                // Reads the policy from TableCache, not the database.
                AlertPolicy policy = TableCache.Get<AlertPolicy>(alertPolicyId.ToString());
                //get scope details based on policyId. expand scope data
                if (policy.alertSettings.type == AlertSettingsType.Notification)
                {
                    ReportConfig config = ReportConfigCache.Get(policy.reportId, 0);
                    // The report's workload type selects the entity name that task info is stored
                    // under.
                    string entityName = SyncSourceConfig.ItemsByWorkLoad[config.workloadType];
                    List<int> dynamicScopes = Essentials.Delegation.DynamicScope.DynamicScopeManager.GetExpandedScopeData(policy.dynamicScope, policy.addedBy);
                    if (dynamicScopes != null)
                    {
                        //get nextschedule for those scopes through task info
                        DateTime nextFireTime = DateTime.MaxValue;
                        // Keeps the earliest nextSchedule over all scopes, e.g. scopes due at
                        // 10:00 and 09:30 give 09:30; an empty scope list returns
                        // DateTime.MaxValue.
                        foreach (int scopeId in dynamicScopes)
                        {
                            TaskInfo taskInfo = TaskInfo.Get(entityName, scopeId, 0);
                            nextFireTime = nextFireTime > taskInfo.nextSchedule ? taskInfo.nextSchedule : nextFireTime;
                        }
                        return nextFireTime;
                    }
                    // Reached only when scope expansion returns null.
                    return DateTime.MinValue;
                }

                // Checked after the Notification branch, so this guard applies only to the other
                // policy types.
                if (alertPolicyId <= 0)
                    return DateTime.MinValue;

                if (Schedulers.NotContainsKey(alertPolicyId))
                {
                    Log.Info($"AlertPolicy id {alertPolicyId} is not scheduled so returning next fire time as min value. ");
                    return DateTime.MinValue;
                }

                string scheduleJobName = GetScheduleJobName(alertPolicyId);
                return QuartzUtil.GetNextFireTime(Schedulers[alertPolicyId], scheduleJobName, scheduleJobName);
            }
            catch (Exception e)
            {
                Log.Exception(e, "AlertPolicyId:" + alertPolicyId);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Estimates when the run covering data up to endTime fired, using the same interval as the
        /// trigger.
        /// </summary>
        public static DateTime PossibleFireTime(AlertPolicy alertPolicy, DateTime endTime)
        {
            var possibleGenerateTime = endTime;
            var timeSpan = GetTimeSpanForFireInterval(alertPolicy);
            if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
            {
                // Example: endTime 23:59:59 plus one second is 00:00:00 the next day, plus 8 hours
                // is 08:00, then the machine's current UTC offset is subtracted, so +05:30 gives
                // 02:30.
                possibleGenerateTime = endTime.AddSeconds(1).Date.Add(timeSpan);
                possibleGenerateTime = possibleGenerateTime.Subtract(DateTimeOffset.Now.Offset);
            }
            //For eg 12:30 is the endDateTime which should result in generation trigger time as 12:30+18sec, but if we do DateTime.Date.Add then 
            //endDateTime will become as 12:00:00 and then further add will make is possibleGenerateTime as 12:18:00 even though generation would have happened at the 12:30 but next time
            //when we calculate endDateTime its possible that endDateTime will be 12:30:00 only but generation 12:30:18 but this check on excuteEndTime will not allow to execute job since policy
            //is already collected with that duration...so thats why we should not apply that Date filter for thresholds
            else
            {
                // Example: endTime 12:30 with a 13-minute span gives 12:43, replaced by UtcNow if
                // that is later than now; Notification policies have a zero span and get endTime
                // back.
                possibleGenerateTime = endTime.Add(timeSpan);
                if (possibleGenerateTime > DateTime.UtcNow)
                {
                    Log.Preview($"When we combine endDateTime:{endTime:o} with trigger interval {timeSpan.TotalMinutes} it exceeds the current time so having currentTime:{DateTime.UtcNow:o} as possible generated time ");
                    possibleGenerateTime = DateTime.UtcNow;
                }
            }

            Log.PreviewDetail($"{alertPolicy.idForLog} PossibleAlertTriggerTime:{possibleGenerateTime:o} calculated from endTime:{endTime:o} and timeSpan:{timeSpan.ToJsonString()}");

            return possibleGenerateTime;

        }

        /// <summary>
        /// NewEvents gets MIN_FIRE_INTERVAL minutes; Threshold gets max(MIN_FIRE_INTERVAL,
        /// accuracyMinutes) minutes, or 7 hours for the Day unit; Compare gets 8 hours; any other
        /// type gets zero. For the daily, weekly and monthly triggers, the hours act as a time of
        /// day.
        /// </summary>
        private static TimeSpan GetTimeSpanForFireInterval(AlertPolicy alertPolicy)
        {
            var timeSpan = new TimeSpan(0, 0, 0);

            if (alertPolicy.alertSettings.type == AlertSettingsType.NewEvents)
            {
                timeSpan = new TimeSpan(0, MIN_FIRE_INTERVAL, 0);
            }
            else if (alertPolicy.alertSettings.type == AlertSettingsType.Threshold)
            {
                var minutes = MIN_FIRE_INTERVAL;
                if (alertPolicy.accuracyMinutes > MIN_FIRE_INTERVAL)
                {
                    minutes = alertPolicy.accuracyMinutes;
                }
                if (!SeverityBasedMinFireIntervalDisabled)
                {
                    // Integer division: severity 25 gives 25 / 10 = 2, doubling the minutes.
                    minutes = minutes * (alertPolicy.severity / 10);
                }

                if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                {
                    timeSpan = new TimeSpan(7, 0, 0);
                }
                else
                {
                    timeSpan = new TimeSpan(0, minutes, 0);
                }
            }
            //For compare fire time will be EndDateTime i.e For "Yesterday" 12 AM today will be EndDateTime
            else if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
            {
                timeSpan = new TimeSpan(8, 0, 0);
            }

            return timeSpan;
        }

        /// <summary>
        /// The trigger key and job name must match those built in CreateScheduler; errors are only
        /// logged, and the Schedulers map is left as it is.
        /// </summary>
        public static void Unschedule(AlertPolicy alertPolicy)
        {
            try
            {
                string scheduleJobName = GetScheduleJobName(alertPolicy.id);
                string triggerKey = "{0}_trigger".FormatWith(alertPolicy.id);
                SchedulerUtil.UnScheduleJob(triggerKey, scheduleJobName);
            }
            catch (Exception e)
            {
                Log.Exception(e, alertPolicy.id.ToString());
            }
        }


        /// <summary>
        /// Calls Unschedule only when this process holds a map entry for the id; without one it
        /// logs an error but still builds a new job. CreateScheduler runs with isFirstTime false,
        /// so a start delay applies only to a never-run policy that was modified soon after
        /// creation.
        /// </summary>
        public static void Reschedule(AlertPolicy alertPolicy)
        {
            if (Schedulers.ContainsKey(alertPolicy.id))
                Unschedule(alertPolicy);
            else
                Log.Error("AlertPolicy not found for id " + alertPolicy.id);

            CreateScheduler(alertPolicy);
        }

        /// <summary>
        /// Returns true once the job is unscheduled and the policy's ScheduledAlertJob task info,
        /// keyed by the id cast to int, is deleted; Unschedule swallows its own errors, so those
        /// never make this return false.
        /// </summary>
        public static bool Cleanup(AlertPolicy alertPolicy)
        {
            try
            {
                Log.Info($"Cleaning up alertPolicy data for: {alertPolicy.id}|{alertPolicy.name}");
                AlertScheduler.Unschedule(alertPolicy);

                //Delete Collectioninfo Data fro this alertpolicy
                var collectionInfo = TaskInfo.Get<ScheduledAlertJob>((int)alertPolicy.id, 0);
                collectionInfo.Delete();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, alertPolicy.ToJsonString());
                return false;
            }
        }

    }
}
