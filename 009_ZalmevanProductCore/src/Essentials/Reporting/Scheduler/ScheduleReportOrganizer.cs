/*
 * Keeps one Quartz scheduler per scheduled report, keyed by report id in the static Schedulers
 * map, and ties database changes to ScheduledReportInfo records to that map. Initialize loads
 * every stored record once and schedules each one through CreateScheduler. AddNew, Update and
 * Delete save a record, then create, replace or clean up its job, recompute permissions and adjust
 * usage tracking. The job name and the trigger name are both built from the record id, so
 * CreateScheduler, Unschedule, GetNextFireTime and UpdatingCacheForStatusUpdate must build them
 * the same way. The remaining methods format schedule times for display, check schedule names, and
 * handle subscription requests and subscriber lists.
 */
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class ScheduleReportOrganizer
    {
        private static readonly ISchedulerFactory SchedulerFactory = new StdSchedulerFactory();
        /// <summary>
        /// Process-wide map from scheduled report id to the IScheduler returned when its job was
        /// registered; CreateScheduler writes entries and the lookups below read them.
        /// </summary>
        private static readonly Dictionary<int, IScheduler> Schedulers = new Dictionary<int, IScheduler>();
        /// <summary>
        /// Guards Initialize so stored schedules are loaded only once, unless loading throws.
        /// </summary>
        private static Boolean IsInitialized;
        /// <summary>
        /// Set by RegisterOnHoldStatusValidator; ExecuteOnHoldStatusValidator runs it before every
        /// insert and every update.
        /// </summary>
        private static Action<ScheduledReportInfo> OnHoldStatusValidator;
        public static void Initialize()
        {
            try
            {
                if (IsInitialized == false)
                {
                    // Set before loading so a repeated call skips the load; the catch clears it
                    // again so the next call can retry a failed load.
                    IsInitialized = true;
                    PhantomExportHelper.Initialize();
                    using (var session = DBService.GetSession())
                    {
                        // Loads every stored schedule; a record whose scheduling throws is logged
                        // inside CreateScheduler and does not stop the loop.
                        var res = session.CreateCriteria<ScheduledReportInfo>().List<ScheduledReportInfo>();
                        foreach (var item in res)
                        {
                            CreateScheduler(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IsInitialized = false;
                Log.Exception(ex, "Exception occurred while initializing Scheduler in ScheduleReportOrganizer.");
            }

        }

        /// <summary>
        /// Only the last registered callback is kept; registering again replaces it.
        /// </summary>
        public static void RegisterOnHoldStatusValidator(Action<ScheduledReportInfo> callbackAction)
        {
            OnHoldStatusValidator = callbackAction;
        }

        public static void ExecuteOnHoldStatusValidator(ScheduledReportInfo scheduledReportInfo)
        {
            // With no registered validator the record passes on unchanged and only an error is
            // logged.
            if (OnHoldStatusValidator is not null)
                OnHoldStatusValidator(scheduledReportInfo);
            else
                Log.Error("Please Register OnHoldStatusValidator function first!");
        }

        /// <summary>
        /// Builds a trigger from the record's schedule fields and registers a ScheduledReportJob
        /// under the id-based job name, storing the record itself in the job data under the "data"
        /// key. The returned scheduler replaces any earlier Schedulers entry for the same id. Any
        /// exception is logged and swallowed, so callers cannot tell whether scheduling happened.
        /// </summary>
        private static void CreateScheduler(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                // In demo mode nothing is scheduled and no Schedulers entry is added, so
                // GetNextFireTime and UpdatingCacheForStatusUpdate later find nothing for this id.
                if (AppConfig.IsDemoMode)
                {
                    Log.Info("The report scheduler " + scheduledReportInfo.name + " is not scheduled due to demo mode.");
                    return;
                }
                string scheduleJobName = GetScheduleJobName(scheduledReportInfo.id);
                // Converts the stored 12-hour time array into a 24-hour hour and minute for the
                // trigger; see ParseTime for a worked example.
                ParseTime(scheduledReportInfo.time, out int hour, out int min);
                // The trigger name "{id}_trigger" must match the name that Unschedule builds.
                var trigger = SchedulerUtil.PrepareTrigger($"{scheduledReportInfo.id}_trigger", scheduleJobName, (PeriodType)scheduledReportInfo.scheduleType, hour, min, scheduledReportInfo.date, scheduledReportInfo.days, 24, 0, scheduledReportInfo.cronExpression, scheduledReportInfo.customExpression);
                var scheduler = SchedulerUtil.ScheduleJob<ScheduledReportJob>(scheduleJobName, scheduleJobName, new Dictionary<string, object>() { { "data", scheduledReportInfo } }, trigger);
                SchedulerUtil.SetWeekEndCalendar(scheduler);
                Schedulers[scheduledReportInfo.id] = scheduler;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// The same string serves as both job name and job group, so it must stay identical across
        /// scheduling, lookup and unscheduling.
        /// </summary>
        private static string GetScheduleJobName(int scheduleId)
        {
            return $"ZalmeVan.Office365.Operations.Reporting.Scheduler_{scheduleId}";
        }
        public static DateTime GetNextFireTime(int scheduleId)
        {
            try
            {
                // Ids of zero or below are treated as unsaved records and return DateTime.MinValue
                // without a lookup.
                if (scheduleId <= 0)
                    return DateTime.MinValue;
                string scheduleJobName = GetScheduleJobName(scheduleId);
                // An id with no Schedulers entry (demo mode, or scheduling that threw) throws
                // KeyNotFoundException here, and the catch turns that into DateTime.MinValue.
                return QuartzUtil.GetNextFireTime(Schedulers[scheduleId], scheduleJobName, scheduleJobName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"ScheduleId:{scheduleId}");
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Removes the trigger and job by the same names CreateScheduler used; it leaves the id's
        /// entry in Schedulers in place.
        /// </summary>
        public static void Unschedule(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                string scheduleJobName = GetScheduleJobName(scheduledReportInfo.id);
                string triggerName = $"{scheduledReportInfo.id}_trigger";
                SchedulerUtil.UnScheduleJob(triggerName, scheduleJobName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, scheduledReportInfo.id.ToString());
            }
        }
        public static string GetDefaultExportLocation()
        {
            // A path under the install root with a trailing backslash; VerifyDefaultProperties
            // uses it when a record has no export location.
            return ProductFolder.installedRoot + @"\ScheduledReports\Office365\";
        }
        /// <summary>
        /// Prepares and validates the record, then inserts it. Only a successful insert leads to
        /// scheduling and to the TaskInfo.Get call for its id. The permission recompute and the
        /// usage tracking run whatever the insert returned.
        /// </summary>
        public static bool AddNew(long profileId, ScheduledReportInfo scheduledReportInfo)
        {
            ConfigurationProfileServiceIdMap.CreateScheduledReportRequest(scheduledReportInfo);
            ExecuteOnHoldStatusValidator(scheduledReportInfo);
            VerifyDefaultProperties(scheduledReportInfo);
            bool result = DBService.Insert(scheduledReportInfo);
            // Runs after Insert: if the id is still 0 it becomes 1 before scheduling, permissions
            // and usage tracking use it.
            changeSerialDefaultValue(scheduledReportInfo);
            if (result)
            {
                CreateScheduler(scheduledReportInfo);
                TaskInfo.Get<ScheduledReportJob>(scheduledReportInfo.id);
            }
            ScheduleReportPermissionManager.Recompute(scheduledReportInfo.id);

            // Add Scheduler Count
            DynamicPersistentModelUsageTracker.updateUsageInfo($"scheduleId:{scheduledReportInfo.id}", new List<ReportDetails>(), new List<ReportDetails>(scheduledReportInfo.reportsDetailsObject.Values), false);


            return result;
        }
        /// <summary>
        /// Order matters here. Usage for the stored version is removed first, with the old details
        /// as the removed list and an empty added list. Then the record is validated and saved, its
        /// job is replaced, permissions are recomputed, and usage is added back for the new
        /// details.
        /// </summary>
        public static bool Update(long profileId, ScheduledReportInfo scheduledReportInfo)
        {
            var prevScheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(scheduledReportInfo.id);
            // Reduce Count for before Info
            DynamicPersistentModelUsageTracker.updateUsageInfo($"scheduleId:{scheduledReportInfo.id}", new List<ReportDetails>(prevScheduledReportInfo.reportsDetailsObject.Values), new(), false);
            // Clears the cached usage entries for this schedule key before the new details are
            // counted again.
            IntermediateViewTrackerCache.RemoveUsageInfo(new List<string> { $"scheduleId:{scheduledReportInfo.id}" });

            ExecuteOnHoldStatusValidator(scheduledReportInfo);
            VerifyDefaultProperties(scheduledReportInfo);
            bool result = DBService.Update(scheduledReportInfo);
            // A failed database update returns here, after the old usage was removed and before
            // rescheduling or adding usage back.
            if (result == false)
                return false;
            // Unschedule runs only for ids that have a Schedulers entry; CreateScheduler below
            // runs either way and overwrites the entry.
            if (Schedulers.ContainsKey(scheduledReportInfo.id))
            {
                Unschedule(scheduledReportInfo);
            }
            else
            {
                Log.Error("Schedule info not found for id " + scheduledReportInfo.id);
            }
            CreateScheduler(scheduledReportInfo);
            ScheduleReportPermissionManager.Recompute(scheduledReportInfo.id);
            //Adding Scheduler Count
            DynamicPersistentModelUsageTracker.updateUsageInfo($"scheduleId:{scheduledReportInfo.id}", new List<ReportDetails>(), new List<ReportDetails>(scheduledReportInfo.reportsDetailsObject.Values), false);
            return true;
        }
        /// <summary>
        /// Deletes only a record that exists and passes VerifyWriteAccess; otherwise it returns
        /// false with no side effects. Job cleanup runs only when the database delete succeeds,
        /// while the cache removal and the usage decrement run in both cases.
        /// </summary>
        public static bool Delete(int id)
        {
            ScheduledReportInfo scheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(id);
            if (scheduledReportInfo != null && scheduledReportInfo.VerifyWriteAccess())
            {
                bool result = DBService.Delete(scheduledReportInfo);
                if (result)
                    ScheduledReportJob.Cleanup(scheduledReportInfo);
                //remove the list of business schedulerId:{id} info's from cache
                IntermediateViewTrackerCache.RemoveUsageInfo(new List<string> { $"scheduleId:{scheduledReportInfo.id}" });
                // Reduce Scheduler Count
                DynamicPersistentModelUsageTracker.updateUsageInfo($"scheduleId:{id}", new List<ReportDetails>(scheduledReportInfo.reportsDetailsObject.Values), new(), false);
                return result;
            }
            return false;
        }
        /// <summary>
        /// Copies only the status of the given record onto the ScheduledReportInfo stored under
        /// "data" in the job's JobDataMap, so later reads of that job data carry the new status
        /// without rescheduling. Missing entries and exceptions are only logged.
        /// </summary>
        public static void UpdatingCacheForStatusUpdate(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                if (Schedulers.ContainsKey(scheduledReportInfo.id))
                {
                    IScheduler scheduler = Schedulers[scheduledReportInfo.id];
                    string scheduleJobName = GetScheduleJobName(scheduledReportInfo.id);
                    // .Result blocks until Quartz's asynchronous GetJobDetail completes.
                    var jobDetail = scheduler.GetJobDetail(new JobKey(scheduleJobName, scheduleJobName)).Result;
                    var dataMap = jobDetail.JobDataMap;
                    if (dataMap.ContainsKey("data"))
                    {
                        ScheduledReportInfo st = (ScheduledReportInfo)dataMap["data"];
                        st.status = scheduledReportInfo.status;
                        // Reads the entry back from the map so the log line shows the record after
                        // the change.
                        ScheduledReportInfo scheduledReportInforecord = (ScheduledReportInfo)dataMap["data"];
                        Log.Info("Scheduler cache updated " + scheduledReportInforecord.ToJsonString());
                    }
                    else
                    {
                        Log.Error("This schedulers does not contains data in schedulers cache for name " + scheduleJobName);
                    }
                }
                else
                {
                    Log.Error("This scheduler does not contains in Schedulers cache. " + scheduledReportInfo.ToJsonString());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private static void changeSerialDefaultValue(ScheduledReportInfo scheduledReportInfo)
        {
            if (scheduledReportInfo.id == 0)
            {
                scheduledReportInfo.id = 1;
            }
        }
        /// <summary>
        /// Sets exportLocation to GetDefaultExportLocation when it is null or empty, and always
        /// returns true.
        /// </summary>
        private static bool VerifyDefaultProperties(ScheduledReportInfo scheduledReportInfo)
        {
            if (scheduledReportInfo.exportLocation.IsNullOrEmpty())
                scheduledReportInfo.exportLocation = GetDefaultExportLocation();
            return true;
        }
        /// <summary>
        /// timeInfo is a JSON array [hour, minute, pmFlag] on a 12-hour clock, and the output hour
        /// is on a 24-hour clock. Only a flag of 1 means PM. Example: "[3,30,1]" gives hour 3 % 12
        /// + 12 = 15 and minutes 30.
        /// </summary>
        public static void ParseTime(string timeInfo, out int hour, out int minutes)
        {
            var timeList = JsonConvert.DeserializeObject<List<int>>(timeInfo);
            hour = timeList[0];
            minutes = timeList[1];
            // hour % 12 first maps 12 to 0, so "[12,0,0]" gives 0 and "[12,0,1]" gives 12.
            hour = (timeList[2] == 1) ? (hour % 12 + 12) : hour % 12;
        }
        /// <summary>
        /// Turns a schedule's settings into a readable sentence. Hour and minute are zero-padded to
        /// two digits but stay on the 12-hour clock with an AM/PM suffix. Custom and Immediate
        /// return freqText unchanged, any other unmatched type returns an empty string, and an
        /// exception also returns an empty string.
        /// </summary>
        public static string GetScheduleTime(int scheduleType, string timeInfo, int days, int date, string cronExpr, string customExpr = null, string freqText = null)
        {
            try
            {
                var timeList = JsonConvert.DeserializeObject<List<int>>(timeInfo) as List<int>;
                string hour = "";
                string minute = "";
                string amOrPm = "";
                string result = "";
                // A flag of 0 means AM and any other value means PM, whereas ParseTime treats only
                // 1 as PM.
                amOrPm = (timeList[2] == 0) ? " AM" : " PM";
                int hr = timeList[0];
                int min = timeList[1];
                if (hr > 9)
                {
                    hour = hr.ToString() ?? "";
                }
                else
                {
                    hour = "0" + hr.ToString();
                }
                if (min > 9)
                {
                    minute = min.ToString() ?? "";
                }
                else
                {
                    minute = "0" + min.ToString();
                }
                if (scheduleType == (int)PeriodType.Hour)
                {
                    // For hourly schedules the first array element is the interval in hours, not a
                    // clock hour, and it is used unpadded: "[6,0,0]" gives "For every 6 hours".
                    return "For every " + timeList[0] + " hours";
                }
                if (scheduleType == (int)PeriodType.Day)
                {
                    return "Daily at " + hour + ":" + minute + " " + amOrPm;
                }
                else if (scheduleType == (int)PeriodType.Week)
                {
                    var value = 0;
                    // days is a bit mask. Only a mask with exactly one of the low seven bits set
                    // selects that bit's index: days 4 = 1 << 2 gives value 2. Any other mask
                    // leaves value at 0.
                    for (var i = 0; i < 7; i++)
                    {
                        if ((1 << i) == days)
                        {
                            value = i;
                            break;
                        }
                    }
                    return "Every " + (Days)value + " at " + hour + ":" + minute + " " + amOrPm;
                }
                else if (scheduleType == (int)PeriodType.Month)
                {
                    int day = date;
                    // The checks on the last two digits keep 11, 12 and 13 on "th": 1 gives "1st",
                    // 11 gives "11th", 21 gives "21st", 22 gives "22nd", 13 gives "13th".
                    int s_day = day % 10;
                    int s_date = day % 100;
                    String suffix;
                    if ((s_day == 1) && (s_date != 11))
                    {
                        suffix = day + "st";
                    }
                    else if ((s_day == 2) && (s_date != 12))
                    {
                        suffix = day + "nd";
                    }
                    else if ((s_day == 3) && (s_date != 13))
                    {
                        suffix = day + "rd";
                    }
                    else
                    {
                        suffix = day + "th";
                    }
                    result = "On " + suffix + " of every month at " + hour + ":" + minute + " " + amOrPm;
                }
                else if (scheduleType == (int)PeriodType.Custom)
                {
                    result = freqText;
                }
                else if (scheduleType == (int)PeriodType.Immediate)
                {
                    result = freqText;
                }
                return result;
            }
            catch (Exception e)
            {
                Log.Enabled($"Execption occurred while converting schedule Time ${e}");
                return "";
            }
        }
        /// <summary>
        /// Returns 0 when no schedule name matches (case-insensitive) or when an error occurs. When
        /// a match is found inside the DelegationContext.App scope, the same query runs again
        /// outside that scope and returns 1 if it still finds a match, or 2 if it does not.
        /// </summary>
        public static int IsScheduleNameExist(string name)
        {
            try
            {
                ScheduledReportInfo scheduledReportInfo;
                using (DelegationContext.App)
                {
                    scheduledReportInfo = DBService.FetchDatabaseFirstItem<ScheduledReportInfo>(Restrictions.InsensitiveLike("name", name)) as ScheduledReportInfo;
                }
                if (scheduledReportInfo != null)
                {
                    scheduledReportInfo = DBService.FetchDatabaseFirstItem<ScheduledReportInfo>(Restrictions.InsensitiveLike("name", name)) as ScheduledReportInfo;
                    return scheduledReportInfo != null ? 1 : 2;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Schedule name " + name);
            }
            return 0;
        }
        public static int GetSchedulersCount()
        {
            // Counts only schedules that CreateScheduler registered in this process; records
            // skipped in demo mode or whose scheduling threw are not included.
            return Schedulers.Count;
        }
        /// <summary>
        /// Stores a pending subscription request from requestedAccount for this schedule and
        /// returns the subscribeRequestedId the record holds after Insert. The request email falls
        /// back to the login name when the account has no mail.
        /// </summary>
        public static Guid GetSubscribeRequestId(ScheduledReportInfo scheduledReportInfo, Account schedulerOwnerAccount, Account requestedAccount)
        {
            var subscribeInfo = new SchedulerSubscribeDetails();
            subscribeInfo.requesterId = requestedAccount.id;
            subscribeInfo.requesterLoginName = requestedAccount.loginName;
            if (requestedAccount.mail.IsNullOrEmpty())
            {
                subscribeInfo.requestedEmail = requestedAccount.loginName;
            }
            else
            {
                subscribeInfo.requestedEmail = requestedAccount.mail;
            }
            subscribeInfo.schedulerId = scheduledReportInfo.id;
            subscribeInfo.subscribeRequestedDate = DateTime.UtcNow;
            DBService.Insert(subscribeInfo);
            return subscribeInfo.subscribeRequestedId;
        }
        /// <summary>
        /// Resolves a request by its id string. An unparsable id, or an id with no stored request,
        /// returns null. Approval adds the requester's email to the comma-separated subscribersList
        /// once only and marks the request Approved; rejection only marks it Rejected. Exceptions
        /// produce ApiResponse.Error with the exception message.
        /// </summary>
        public static ApiResponse Subscribe(string subscribeRequestId, bool isApprove)
        {
            ApiResponse result = null;
            try
            {
                Guid subscribeRequestIdGuid = Guid.Empty;
                // TryParse leaves Guid.Empty on failure, and the check below treats Guid.Empty as
                // no request.
                Guid.TryParse(subscribeRequestId, out subscribeRequestIdGuid);
                SchedulerSubscribeDetails subscribeInfo = null;
                if (subscribeRequestIdGuid != Guid.Empty)
                {
                    subscribeInfo = DBService.FetchDatabaseFirstItem<SchedulerSubscribeDetails>(Restrictions.Eq("subscribeRequestedId", subscribeRequestIdGuid));
                }
                if (subscribeInfo != null)
                {
                    ScheduledReportInfo scheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(subscribeInfo.schedulerId);
                    if (isApprove)
                    {
                        // A null or empty subscribersList starts as an empty list, so the first
                        // subscriber is stored without a leading comma.
                        List<string> subscribersList = (scheduledReportInfo != null && !scheduledReportInfo.subscribersList.IsNullOrEmpty()) ? scheduledReportInfo.subscribersList.Split(",".ToCharArray()).ToList() : new List<string>();
                        if (!subscribersList.Contains(subscribeInfo.requestedEmail))
                        {
                            subscribersList.Add(subscribeInfo.requestedEmail);
                        }
                        scheduledReportInfo.subscribersList = String.Join(",", subscribersList);
                        DBService.Update(scheduledReportInfo);
                        subscribeInfo.status = (int)SubscribeRequestStatus.Approved;
                        DBService.Update(subscribeInfo);
                        result = ApiResponse.Success(subscribeInfo.requesterLoginName + " has subscribed to " + scheduledReportInfo.name + " successfully.", scheduledReportInfo);
                    }
                    else
                    {
                        subscribeInfo.status = (int)SubscribeRequestStatus.Rejected;
                        DBService.Update(subscribeInfo);
                        result = ApiResponse.Success(subscribeInfo.requesterLoginName + " subscription rejected for " + scheduledReportInfo.name + " successfully.", scheduledReportInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = ApiResponse.Error("Error while adding the user as a subscriber: " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Removes the first matching entry from the comma-separated subscribersList and saves the
        /// schedule even when nothing was removed. The lookup runs before the try, so the error
        /// message reads the name through a null-conditional.
        /// </summary>
        public static ApiResponse UnSubscribe(int scheduleId, string selectedSubscriber)
        {
            ApiResponse result = null;
            ScheduledReportInfo scheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(scheduleId);
            try
            {
                List<string> subscribersList = (scheduledReportInfo != null && !scheduledReportInfo.subscribersList.IsNullOrEmpty()) ? scheduledReportInfo.subscribersList.Split(",".ToCharArray()).ToList() : new List<string>();
                if (subscribersList.Contains(selectedSubscriber))
                {
                    subscribersList.Remove(selectedSubscriber);
                }
                scheduledReportInfo.subscribersList = String.Join(",", subscribersList);
                DBService.Update(scheduledReportInfo);
                result = ApiResponse.Success("Unsubscribed to '" + scheduledReportInfo.name + "' successfully.", scheduledReportInfo);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = ApiResponse.Error("Error while unsubscribe to " + scheduledReportInfo?.name + ": " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Registers the job again through CreateScheduler without unscheduling first; the new
        /// scheduler replaces the Schedulers entry for the id.
        /// </summary>
        public static void ScheduleUpdatedCronJob(ScheduledReportInfo scheduledReportInfo)
        {
            CreateScheduler(scheduledReportInfo);
        }
    }
}
