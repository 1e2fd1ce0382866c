/*
 * Runs "simple" alert policies against a report, both for real and as a preview, and raises alerts
 * through the shared alerting helpers. In Single mode a scheduled run reduces the report window to
 * one min/max/count row and raises at most one alert. In Multiple mode it fetches report rows and
 * raises one alert per row, scoping each alert to that row through equality rules on the model's
 * primary-key attributes. The preview methods do the same work over an optional [start, end] range
 * and cap how many alerts they raise. They filter and sort on a deep copy of the report details,
 * but they still overwrite the policy's lastCheckedTime. Execute, by contrast, writes its interval
 * filter and sort changes straight onto the policy's own reportDetails.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution
{
    /// <summary>
    /// Stateless static helpers; every piece of state they read or change lives on the AlertPolicy
    /// passed in.
    /// </summary>
    public class SimplePolicy
    {
        /// <summary>
        /// Returns how many alerts were raised; endDateTime is the upper bound of the checked
        /// window and becomes the new lastCheckedTime. Any exception is logged and swallowed, so
        /// the caller gets the count reached before the failure.
        /// </summary>
        public static int Execute(AlertPolicy alertPolicy, DateTime endDateTime)
        {
            int alertsRaisedCount = 0;
            try
            {
                // The intelligent filter column is the report's time column; it drives the
                // interval filter, the aggregates and each row's event time.
                ReportConfig reportConfig = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                string intelligentFilterColumn = reportConfig.GetIntelligentFilterColumn();

                // The filter is stored on the policy's own reportDetails, not a copy, so it stays
                // on the policy object after this call returns.
                List<ReportRule> intervalFilter = alertPolicy.GetIntervalFilter(endDateTime);
                alertPolicy.reportDetails.intelligentFilters = intervalFilter;


                // Only Single and Multiple are handled; any other raise method falls through and
                // returns 0 without touching the policy.
                if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
                {
                    Log.Preview(alertPolicy.idForLog + " Simple Single alert policy ");

                    // Sort options are held aside while the aggregate query runs and are put back
                    // once the report returns.
                    Dictionary<String, int> sortOptions = alertPolicy.reportDetails.sortOptions;
                    alertPolicy.reportDetails.sortOptions = null;
                    Log.Info(alertPolicy.idForLog + " reportDetails: " + alertPolicy.reportDetails.ToJsonString());
                    // Three aggregates over the time column, in this order: earliest value, latest
                    // value, number of non-null values; the array read below relies on that order.
                    ProjectionList projectionList = Projections.ProjectionList();
                    projectionList.Add(Projections.Min(Projections.Property(intelligentFilterColumn)));
                    projectionList.Add(Projections.Max(Projections.Property(intelligentFilterColumn)));
                    projectionList.Add(Projections.Count(Projections.Property(intelligentFilterColumn)));

                    //Result will be a list of 1 item 
                    List<object> result = (List<object>)AlertEngine.GetReport(alertPolicy, alertPolicy.reportDetails, projectionList);
                    Log.Preview(alertPolicy.idForLog + $" Result count {result.Count}");
                    Log.PreviewDetail(alertPolicy.idForLog + " result " + result.ToJsonString());
                    alertPolicy.reportDetails.sortOptions = sortOptions;

                    if (result != null)
                    {
                        // The aggregate query yields a single row whose elements follow the
                        // projection order: [min, max, count].
                        object[] arr = (object[])result[0];
                        Log.Preview(alertPolicy.idForLog + $" Start : {arr[0]} and End: {arr[1]} count {arr[2]}");
                        object startDatetime = arr[0];
                        object endDatetime = arr[1];
                        // Convert.ToInt32 accepts whatever boxed numeric type the count comes back
                        // as.
                        int recordCount = Convert.ToInt32(arr[2]);
                        // With no matching records or a null bound nothing is raised and
                        // lastCheckedTime is not advanced either.
                        if (recordCount > 0 && startDatetime != null && endDatetime != null)
                        {
                            // Taken before triggering so the recorded triggered time marks when
                            // this run decided to alert.
                            DateTime currentDateTime = DateTime.UtcNow;

                            // One entry whose window spans first to last event: events at 10:02,
                            // 10:09 and 10:17 give Start 10:02, End 10:17 and recordCount 3.
                            List<Dictionary<String, DateTime>> alertTimeInfos = new List<Dictionary<string, DateTime>>();
                            Dictionary<String, DateTime> triggerParams = new Dictionary<String, DateTime>();
                            triggerParams.Add("StartDateTime", (DateTime)startDatetime);
                            triggerParams.Add("EndDateTime", (DateTime)endDatetime);
                            alertTimeInfos.Add(triggerParams);

                            alertsRaisedCount = PolicyExecutionCommonUtil.TriggerAlert(alertTimeInfos, alertPolicy, recordCount);

                            // The triggered time moves only when an alert was actually raised,
                            // while the checked time moves whenever records existed.
                            if (alertsRaisedCount > 0)
                                AlertPolicyHandler.UpdateLastTriggeredTime(alertPolicy, currentDateTime);

                            AlertPolicyHandler.UpdateLastCheckedTime(alertPolicy, endDateTime);
                        }
                    }
                }
                else if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                {
                    Log.Preview(alertPolicy.idForLog + " Simple Multiple alert policy ");
                    Log.Preview($"{alertPolicy.idForLog}-{alertPolicy.name} ReportDetails : {alertPolicy.reportDetails.ToJsonString()}");
                    // Passing no projection returns the full report object, whose row lists are
                    // read by reflection below.
                    object reportResult = AlertEngine.GetReport(alertPolicy, alertPolicy.reportDetails, null);
                    // RawCompactItems and CompactItems are walked in parallel by position, so row
                    // i of one must match row i of the other.
                    List<Dictionary<int, object>> rawCompactItems = (List<Dictionary<int, object>>)reportResult.GetType().GetProperty("RawCompactItems").GetValue(reportResult);
                    List<Dictionary<int, object>> compactItems = (List<Dictionary<int, object>>)reportResult.GetType().GetProperty("CompactItems").GetValue(reportResult);
                    Log.Preview($"{alertPolicy.idForLog} CompactItems Count: {compactItems.Count()}");
                    Log.PreviewDetail(alertPolicy.idForLog + " compactItems :" + compactItems.ToJsonString());

                    int index = 0;
                    // The primary-key attributes identify each row; without them no per-row rule
                    // can be built, so the run stops with 0.
                    List<Attributes> attributes = AttributesCache.GetPrimaryKeyAttributeList(reportConfig.persistentModel);

                    if (attributes.Count() <= 0)
                    {
                        Log.Error($"Attributes Using Primary Key Attribute is empty for PersistentModel {reportConfig.persistentModel} and reportId: {reportConfig.reportId} ad details :{reportConfig.ToJsonString()}");
                        return 0;
                    }

                    // One timestamp is shared by all alerts of this run and is written as the last
                    // triggered time afterwards.
                    DateTime currentDateTime = DateTime.UtcNow;

                    foreach (Dictionary<int, object> compactItem in compactItems)
                    {
                        Dictionary<int, object> rawCompactItem = rawCompactItems[index];
                        Log.PreviewDetail(alertPolicy.idForLog + " Processing " + compactItem.ToJsonString());


                        List<ReportRule> uniqueRules = GetUniqueRowRules(attributes, compactItem, rawCompactItem, reportConfig, alertPolicy);

                        // The raw value of the time column is preferred, and the formatted value
                        // is used only when the raw row lacks it.
                        var intelligentFilterColumnAttributeId = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, intelligentFilterColumn, false).attributeId;

                        object intelligentFilterColumnValue = null;
                        if (!rawCompactItem.TryGetValue(intelligentFilterColumnAttributeId, out intelligentFilterColumnValue))
                        {
                            compactItem.TryGetValue(intelligentFilterColumnAttributeId, out intelligentFilterColumnValue);
                        }

                        Dictionary<String, DateTime> triggerParams = new Dictionary<string, DateTime>();

                        // When the value does not parse, triggerParams stays empty and the alert
                        // is still raised, just without start and end times.
                        DateTime creationTime = DateTime.MinValue;
                        if (DateTime.TryParse(intelligentFilterColumnValue?.ToString(), out creationTime))
                        {
                            triggerParams.Add("StartDateTime", creationTime);
                            triggerParams.Add("EndDateTime", creationTime);
                        }
                        // Each call adds 1 on success and 0 when it caught an exception, so the
                        // sum counts alerts actually sent.
                        alertsRaisedCount += TriggerAlertForMultiple(triggerParams, alertPolicy, uniqueRules, compactItem, rawCompactItem);

                        index++;
                    }

                    //Update Last triggered time
                    if (alertsRaisedCount > 0)
                    {
                        AlertPolicyHandler.UpdateLastTriggeredTime(alertPolicy, currentDateTime);
                        AlertHandler.UpdateAlertsCount(alertPolicy, alertsRaisedCount);
                        AlertPolicyHandler.UpdateLastCheckedTime(alertPolicy, endDateTime);
                    }

                }
            }
            catch (Exception e)
            {
                // The exception is logged and the count gathered so far is still returned.
                Log.Exception(e);
            }
            return alertsRaisedCount;
        }


        /// <summary>
        /// Simulates Single mode: with a range it checks [alertPeriodRange[0],
        /// alertPeriodRange[1]], and with null it scans the whole report without an interval
        /// filter. It returns the dictionary built by GetDictionaryToReturn, or an empty dictionary
        /// if an exception occurred.
        /// </summary>
        public static Dictionary<string, object> PreviewSingle(AlertPolicy alertPolicy, List<DateTime>? alertPeriodRange, string alertPeriod = "")
        {
            Log.Preview(alertPolicy.idForLog + " Preview Single starts");
            Dictionary<string,Object> results = new Dictionary<string, Object>();
            int alertsCounter = 0;
            DateTime firstEventDateTime;
            firstEventDateTime = default(DateTime);
            DateTime lastEventDateTime;
            lastEventDateTime = default(DateTime);
            bool testResult = false;
            bool isLimitExceeded = false;
            int maxAlertsCount = 0;
            try
            {
                ReportConfig reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                string intelligentFilterColumn = reportInfo.GetIntelligentFilterColumn();
                Log.Preview($"{alertPolicy.idForLog} {reportInfo.reportId} {reportInfo.reportName} intentelligentFilterColumn: {intelligentFilterColumn}");
                // Filter and sort changes go to this copy, leaving the policy's own reportDetails
                // untouched.
                ReportDetails reportDetails = alertPolicy.reportDetails.DeepCopy();


                if (alertPeriodRange != null)
                {
                    DateTime lastCheckedTime = default(DateTime);
                    DateTime firstCheckedTime = default(DateTime);
                    // A non-null dictionary means the check wants to end the preview early, and it
                    // is returned to the caller as is.
                    Dictionary<string, object>? emptyReturnDict = AlertEngine.UpdateMaxMinAndCheckEmptyReport(alertPolicy, ref lastCheckedTime, ref firstCheckedTime);

                    if (emptyReturnDict != null)
                        return emptyReturnDict;

                    // GetIntervalFilter receives only the end, so the start is supplied by setting
                    // the policy's lastCheckedTime to the range start first.
                    alertPolicy.lastCheckedTime = alertPeriodRange[0];
                    int alertPeriodInt;

                    // The one-tick shift applies only when alertPeriod parses to a defined
                    // DatePeriod equal to Last_12_Months; a blank or non-numeric value leaves the
                    // start unchanged.
                    if (int.TryParse(alertPeriod, out alertPeriodInt) && Enum.IsDefined(typeof(DatePeriod), alertPeriodInt))
                    {
                        if (alertPeriodInt == (int)DatePeriod.Last_12_Months)
                        {
                            alertPolicy.lastCheckedTime = alertPolicy.lastCheckedTime.AddTicks(1);
                        }
                    }

                    List<ReportRule> intervalFilter = alertPolicy.GetIntervalFilter(alertPeriodRange[1]);
                    reportDetails.intelligentFilters = intervalFilter;
                    // The cap serves both as the row limit for the query and as the stop point for
                    // the loop below.
                    maxAlertsCount = AlertEngine.MAX_ALERT_NEWEVENTS_SINGLE_FOR_RANGE;
                }
                else
                {
                    reportDetails.intelligentFilters = null;
                    maxAlertsCount = AlertEngine.MAX_ALERT_NEWEVENTS_SINGLE;
                }

                AlertPolicyHandler.ForceSortOptions(reportDetails, false);

                ProjectionList projectionList = Projections.ProjectionList();
                // Events are grouped into buckets of MIN_FIRE_INTERVAL minutes, given in seconds;
                // if that interval were 10, events at 10:03 and 10:08 would form one 10:00 bucket
                // with count 2.
                IProjection dateTruncEvery10mProjection = CustomProjections.DateTruncEverySeconds(Projections.Property(intelligentFilterColumn), AlertScheduler.MIN_FIRE_INTERVAL * 60);
                // The bucket expression is grouped and aliased back to the column name, so each
                // row reads [bucketStart, count].
                IProjection alias = Projections.Alias(
                    Projections.GroupProperty(dateTruncEvery10mProjection), intelligentFilterColumn);
                projectionList.Add(alias);
                projectionList.Add(Projections.Count(intelligentFilterColumn));

                Log.Preview($"{alertPolicy.idForLog} ReportResult Queries : ReportDetails {reportDetails.ToJsonString()} and ProjectionList: {projectionList.ToJsonString()}");

                // Offset 0 and at most maxAlertsCount rows, meaning buckets, are requested.
                List<object> result = (List<object>)AlertEngine.GetReport(alertPolicy, reportDetails, projectionList, 0, maxAlertsCount);

                Log.Info($"{alertPolicy.idForLog} SimplePolicy result count:{result?.Count} and result:{result.ToJsonString()}");

                if (result != null && result.Count > 0)
                {
                    for (int i = 0, count = result.Count; i < count; i++)
                    {
                        object[] arr = (object[])result[i];
                        // Rows arrive in the order set by ForceSortOptions, and the first row's
                        // bucket becomes firstEventDateTime.
                        DateTime currentDateTime = (DateTime)arr[0];
                        if (i == 0)
                        {
                            firstEventDateTime = currentDateTime;
                        }
                        int currentCount = (int)arr[1];

                        Log.PreviewDetail($"Processing S.No {i + 1} Time: {currentDateTime:o} Count: {currentCount}");

                        List<Dictionary<String, DateTime>> alertTimeInfos = new List<Dictionary<string, DateTime>>();
                        Dictionary<String, DateTime> triggerParams = new Dictionary<String, DateTime>();
                        triggerParams.Add(AlertEngine.START_DATE_TIME, currentDateTime);
                        // Each alert window covers one whole bucket: a 10:00 bucket with a
                        // 10-minute interval gives 10:00 to 10:10.
                        triggerParams.Add(AlertEngine.END_DATE_TIME, currentDateTime.AddMinutes(AlertScheduler.MIN_FIRE_INTERVAL));

                        alertTimeInfos.Add(triggerParams);
                        // One TriggerAlert call per bucket, with the bucket's event count passed
                        // as the record count.
                        alertsCounter += PolicyExecutionCommonUtil.TriggerAlert(alertTimeInfos, alertPolicy, currentCount);

                        // The cap depends on whether a range was given; reaching it records that
                        // bucket as the last event and marks the limit exceeded.
                        if ((alertPeriodRange == null && alertsCounter >= AlertEngine.MAX_ALERT_NEWEVENTS_SINGLE) ||
                           (alertPeriodRange != null && alertsCounter >= AlertEngine.MAX_ALERT_NEWEVENTS_SINGLE_FOR_RANGE))
                        {
                            Log.Preview(alertPolicy.idForLog + " Exceeded maximum allowed alert count ");
                            lastEventDateTime = currentDateTime;
                            isLimitExceeded = true;
                            break;
                        }

                        // Without an early stop, the last bucket processed becomes
                        // lastEventDateTime.
                        if (i == count - 1)
                        {
                            lastEventDateTime = currentDateTime;
                        }
                    }
                }
                else
                {
                    // testResult is set only for an empty result without a range; an empty ranged
                    // preview leaves it false.
                    if (alertPeriodRange == null)
                        testResult = true;

                    Log.Preview($"{alertPolicy.idForLog} report is empty for the reportDetails");
                }

                // alertsCounter is the number of alerts raised, not the number of buckets read.
                results = PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, alertsCounter, lastEventDateTime, firstEventDateTime, isLimitExceeded, 0, testResult, false);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            Log.Preview($"Preview Single ends with result {results.ToJsonString()}");
            return results;
        }

        /// <summary>
        /// Process Simple Policy Multiple alerts 
        /// </summary>
        /// <param name="alertPolicy">Alert Policy</param>
        /// <param name="alertPeriodRange">Start and end of the preview period</param>
        public static Dictionary<string, object> PreviewMultiple(AlertPolicy alertPolicy, List<DateTime>? alertPeriodRange)
        {
            Log.Preview(alertPolicy.idForLog + " Process Temp Trigger Multiple starts ");
            Dictionary<string, object> results = new Dictionary<string, object>();
            DateTime firstEventDateTime = default(DateTime);
            DateTime lastEventDateTime = default(DateTime);
            bool isLimitExceeded = false;
            int alertsCounter = 0;
            bool isResultEmpty = false;
            try
            {
                DateTime lastCheckedTime;
                lastCheckedTime = default(DateTime);
                DateTime firstCheckedTime;
                firstCheckedTime = default(DateTime);
                // Unlike the Single preview, this early-return check runs even when no range is
                // given.
                Dictionary<string, object> emptyReportDict = AlertEngine.UpdateMaxMinAndCheckEmptyReport(alertPolicy, ref lastCheckedTime, ref firstCheckedTime);

                if (emptyReportDict != null)
                    return emptyReportDict;

                ReportConfig reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                string intelligentFilterColumn = reportInfo.GetIntelligentFilterColumn();

                ReportDetails reportDetails = alertPolicy.reportDetails.DeepCopy();

                if (alertPeriodRange != null)
                {
                    // As in the Single preview, the range start reaches GetIntervalFilter through
                    // the policy's lastCheckedTime.
                    alertPolicy.lastCheckedTime = alertPeriodRange[0];
                    List<ReportRule> intervalFilter = alertPolicy.GetIntervalFilter(alertPeriodRange[1]);
                    reportDetails.intelligentFilters = intervalFilter;
                    // alertsCounter holds the row limit here and is never returned; alertCount
                    // below carries the alerts raised.
                    alertsCounter = AlertEngine.MAX_ALERT_NEWEVENTS_MULTIPLE_FOR_RANGE;
                }
                else
                {
                    reportDetails.intelligentFilters = null;
                    alertsCounter = AlertEngine.MAX_ALERT_NEWEVENTS_MULTIPLE;
                }

                AlertPolicyHandler.ForceSortOptions(reportDetails, false);
                Log.Preview(alertPolicy.idForLog + " ReportDetails " + reportDetails.ToJsonString());
                
                // Offset 0 with the cap as the limit, so at most that many rows can ever become
                // alerts.
                object reportResult =  AlertEngine.GetReport(alertPolicy, reportDetails, null, 0, alertsCounter);
                List<Dictionary<int, object>> rawCompactItems = (List<Dictionary<int, object>>)reportResult.GetType().GetProperty("RawCompactItems").GetValue(reportResult);
                List<Dictionary<int, object>> compactItems = (List<Dictionary<int, object>>)reportResult.GetType().GetProperty("CompactItems").GetValue(reportResult);
                Log.PreviewDetail(alertPolicy.idForLog + " compactItems " + compactItems.ToJsonString());
                
                var intelligentFilterColumnAttributeId = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, intelligentFilterColumn, false).attributeId;
                List<Attributes> attributes = AttributesCache.GetPrimaryKeyAttributeList(reportInfo.persistentModel);


                // Any other raise method skips the loop and returns the empty results dictionary.
                if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                {
                    int index = 0;
                    int alertCount = 0;

                    if (attributes.Count() <= 0)
                    {
                        Log.Error($"{alertPolicy.idForLog} Attributes Using Primary Key Attribute is empty for PersistentModel {reportInfo.persistentModel} and reportId: {reportInfo.reportId} ad details :{reportInfo.ToJsonString()}");
                        // With no primary-key attributes it reports zero alerts and passes true as
                        // the final flag, unlike the normal path.
                        return PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, index, lastEventDateTime, firstEventDateTime, false, 0, compactItems.Count == 0, true);
                    }


                    foreach (Dictionary<int, object> compactItem in compactItems)
                    {
                        Dictionary<int, object> rawCompactItem = rawCompactItems[index];
                        // The raw time value is preferred, and DateTime.MinValue signals a missing
                        // or unparsable value.
                        DateTime creationTime = GetCreationTime(intelligentFilterColumnAttributeId, rawCompactItem, compactItem);

                        // One row without a usable time stops the whole preview and returns null
                        // instead of a dictionary.
                        if (creationTime == DateTime.MinValue)
                        {
                            Log.Error("Event creation time was not found " + compactItem.ToJsonString() + " and reportInfo " + reportInfo.ToJsonString());
                            Log.Error("Halting the simple policy execution, as there is difficulty in finding the creation time for triggering sample alerts.");
                            return null;
                        }

                        if (index == 0)
                        {
                            firstEventDateTime = creationTime;
                        }

                        List<ReportRule> uniqueRules = GetUniqueRowRules(attributes, compactItem, rawCompactItem, reportInfo, alertPolicy);

                        // A row is a single event, so its start and end are the same instant.
                        Dictionary<string, DateTime> triggerParams = new Dictionary<string, DateTime> {
                            { AlertEngine.START_DATE_TIME , creationTime },
                            { AlertEngine.END_DATE_TIME , creationTime }
                        };

                        alertCount += TriggerAlertForMultiple(triggerParams, alertPolicy, uniqueRules, compactItem, rawCompactItem);
                        index++;


                        // Example: with a cap of 5, the fifth raised alert stops the loop and that
                        // row's time becomes lastEventDateTime.
                        if ((alertPeriodRange == null && alertCount >= AlertEngine.MAX_ALERT_NEWEVENTS_MULTIPLE) ||
                            (alertPeriodRange != null && alertCount >= AlertEngine.MAX_ALERT_NEWEVENTS_MULTIPLE_FOR_RANGE))
                        {
                            Log.Preview(alertPolicy.idForLog + " Exceeded maximum allowed alert count ");
                            lastEventDateTime = creationTime;
                            isLimitExceeded = true;
                            break;
                        }

                        // index has already been incremented, so it equals the row count only
                        // after the final row.
                        if (index == compactItems.Count)
                        {
                            lastEventDateTime = creationTime;
                        }
                    }

                    // An empty result counts as a test result only when no range was given.
                    if (alertPeriodRange == null && compactItems.Count == 0)
                        isResultEmpty = true;

                    results = PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, alertCount, lastEventDateTime, firstEventDateTime, isLimitExceeded, 0, isResultEmpty, false);

                    // index is the number of rows processed, which can exceed alertCount when a
                    // trigger failed.
                    Log.Info($"{alertPolicy.idForLog} Total raised alert count for NewEvents multiple: {index}");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            Log.Preview(alertPolicy.idForLog + " Process Temp Trigger Multiple completed ");
            return results;
        }


        /// <summary>
        /// Raises one alert for a single row: a copy of the report details has its intelligent
        /// filters replaced by that row's equality rules, and the message is built from the row's
        /// values. The alert is stored, a mail is sent, and the call returns 1; any exception is
        /// logged and yields 0.
        /// </summary>
        public static int TriggerAlertForMultiple(Dictionary<String, DateTime> triggerParams, AlertPolicy alertPolicy, List<ReportRule> uniqueRules, Dictionary<int, object> compactItems, Dictionary<int, object> rawCompactItems)
        {
            int alertCount = 0;
            try
            {
                Log.Preview(alertPolicy.idForLog + " start");
                // The copy keeps the per-row rules and tenant filter off the policy's shared
                // report details.
                ReportDetails reportDetails = alertPolicy.reportDetails.DeepCopy();
                reportDetails.intelligentFilters = new List<ReportRule>();
                reportDetails.intelligentFilters = uniqueRules;
                AlertPolicyHandler.UpdateTenantGlobalFilter(alertPolicy, reportDetails); //Lock Not added, as policy object will be discarded.
                // The literal 1 is the record count, since each alert stands for exactly one row.
                string alertMessage = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, 1, reportDetails, null, 0, "", 0, compactItems, rawCompactItems);
                Alerts alert = Alerts.CreateAlert(alertPolicy, 1, reportDetails, alertMessage, triggerParams, 0);
                AlertHandler.SendAlertMail(alertPolicy, alert);
                Log.Preview(alertPolicy.idForLog + " end");
                alertCount++;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return alertCount;
        }


        /// <summary>
        /// Looks the time column up in the raw row first and falls back to the formatted row. The
        /// value is stringified and parsed with DateTime.TryParse under the current culture, and a
        /// missing or unparsable value returns DateTime.MinValue.
        /// </summary>
        public static DateTime GetCreationTime(int intelligentFilterColumnAttributeId, Dictionary<int, object> rawCompactItem, Dictionary<int, object> compactItem)
        {
            object formatDateTime = null;

            DateTime creationTime = DateTime.MinValue;

            if (!rawCompactItem.TryGetValue(intelligentFilterColumnAttributeId, out formatDateTime))
            {
                compactItem.TryGetValue(intelligentFilterColumnAttributeId, out formatDateTime);
            }

            if (!DateTime.TryParse(formatDateTime?.ToString(), out creationTime))
            {
                return DateTime.MinValue;
            }

            return creationTime;
        }

        /// <summary>
        /// Builds one EqualTo rule per primary-key attribute using the value from the given row, so
        /// a model keyed by id and host yields two rules. Each rule compares that attribute to this
        /// row's formatted value.
        /// </summary>
        public static List<ReportRule> GetUniqueRowRules(List<Attributes> attributes, Dictionary<int, object> compactItem, Dictionary<int, object> rawCompactItem, ReportConfig reportInfo, AlertPolicy alertPolicy)
        {
            List<ReportRule> uniqueRules = new List<ReportRule>();

            foreach (Attributes attributeInfo in attributes)
            {
                object compactItemValue = null;

                if (!rawCompactItem.TryGetValue(attributeInfo.attributeId, out compactItemValue))
                { /*Raw compact items which are modified and formatted are taken to compactItemValue
                                            If the value is not present in raw compact item which is not formatted we are taking from the compact item*/
                    compactItem.TryGetValue(attributeInfo.attributeId, out compactItemValue);
                }

                // The value is passed through the report's formatting for the attribute before
                // going into the rule.
                object compactItemFormatValue = AlertHandler.GetFormatValue(reportInfo.reportId, attributeInfo.attributeName, compactItemValue);
                // The rule factory is generic over the report's model type, so it is closed over
                // classType by reflection and invoked statically; the as-cast yields null if it
                // returns something else.
                ReportRule reportRule = ReportRule.CreateRuleToStoreMethodInfo.MakeGenericMethod(reportInfo.classType).Invoke(null, new object[] { attributeInfo.attributeName, ComparisonOperator.EqualTo, compactItemFormatValue }) as ReportRule;
                uniqueRules.Add(reportRule);
            }
            Log.Preview(alertPolicy.idForLog + " UniqueRowRules " + uniqueRules.ToJsonString());
            return uniqueRules;

        }

    }
}
