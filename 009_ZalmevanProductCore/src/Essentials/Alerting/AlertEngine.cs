/*
 * Runs alert policies and issues ids for alerts and policies. RunAlert sends a policy to the
 * simple, threshold, compare or notification executor according to its alert settings type and
 * returns the count it reports. TempTriggerNow sends it to the matching preview method and returns
 * that method's result dictionary instead. Both paths first call VerifyPrerequisite, except for
 * Notification policies. Report queries run under the policy's portal product context and its
 * adding user's delegation scope. The public static limits and keys are mutable shared state, and
 * Initialize may replace ACCURACY_INTERVAL_UNIT from configuration.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.AlertExtension;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.DataBase;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
	public static class AlertEngine
	{
		/// <summary>
		/// Holds the control character with code 7; being a non-readonly public field, any code can
		/// reassign it.
		/// </summary>
		public static char SEPARATOR = (char)7;
		/// <summary>
		/// GetNextAlertPolicyId adds this offset to every id it returns, so a sequence value of 10
		/// becomes policy id 100010.
		/// </summary>
		public static readonly long CUSTOM_ALERT_POLICY_START_RANGE = 100000;
		public static readonly long CUSTOM_ALERT_START_RANGE = 0;

        public static int DEFAULT_DURATION_MINUTES = 10;

        /// <summary>
        /// Becomes true only when Initialize finishes its configuration read without throwing.
        /// </summary>
        public static bool IsInitialized = false;
        /// <summary>
        /// Keeps this default of 12 unless Initialize finds the AlertPolicy_AccuracyIntervalUnit
        /// setting.
        /// </summary>
        public static int ACCURACY_INTERVAL_UNIT = 12;
        /// <summary>
        /// Maximum number of alerts to be raised for a NewEvent based alert policy in a single attempt
        /// </summary>
        public static int MAX_ALERT_NEWEVENTS_SINGLE = 25;
        public static int MAX_ALERT_NEWEVENTS_SINGLE_FOR_RANGE = 100;
        public static int MAX_ALERT_NEWEVENTS_MULTIPLE = 100;
        public static int MAX_ALERT_NEWEVENTS_MULTIPLE_FOR_RANGE = 200;
        /// <summary>
        /// Maximum number of attempts to make for a threshold based alert policy
        /// </summary>
        public static int MAX_ALERT_THRESHOLD = 10;
        public static int MAX_ALERT_THRESHOLD_FOR_RANGE = 100;
        public static int MAX_ATTEMPT_FOR_THRESHOLD = 100;
        public static int MAX_ATTEMPT_FOR_THRESHOLD_FOR_RANGE = 100;

        public static int PER_ATTEMPT_INTERVAL_FOR_HOURS_AND_MINUTES = 25;
        public static int PER_ATTEMPT_INTERVAL_FOR_HOURS_AND_MINUTES_FOR_RANGE = 50;

        public static int MAX_ATTEMPT_FOR_YESTERDAY = 60;
        public static int MAX_ATTEMPT_FOR_SAMEDAY_LASTWEEK = 25;
        public static int MAX_ATTEMPT_FOR_WEEK = 25;
        public static int MAX_ATTEMPT_FOR_MONTH = 6;
        public static int MAX_ATTEMPT_FOR_YESTERDAY_FOR_RANGE = 60;
        public static int MAX_ATTEMPT_FOR_SAMEDAY_LASTWEEK_FOR_RANGE = 25;
        public static int MAX_ATTEMPT_FOR_WEEK_FOR_RANGE = 25;
        public static int MAX_ATTEMPT_FOR_MONTH_FOR_RANGE = 6;

        /// <summary>
        /// Maximum number of alerts to be raised for a threshold based alert policy WHEN time duration is more than a day.
        /// Current supported durations like
        /// Yesterday              (MAX_ATTEMPT_FOR_YESTERDAY)
        /// SameDayLastWeek        (MAX_ATTEMPT_FOR_SAMEDAY_LASTWEEK)
        /// Week                   (MAX_ATTEMPT_FOR_WEEK)
        /// Month                  (MAX_ATTEMPT_FOR_MONTH)
        /// </summary>
        public static int MAX_ALERT_FOR_YESTERDAY = 30;
        public static int MAX_ALERT_FOR_SAMEDAY_LASTWEEK = 8;
        public static int MAX_ALERT_FOR_WEEK = 8;
        public static int MAX_ALERT_FOR_MONTH = 6;

        public static int MAX_ALERT_FOR_YESTERDAY_FOR_RANGE = 60;
        public static int MAX_ALERT_FOR_SAMEDAY_LASTWEEK_FOR_RANGE = 25;
        public static int MAX_ALERT_FOR_WEEK_FOR_RANGE = 25;
        public static int MAX_ALERT_FOR_MONTH_FOR_RANGE = 6;

        public static string TEMP_ALERT_ID_SEQ = "tempAlert";
        public static string TEMP_ALERT_POLICY_ID_SEQ = "tempAlertPolicy";

        public static string RAISED_ALERT_COUNT_KEY = "RaisedAlertCount";
        public static string RAN_ALERT_START_TIME = "RanAlertStartTime";
        public static string RAN_ALERT_END_TIME = "RanAlertEndTime";
        public static string ALERT_POLICY_ID = "AlertPolicyId";
        public static string MAX_ALERT_REACHED_KEY = "MaxAlertReached";
        public static string MAX_ATTEMPT_REACHED_KEY = "MaxAttemptReached";
        public static string EMPTY_REPORT = "EmptyReport";
        public static string SERVER_ERROR = "ServerErr";

        public static string ALERT_SETTING_TYPE = "AlertSettingType";
        public static string START_DATE_TIME = "StartDateTime";
        public static string END_DATE_TIME = "EndDateTime";
        public static string EVENT_START_DATE_TIME = "EventStartDateTime";
        public static string EVENT_END_DATE_TIME = "EventEndDateTime";
        public static string PREV_START_DATE_TIME = "PrevStartDateTime";
        public static string PREV_END_DATE_TIME = "PrevEndDateTime";
        /// <summary>
        /// The configuration override is optional. If reading it throws, the exception is logged,
        /// ACCURACY_INTERVAL_UNIT keeps its previous value and IsInitialized stays false.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (AppConfig.HasConfig("AlertPolicy_AccuracyIntervalUnit"))
                {
                    ACCURACY_INTERVAL_UNIT = AppConfig.ReadConfig<int>("AlertPolicy_AccuracyIntervalUnit");
                }
                
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "MAX_ALERT_ID and TEMP_MAX_ALERT_ID initialization error.");
            }
        }

        /// <summary>
        /// Negates the next value of the separate tempAlert sequence, so temporary alerts get ids
        /// such as -1, -2, -3. These cannot collide with the values of 1 or more that the fallback
        /// in GetNextAlertId produces.
        /// </summary>
        public static long GetNextTempAlertId()
        {
            return -1 * SequenceIdGenerator.GetNext<Alerts>(TEMP_ALERT_ID_SEQ);
        }

        /// <summary>
        /// Each portal has its own sequence, keyed by the portal id as a string.
        /// </summary>
        public static long GetNextAlertId(int portalId)
        {
            long newAlertID = SequenceIdGenerator.GetNext<Alerts>($"{portalId}"); 
            // Only portal 1 is reseeded from the table. The reseed happens when its sequence
            // yields 1 or less, and the stored maximum alertId is read across the whole table.
            if (newAlertID <= 1 && portalId == 1) 
            {
                var idCollection = DBService.GetMaxMinValue(typeof(Alerts), "alertId");
                // A null collection or an empty first value counts as 0. The next line then turns
                // a stored maximum of 41 into 42, and 0 or any negative value into 1. The result
                // is written back as the portal 1 sequence value.
                newAlertID = idCollection != null ? Convert.ToInt64($"{idCollection[0]}".IsNullOrEmpty() ? 0 : $"{idCollection[0]}") : 0;
                newAlertID = newAlertID < 0 ? 1 : newAlertID + 1;
                SequenceIdGenerator.SetCustom<Alerts>(newAlertID, "1");
            }
            return newAlertID;
        }

        public static long GetNextTempAlertPolicyId()
        {
            return -1 * SequenceIdGenerator.GetNext<AlertPolicy>(TEMP_ALERT_POLICY_ID_SEQ);
        }
        
        /// <summary>
        /// Uses a single sequence with no portal key. The value is shifted into the custom range
        /// only when it is returned, so the stored sequence stays small.
        /// </summary>
        public static long GetNextAlertPolicyId()
        {
            long newAlertPolicyID = SequenceIdGenerator.GetNext<AlertPolicy>();
            // Unlike alert ids, this reseed applies whenever the sequence yields 1 or less.
            if(newAlertPolicyID <= 1)
            {
                var idCollection = DBService.GetMaxMinValue(typeof(AlertPolicy), "id");
                // Same fallback as alert IDs, on the stored ids less the custom range they were
                // shifted into. An empty table gives 1, and a stored maximum of 100009 gives 10.
                newAlertPolicyID = idCollection != null ? Convert.ToInt64($"{idCollection[0]}".IsNullOrEmpty() ? 0 : $"{idCollection[0]}") : 0;
                newAlertPolicyID -= CUSTOM_ALERT_POLICY_START_RANGE;
                newAlertPolicyID = newAlertPolicyID < 0 ? 1 : newAlertPolicyID + 1;
                SequenceIdGenerator.SetCustom<AlertPolicy>(newAlertPolicyID);
            }
            // A sequence value of 10 is returned as 100010.
            return CUSTOM_ALERT_POLICY_START_RANGE + newAlertPolicyID;
        }

        /// <summary>
        /// Loads the policy from TableCache by the string form of the id. Any exception, including
        /// one raised while running, is logged and swallowed, and the raised count is discarded.
        /// </summary>
        public static void RunAlert(long id)
        {
            try
            {
                var alertPolicy = TableCache.Get<AlertPolicy>(id.ToString());
                RunAlert(alertPolicy);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns the executor's raised-alert count. It returns 0 when the prerequisite check
        /// fails or when anything throws, because exceptions are logged rather than rethrown.
        /// </summary>
        public static int RunAlert(AlertPolicy alertPolicy, DateTime endDateTime = default)
        {
            int alertRaisedCount = 0;

            try
            {
                var taskInfo = TaskContext.GetCurrent();
                taskInfo.Start();

                Log.Info($"AlertPolicy: {alertPolicy.ToJsonString()}");

                // Notification policies skip the intelligent filter column check. Every other type
                // stops here with 0 if the report has no such column.
                if(alertPolicy.alertSettings.type != AlertSettingsType.Notification && !AlertEngine.VerifyPrerequisite(alertPolicy))
                {
                    return alertRaisedCount;
                }

                if (alertPolicy.alertSettings.type == AlertSettingsType.NewEvents)
                {
                    // A caller-supplied end time is used as given. Otherwise it is the current UTC
                    // time less auditCollectionDelay minutes, so a delay of 5 at 10:07 UTC gives
                    // 10:02 UTC.
                    if (endDateTime == default)
                    {
                        endDateTime = DateTime.UtcNow;
                        endDateTime = endDateTime.AddMinutes(-AlertScheduler.auditCollectionDelay);
                        Log.Preview($"{alertPolicy.idForLog} endDateTime is considered auditCollectionDelay:{AlertScheduler.auditCollectionDelay} and endDateTime:{endDateTime.ToString("o")}");
                    }

                    alertRaisedCount = PolicyExecution.SimplePolicy.Execute(alertPolicy, endDateTime);
                }

                else if(alertPolicy.alertSettings.type == AlertSettingsType.Threshold)
                {
                    // Uses the same default end time as NewEvents, with an extra alignment step
                    // for day-based durations.
                    if (endDateTime == default)
                    {
                        endDateTime = DateTime.UtcNow;
                        endDateTime = endDateTime.AddMinutes(-AlertScheduler.auditCollectionDelay);

                        // Snaps the end time to the most recent local midnight, expressed back in
                        // UTC. It converts to local time, keeps only the date and subtracts the
                        // machine's current offset. With offset +05:30 and a computed 20:00 UTC,
                        // local time is 01:30 the next day, truncated to 00:00, and subtracting
                        // 5:30 gives 18:30 UTC.
                        if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                        {
                            endDateTime = endDateTime.ToLocalTime();
                            endDateTime = endDateTime.Date;
                            endDateTime = endDateTime.Subtract(DateTimeOffset.Now.Offset);
                        }

                        Log.Preview($"{alertPolicy.idForLog} endDateTime is considered auditCollectionDelay:{AlertScheduler.auditCollectionDelay} and endDateTime:{endDateTime.ToString("o")}");
                    }

                    alertRaisedCount = PolicyExecution.ThresholdPolicy.Execute(alertPolicy, endDateTime, false);
                }
                else if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                {
                    alertRaisedCount = PolicyExecution.ComparePolicy.Execute(alertPolicy);
                }
                else if(alertPolicy.alertSettings.type == AlertSettingsType.Notification)
                {
                    alertRaisedCount = PropertyNotifications.AlertExtension.NotificationPolicy.Execute(alertPolicy, false);
                }

                // The execution time is stamped and the policy written back to TableCache only
                // after the executor returns normally. An exception skips this and the task Finish
                // call.
                alertPolicy.recentExecution = DateTime.UtcNow;
                TableCache.Put<AlertPolicy>(alertPolicy, true);
                
                taskInfo.Finish(new TaskResult(true, taskInfo.progressInfo));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return alertRaisedCount;
        }

        /// <summary>
        /// addedBy and isInWarningTrialPeriod are not used. The policy runs through RunAlert with
        /// the default end time.
        /// </summary>
        public static int TriggerNow(AlertPolicy alertPolicyInfo, long addedBy, bool isInWarningTrialPeriod)
        {
            return RunAlert(alertPolicyInfo);
        }

        /// <summary>
        /// Returns an empty dictionary when the prerequisite check fails, and also when no branch
        /// below matches.
        /// </summary>
        public static Dictionary<string, Object> TempTriggerNow
            (AlertPolicy alertPolicyInfo, long addedBy, bool isInWarningTrialPeriod, string alertPeriod = "")
        {
            Dictionary<string, Object> result = new Dictionary<string, Object>();
            if(alertPolicyInfo.alertSettings.type != AlertSettingsType.Notification && !AlertEngine.VerifyPrerequisite(alertPolicyInfo))
            {
                return result;
            }


            List<DateTime> alertPeriodRange = null;
            // An empty alertPeriod leaves alertPeriodRange null. A parsed range whose two entries
            // are both default is also reset to null, so executors receive the same value for "no
            // period" either way.
            if (!alertPeriod.IsNullOrEmpty())
            {
                alertPeriodRange = AlertPolicyHandler.ParseToDateTime(alertPeriod);
                if (alertPeriodRange[0] == default
                    && alertPeriodRange[1] == default)
                {
                    alertPeriodRange = null;
                }

                Log.Info($" alertPeriodRange {alertPeriodRange.ToJsonString()}");
            }

            if (alertPolicyInfo.alertSettings.type == AlertSettingsType.NewEvents)
            {
                // NewEvents previews depend on the raise method. A method that is neither Single
                // nor Multiple leaves the result empty.
                if (alertPolicyInfo.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
                {
                    result = PolicyExecution.SimplePolicy.PreviewSingle(alertPolicyInfo, 
                        alertPeriodRange: alertPeriodRange, alertPeriod: alertPeriod);
                }
                if (alertPolicyInfo.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                {
                    result = PolicyExecution.SimplePolicy.PreviewMultiple(alertPolicyInfo, alertPeriodRange: alertPeriodRange);
                }
            }
            else if (alertPolicyInfo.alertSettings.type == AlertSettingsType.Threshold)
            {
                result = PolicyExecution.ThresholdPolicy.Preview(alertPolicyInfo, alertPeriodRange: alertPeriodRange);
            }
            else if (alertPolicyInfo.alertSettings.type == AlertSettingsType.Compare)
            {
                result = PolicyExecution.ComparePolicy.Preview(alertPolicyInfo, alertPeriodRange: alertPeriodRange);
            }
            else if(alertPolicyInfo.alertSettings.type == AlertSettingsType.Notification)
            {
                result = PropertyNotifications.AlertExtension.NotificationPolicy.Preview(alertPolicyInfo, alertPeriodRange: alertPeriodRange);
            }

            Log.Info($"TempTriggerResult for Id {alertPolicyInfo.id}: {result.ToJsonString(true)}");

            return result;
        }

        /// <summary>
        /// Uses the scope parsed from the policy's dynamicScope, falling back to the caller's
        /// current delegation scope when parsing yields null. The query runs as the policy's adding
        /// user inside its portal's product context, and both contexts are disposed once
        /// ReportHelper returns.
        /// </summary>
        public static object GetReport(AlertPolicy alertPolicy, ReportDetails reportDetails, ProjectionList projectionList, int pageIndex = 0, int pageSize = -1, Order intervalRestriction = null)
        {
            var scopeData = DynamicScopeManager.ParseScopeString(alertPolicy.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;
            using (MicroserviceContext.ForProduct(alertPolicy.addedFromPortal))
                using (DelegationContext.User(alertPolicy.addedBy, scopeData))
                return ReportHelper.GetReport(reportDetails, projectionList, pageIndex, pageSize, intervalRestriction);
        }

        /// <summary>
        /// Returns the maximum and minimum of the report's intelligent filter column, or null when
        /// either is null, the result is null, or any step throws (the exception is logged).
        /// </summary>
        public static List<DateTime> GetMaxMinTime(AlertPolicy alertPolicy)
        {
            List<DateTime> maxMinTime = null;

            try
            {
                var reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                var intelligentFilterColumn = reportInfo.GetIntelligentFilterColumn();

                // The projection order fixes the row layout: element 0 is the maximum and element
                // 1 the minimum.
                ProjectionList projectionList = Projections.ProjectionList();
                projectionList.Add(Projections.Max(Projections.Property(intelligentFilterColumn)));
                projectionList.Add(Projections.Min(Projections.Property(intelligentFilterColumn)));

                // Sort options and intelligent filters are cleared on the shared policy object so
                // the aggregate covers the report without them. The finally block restores them
                // even if the query throws, but other code reading this same instance during the
                // query sees them as null.
                var backupSortOptions = alertPolicy.reportDetails.sortOptions;
                var backupIntelligentFilters = alertPolicy.reportDetails.intelligentFilters;

                alertPolicy.reportDetails.sortOptions = null;
                alertPolicy.reportDetails.intelligentFilters = null;

                List<Object> minMaxResult;
                try
                {
                    minMaxResult = (List<Object>)GetReport(alertPolicy, alertPolicy.reportDetails, projectionList);
                }
                finally
                {
                    alertPolicy.reportDetails.sortOptions = backupSortOptions;
                    alertPolicy.reportDetails.intelligentFilters = backupIntelligentFilters;
                }

                if (minMaxResult != null)
                {
                    // Only the first row is read. By projection order the variable named min holds
                    // the maximum, so the returned list is [maximum, minimum], which is the order
                    // UpdateMaxMinAndCheckEmptyReport reads.
                    var minMaxArray = (Object[])minMaxResult[0];
                    var min = minMaxArray[0];
                    var max = minMaxArray[1];

                    // A null bound, as an aggregate over no matching rows would give, leaves the
                    // result null so callers treat the report as empty.
                    if (max != null && min != null)
                    {
                        maxMinTime = new List<DateTime>();
                        maxMinTime.Add((DateTime)(min));
                        maxMinTime.Add((DateTime)(max));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return maxMinTime;
        }

        public static bool VerifyPrerequisite(AlertPolicy alertPolicy)
        {
            var reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
            string intelligentFilterColumn = reportInfo.GetIntelligentFilterColumn();

            // This should not happen according to our policy.
            // Whenever deploying a report which doesn't have IsIntelligentFilter property in it's header, we have to 
            // deploy an zalmevan update which handles such things
            if (intelligentFilterColumn.IsNullOrEmpty())
            {
                Log.Error($"AlertPolicy Execution terminated due to intelligentFilterColumn does not exist. ReportInfo: {reportInfo.ToJsonString()} and AlertPolicy:{alertPolicy.ToJsonString()}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a result dictionary keyed by this class's key constants. It holds the policy id,
        /// a zero count, default start and end times and every flag set to false, as a baseline for
        /// preview results.
        /// </summary>
        public static Dictionary<string, Object> FillTempTriggerResult(AlertPolicy alertPolicyInfo)
        {
            Dictionary<string, Object> result = new Dictionary<string, object>();
            result.Add(ALERT_POLICY_ID, alertPolicyInfo.id);
            result.Add(RAISED_ALERT_COUNT_KEY, 0);
            result.Add(RAN_ALERT_START_TIME, default(DateTime));
            result.Add(RAN_ALERT_END_TIME, default(DateTime));
            result.Add(MAX_ALERT_REACHED_KEY, false);
            result.Add(MAX_ATTEMPT_REACHED_KEY, false);
            result.Add(EMPTY_REPORT, false);
            result.Add(SERVER_ERROR, false);
            return result;
        }

        /// <summary>
        /// Returns null when bounds were found, after writing them into the ref arguments. It also
        /// returns null after logging an exception, leaving the refs unchanged. A non-null
        /// dictionary is returned only for the no-data case.
        /// </summary>
        public static Dictionary<string, Object> UpdateMaxMinAndCheckEmptyReport(AlertPolicy alertPolicy, ref DateTime maxDateTime, ref DateTime minDateTime)
        {
            try
            {
                var reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                var moduleType = reportInfo.classType;

                // A null here also covers failures inside GetMaxMinTime, because it swallows its
                // own exceptions, so such failures are reported as an empty report.
                var minMaxValueArray = GetMaxMinTime(alertPolicy);

                if (minMaxValueArray != null)
                {
                    // Element 0 is the maximum and element 1 the minimum, matching the order
                    // GetMaxMinTime builds.
                    maxDateTime = Zalmevan.Common.Utils.ExceptionUtil.JustTry(() => { return minMaxValueArray[0]; });
                    minDateTime = Zalmevan.Common.Utils.ExceptionUtil.JustTry(() => { return minMaxValueArray[1]; });
                }
                else
                {
                    Log.Preview($"{alertPolicy.idForLog} There is no data for this report {reportInfo.ToJsonString()}");
                    // The dictionary comes from PolicyExecutionCommonUtil for this policy's
                    // settings type, with a zero count and default times.
                    return PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, 0, default(DateTime), default(DateTime), false, 0, true);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }
    }

}
