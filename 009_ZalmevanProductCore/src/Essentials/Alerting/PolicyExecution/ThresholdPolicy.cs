/*
 * Evaluates threshold alert policies by counting report events in time buckets and raising alerts
 * when the count condition holds over the configured duration. Execute queries the report grouped
 * into buckets of accuracyMinutes, and optionally by group-by attributes. It turns the rows into
 * bucket/count pairs, or into per-bucket counts keyed by joined attribute values. Process and
 * ProcessWithScope slide a two-index window over those buckets, raise alerts, and return the
 * trigger windows so Execute can update the policy's last checked time. Preview walks backward
 * over past data in chunks, setting lastCheckedTime before each Execute call, until alert or
 * attempt limits stop it. The AlertPolicy object is shared mutable state: its reportDetails
 * filters, accuracyMinutes and lastCheckedTime are written here and read by later steps.
 */
using System.Collections;
using System.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution
{
    /// <summary>
    /// Holds only static methods; all state travels through the AlertPolicy argument and the
    /// collections passed between methods.
    /// </summary>
    public class ThresholdPolicy
    {
        /// <summary>
        /// Runs one threshold check over the batch from the policy's lastCheckedTime to endDateTime
        /// and returns how many alerts were raised. With tempTrigger the rows are read last to
        /// first and durations are measured backward. Any exception is logged and the count reached
        /// so far is returned.
        /// </summary>
        public static int Execute(AlertPolicy alertPolicy, DateTime endDateTime, bool tempTrigger = false)
        {
            var raisedAlertCount = 0;
            // Projections are added in a fixed order: the bucket time at index 0, the count at
            // index 1, then one column per group-by attribute from index 2. GetSubResult and
            // GetSubResultForScope read rows by these positions.
            var queryCriteriaProjectionList = Projections.ProjectionList();
            try
            {
                Log.Preview(alertPolicy.idForLog + " start");
                var staticDataCache = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                // aliasName comes from the cached report config and names the column that is
                // truncated into buckets and counted.
                var aliasName = staticDataCache.GetIntelligentFilterColumn();
                // lastCheckedTime is captured first so it serves as the batch start for duration
                // trimming; Preview sets it before each call.
                var tempStart = alertPolicy.lastCheckedTime;
                var tempEnd = endDateTime;
                var tempTimeRange = alertPolicy.GetIntervalFilter(endDateTime);
                // The interval filter is written onto the policy's own reportDetails, which
                // GetReport below reads, so it replaces whatever filter was there before.
                alertPolicy.reportDetails.intelligentFilters = tempTimeRange;
                // This must run before the bucket width is computed below, because the width is
                // read from accuracyMinutes.
                alertPolicy.SetAccuracyMinutes();
                IProjection coreProjection;
                // The bucket width is accuracyMinutes × 60 seconds; for example, 15 minutes gives
                // 900-second buckets. Day-unit policies use the variant that converts UTC to local
                // time before truncating.
                if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                {
                    coreProjection = CustomProjections.UTCtoLocalDateTruncEverySeconds(Projections.Property(aliasName), alertPolicy.accuracyMinutes * 60);
                }
                else
                {
                    coreProjection = CustomProjections.DateTruncEverySeconds(Projections.Property(aliasName), alertPolicy.accuracyMinutes * 60);
                }
                // Grouping on the truncated time yields one row per bucket, aliased with the
                // column's own name. The count next to it gives the number of events in that
                // bucket.
                var aliasProjection = Projections.Alias(Projections.GroupProperty(coreProjection), aliasName);
                queryCriteriaProjectionList.Add(aliasProjection);
                queryCriteriaProjectionList.Add(Projections.Count(aliasName));
                // Each group-by attribute becomes an extra grouping column, so one bucket can
                // return several rows, one per distinct combination of attribute values.
                if (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0)
                {
                    foreach (var attribute in alertPolicy.alertSettings.groupByAttributes)
                    {
                        queryCriteriaProjectionList.Add(Projections.Alias(Projections.GroupProperty(attribute), attribute));
                    }
                }
                Log.Preview($"{alertPolicy.idForLog} Projection List  " + queryCriteriaProjectionList.ToJsonString());
                Log.Preview($"{alertPolicy.idForLog} ReportDetails: " + alertPolicy.reportDetails.ToJsonString());

                // The report result is cast to List<object>; each element is later cast to an
                // object[] row.
                List<object> resultList = (List<object>)AlertEngine.GetReport(alertPolicy, alertPolicy.reportDetails, queryCriteriaProjectionList);
                Log.Preview($"{alertPolicy.idForLog} result count :{resultList.Count}");
                Log.PreviewDetail($"{alertPolicy.idForLog} result details :" + resultList.ToJsonString());

                if (resultList != null && resultList.Count > 0)
                {
                    // Grouped path: rows collapse into distinct bucket times plus, for each
                    // bucket, counts keyed by the joined attribute values.
                    if (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0)
                    {
                        Log.Preview($"{alertPolicy.idForLog} " + "Processing for alert policy with SameAttribute condition");
                        var resultRows = new List<DateTime>();
                        var sameAsCount = new Dictionary<DateTime, Dictionary<string, int>>();
                        GetSubResultForScope(resultList, alertPolicy.alertSettings.groupByAttributes.Count, resultRows, sameAsCount, tempTrigger);
                        var alertTrigger = ProcessWithScope(alertPolicy, resultRows, sameAsCount, tempTrigger, tempStart, tempEnd);
                        // The last entry of resultRows, which is the final bucket in processing
                        // order, is passed with the trigger windows when the last checked time is
                        // updated.
                        AlertPolicyHandler.UpdateLastCheckedTimeForThresholdPolicy(alertPolicy, (List<Dictionary<string, DateTime>>)alertTrigger["AlertTriggerParams"], tempTrigger, resultRows[resultRows.Count - 1], endDateTime);
                        raisedAlertCount = (int)alertTrigger["RaisedAlertCount"];
                    }
                    else
                    {
                        var subResult = new Dictionary<string, List<object[]>>();
                        Log.Preview($"{alertPolicy.idForLog} " + "Processing for alert policy without SameAttribute condition");
                        // GetSubResult returns one [time, count] entry per result row, so index
                        // resultList.Count - 1 is its last entry.
                        var unGroupedData = GetSubResult(resultList, tempTrigger);
                        var unGroupedResultRow = unGroupedData[resultList.Count - 1];
                        var unGroupedResultRowDateAttribute = (DateTime)unGroupedResultRow[0];
                        // The key is null here because no attribute grouping applies on this path.
                        var alertTrigger = Process(alertPolicy, unGroupedData, null, tempTrigger, tempStart, tempEnd);
                        raisedAlertCount = (int)alertTrigger["RaisedAlertCount"];
                        AlertPolicyHandler.UpdateLastCheckedTimeForThresholdPolicy(alertPolicy, (List<Dictionary<string, DateTime>>)alertTrigger["AlertTriggerParams"], tempTrigger, unGroupedResultRowDateAttribute, endDateTime);
                    }
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
            }
            Log.Preview($"{alertPolicy.idForLog} end raisedAlertCount: {raisedAlertCount}");
            return raisedAlertCount;
        }

        /// <summary>
        /// Simulates the policy over past data. It moves backward in chunks, runs each chunk
        /// through Execute with tempTrigger on, and sums the raised counts. When alertPeriodRange
        /// is given, index 0 holds its start and index 1 its end. Exceptions are logged and a
        /// result dictionary is still built from the counters reached.
        /// </summary>
        public static Dictionary<string, object> Preview(AlertPolicy alertPolicy, List<DateTime> alertPeriodRange = null)
        {
            Log.Info(alertPolicy.idForLog + " Start");
            // maxTriggeredAlert accumulates the alerts raised across all chunks; it is a running
            // total.
            var maxTriggeredAlert = 0;
            var alertStartTime = default(DateTime);
            var alertEndTime = default(DateTime);
            var thresholdExceeded = false;
            var exceededAttempt = 0;
            var shouldContinueTempTrigger = true;
            var TempTriggerAttempt = 0;

            try
            {
                var minDateTimeInReport = default(DateTime);
                var maxDateTimeInReport = default(DateTime);
                // Fills the report's earliest and latest times by ref. A non-null return means the
                // report cannot be previewed, and it is handed straight back without building the
                // final dictionary.
                Dictionary<string, object> previewResult = AlertEngine.UpdateMaxMinAndCheckEmptyReport(alertPolicy, ref maxDateTimeInReport, ref minDateTimeInReport);
                if (previewResult != null)
                {
                    return previewResult;
                }
                Log.Info($"{alertPolicy.idForLog} Report MaxDateTime:{maxDateTimeInReport} MinDateTime: {minDateTimeInReport}");
                // Without a range, the end is the current time rounded down to ten minutes, e.g.
                // 10:37 becomes 10:30. alertEndTime keeps this value before it is clamped to the
                // report's latest time.
                var tempEndTime = alertPeriodRange != null ? alertPeriodRange[1] : DateTimeExtension.RoundDown(DateTime.UtcNow, TimeSpan.FromMinutes(10));
                alertEndTime = tempEndTime;

                if (tempEndTime > maxDateTimeInReport)
                {
                    tempEndTime = maxDateTimeInReport;
                }

                // For Day units the end is snapped to midnight and shifted back by the machine's
                // current UTC offset, so midnight at +02:00 becomes 22:00 of the previous day.
                // Other units round down to ten minutes.
                if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                {
                    tempEndTime = tempEndTime.Date;
                    tempEndTime = tempEndTime.Subtract(DateTimeOffset.Now.Offset);
                    Log.Preview($"{alertPolicy.idForLog} end time modified for Day Unit. endTime:{tempEndTime:o}");
                }
                else
                {
                    Log.Preview($"{alertPolicy.idForLog} Before roundUp:{tempEndTime:o}");
                    tempEndTime = tempEndTime.RoundDown(TimeSpan.FromMinutes(10));
                    Log.Preview($"{alertPolicy.idForLog} After roundUp:{tempEndTime:o}");
                }

                Log.Preview($"{alertPolicy.idForLog} Calulated endTime :{tempEndTime:o} for loop start of the preview");
                var temptriggerString = alertPeriodRange != null ? $" with user specified time {alertPeriodRange[0]:o} - {alertPeriodRange[1]:o}" : "with out any specified interval";
                Log.Preview(alertPolicy.idForLog + " started executing " + temptriggerString);
                do
                {
                    // Each chunk spans the policy duration multiplied by an AlertEngine constant.
                    // One constant applies to hours or minutes with a range, another to hours or
                    // minutes without a range, and MAX_ALERT_THRESHOLD to all other units.
                    var durationInMinutes = alertPolicy.GetDurationInMinutes();
                    if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Hours || alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Minutes)
                    {
                        if (alertPeriodRange != null)
                        {
                            // With a range, the chunk start is clamped to both the report's
                            // earliest time and the range start. durationInMinutes is then
                            // recomputed from the clamped start, so startTime below lands exactly
                            // on it.
                            durationInMinutes = durationInMinutes * AlertEngine.PER_ATTEMPT_INTERVAL_FOR_HOURS_AND_MINUTES_FOR_RANGE;
                            var tempStart = tempEndTime.AddMinutes(-durationInMinutes);
                            if (tempStart < minDateTimeInReport)
                            {
                                tempStart = minDateTimeInReport;
                            }
                            if (tempStart < alertPeriodRange[0])
                            {
                                tempStart = alertPeriodRange[0];
                            }
                            durationInMinutes = (int)(tempEndTime - tempStart).TotalMinutes;
                        }
                        else
                        {
                            durationInMinutes = durationInMinutes * AlertEngine.PER_ATTEMPT_INTERVAL_FOR_HOURS_AND_MINUTES;
                        }
                    }
                    else
                    {
                        durationInMinutes = durationInMinutes * AlertEngine.MAX_ALERT_THRESHOLD;
                    }

                    // This is the chunk start before clamping; for example, an end of 10:30 and
                    // 120 minutes gives 08:30.
                    var startTime = tempEndTime.AddMinutes(-durationInMinutes);
                    if (alertPeriodRange != null && startTime < alertPeriodRange[0])
                    {
                        startTime = alertPeriodRange[0];
                    }

                    // Without a range, a chunk never starts before the report's earliest data.
                    if (alertPeriodRange == null && startTime < minDateTimeInReport)
                    {
                        startTime = minDateTimeInReport;
                    }

                    // The walk stops once it has passed the report's earliest time, or once the
                    // chunk has shrunk to nothing after its start was clamped onto its end.
                    if (tempEndTime < minDateTimeInReport || startTime == tempEndTime)
                    {
                        shouldContinueTempTrigger = false;
                        Log.Preview($"{alertPolicy.idForLog} exited in Attempt {TempTriggerAttempt} and TotalAlertRaised: {maxTriggeredAlert}");
                    }
                    else
                    {
                        // Day-unit chunk starts get the same midnight-and-offset shift as the end.
                        // This can move a start before the range start, and the range check below
                        // then ends the loop.
                        if (alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day)
                        {
                            startTime = startTime.Date;
                            startTime = startTime.Subtract(DateTimeOffset.Now.Offset);
                            Log.Preview($"{alertPolicy.idForLog} " + "start time modified for Day Unit ");
                        }
                        // Execute takes its batch start from lastCheckedTime, so it must be set
                        // before the call; each chunk covers startTime to tempEndTime.
                        alertPolicy.lastCheckedTime = startTime;
                        Log.Preview($"{alertPolicy.idForLog} Attempt {TempTriggerAttempt} Start: {startTime} and End {tempEndTime}");
                        // With tempTrigger set, Execute reads the rows last to first, so each
                        // chunk is scanned backward from its end.
                        var triggerCount = Execute(alertPolicy, tempEndTime, true);
                        Log.Preview($"{alertPolicy.idForLog} Attempt {TempTriggerAttempt} Start {startTime} and end {tempEndTime} raisedCount {triggerCount}");
                        maxTriggeredAlert += triggerCount;
                        alertStartTime = startTime;
                        TempTriggerAttempt = TempTriggerAttempt + 1;
                        // The next chunk ends where this one started, so chunks tile backward
                        // without overlapping.
                        tempEndTime = startTime;
                    }

                    // With a range, the walk ends once the start passes the range start, the
                    // summed alerts reach MAX_ALERT_THRESHOLD_FOR_RANGE, or the attempts exceed
                    // MAX_ATTEMPT_FOR_THRESHOLD_FOR_RANGE. The last two conditions set
                    // thresholdExceeded and exceededAttempt for the result.
                    if (alertPeriodRange != null && (startTime < alertPeriodRange[0] || maxTriggeredAlert >= AlertEngine.MAX_ALERT_THRESHOLD_FOR_RANGE || TempTriggerAttempt > AlertEngine.MAX_ATTEMPT_FOR_THRESHOLD_FOR_RANGE))
                    {
                        shouldContinueTempTrigger = false;
                        if (maxTriggeredAlert >= AlertEngine.MAX_ALERT_THRESHOLD_FOR_RANGE)
                        {
                            thresholdExceeded = true;
                        }
                        if (TempTriggerAttempt > AlertEngine.MAX_ATTEMPT_FOR_THRESHOLD_FOR_RANGE)
                        {
                            exceededAttempt = TempTriggerAttempt;
                        }
                        Log.Preview($"{alertPolicy.idForLog} Completed TempTrigger for range {alertPeriodRange[0]} - {alertPeriodRange[1]}. TotalAttempt: {TempTriggerAttempt} TotalAlertRaised: {maxTriggeredAlert} ");
                    }
                    else if (alertPeriodRange == null && (maxTriggeredAlert >= AlertEngine.MAX_ALERT_THRESHOLD || TempTriggerAttempt > AlertEngine.MAX_ATTEMPT_FOR_THRESHOLD))
                    {
                        shouldContinueTempTrigger = false;
                        if (maxTriggeredAlert >= AlertEngine.MAX_ALERT_THRESHOLD)
                        {
                            thresholdExceeded = true;
                        }
                        if (TempTriggerAttempt > AlertEngine.MAX_ATTEMPT_FOR_THRESHOLD)
                        {
                            exceededAttempt = TempTriggerAttempt;
                        }
                        Log.Preview($"{alertPolicy.idForLog} Completed TempTrigger with TotalAttempt: {TempTriggerAttempt} and TotalAlertRaised: {maxTriggeredAlert}");
                    }
                } while (shouldContinueTempTrigger);
                Log.Preview(alertPolicy.idForLog + " End");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // alertStartTime is the start of the last chunk executed, and alertEndTime is the
            // requested end before clamping.
            var returnDictionary = PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, maxTriggeredAlert, alertStartTime, alertEndTime, thresholdExceeded, exceededAttempt, false, false);
            return returnDictionary;
        }

        /// <summary>
        /// Sliding-window check for grouped data. data lists the distinct bucket times in
        /// processing order, and sameAsCount gives each bucket's count per joined attribute key.
        /// The window data[startIndex..endIndex] keeps a running EventSummary per key in events. It
        /// matches when its duration reaches durationConfig and any single key satisfies the
        /// comparison; the matched keys go to TriggerAlertWithScope. Returns the windows under
        /// "AlertTriggerParams" and the total under "RaisedAlertCount", or null when
        /// accuracyMinutes exceeds the duration.
        /// </summary>
        public static Dictionary<string, object> ProcessWithScope(AlertPolicy alertPolicy, List<DateTime> data, Dictionary<DateTime, Dictionary<string, int>> sameAsCount, bool tempTrigger, DateTime batchStartDateTime, DateTime batchEndDateTime)
        {
            var triggerParams = new List<Dictionary<string, DateTime>>();
            var alertRaiseCount = 0;
            Dictionary<string, object> thresholdResult;
            try
            {
                var durationConfig = alertPolicy.GetDurationInMinutes();
                alertPolicy.SetAccuracyMinutes();
                var eventsConfig = alertPolicy.alertSettings.count;
                // A bucket longer than the configured duration could never fit in a window, so the
                // check returns null instead of a result dictionary.
                if (alertPolicy.accuracyMinutes > durationConfig)
                {
                    Log.Error($"We have accuracy {alertPolicy.accuracyMinutes} so duration {durationConfig} should be higher than to proceed ");
                    return null;
                }
                Log.Preview(alertPolicy.idForLog + " start");
                var startIndex = 0;
                var endIndex = 0;
                var events = new Dictionary<string, EventSummary>();
                var duration = 0.0;
                // data[0] is read before the loop, so an empty list throws here; the exception is
                // logged and an empty result is returned.
                var startDateTime = data[startIndex];
                var endDateTime = startDateTime;
                var currentTime = DateTime.UtcNow;
                // Each pass first adds the end bucket's counts. Branches that leave endIndex
                // unchanged subtract that bucket again, so it is not counted twice on the next
                // pass.
                while (startIndex < data.Count && endIndex < data.Count)
                {
                    var endTime = data[endIndex];
                    // Every time in data has an entry in sameAsCount, because GetSubResultForScope
                    // fills both together.
                    var sameAsCountTillEndIndex = sameAsCount[endTime];
                    AddEventsCount(events, sameAsCountTillEndIndex, endTime);
                    startDateTime = data[startIndex];
                    endDateTime = data[endIndex];
                    duration = CalculateDuration(startDateTime, endDateTime, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                    Log.Preview($"Start: {startDateTime:o} and End: {endDateTime:o} startIndex: {startIndex} endIndex:{endIndex} and EndIndexCount:{sameAsCountTillEndIndex.ToJsonString()} duration:{duration} TotalEvents: {PrintEvents(events)}");
                    // Worked case with accuracy 10, durationConfig 30 and GreaterThan 5: buckets
                    // at 00:00, 00:10 and 00:20, each with 2 events for key k, give durations 10,
                    // 20 and 30. At 30, k totals 6, which is greater than 5, so the equal-duration
                    // branch fires.
                    if (duration >= durationConfig && EventCountComparision(events, eventsConfig, alertPolicy))
                    {
                        // Exact fit: the alert is raised for this window, and an empty window
                        // restarts at the next bucket.
                        if (duration == durationConfig)
                        {
                            Log.Preview($"Triggered {alertPolicy.alertSettings.comparison.ToString()} alert. Start:{startDateTime:o} End:{endDateTime:o} duration:{duration} events:{PrintEvents(events)}.");
                            // CalculateStartEndTime converts the bucket times into the alert
                            // window and the event window stored with the alert.
                            var startAndEndDateTime = CalculateStartEndTime(startDateTime, endDateTime, durationConfig, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                            Log.Preview("TableQueryParams for alert : " + startAndEndDateTime.ToJsonString());
                            triggerParams.Add(startAndEndDateTime);
                            // Only the keys that meet the comparison go into the alert, not every
                            // key in the window.
                            var raisedCount = TriggerAlertWithScope(new List<Dictionary<string, DateTime>> { startAndEndDateTime }, alertPolicy, MatchedUsers(events, eventsConfig, alertPolicy));
                            alertRaiseCount += raisedCount;
                            endIndex++;
                            startIndex = endIndex;
                            events = new Dictionary<string, EventSummary>();
                        }
                        else
                        {
                            // The window overshoots the duration, and the bucket before endIndex
                            // is the last end that kept it in range. Removing the end bucket's
                            // counts tests whether the shorter window still matches.
                            var prevEndTime = data[endIndex - 1];
                            var oldDuration = CalculateDuration(startDateTime, prevEndTime, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                            SubtractEventsCount(events, sameAsCountTillEndIndex, endTime);
                            if (EventCountComparision(events, eventsConfig, alertPolicy))
                            {
                                Log.Preview($"Triggered {alertPolicy.alertSettings.comparison.ToString()} alert Start & duration is more than durationConfig:{startDateTime:o} End:{prevEndTime:o} duration:{oldDuration} events:{PrintEvents(events)}.");
                                var startAndEndDateTime = CalculateStartEndTime(startDateTime, prevEndTime, durationConfig, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                                Log.Preview("TableQueryParams for alert : " + startAndEndDateTime.ToJsonString());
                                triggerParams.Add(startAndEndDateTime);
                                var raisedCount = TriggerAlertWithScope(new List<Dictionary<string, DateTime>> { startAndEndDateTime }, alertPolicy, MatchedUsers(events, eventsConfig, alertPolicy));
                                alertRaiseCount += raisedCount;
                                // endIndex is not advanced, so the overshooting bucket starts the
                                // next window and is added back at the top of the loop.
                                startIndex = endIndex;
                                events = new Dictionary<string, EventSummary>();
                            }
                            else
                            {
                                Log.Preview($"Duration {duration} exceeded but events matched after including endIndex so moving startIndex:{startIndex} and consider same endIndex:{endIndex} for next iteration.");
                                // The shorter window fails, so the start bucket is dropped and the
                                // same end is retried. The end bucket's counts were removed above
                                // and are added again on the next pass.
                                SubtractEventsCount(events, sameAsCount[data[startIndex]], data[startIndex]);
                                startIndex++;
                            }
                        }
                    }
                    else if (duration > durationConfig)
                    {
                        Log.Preview($"Duration {duration} exceeded duration config {durationConfig}, but events count not matched, so adjusting startIndex {startIndex} and endIndex {endIndex}");
                        SubtractEventsCount(events, sameAsCount[data[startIndex]], data[startIndex]);
                        startIndex++;
                        SubtractEventsCount(events, sameAsCount[data[endIndex]], data[endIndex]);
                    }
                    else
                    {
                        Log.Preview($"Duration:{duration} not matched so increasing endIndex {endIndex}. Now events: {PrintEvents(events)}");
                        // At the last bucket, with the duration still short, a matching count goes
                        // to CheckEdgeCases. It may stretch the window into empty time next to the
                        // data; an empty dictionary from it means no alert is raised.
                        if (endIndex + 1 == data.Count)
                        {
                            Log.Preview("End of the result reached in this batch.");
                            if (EventCountComparision(events, eventsConfig, alertPolicy))
                            {
                                Log.Preview($"{alertPolicy.idForLog} Verifiying forward edge case");
                                Log.Preview($"Duration {duration} is not matched with durationConfig: {durationConfig} but count {PrintEvents(events)} is matched countConfig:{eventsConfig}");

                                var edgeCaseEventTime = CheckEdgeCases(alertPolicy, batchStartDateTime, batchEndDateTime, startDateTime, endDateTime, duration, durationConfig, triggerParams);
                                if (edgeCaseEventTime != null && edgeCaseEventTime.Count > 0)
                                {
                                    triggerParams.Add(edgeCaseEventTime);
                                    var raisedCount = TriggerAlertWithScope(new List<Dictionary<string, DateTime>> { edgeCaseEventTime }, alertPolicy, MatchedUsers(events, eventsConfig, alertPolicy));
                                    alertRaiseCount += raisedCount;
                                }
                            }
                        }
                        else
                        {
                            Log.Preview($"Duration is not matched even after adding remaining duration.: Duration:{duration} and DurationConfig: {durationConfig}");
                        }

                        // Advancing past the last bucket ends the loop.
                        endIndex++;
                    }
                }
                // The time captured before the loop is recorded as the last trigger time only when
                // at least one alert was raised.
                if(alertRaiseCount > 0)
                {
                    AlertPolicyHandler.UpdateLastTriggeredTime(alertPolicy, currentTime);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // The result is built even after an exception, holding the windows and count gathered
            // before it occurred.
            thresholdResult = new Dictionary<string, object>();
            thresholdResult.Add("AlertTriggerParams", triggerParams);
            thresholdResult.Add("RaisedAlertCount", alertRaiseCount);
            Log.Preview($"{alertPolicy.idForLog} end " + thresholdResult.ToJsonString());
            return thresholdResult;
        }

        /// <summary>
        /// Runs the same sliding window as ProcessWithScope, but each data row is a [bucket time,
        /// count] pair and events is one running total compared against alertSettings.count. key is
        /// passed through to TriggerAlert, and each call that returns more than zero adds one to
        /// the raised count. Returns null when accuracyMinutes exceeds the configured duration.
        /// </summary>
        public static Dictionary<string, object> Process(AlertPolicy alertPolicy, List<object[]> data, string? key, bool tempTrigger, DateTime batchStartDateTime, DateTime batchEndDateTime)
        {
            var triggerParams = new List<Dictionary<string, DateTime>>();
            int alertRaiseCount = 0;
            Dictionary<string, object> thresholdResult;
            try
            {
                var durationConfig = alertPolicy.GetDurationInMinutes();
                alertPolicy.SetAccuracyMinutes();
                var eventsConfig = alertPolicy.alertSettings.count;
                if (alertPolicy.accuracyMinutes > durationConfig)
                {
                    Log.Error($"We have accuracy {alertPolicy.accuracyMinutes} so duration {durationConfig} should be higher than to proceed ");
                    return null;
                }
                Log.Preview(alertPolicy.idForLog + " start");
                var startIndex = 0;
                var endIndex = 0;
                var events = 0;
                var duration = 0.0;
                var startDateTime = (DateTime)data[startIndex][0];
                var endDateTime = startDateTime;
                var currentTime = DateTime.UtcNow;
                while (startIndex < data.Count && endIndex < data.Count)
                {
                    // The count is unboxed straight to int, matching the value UpdateSubResult
                    // stored.
                    var eventsRowsCount = (int)data[endIndex][1];
                    events += eventsRowsCount;
                    startDateTime = (DateTime)data[startIndex][0];
                    endDateTime = (DateTime)data[endIndex][0];
                    duration = CalculateDuration(startDateTime, endDateTime, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                    Log.Preview($"Start: {startDateTime:o} and End: {endDateTime:o} startIndex: {startIndex} endIndex:{endIndex} and EndIndexCount:{eventsRowsCount} duration:{duration} TotalEvents: {events}");
                    // Only GreaterThan and LessThan can match, and both are strict: with a count
                    // setting of 5, six events match GreaterThan and five do not.
                    if (duration >= durationConfig && ((alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan && events > eventsConfig) || (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.LessThan && events < eventsConfig)))
                    {
                        if (duration == durationConfig)
                        {
                            Log.Preview($"Triggered {alertPolicy.alertSettings.comparison.ToString()} alert Start:{startDateTime:o} End:{endDateTime:o} duration:{duration} events:{events}.");
                            var startAndEndDateTime = CalculateStartEndTime(startDateTime, endDateTime, durationConfig, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                            Log.Preview("TableQueryParams for alert : " + startAndEndDateTime.ToJsonString());
                            triggerParams.Add(startAndEndDateTime);
                            if (PolicyExecutionCommonUtil.TriggerAlert(new List<Dictionary<string, DateTime>> { startAndEndDateTime }, alertPolicy, events, key) > 0)
                            {
                                alertRaiseCount++;
                            }
                            endIndex++;
                            startIndex = endIndex;
                            events = 0;
                        }
                        else
                        {
                            // Overshoot case, as in ProcessWithScope: the end bucket's count is
                            // dropped and the window ending at the previous bucket is tested.
                            var prevEndTime = (DateTime)data[endIndex - 1][0];
                            var oldDuration = CalculateDuration(startDateTime, prevEndTime, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);

                            events -= eventsRowsCount;
                            if ((alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan && events > eventsConfig) || (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.LessThan && events < eventsConfig))
                            {
                                Log.Preview($"Triggered {alertPolicy.alertSettings.comparison.ToString()} alert Start & duration is more than durationConfig:{durationConfig} start:{startDateTime} End:{prevEndTime} duration:{oldDuration} events:{events}.");
                                var startAndEndDateTime = CalculateStartEndTime(startDateTime, prevEndTime, durationConfig, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                                Log.Preview("TableQueryParams for alert : " + startAndEndDateTime.ToJsonString());
                                triggerParams.Add(startAndEndDateTime);
                                if (PolicyExecutionCommonUtil.TriggerAlert(new List<Dictionary<string, DateTime>> { startAndEndDateTime }, alertPolicy, events, key) > 0)
                                {
                                    alertRaiseCount++;
                                }
                                startIndex = endIndex;
                                events = 0;
                            }
                            else
                            {
                                Log.Preview($"Duration {duration} exceeded but events:{events} matched after including endIndex so moving startIndex:{startIndex} and consider same endIndex:{endIndex} for next iteration.");
                                // events already excludes the end bucket at this point; the bucket
                                // is added again at the top of the next pass because endIndex
                                // stays the same.
                                events -= (int)data[startIndex][1];
                                startIndex++;
                            }
                        }
                    }
                    else if (duration > durationConfig)
                    {
                        Log.Preview($"Duration {duration} exceeded duration config {durationConfig} but events count:{events} not matched, so adjusting startIndex {startIndex} and endIndex {endIndex}");
                        // Subtracting both the start and the end keeps the total correct, because
                        // the next pass re-adds the unchanged end.
                        events -= (int)data[startIndex][1];
                        startIndex++;
                        events -= (int)data[endIndex][1];
                    }
                    else
                    {
                        Log.Preview($"Duration:{duration} and Count:{events} Both of them not matched so increasing endIndex {endIndex}");
                        // Example with buckets 00:00 and 00:10 holding 3 events each, accuracy 10,
                        // duration 30, GreaterThan 5 and a batch of 00:00–01:00. At the last
                        // bucket the duration is 20 and events total 6. CheckEdgeCases then finds
                        // 40 empty minutes after 00:20 and returns an alert window of 00:00–00:30.
                        if (endIndex + 1 == data.Count)
                        {
                            Log.Preview("End of the result reached in this batch.");
                            if ((alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan && events > eventsConfig) || (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.LessThan && events < eventsConfig))
                            {
                                Log.Preview($"{alertPolicy.idForLog} Verifiying forward edge case");
                                Log.Preview($"{alertPolicy.idForLog} Duration {duration} is not matched with durationConfig: {durationConfig} but count {events} is matched countConfig:{eventsConfig}");

                                var edgeCaseEventTime = CheckEdgeCases(alertPolicy, batchStartDateTime, batchEndDateTime, startDateTime, endDateTime, duration, durationConfig, triggerParams);
                                if (edgeCaseEventTime != null && edgeCaseEventTime.Count > 0)
                                {
                                    triggerParams.Add(edgeCaseEventTime);
                                    if (PolicyExecutionCommonUtil.TriggerAlert(new List<Dictionary<string, DateTime>> { edgeCaseEventTime }, alertPolicy, events, key) > 0)
                                    {
                                        alertRaiseCount++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.Preview($"Duration is not matched even after adding remaining duration.: Duration:{duration} and DurationConfig: {durationConfig}");
                        }
                        endIndex++;
                    }
                }
                if (alertRaiseCount > 0)
                {
                    AlertPolicyHandler.UpdateLastTriggeredTime(alertPolicy, currentTime);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            thresholdResult = new Dictionary<string, object>();
            thresholdResult.Add("AlertTriggerParams", triggerParams);
            thresholdResult.Add("RaisedAlertCount", alertRaiseCount);
            Log.Preview(alertPolicy.idForLog + " Process for threshold end " + thresholdResult.ToJsonString());
            return thresholdResult;
        }
        /// <summary>
        /// Returns the window length in minutes, including the width of the last bucket. With
        /// tempTrigger the data runs backward, so start is the later bucket and the length is start
        /// − end + accuracyMinutes; 00:20 back to 00:00 with accuracy 10 gives 30. Otherwise the
        /// length is end − start plus GetIncludedDuration.
        /// </summary>
        static double CalculateDuration(DateTime startDateTime, DateTime endDateTime, AlertPolicy alertPolicy, bool tempTrigger, DateTime batchStartDateTime, DateTime batchEndDateTime)
        {
            if (tempTrigger)
            {
                return startDateTime.Subtract(endDateTime).TotalMinutes + alertPolicy.accuracyMinutes;
            }
            else
            {
                double includedDuration = GetIncludedDuration(startDateTime, endDateTime, alertPolicy, tempTrigger, batchStartDateTime, batchEndDateTime);
                return endDateTime.Subtract(startDateTime).TotalMinutes + includedDuration;
            }
        }

        /// <summary>
        /// Returns how many minutes of the window's final bucket count toward its length. For a
        /// multi-bucket window this is accuracyMinutes, or batchEnd − end when the bucket runs past
        /// the batch end; end 01:50, accuracy 15 and batch end 02:00 give 10. The tempTrigger
        /// parameter is not read.
        /// </summary>
        static double GetIncludedDuration(DateTime startDateTime, DateTime endDateTime, AlertPolicy alertPolicy, bool tempTrigger, DateTime batchStartDateTime, DateTime batchEndDateTime)
        {
            double includedDuration = 0;
            // For a one-bucket window, the result starts from accuracyMinutes. It subtracts
            // batchEnd − end when the bucket runs past the batch end, and batchStart − start when
            // the bucket begins before the batch start.
            if (startDateTime == endDateTime)
            {
                double timeToReturn = alertPolicy.accuracyMinutes;
                Log.Preview("Both start and end date time is points to same");
                if (endDateTime.AddMinutes(alertPolicy.accuracyMinutes) > batchEndDateTime)
                {
                    includedDuration = (batchEndDateTime - endDateTime).TotalMinutes;
                    Log.Preview($"So removing extra time from endDateTime:{endDateTime:o} is {includedDuration}");
                    timeToReturn -= includedDuration;
                }

                if (startDateTime < batchStartDateTime)
                {
                    includedDuration = (batchStartDateTime - startDateTime).TotalMinutes;
                    Log.Preview($"So removing extra time from startDateTime:{startDateTime:o} is {includedDuration}");
                    timeToReturn -= includedDuration;
                }
                return timeToReturn;
            }

            if (endDateTime.AddMinutes(alertPolicy.accuracyMinutes) > batchEndDateTime)
            {
                includedDuration = (batchEndDateTime - endDateTime).TotalMinutes;
                Log.Preview($"endDateTime bucket is not filled with entire accuracy minutes. So calculated includedDuration is : {includedDuration}. batchEnd:{batchEndDateTime:o} and endDateTime:{endDateTime:o}");
            }
            else
            {
                includedDuration = alertPolicy.accuracyMinutes;
            }
            return includedDuration;
        }

        /// <summary>
        /// Returns the minutes of the first bucket that lie before the batch start, or 0 when the
        /// bucket starts inside the batch; start 00:50 with batch start 00:55 gives 5.
        /// </summary>
        static double GetExcludedDurationFromStartDateTime(DateTime startDateTime, DateTime batchStartDateTime)
        {
            double excludedDuration = 0;
            if (startDateTime < batchStartDateTime)
            {
                excludedDuration = (batchStartDateTime - startDateTime).TotalMinutes;
            }
            return excludedDuration;
        }

        /// <summary>
        /// Returns the width of the last bucket capped at the batch end, the same rule as the
        /// multi-bucket branch of GetIncludedDuration.
        /// </summary>
        static double TimeAppliedFromEndTime(DateTime endDateTime, DateTime batchEndDateTime, AlertPolicy alertPolicy)
        {
            double timeAdjusted = alertPolicy.accuracyMinutes;
            if (endDateTime.AddMinutes(alertPolicy.accuracyMinutes) > batchEndDateTime)
            {
                timeAdjusted = (batchEndDateTime - endDateTime).TotalMinutes;
            }
            return timeAdjusted;
        }

        /// <summary>
        /// Builds the four times stored with an alert. The alert window (START/END) spans
        /// durationConfig, and the event window (EVENT_START/EVENT_END) covers the buckets that
        /// held the events. Example, not temporary: accuracy 10, durationConfig 30, start 00:00,
        /// end 00:20 and batch 00:00–01:00 give an alert of 00:00–00:30 and events of 00:00–00:30.
        /// </summary>
        static Dictionary<string, DateTime> CalculateStartEndTime(DateTime startDateTime, DateTime endDateTime, int durationConfig, AlertPolicy alertPolicy, bool tempTrigger, DateTime batchStartDateTime, DateTime batchEndDateTime)
        {
            var startAndEndDateTime = new Dictionary<string, DateTime>();
            var tempAlertEventStartDateTime = startDateTime;
            var tempAlertEventEndDateTime = endDateTime;
            var tempAlertStartDatetime = startDateTime;
            var tempAlertEndDatetime = endDateTime;
            if (tempTrigger)
            {
                // In backward mode start is the latest bucket. The alert window ends where that
                // bucket ends and reaches durationConfig back from there. The event window runs
                // from endDateTime, the earliest bucket, to the end of the latest bucket.
                tempAlertEndDatetime = startDateTime.AddMinutes(alertPolicy.accuracyMinutes);
                tempAlertStartDatetime = tempAlertEndDatetime.AddMinutes(-durationConfig);
                tempAlertEventStartDateTime = endDateTime;
                tempAlertEventEndDateTime = startDateTime.AddMinutes(alertPolicy.accuracyMinutes);
            }
            else
            {
                // Any part of the first bucket before the batch start is cut off, so in that case
                // both windows begin at the batch start.
                var startExcludedMinutes = GetExcludedDurationFromStartDateTime(startDateTime, batchStartDateTime);

                tempAlertStartDatetime = startDateTime.AddMinutes(startExcludedMinutes);

                tempAlertEndDatetime = tempAlertStartDatetime.AddMinutes(durationConfig);
                tempAlertEventStartDateTime = startDateTime.AddMinutes(startExcludedMinutes);
                tempAlertEventEndDateTime = endDateTime.AddMinutes(TimeAppliedFromEndTime(endDateTime, batchEndDateTime, alertPolicy));
            }
            startAndEndDateTime.Add(AlertEngine.START_DATE_TIME, tempAlertStartDatetime);
            startAndEndDateTime.Add(AlertEngine.END_DATE_TIME, tempAlertEndDatetime);
            startAndEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, tempAlertEventStartDateTime);
            startAndEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, tempAlertEventEndDateTime);

            return startAndEndDateTime;
        }

        /// <summary>
        /// Raises alerts for the keys matched in one window, using only triggerParamsList[0]. It
        /// works on the DeepCopy result of reportDetails, whose filters are replaced by the
        /// window's alert filters. With the Single raise method, one alert is created for the first
        /// key and every key gets a sub-alert under it, all mailed together at the end. With
        /// Multiple, each key gets its own alert, sub-alert and mail. Exceptions are logged, and
        /// the number of alerts created so far is returned.
        /// </summary>
        public static int TriggerAlertWithScope(List<Dictionary<string, DateTime>> triggerParamsList, AlertPolicy alertPolicy, Dictionary<string, EventSummary> events)
        {
            int ammountOfAlertsRaised = 0;
            try
            {
                var reportDetails = alertPolicy.reportDetails.DeepCopy();
                var timeParams = triggerParamsList[0];
                long alertId = 0;
                reportDetails.intelligentFilters = new List<ReportRule>();
                reportDetails.intelligentFilters = PolicyExecutionCommonUtil.PrepareAlertFilters(timeParams, alertPolicy, null);
                AlertPolicyHandler.UpdateTenantGlobalFilter(alertPolicy, reportDetails);
                var subAlertList = new List<SubAlerts>();
                Alerts alerts = null;
                foreach (var eventsRow in events)
                {
                    // When debug logging is on, the report is run again, and the size of its
                    // CompactItems property is logged next to this key's count.
                    if (Log.IsDebugEnabled)
                    {
                        var report = AlertEngine.GetReport(alertPolicy, alertPolicy.reportDetails, null);
                        var resultcount = (List<Dictionary<int, object>>)report.GetType().GetProperty("CompactItems").GetValue(report);
                        Log.Enabled($" Result Count from reports: {resultcount.Count} and from iteration:{eventsRow.Value.count}");
                    }
                    var groupByAttributesWithValue = GetGroupByAttributesWithValue(alertPolicy, eventsRow.Key);
                    // alertId stays 0 until the first alert is created, so in Single mode only the
                    // first key creates one and later keys attach sub-alerts to it. The alert
                    // count is the number of matched keys, and scope values are listed only when
                    // exactly one key matched.
                    if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single && alertId == 0)
                    {
                        List<String> scopeByValue = new List<string>();
                        if (events.Count == 1)
                        {
                            scopeByValue = PrepareAsSameValue(eventsRow.Key, alertPolicy);
                        }
                        var message = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, events.Count, reportDetails, timeParams, 0, StringUtil.ShortTextMessage(scopeByValue, ",", 3), events.Count);
                        alerts = Alerts.CreateAlert(alertPolicy, events.Count, reportDetails, message, timeParams);
                        alertId = alerts.alertId;
                        Log.Preview($"{alertPolicy.idForLog} AlertId : {alertId} - Single");
                        ammountOfAlertsRaised++;
                    }
                    else if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                    {
                        var multipleScopeByValue = PrepareAsSameValue(eventsRow.Key, alertPolicy);
                        var message = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, eventsRow.Value.count, reportDetails, timeParams, 0, StringUtil.ShortTextMessage(multipleScopeByValue, "|", 3));
                        alerts = Alerts.CreateAlert(alertPolicy, 1, reportDetails, message, timeParams);
                        alertId = alerts.alertId;
                        Log.Preview($"{alertPolicy.idForLog} AlertId : {alertId} - Multiple");
                        ammountOfAlertsRaised++;
                    }

                    var eventStartEndDateTime = new Dictionary<string, DateTime>();
                    eventStartEndDateTime.Add(AlertEngine.START_DATE_TIME, timeParams[AlertEngine.START_DATE_TIME]);
                    eventStartEndDateTime.Add(AlertEngine.END_DATE_TIME, timeParams[AlertEngine.END_DATE_TIME]);
                    // For temporary policies the event span runs from lastEventSeenTime to
                    // firstEventSeenTime plus accuracy, the reverse of the regular case. Adding
                    // accuracyMinutes extends the end to cover the whole final bucket.
                    if (alertPolicy.isTemporary)
                    {
                        eventStartEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, eventsRow.Value.lastEventSeenTime);
                        eventStartEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, eventsRow.Value.firstEventSeenTime.AddMinutes(alertPolicy.accuracyMinutes));
                    }
                    else
                    {
                        eventStartEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, eventsRow.Value.firstEventSeenTime);
                        eventStartEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, eventsRow.Value.lastEventSeenTime.AddMinutes(alertPolicy.accuracyMinutes));
                    }

                    // Bit-array attribute values are converted inside the dictionary before it is
                    // serialised into the sub-alert.
                    AlertHandler.ConvertBitArrayValueInAttributeVsValue(groupByAttributesWithValue);

                    // Each sub-alert carries this key's count, its attribute values as JSON and
                    // its own event span, and is linked to the current alertId.
                    var subAlert = SubAlerts.CreateAlert(alertPolicy, eventsRow.Value.count, 0, reportDetails, alertId, groupByAttributesWithValue.ToJsonString(), eventStartEndDateTime);
                    subAlertList.Add(subAlert);

                    if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                        AlertHandler.SendAlertMail(alertPolicy, alerts, new List<SubAlerts> { subAlert });
                }
                // The alert counter update and the Single-mode mail run once per call, after all
                // sub-alerts exist.
                if (events != null && events.Count > 0)
                {
                    if (ammountOfAlertsRaised > 0)
                        AlertHandler.UpdateAlertsCount(alertPolicy, ammountOfAlertsRaised);

                    if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
                        AlertHandler.SendAlertMail(alertPolicy, alerts, subAlertList);
                }
            }
            catch (Exception exception)
            {

                Log.Exception(exception);
            }
            return ammountOfAlertsRaised;
        }

        /// <summary>
        /// Reads the grouped report rows into the two structures ProcessWithScope uses. resultRows
        /// holds the distinct bucket times in processing order, and sameAsCount maps bucket time to
        /// joined attribute key to count. With tempTrigger the rows are read last to first. Entries
        /// are added to whatever the collections already hold.
        /// </summary>
        public static void GetSubResultForScope(List<object> result, int groupByAttributesCount, List<DateTime> resultRows, Dictionary<DateTime, Dictionary<string, int>> sameAsCount, bool tempTrigger)
        {
            var resultCount = result.Count;
            // Columns 0 and 1 hold the bucket time and count, which Execute adds first; the
            // group-by attributes follow, one column each.
            var startAttributeNumber = 2;
            var endAttributeNumber = startAttributeNumber + groupByAttributesCount;

            if (tempTrigger)
            {
                for (int i = resultCount - 1; i >= 0; i--)
                {
                    var resultRow = (object[])result[i];
                    GetSubResultForGroupBy(i, resultRow, resultRows, sameAsCount, startAttributeNumber, endAttributeNumber);
                }
            }
            else
            {
                for (int i = 0; i < resultCount; i++)
                {
                    var resultRow = (object[])result[i];
                    GetSubResultForGroupBy(i, resultRow, resultRows, sameAsCount, startAttributeNumber, endAttributeNumber);
                }
            }
            Log.PreviewDetail(resultRows.ToJsonString() ?? "");
            Log.PreviewDetail(sameAsCount.ToJsonString() ?? "");
        }

        /// <summary>
        /// Copies every row into a [time, count] pair, reading last to first when tempTrigger is
        /// set. All pairs go under one dictionary key, so the result is a plain list. With no rows
        /// that key is never added, and the final lookup throws KeyNotFoundException.
        /// </summary>
        public static List<object[]> GetSubResult(List<object> result, bool tempTrigger)
        {
            var subResultDictionary = new Dictionary<string, List<object[]>>();
            string oneKey = "One";
            var resultCount = result.Count;
            if (tempTrigger)
            {
                for (int i = resultCount - 1; i >= 0; i--)
                {
                    var resultRow = (object[])result[i];
                    UpdateSubResult(i, subResultDictionary, resultRow, oneKey);
                }
            }
            else
            {
                for (int i = 0; i < resultCount; i++)
                {
                    var resultRow = (object[])result[i];
                    UpdateSubResult(i, subResultDictionary, resultRow, oneKey);
                }
            }
            Log.PreviewDetail(subResultDictionary.ToJsonString() ?? "");
            return subResultDictionary[oneKey];
        }

        /// <summary>
        /// Appends a [time, count] pair for the row under id, creating the list on first use. The
        /// casts unbox directly, so they throw unless column 0 holds a DateTime and column 1 a
        /// boxed int.
        /// </summary>
        static void UpdateSubResult(int i, Dictionary<string, List<object[]>> subresult, object[] resultRow, string id)
        {
            if (subresult.ContainsKey(id))
            {
                var currentList = subresult[id];
                currentList.Add(new object[] { (DateTime)resultRow[0], (int)resultRow[1] });
            }
            else
            {
                var firstList = new List<object[]>();
                firstList.Add(new object[] { (DateTime)resultRow[0], (int)resultRow[1] });
                subresult.Add(id, firstList);
            }
        }

        /// <summary>
        /// Builds the row's key by joining its attribute values with AlertEngine.SEPARATOR, then
        /// adds the row's count to that key under the row's bucket time. Two rows with the same
        /// time and key are summed. For example, attribute values a and b give a key of a, then
        /// SEPARATOR, then b.
        /// </summary>
        static void GetSubResultForGroupBy(int i, object[] resultRow, List<DateTime> resultRows, Dictionary<DateTime, Dictionary<string, int>> sameAsCount, int start, int end)
        {
            string concatoRow = "";
            for (int j = start; j < end; j++)
            {
                if (j == start)
                {
                    // Values whose base type is named BitArrayX are read through the bitArray
                    // property and written as an Int64 string; a null bit array becomes "-".
                    if (resultRow[j]?.GetType().BaseType?.Name == "BitArrayX")
                    {
                        var attributeValue = (BitArray)typeof(BitArrayDynamic<>).GetProperty("bitArray").GetValue(resultRow[j]);
                        if (attributeValue == null)
                        {
                            concatoRow = "-";
                        }
                        else
                        {
                            var bitArrayString = BitArrayUtil.BitStringToInt64String(attributeValue.ToBitString());
                            concatoRow = bitArrayString;
                        }
                    }
                    else
                    {
                        // A null value that is not a bit array adds nothing, because the null from
                        // ?. concatenates as an empty string.
                        concatoRow += resultRow[j]?.ToString();
                    }
                }
                else
                {
                    if (resultRow[j]?.GetType().BaseType?.Name == "BitArrayX")
                    {
                        var attributeValue = (BitArray)typeof(BitArrayDynamic<>).GetProperty("bitArray").GetValue(resultRow[j]);
                        if (attributeValue == null)
                        {
                            concatoRow += AlertEngine.SEPARATOR.ToString() + "-";
                        }
                        else
                        {
                            var bitArrayString = BitArrayUtil.BitStringToInt64String(attributeValue.ToBitString());
                            concatoRow += AlertEngine.SEPARATOR.ToString() + bitArrayString;
                        }
                    }
                    else
                    {
                        concatoRow += AlertEngine.SEPARATOR + resultRow[j]?.ToString();
                    }
                }
            }
            var resultDateTime = (DateTime)resultRow[0];
            var resultCount = (int)resultRow[1];
            // Contains scans the list, so resultRows keeps each bucket once, in first-seen order.
            if (!resultRows.Contains(resultDateTime))
            {
                resultRows.Add(resultDateTime);
            }
            if (sameAsCount.ContainsKey(resultDateTime))
            {
                var sameCount = sameAsCount[resultDateTime];
                if (sameCount.ContainsKey(concatoRow))
                {
                    var eventCount = sameCount[concatoRow];
                    sameCount[concatoRow] = eventCount + resultCount;
                }
                else
                {
                    sameCount.Add(concatoRow, resultCount);
                }
            }
            else
            {
                var firstConcatoSameCount = new Dictionary<string, int>();
                firstConcatoSameCount.Add(concatoRow, resultCount);
                sameAsCount.Add(resultDateTime, firstConcatoSameCount);
            }
        }

        /// <summary>
        /// Maps the pieces of a joined key back to group-by attribute names with formatted values,
        /// matching them by position. If splitting yields more pieces than there are attributes, or
        /// formatting throws, the exception is logged and the entries added so far are returned.
        /// </summary>
        public static Dictionary<string, object> GetGroupByAttributesWithValue(AlertPolicy alertPolicy, string eventRow)
        {
            var groupByCol = new Dictionary<string, object>();
            try
            {
                var eventRowContentOnly = eventRow.Split(AlertEngine.SEPARATOR);
                for (int i = 0; i < eventRowContentOnly.Length; i++)
                {
                    var attributeNameToAttributeId = alertPolicy.alertSettings.groupByAttributes[i];
                    var attributeFormattedValue = AlertHandler.GetFormatValue(alertPolicy.reportDetails.reportId, attributeNameToAttributeId, eventRowContentOnly[i]);
                    groupByCol.Add(alertPolicy.alertSettings.groupByAttributes[i], attributeFormattedValue);
                }
                return groupByCol;
            }
            catch (Exception e)
            {
                Log.Preview("EventsRow -- " + eventRow?.ToJsonString());
                Log.Exception(e);
            }
            return groupByCol;
        }

        /// <summary>
        /// Adds each key's count for one bucket into the running window totals and records the
        /// bucket time in that key's eventSeenTimeList. A summary is created the first time a key
        /// appears and is written back to the dictionary after each change.
        /// </summary>
        public static void AddEventsCount(Dictionary<string, EventSummary> existing, Dictionary<string, int> newCount, DateTime eventTime)
        {
            foreach (var eventsRow in newCount.Keys)
            {
                if (existing.ContainsKey(eventsRow))
                {
                    EventSummary eventSummary = existing[eventsRow];
                    eventSummary.eventSeenTimeList.Add(eventTime);
                    eventSummary.count = eventSummary.count + newCount[eventsRow];
                    existing[eventsRow] = eventSummary;
                }
                else
                {
                    EventSummary eventSummary = new EventSummary();
                    eventSummary.eventSeenTimeList.Add(eventTime);
                    eventSummary.count = newCount[eventsRow];
                    existing[eventsRow] = eventSummary;
                }
            }
        }

        /// <summary>
        /// Reverses AddEventsCount for one bucket. It lowers each key's count, removes the bucket
        /// time, and drops the key once its count reaches zero or less. Keys not already in the
        /// window are ignored.
        /// </summary>
        public static void SubtractEventsCount(Dictionary<string, EventSummary> existing, Dictionary<string, int> newCount, DateTime eventTime)
        {
            foreach (var eventsRow in newCount.Keys)
            {
                if (existing.ContainsKey(eventsRow))
                {
                    EventSummary eventSummary = existing[eventsRow];
                    eventSummary.count = eventSummary.count - newCount[eventsRow];
                    eventSummary.eventSeenTimeList.Remove(eventTime);
                    if (eventSummary.count <= 0)
                    {
                        existing.Remove(eventsRow);
                    }
                    else
                    {
                        existing[eventsRow] = eventSummary;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any one key meets the comparison; counts are not summed across
        /// keys. Keys dropped at zero are absent, so with LessThan a key with no events left in the
        /// window never matches.
        /// </summary>
        public static bool EventCountComparision(Dictionary<string, EventSummary> events, int eventsConfig, AlertPolicy alertPolicy)
        {
            foreach (var eventsRow in events.Values)
            {
                if ((AlertSettingsComparisonOperator.GreaterThan == alertPolicy.alertSettings.comparison && eventsRow.count > eventsConfig) || (AlertSettingsComparisonOperator.LessThan == alertPolicy.alertSettings.comparison && eventsRow.count < eventsConfig))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps only the keys that pass the same test as EventCountComparision, so the alert names
        /// just those keys.
        /// </summary>
        public static Dictionary<string, EventSummary> MatchedUsers(Dictionary<string, EventSummary> events, int eventsConfig, AlertPolicy alertPolicy)
        {
            Dictionary<string, EventSummary> newEvents = new Dictionary<string, EventSummary>();
            foreach (var eventsRow in events)
            {
                if ((AlertSettingsComparisonOperator.GreaterThan == alertPolicy.alertSettings.comparison && eventsRow.Value.count > eventsConfig) || (AlertSettingsComparisonOperator.LessThan == alertPolicy.alertSettings.comparison && eventsRow.Value.count < eventsConfig))
                {
                    newEvents.Add(eventsRow.Key, eventsRow.Value);
                }
            }
            return newEvents;
        }

        /// <summary>
        /// Handles a count that matched at the last bucket while the window was still shorter than
        /// durationConfig. It first tries to stretch the window over the empty time up to the batch
        /// end; for temporary policies it uses the time from the batch start instead. For
        /// non-temporary policies it then tries reaching back before the batch start, but only past
        /// the last alert window raised in this run. Returns the four alert times, or an empty
        /// dictionary when neither stretch fits.
        /// </summary>
        public static Dictionary<string, DateTime> CheckEdgeCases(AlertPolicy alertPolicy, DateTime batchStartDateTime, DateTime batchEndDateTime, DateTime startDateTime, DateTime endDateTime, double duration, int durationConfig, List<Dictionary<string, DateTime>> alertTriggerParams)
        {
            var adjustStartEndDateTime = new Dictionary<string, DateTime>();

            var includedDuration = GetIncludedDuration(startDateTime, endDateTime, alertPolicy, alertPolicy.isTemporary, batchStartDateTime, batchEndDateTime);

            int durationOutOfBatch = 0;
            if (alertPolicy.isTemporary)
            {
                // For temporary policies this is the minutes between the batch start and the
                // earliest bucket less one accuracy. Otherwise it is the minutes from the end of
                // the last bucket to the batch end. Either value is truncated to whole minutes.
                durationOutOfBatch = (int)(endDateTime.AddMinutes(-alertPolicy.accuracyMinutes) - batchStartDateTime).TotalMinutes;
            }
            else
            {
                durationOutOfBatch = (int)(batchEndDateTime - endDateTime.AddMinutes(includedDuration)).TotalMinutes;
            }


            Log.Preview($"{alertPolicy.idForLog} Batch {batchStartDateTime:o} - {batchEndDateTime:o} - eventStart:{startDateTime:o} eventEnd:{endDateTime:o} durationWithoutData: {durationOutOfBatch}");
            // Forward example: accuracy 10, durationConfig 30, one bucket at 01:00 and a batch of
            // 01:00–02:00. The duration of 10 plus 50 empty minutes reaches 30, giving an alert of
            // 01:00–01:30 and events of 01:00–01:10.
            if (duration + durationOutOfBatch >= durationConfig)
            {
                Log.Preview(alertPolicy.idForLog + " Edge case Duration in forward is existing without event so we shall use it for raising this alert.");
                if (alertPolicy.isTemporary)
                {
                    // For temporary policies the event window runs from the earliest bucket to the
                    // end of the latest. START_DATE_TIME is that end minus durationConfig, and
                    // END_DATE_TIME is the end itself.
                    var tempEventStart = endDateTime;
                    var tempEventEnd = startDateTime.AddMinutes(alertPolicy.accuracyMinutes);

                    var tempAlertStart = tempEventEnd;
                    var tempAlertEnd = tempAlertStart.AddMinutes(-durationConfig);
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, tempEventStart);
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, tempEventEnd);
                    adjustStartEndDateTime.Add(AlertEngine.START_DATE_TIME, tempAlertEnd);
                    adjustStartEndDateTime.Add(AlertEngine.END_DATE_TIME, tempAlertStart);
                }
                else
                {
                    var startExcludedMinutes = GetExcludedDurationFromStartDateTime(startDateTime, batchStartDateTime);
                    var tempEventStart = startDateTime.AddMinutes(startExcludedMinutes);
                    adjustStartEndDateTime.Add(AlertEngine.START_DATE_TIME, tempEventStart);
                    // END is counted from startDateTime, not from the start adjusted for the batch
                    // start.
                    adjustStartEndDateTime.Add(AlertEngine.END_DATE_TIME, startDateTime.AddMinutes(durationConfig));
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, tempEventStart);
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, endDateTime.AddMinutes(TimeAppliedFromEndTime(endDateTime, batchEndDateTime, alertPolicy)));
                }
                Log.Preview(alertPolicy.idForLog + " TableQueryParams for alert edge case: " + adjustStartEndDateTime.ToJsonString());
            }
            else if (!alertPolicy.isTemporary)
            {
                // With no earlier trigger in this run, DateTime.MinValue lets any required start
                // pass the comparison below.
                var previousAlertEndTime = DateTime.MinValue;
                if (alertTriggerParams.Count > 0)
                {
                    previousAlertEndTime = alertTriggerParams.Last()[AlertEngine.END_DATE_TIME];
                }
                // Backward example: accuracy 10, durationConfig 30, one bucket at 01:00, a batch
                // of 01:00–01:20 and no earlier alert. Ten bucket minutes plus 10 forward minutes
                // fall short, so the required start is 01:00 + 10 − 30 = 00:40. That is before the
                // batch start and after the previous alert end, so the alert spans 00:40–01:10.
                var timeRequiredToBalanceStart = endDateTime.AddMinutes(includedDuration).AddMinutes(-durationConfig);
                Log.PreviewDetail(alertPolicy.idForLog + " Verifiying edge case (Adding previous time withut data)");
                Log.PreviewDetail($"{alertPolicy.idForLog} previousAlertEndTime : {previousAlertEndTime:o} and requiredStartTime : {timeRequiredToBalanceStart:o} batchStartDateTime: {batchStartDateTime:o}");
                if (previousAlertEndTime < timeRequiredToBalanceStart && batchStartDateTime > timeRequiredToBalanceStart)
                {
                    Log.Preview(alertPolicy.idForLog + " Edge case Duration in backward is existing without raising alert so we shall use it for raising this alert.");
                    adjustStartEndDateTime.Add(AlertEngine.START_DATE_TIME, timeRequiredToBalanceStart);
                    adjustStartEndDateTime.Add(AlertEngine.END_DATE_TIME, timeRequiredToBalanceStart.AddMinutes(durationConfig));
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_START_DATE_TIME, timeRequiredToBalanceStart);
                    adjustStartEndDateTime.Add(AlertEngine.EVENT_END_DATE_TIME, timeRequiredToBalanceStart.AddMinutes(durationConfig));
                    Log.Preview(alertPolicy.idForLog + " TableQueryParams for alert edge case: " + adjustStartEndDateTime.ToJsonString());
                }
                else
                {
                    Log.PreviewDetail(alertPolicy.idForLog + " Either previous alert end time or batch start time reached while calculating duration in backward so alert not raised even though count is matched but duration not case.");
                }
            }
            return adjustStartEndDateTime;
        }

        /// <summary>
        /// Turns a joined key into display values. Each piece is formatted for its group-by
        /// attribute, then passed through ValueTransformer with that attribute's id. Exceptions are
        /// logged, and the values gathered so far are returned.
        /// </summary>
        private static List<string> PrepareAsSameValue(string eventRowKey, AlertPolicy alertPolicy)
        {
            var eventRowContentOnly = eventRowKey.Split(AlertEngine.SEPARATOR);
            int i = 0;
            List<string> scopeByValue = new List<string>();
            try
            {
                foreach (var eventRow in eventRowContentOnly)
                {
                    var formattedValue = AlertHandler.GetFormatValue(alertPolicy.reportDetails.reportId, alertPolicy.alertSettings.groupByAttributes[i], eventRow);
                    var attributeValue = ValueTransformer.ValueTransformer.Transform(alertPolicy.reportDetails.reportId, AttributesCache.GetAttributeId(alertPolicy.alertSettings.groupByAttributes[i], alertPolicy.reportDetails.reportId), formattedValue);
                   
                    scopeByValue.Add(attributeValue.ToString());
                    i++;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return scopeByValue;
        }

        /// <summary>
        /// Renders each key's count and first and last seen times in the window as JSON for the log
        /// lines.
        /// </summary>
        private static string PrintEvents(Dictionary<string, EventSummary> events)
        {
            var s = new Dictionary<string, string>();
            foreach (var eventsRow in events)
            {
                var histogramValue = eventsRow.Value;
                s.Add(eventsRow.Key, $"{histogramValue.count} {histogramValue.firstEventSeenTime:o} {histogramValue.lastEventSeenTime:o}");
            }
            return "TotalEvents: " + s.ToJsonString(true);
        }
    }
}
