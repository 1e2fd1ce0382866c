/*
 * Detects period-over-period changes in an alert policy's report counts and raises alerts for
 * them. UpdateResult computes counts for a current window and a comparison window (the previous
 * day, week or month, or the same weekday a week back) and stores them in
 * productcore_alert_policy_result_history, one row per window and group-by value set. The
 * comparison Execute overload joins the two windows' rows in native SQL, keeps the groups whose
 * difference meets the policy threshold, and passes them to TriggerAlert, which creates alerts,
 * sub-alerts and mails. The single-argument Execute drives one scheduled run, and Preview walks
 * backward over past windows to count the alerts that would have fired. UpdateResult writes report
 * filters into the policy's reportDetails.intelligentFilters, and the comparison Execute clears
 * them once it has triggered alerts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using BitArrayUtil = Zalmevan.Common.Utils.BitArrayUtil;

namespace Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;

public class ComparePolicy
{
    /// <summary>
    /// Labels for the current period, keyed by compare mode. HeaderDynamicArr reads the Yesterday,
    /// LastWeek and LastMonth entries; for SameDayInPreviousWeek it builds a "This &lt;weekday&gt;"
    /// label instead, so that entry is not used there. The dictionary is public and mutable, so a
    /// change made through it affects every header built afterwards.
    /// </summary>
    public static Dictionary<AlertCompareTo, string> CurrentHeaderStatic = new()
    {
        {AlertCompareTo.Yesterday, "Yesterday"},
        {AlertCompareTo.SameDayInPreviousWeek, "Yesterday In CurrentWeek"},
        {AlertCompareTo.LastWeek, "Last Week"},
        {AlertCompareTo.LastMonth, "Last Month"}
    };

    /// <summary>
    /// Labels for the comparison period, paired with CurrentHeaderStatic. HeaderDynamicArr picks
    /// from this dictionary when formatCurrentCount is false.
    /// </summary>
    public static Dictionary<AlertCompareTo, string> PreviousHeaderStatic = new()
    {
        {AlertCompareTo.Yesterday, "Previous Day"},
        {AlertCompareTo.SameDayInPreviousWeek, "Same Previous Day In PreviousWeek"},
        {AlertCompareTo.LastWeek, "Previous Week"},
        {AlertCompareTo.LastMonth, "Previous Month"}
    };

    
    /// <summary>
    /// Joins the three header parts as "label name (dates)", for example "Last Week Orders
    /// (&lt;start&gt; - &lt;end&gt;)". If the compare mode is None, all three parts are null and
    /// the result is two spaces followed by "()".
    /// </summary>
    public static string HeaderDynamic(Alerts alerts, SubAlerts subAlerts,
        string persistentModelDisplayName, bool formatCurrentCount = true)
    {
        var headerDynamicArr = HeaderDynamicArr(alerts, subAlerts, persistentModelDisplayName, formatCurrentCount);
        return $"{headerDynamicArr[0]} {headerDynamicArr[1]} ({headerDynamicArr[2]})";
    }

    /// <summary>
    /// Returns [label, display name, date text] for either the current window or the previous
    /// window stored on the sub-alert. Any slot not filled by a matching branch stays null.
    /// </summary>
    public static string[] HeaderDynamicArr(Alerts alert, SubAlerts subAlerts,
        string persistentModelDisplayName, bool formatCurrentCount = true)
    {
        string persistentModelDisplayNamePlural = persistentModelDisplayName;
        
        // formatCurrentCount chooses which stored window supplies the dates: the current window
        // when true, the prevStart/prevEnd pair when false.
        var start  = formatCurrentCount? subAlerts.startDateTime: subAlerts.prevStartDateTime;
        var end = formatCurrentCount? subAlerts.endDateTime : subAlerts.prevEndDateTime;
        var returnString = new string[3];
        if (alert.alertSettings.alertCompareTo == AlertCompareTo.Yesterday)
        {
            returnString[0] = formatCurrentCount? CurrentHeaderStatic[AlertCompareTo.Yesterday] : PreviousHeaderStatic[AlertCompareTo.Yesterday];
            returnString[1] = persistentModelDisplayName;
            // The "D" specifier gives the culture's long date pattern, with the weekday and the
            // full date.
            returnString[2] = $"{start:D}";
        }
        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.LastWeek)
        {
            returnString[0] = formatCurrentCount? CurrentHeaderStatic[AlertCompareTo.LastWeek] : PreviousHeaderStatic[AlertCompareTo.LastWeek];
            returnString[1] = persistentModelDisplayName;
            // A week header shows both ends of the range, so the start and the end are each
            // formatted.
            returnString[2] = $"{start:MMM-dd-yyyy} - {end:MMM-dd-yyyy}";
        }
        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.LastMonth)
        {
            returnString[0] = formatCurrentCount? CurrentHeaderStatic[AlertCompareTo.LastMonth] : PreviousHeaderStatic[AlertCompareTo.LastMonth];
            returnString[1] = persistentModelDisplayName;
            // A month header shows only the month and year of the window start.
            returnString[2] = $"{start:MMM-yyy}";
        }
        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
        {
            // This mode has no dictionary lookup. The label is "This " or "Last " plus the weekday
            // of the chosen start, so a previous window falling on a Tuesday gives "Last Tuesday".
            returnString[0] = (formatCurrentCount? "This " : "Last ") + start.DayOfWeek.ToString();
            returnString[1] = persistentModelDisplayName;
            returnString[2] = $"{start:MMM-dd-yyyy}";
        }

        return returnString;
    }
    
    /// <summary>
    /// Runs one scheduled comparison. It sets the current and previous windows, makes sure both
    /// have stored counts, and then joins them through the comparison Execute overload. The return
    /// value is the number of alerts created; it is 0 when the compare mode is None or nothing
    /// qualified.
    /// </summary>
    public static int Execute(AlertPolicy alertPolicy)
    {
        int alertRaisedCount = 0;
        if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.None)
        {
            Log.Error($"AlertPolicy:{alertPolicy.id} {alertPolicy.name} - alert comparision is {alertPolicy.alertSettings.alertCompareTo.ToString()}");
            return alertRaisedCount;
        }
        
        // Both values start at DateTime.MinValue. Apart from the SameDayInPreviousWeek branch,
        // they are filled through the ref parameters of UpdateStartAndEndTime.
        DateTime start = new DateTime();
        DateTime end = new DateTime();
        if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
        {
            //yesterday having selected for same day in previous week
            start = DateTime.UtcNow.AddDays(-1).Date;
            end = start.AddDays(1);
        }
        else
            UpdateStartAndEndTime(alertPolicy, start,ref start,ref end);

        // The last execution's FilterDetailsVersion holds the expanded dynamic scope string that
        // was in effect when earlier counts were recorded.
        var lastExecution = FilterDetailsVersion.Get(alertPolicy);
        Log.PreviewDetail("Previous FilterDetailsVersion "+ lastExecution.ToJsonString(false));
        
        var flattenedDynamicScopes = DynamicScopeManager.GetExpandedScopeData(alertPolicy.dynamicScope, alertPolicy.addedBy).ToJsonString(false);
        Log.PreviewDetail(" Current tenants " + flattenedDynamicScopes.ToJsonString(false));

        // If the expanded scope (the tenant list) differs from the stored one, ignoring case, the
        // policy moves to a new filter-details version. The comparison query matches rows on
        // filterDetailsVersionId, so counts recorded under the old scope are left out of the join.
        // The policy is re-cached so later reads see the new id.
        if (!flattenedDynamicScopes.Equals(lastExecution.flattenedDynamicScopeString, StringComparison.OrdinalIgnoreCase))
        {
            var filterDetailsVersion = FilterDetailsVersion.GetFilterDetailsVersion(alertPolicy);
            alertPolicy.filterDetailsVersionId = filterDetailsVersion.versionId;
            TableCache.Put(alertPolicy);
            Log.Info($"AlertPolicy {alertPolicy.id} Filter Details Version filters modified(which may be due to tenant or filterid removed). So new filterDetailsVersionId : {filterDetailsVersion.versionId}");
        }
            
        DateTime prevStart = new DateTime();
        DateTime prevEnd = new DateTime();
        Log.Preview($"{alertPolicy.idForLog} start {start:o} end {end:o}");
        // The comparison window is derived with the current window's start as the reference. For
        // Yesterday, that is the day period relative to the current day. For
        // SameDayInPreviousWeek, UpdateStartAndEndTime subtracts seven days.
        UpdateStartAndEndTime(alertPolicy,start,ref prevStart,ref prevEnd);
        Log.Preview($"{alertPolicy.idForLog} previous start {prevStart:o} and prevEnd {prevEnd:o}");
        
        // The current window's counts are refreshed on every run. SameDayInPreviousWeek uses the
        // yesterday window set above. The other modes let UpdateResultBasedOnStartTime recompute
        // the same default-referenced window.
        if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
        {
            UpdateResult(alertPolicy, start, end);
        }
        else
            UpdateResultBasedOnStartTime(alertPolicy);
        // Counts for the previous window are computed only when history has no rows for it.
        // Otherwise the stored values are reused, so the previous period's report is not queried
        // again on each run.
        var alertPolicyResultHistory = AlertPolicyResultHistory.Get(alertPolicy, prevStart, prevEnd);
        if (alertPolicyResultHistory == null || alertPolicyResultHistory.Count == 0)
        {
            UpdateResult(alertPolicy, prevStart, prevEnd);
        }
    
        alertRaisedCount =  Execute(alertPolicy, start, end, prevStart, prevEnd);
        return alertRaisedCount;
    }

    /// <summary>
    /// Simulates the policy over past windows, starting from the latest and stepping backward,
    /// until the data runs out, the alert limit or attempt limit is reached, or the optional range
    /// is left. alertPeriodRange[1] is the latest reference point and alertPeriodRange[0] the
    /// earliest bound. Returns the summary built by
    /// PolicyExecutionCommonUtil.GetDictionaryToReturn.
    /// </summary>
    public static Dictionary<String, Object> Preview(AlertPolicy alertPolicy, List<DateTime>? alertPeriodRange = null)
    {
        Log.Info($"{alertPolicy.idForLog} Start");
        int totalAlertRaisedCount = 0;
        DateTime alertStart = new DateTime();
        DateTime lastAlertEndTime = new DateTime();
        bool isResultCountReachedMaxAlertLimit = false;
        int totalAttempt = 0;
        bool attemptReached = false;
        // These fallback limits apply only when the compare mode matches none of the branches
        // below.
        int previewAttempt = 4, previewMaxAlert = 5;
        
        // Each mode has its own attempt and alert caps from AlertEngine, with separate values for
        // open-ended previews and for previews limited to a range.
        if (alertPeriodRange == null)
        {
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.Yesterday){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_YESTERDAY;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_YESTERDAY;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_SAMEDAY_LASTWEEK;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_SAMEDAY_LASTWEEK;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastWeek){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_WEEK;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_WEEK;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastMonth){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_MONTH;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_MONTH;
            }
        }
        else
        {
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.Yesterday){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_YESTERDAY_FOR_RANGE;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_YESTERDAY_FOR_RANGE;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_SAMEDAY_LASTWEEK_FOR_RANGE;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_SAMEDAY_LASTWEEK_FOR_RANGE;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastWeek){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_WEEK_FOR_RANGE;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_WEEK_FOR_RANGE;
            }
            else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastMonth){
                previewAttempt = AlertEngine.MAX_ATTEMPT_FOR_MONTH_FOR_RANGE;
                previewMaxAlert = AlertEngine.MAX_ALERT_FOR_MONTH_FOR_RANGE;
            }
        }
        
        try
        {
            var count = 0;
            var carryOn = true;
            var maxDateTime = new DateTime();
            var minDateTime = new DateTime();


            // Fills the newest and oldest data timestamps of the report. A non-null result means
            // the report cannot be previewed (for example, when it is empty), and that dictionary
            // is returned as it is.
            var reportResult =
                AlertEngine.UpdateMaxMinAndCheckEmptyReport(alertPolicy, ref maxDateTime, ref minDateTime);

            if (reportResult != null)
            {
                return reportResult;
            }
            Log.Preview($"{alertPolicy.idForLog} Report MaxDateTime:{maxDateTime} MinDateTime: {minDateTime}");
            
            // With a range, the latest bound is the first reference. Without one, the default
            // value makes the first window match the one a scheduled Execute would use.
            var start = alertPeriodRange == null ? default : alertPeriodRange[1];
            var end = alertPeriodRange == null ? default : alertPeriodRange[0];

            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
            {
                // The SameDayInPreviousWeek current window is the full day before the reference,
                // taken from midnight to midnight.
                start = (alertPeriodRange != null ? alertPeriodRange[1].AddDays(-1).Date : DateTime.UtcNow.AddDays(-1).Date);
                //yesterday having selected for same day in previous week
                end = start.AddDays(1);
            }
            var prevStart = new DateTime();
            var prevEnd = new DateTime();
            var preivewRange = alertPeriodRange != null? $"{alertPeriodRange[0]} - {alertPeriodRange[1]}": "with out any specified interval";
            Log.Preview($"{alertPolicy.idForLog} started executing {preivewRange}");
            do
            {
                // Each pass derives a new current window from start. SameDayInPreviousWeek moves
                // one day at a time; the other modes take the period relative to the value left in
                // start by the previous pass.
                if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
                {
                    start = start.Date;
                    end = start.AddDays(1);
                }
                else
                    UpdateStartAndEndTime(alertPolicy, start, ref start, ref end);

                // The first window evaluated is the latest one, so its end becomes the end of the
                // preview span that is reported.
                if (count == 0)
                {
                    lastAlertEndTime = end;
                }
                UpdateStartAndEndTime(alertPolicy, start, ref prevStart, ref prevEnd);
                //Preview wont insert record in db. so we need prev records even if one execution occur on maxDateTime
                
                if (prevEnd > minDateTime)
                    UpdateResult(alertPolicy, prevStart, prevEnd);
                else
                    Log.Preview($"Both prevStart:{prevStart:o} prevEnd:{prevEnd:o} is not in the minData available range minDateTime:{minDateTime:o} so not updating the prevResult");

                // The current window is counted on the first pass only, except for
                // SameDayInPreviousWeek. The other modes rely on the counts already stored for the
                // previous window of the pass before, while a day-by-day step in
                // SameDayInPreviousWeek never lands on a window counted earlier.
                if (count == 0 || alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
                {
                    UpdateResult(alertPolicy, start, end);
                }

                // The loop continues only while the current window ends after the oldest data
                // point. Otherwise it stops without counting, and count is not incremented.
                if (end > minDateTime)
                {
                    int alertCount = Execute(alertPolicy, start, end, prevStart, prevEnd);
                    Log.Preview($"{alertPolicy.idForLog} Attempt {count} Compare To temp execution raised alert count {alertCount} for start {start:o} end {end:o} prevStart {prevStart:o} prevEnd {prevEnd:o}");

                    totalAlertRaisedCount += alertCount;
                    // Overwritten on each pass, so it ends up as the start of the earliest window
                    // evaluated.
                    alertStart = start;
                    
                    // The step back is one day for SameDayInPreviousWeek. For the other modes, the
                    // window's end becomes the reference for the next UpdateStartAndEndTime call.
                    if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
                    {
                        start = start.AddDays(-1);
                    }
                    else
                        start = end;
                    count++;
                }
                else
                {
                    carryOn = false;
                    Log.Preview($"{alertPolicy.idForLog} exited in attempt {count} and TotalAlertRaised {totalAlertRaisedCount}");
                    Log.Preview($"{alertPolicy.idForLog} Reason for the exit:  start:{start:o} end:{end:o} is not in the minData available range minDateTime:{minDateTime:o} so not updating the current result exiting compare policy");
                }
                
                // With a range, the loop stops once start falls below the earliest bound, the
                // alert total reaches previewMaxAlert, or count goes above previewAttempt. With
                // previewAttempt 4, the stop comes after the fifth counted pass. totalAttempt is
                // set only when the attempt cap caused the stop; otherwise it stays 0.
                if (alertPeriodRange != null &&
                    (!(start >= alertPeriodRange[0] && totalAlertRaisedCount < previewMaxAlert) || count > previewAttempt))
                {
                    carryOn = false;
                    if (totalAlertRaisedCount >= previewMaxAlert)
                        isResultCountReachedMaxAlertLimit = true;
                    if (count > previewAttempt)
                        totalAttempt = count;
                    Log.Preview($"{alertPolicy.idForLog} Completed TempTrigger for range {alertPeriodRange[0]} - {alertPeriodRange[1]}. TotalAttempt: {count} TotalAlertRaised: {totalAlertRaisedCount} ");
                }else if (alertPeriodRange == null && (totalAlertRaisedCount >= previewMaxAlert || count > previewAttempt))
                {
                    carryOn = false;
                    if (totalAlertRaisedCount >= previewMaxAlert)
                        isResultCountReachedMaxAlertLimit = true;
                    if (count > previewAttempt)
                        totalAttempt = count;
                    Log.Preview($"{alertPolicy.idForLog} Completed TempTrigger with TotalAttempt: {count} and TotalAlertRaised: {totalAlertRaisedCount}");
                }
            } while (carryOn);
        }
        catch (Exception e)
        {
            // On an exception the partial totals collected so far are still returned.
            Log.Exception(e);
        }
        
        return PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, totalAlertRaisedCount
            , alertStart, lastAlertEndTime,isResultCountReachedMaxAlertLimit
            , totalAttempt);
    }


    /// <summary>
    /// Compares stored counts for the previous window (alias t1) and the current window (alias t2),
    /// grouped by group_by_attributes. Every row that qualifies becomes an entry for TriggerAlert.
    /// Both windows must already be in the history table, and the timestamps must match the stored
    /// values to the second, because they are compared as text formatted to seconds.
    /// </summary>
    public static int Execute(AlertPolicy alertPolicy, DateTime start, DateTime end, DateTime prevStartTime, DateTime prevEndTime)
    {
        Log.Preview(alertPolicy.idForLog + " Start");
        int alertRaisedCount = 0;
        var dynamicCalculation = "";
        string includeType = "", dynamicComparision = "";
        try
        {
            // The join type decides which side's groups are kept. IncreasedFrom uses a right join,
            // so every current group is kept and a missing previous count counts as 0.
            // DecreasedFrom uses a left join and keeps every previous group. None uses a full
            // join. dynamicComparision names the side that must exist for the policy and version
            // filter added later.
            if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom)
            {
                includeType = "right";
                dynamicComparision = "t2";
            }
            else if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.DecreasedFrom)
            {
                includeType = "left";
                dynamicComparision = "t1";
            }
            else if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.None)
            {
                includeType = "full";
            }

            // Events compares raw differences. Percentage divides the change by the previous
            // count, using 1 when the previous count is missing or below 1. For example, an
            // increase from 40 to 50 gives (50-40)*100.0/40 = 25. With no previous row, a current
            // count of 3 gives 300.
            if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.None)
                dynamicCalculation = "(coalesce(t1.count,0)-coalesce(t2.count,0))";
            else if (alertPolicy.alertSettings.alertCompareToUnit == AlertCompareToUnits.Events)
            {
                if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom)
                    dynamicCalculation = "(coalesce(t2.count,0)-coalesce(t1.count,0))";
                else if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.DecreasedFrom)
                    dynamicCalculation = "(coalesce(t1.count,0)-coalesce(t2.count,0))";
            }else if (alertPolicy.alertSettings.alertCompareToUnit == AlertCompareToUnits.Percentage)
            {
                if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom)
                    dynamicCalculation = "((coalesce(t2.count,0)-coalesce(t1.count,0))*100.0)/(case when coalesce(t1.count,1) <1 then 1 else coalesce(t1.count,1) end)";
                else if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.DecreasedFrom)
                    dynamicCalculation = "((coalesce(t1.count,0)-coalesce(t2.count,0))*100.0)/(case when coalesce(t1.count,1) <1 then 1 else coalesce(t1.count,1) end)";
            }

            string tableName = "productcore_alert_policy_result_history";

            var t1 = "select t1.start_date_time,t1.end_date_time,t1.group_by_attributes,t1.count,t1.alert_policy_id,t1.filter_details_version_id"+
                     " from " + tableName + " t1 "+
                     $"where t1.start_date_time='{prevStartTime:yyyy-MM-dd HH:mm:ss}' " +
                     $"and t1.end_date_time='{prevEndTime:yyyy-MM-dd HH:mm:ss}'";

            var t2 = "select t2.start_date_time,t2.end_date_time,t2.group_by_attributes,t2.count,t2.alert_policy_id,t2.filter_details_version_id"+
                     " from " + tableName + " t2 "+
                     $"where t2.start_date_time='{start:yyyy-MM-dd HH:mm:ss}' " +
                     $"and t2.end_date_time='{end:yyyy-MM-dd HH:mm:ss}'";
            
            // With no operator there is no threshold. The policy and version filter goes inside
            // both subqueries, so the full join only pairs rows that belong to this policy.
            if (alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.None)
            {
                t1 += $" and t1.alert_policy_id = {alertPolicy.id} and t1.filter_details_version_id = {alertPolicy.filterDetailsVersionId}";
                t2 += $" and t2.alert_policy_id = {alertPolicy.id} and t2.filter_details_version_id = {alertPolicy.filterDetailsVersionId}";
            }

            // The query is native SQL run through CreateSQLQuery. Its columns are difference,
            // previous group JSON, current group JSON, previous count and current count, and the
            // row loop reads them by those positions.
            var hql = $"select {dynamicCalculation} as difference, t1.group_by_attributes AS FIRST_GROUP,t2.group_by_attributes AS SECOND_GROUP" +
                      $", coalesce(t1.count,0) as prevCount,coalesce(t2.count,0) as currentCount" +
                      $" from ({t1}) as t1 {includeType} join"+
                      $" ({t2}) as t2 on t1.group_by_attributes = t2.group_by_attributes " +
                      $"and t1.alert_policy_id = t2.alert_policy_id " +
                      $"and t1.filter_details_version_id=t2.filter_details_version_id";

            // With an operator, the outer WHERE filters on the kept side's policy and version and
            // requires the difference to reach alertSettings.count. For example, a threshold of 10
            // with Events keeps only groups that changed by 10 or more.
            if (alertPolicy.alertSettings.comparedToOperator != AlertCompareToComparisonOperator.None)
            {
                hql += $" where {dynamicComparision}.alert_policy_id = {alertPolicy.id} and {dynamicComparision}.filter_details_version_id = {alertPolicy.filterDetailsVersionId}" +
                       $" and {dynamicCalculation}>= {alertPolicy.alertSettings.count}";
            }

            Log.PreviewDetail($"{alertPolicy.idForLog} Final Query :" + hql + " ");
            
            List<Dictionary<string, object>> groupByAttributesList = new List<Dictionary<string, object>>();

            List<List<long>> countList = new();

            using (ISession session = DBService.GetSession())
            {
                var query = session.CreateSQLQuery(hql);
                List<object> result = query.List<object>() as List<object>;
                
                Log.PreviewDetail(alertPolicy.idForLog + " Result: " + result.ToJsonString());
                foreach (object rowData in result)
                {
                    Log.Preview(alertPolicy.idForLog + " " + rowData.ToJsonString());
                    Object[] row = (Object[])rowData;
                    string groupByAttributesString = "";
                    Dictionary<string, object> groupByAttributes = null;
                    var prevGroupValue = row[1];
                    var currentGroupValue = row[2];
                    // Unboxing to long requires the driver to return 64-bit integers for the count
                    // columns. Any other type throws here, and the exception is caught below, so
                    // the method returns 0 alerts.
                    var prevCount = (long)row[3];
                    var currentCount = (long)row[4];
                    // After an outer join, one side's group column can be null. The previous side
                    // is tried first, then the current side.
                    if (prevGroupValue != null && !prevGroupValue.ToString().IsNullOrEmpty())
                    {
                        groupByAttributesString = prevGroupValue.ToString();
                        groupByAttributes =
                            groupByAttributesString.DeserializeFromJson<Dictionary<string, object>>(true);
                    }
                    else if (currentGroupValue != null && !currentGroupValue.ToString().IsNullOrEmpty())
                    {
                        groupByAttributesString = currentGroupValue.ToString();
                        groupByAttributes =
                            groupByAttributesString.DeserializeFromJson<Dictionary<string, object>>(true);
                    }
                    // Groups with zero on both sides would describe no change, so they are not
                    // reported.
                    if (prevCount != 0 || currentCount != 0)
                    {
                        // A row without group JSON is kept only when the policy has no group-by
                        // attributes, because an ungrouped count row has no group value.
                        if(groupByAttributes != null || (alertPolicy.alertSettings.groupByAttributes == null || alertPolicy.alertSettings.groupByAttributes.Count == 0))
                        {
                            groupByAttributesList.Add(groupByAttributes);
                            // Each entry is ordered [current, previous], and TriggerAlert reads
                            // count[0] as the current count and count[1] as the previous count.
                            countList.Add(new List<long>() { currentCount, prevCount });
                            Log.PreviewDetail(alertPolicy.idForLog + " added for raising alert ");
                        }
                        else
                            Log.Preview(alertPolicy.idForLog + " not added for raising alert since groupBy attributes for both table shows null value");
                            
                    }
                    else
                        Log.Preview(alertPolicy.idForLog + " not added for raising alert since both count is zero");
                }
            }

            if (countList.Count > 0)
            {
                Dictionary<string, DateTime> triggerParamsRow = new Dictionary<string, DateTime>()
                    { { "StartDateTime", start }, { "EndDateTime", end }, {"PrevStartDateTime", prevStartTime}, {"PrevEndDateTime", prevEndTime} };
                alertRaisedCount = TriggerAlert(triggerParamsRow, alertPolicy, groupByAttributesList, countList);
                // UpdateResult left its time filters on the policy's reportDetails. They are
                // cleared here, and the policy is re-cached, once alerts have been triggered.
                alertPolicy.reportDetails.intelligentFilters = null;
                TableCache.Put(alertPolicy);
            }

        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        Log.Preview(alertPolicy.idForLog + " End");
        return alertRaisedCount;
    }

    /// <summary>
    /// Creates alerts and sub-alerts for the rows from the comparison query; groupByAttributesList
    /// and countList are parallel lists with one entry per row. Returns the number of alerts with a
    /// non-zero id. Every row gets a sub-alert, linked to the most recent alertId.
    /// </summary>
    public static int TriggerAlert(Dictionary<string, DateTime> triggerParamsRow, AlertPolicy alertPolicy, List<Dictionary<string, object>> groupByAttributesList, List<List<long>> countList)
    {
        var alertRaisedCount = 0;
        try
        {
            Log.Preview($"{alertPolicy.idForLog} " +
                        $"triggerParamsRow: {triggerParamsRow.ToJsonString()} " +
                        $"groupByAttributesList: {groupByAttributesList.ToJsonString()} " +
                        $"countList: {countList.ToJsonString()}");
            
            // Alert filters are set on a deep copy, so the policy's own reportDetails is not
            // changed by the alert's time filters.
            var reportDetails = alertPolicy.reportDetails.DeepCopy();
            long alertId = 0;
            List<SubAlerts> subAlerts = new List<SubAlerts>();
            Alerts alert = null;
            AlertPolicyHandler.UpdateTenantGlobalFilter(alertPolicy,reportDetails);
            var reportConfig = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
            DateTime dateTimeNow = DateTime.UtcNow;
            for (int i = 0; i < countList.Count; i++)
            {
                var count = countList[i];
                var groupDictionary = groupByAttributesList[i];
                SubAlerts subAlert;
                // This branch runs for every row when the policy has no group-by list. With a
                // group-by list under Default or Single, it runs only until one alert has a
                // non-zero id. Rows after that add only sub-alerts to that alert.
                if (alertPolicy.alertSettings.groupByAttributes == null || 
                    ((alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Default 
                      || alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
                     && alertPolicy.alertSettings.groupByAttributes != null 
                     && alertId == 0))
                {
                    var alertCount = 0;
                    var prevAlertCount = count[1];
                    var currentCount = count[0];
                    if (alertPolicy.alertSettings.groupByAttributes != null &&
                        alertPolicy.alertSettings.groupByAttributes.Count > 0)
                    {
                        // Single reports the number of groups with a current count above zero, not
                        // a summed count. For example, [[5,3],[0,2],[7,0]] gives 2. The previous
                        // figure is taken from the policy's last alert, or is 0 when there is
                        // none.
                        if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
                        {
                            currentCount = 0;
                            prevAlertCount = 0;
                            foreach (var val in countList)
                            {
                                if (val[0] > 0)
                                {
                                    currentCount++;
                                }
                            }
                            if (alertPolicy.prevAlertId != 0)
                            {
                                var prevAlert = AlertPolicyHandler.GetAlert(alertPolicy.prevAlertId);
                                prevAlertCount = prevAlert != null ? prevAlert.count : 0;
                            }
                        }
                        alertCount = Convert.ToInt32(currentCount);
                        
                    }
                    // Only the current window's time range is applied; no group dictionary is
                    // passed, so the alert's filters do not narrow to a single group.
                    reportDetails.intelligentFilters = new List<ReportRule>();
                    reportDetails.intelligentFilters = PrepareAlertFiltersForCompareTo(triggerParamsRow["StartDateTime"],
                        triggerParamsRow["EndDateTime"], alertPolicy);
                    var message = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, currentCount, 
                        reportDetails, triggerParamsRow, prevAlertCount, "", alertCount);
                    
                    alert = Alerts.CreateAlert(alertPolicy, currentCount, reportDetails, 
                        message, triggerParamsRow, prevAlertCount);
                    
                    alertId = alert.alertId;
                    // CreateAlert can return an alert with id 0. That alert is not counted, and
                    // under Default or Single the next row can still try to create one.
                    if (alertId != 0)alertRaisedCount++;
                }
                else if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                {
                    reportDetails.intelligentFilters = new List<ReportRule>();
                    reportDetails.intelligentFilters = PrepareAlertFiltersForCompareTo(triggerParamsRow["StartDateTime"],
                        triggerParamsRow["EndDateTime"], alertPolicy);
                    List<string> values = new List<string>();
                    if (groupDictionary != null)
                    {
                        foreach (var keyValuePair in groupDictionary)
                        {
                            var formattedValue = AlertHandler.GetFormatValue(alertPolicy.reportDetails.reportId, 
                                keyValuePair.Key, keyValuePair.Value);

                            formattedValue = ValueTransformer.ValueTransformer.Transform(
                                alertPolicy.reportDetails.reportId,
                                AttributesCache.GetAttributeId(keyValuePair.Key, alertPolicy.reportDetails.reportId),
                                formattedValue);
                            values.Add(formattedValue.ToString());
                        }
                    }
                    Log.PreviewDetail(alertPolicy.idForLog + " AsSameValue " + values.ToJsonString());
                    var message = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, 
                        count[0], reportDetails, triggerParamsRow, count[1], StringUtil.ShortTextMessage(values, "|", 3));

                    alert = Alerts.CreateAlert(alertPolicy, count[0], reportDetails, 
                        message, triggerParamsRow, count[1]);
                    alertId = alert.alertId;
                    if (alertId != 0)alertRaisedCount++;
                }
                
                // The group dictionary is converted before it is stored as JSON on the sub-alert.
                AlertHandler.ConvertBitArrayValueInAttributeVsValue(groupDictionary);
                subAlert = SubAlerts.CreateAlert(alertPolicy, count[0], count[1], 
                    reportDetails, alertId, 
                    groupDictionary!=null? groupDictionary.ToJsonString(): null
                    ,triggerParamsRow);

                subAlerts.Add(subAlert);
                // A mail is sent per row when there is no group-by list or the method is Multiple.
                // Single sends one combined mail after the loop. Default with a group-by list
                // sends no mail in this method.
                if (alertPolicy.alertSettings.groupByAttributes == null ||
                    (alertPolicy.alertSettings.groupByAttributes != null &&
                     alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple))
                    AlertHandler.SendAlertMail(alertPolicy, alert, new List<SubAlerts>() { subAlert }, new List<List<long>>(){count});
            }
            
            if (alertRaisedCount > 0)
            {
                // The trigger time is taken once before the loop, so every alert from one call
                // shares the same last-triggered time.
                AlertPolicyHandler.UpdateLastTriggeredTime(alertPolicy,dateTimeNow);
                AlertHandler.UpdateAlertsCount(alertPolicy, alertRaisedCount);
            }
            
            if (alertRaisedCount > 0 && alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single)
            {
                AlertHandler.SendAlertMail(alertPolicy, alert, subAlerts, countList);

            }
            
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return alertRaisedCount;
    }

    /// <summary>
    /// Builds report rules that restrict a report to the window from start to end, both bounds
    /// inclusive, using the report's intelligent-filter column and ISO "o" timestamps. When a group
    /// dictionary is given, it adds one equality rule per group-by attribute. On an exception, the
    /// rules built so far are returned.
    /// </summary>
    public static List<ReportRule> PrepareAlertFiltersForCompareTo(DateTime start, DateTime end,
        AlertPolicy alertPolicy, Dictionary<string, object> groupDictionary = null)
    {
        Log.Preview($"{alertPolicy.idForLog} Preparing alert filters for compareTo start:{start:o} end {end:o} groupDictionary: {(groupDictionary!=null?(groupDictionary).ToJsonString():null)}");
        ReportConfig reportConfiguration = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
        string dynamicFilterString = "";
        var reportRules = new List<ReportRule>();

        try
        {
            // ReportRule.CreateMethodInfo is closed over the report's entity type, so each rule is
            // typed to the report's class.
            MethodInfo methodMakeGenInfo = ReportRule.CreateMethodInfo.MakeGenericMethod(reportConfiguration.classType);
            
            var reportRule = (ReportRule)methodMakeGenInfo.Invoke(null,
                new object[] { reportConfiguration.intelligentFilterColumnName, ComparisonOperator.GreaterThanEqualTo,
                    $"{start:o}"});
            reportRules.Add(reportRule);
            
            reportRule = (ReportRule)methodMakeGenInfo.Invoke(null,
                new object[] { reportConfiguration.intelligentFilterColumnName, ComparisonOperator.LessThanEqualTo,
                    $"{end:o}"});
            reportRules.Add(reportRule);


            if (alertPolicy.alertSettings.groupByAttributes != null &&
                alertPolicy.alertSettings.groupByAttributes.Count > 0 && groupDictionary != null)
            {
                for (int i = 0; i < alertPolicy.alertSettings.groupByAttributes.Count; i++)
                {
                    var key = alertPolicy.alertSettings.groupByAttributes[i];
                    // Every group-by attribute must be a key in groupDictionary. A missing key
                    // throws, which the catch turns into a shorter rule list.
                    reportRule = (ReportRule)methodMakeGenInfo.Invoke(null,
                        new object[] { key, ComparisonOperator.EqualTo, groupDictionary[key]});
                    reportRules.Add(reportRule);
                }

            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        
        Log.Preview($"{alertPolicy.idForLog} Finalized ReportRules: " + reportRules.ToJsonString());
        return reportRules;
    }

    /// <summary>
    /// Pre-fills the history table with counts for windows the next scheduled run will compare. For
    /// SameDayInPreviousWeek, start is two days before the next execution, taken from midnight. For
    /// example, a next execution on a Wednesday gives the Monday window, and
    /// UpdateResultBasedOnStartTime then counts the window seven days before that Monday.
    /// </summary>
    public static void UpdatePreviousResult(AlertPolicy alertPolicy)
    {
        try
        {
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.None)
            {
                Log.Error(
                    $"AlertPolicy:{alertPolicy.id} {alertPolicy.name} - alert comparision is {alertPolicy.alertSettings.alertCompareTo.ToString()}");
                return;
            }

            DateTime start = new DateTime();
            DateTime end = new DateTime();
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
            {
                //yesterday having selected for same day in previous week
                //current same day
                start = alertPolicy.nextExecution;
                // If the policy has no next execution stored, the scheduler's next possible fire
                // time from now is used instead.
                if (start == default)
                {
                    start = AlertScheduler.PossibleFireTime(alertPolicy,DateTime.UtcNow);
                }
                //same day in previous week
                start = start.AddDays(-2).Date;
                
                end = start.AddDays(1);
            }
            else
                UpdateStartAndEndTime(alertPolicy, start,ref start,ref end);
            // The window from start to end is counted only when the next execution is not today in
            // UTC.
            if (alertPolicy.nextExecution.Date != DateTime.UtcNow.Date)
            {
                UpdateResult(alertPolicy, start, end);
            }
            UpdateResultBasedOnStartTime(alertPolicy, start);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return;
        }
    }

    /// <summary>
    /// Sets startTime and endTime to the period for the compare mode, taken relative to the start
    /// reference through DateRangeUtil.Compute. Compare mode None leaves both ref values unchanged.
    /// The reference is a separate by-value copy, so callers can pass the same variable as
    /// reference and as output.
    /// </summary>
    public static void UpdateStartAndEndTime(AlertPolicy alertPolicy, DateTime start, ref DateTime startTime, ref DateTime endTime)
    {
        var dateRange=  DateRangeUtil.Compute(startTime: start);
        if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.Yesterday)
        {
            startTime = dateRange.duration[DatePeriod.Yesterday][0];
            endTime = dateRange.duration[DatePeriod.Yesterday][1];
        }else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastWeek)
        {
            startTime = dateRange.duration[DatePeriod.LastWeek][0];
            endTime = dateRange.duration[DatePeriod.LastWeek][1];
        }else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastMonth)
        {
            startTime = dateRange.duration[DatePeriod.LastMonth][0];
            endTime = dateRange.duration[DatePeriod.LastMonth][1];
        }else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
        {
            //loaded start is yesterday
            startTime = dateRange.duration[DatePeriod.Today][0].AddDays(-7);
            endTime = startTime.AddDays(1);
        }
        
        
        Log.Preview($"{alertPolicy.idForLog} start:{start} Updated startTime: {startTime:o} and endTime:{endTime:o}");
    }

    /// <summary>
    /// Counts the period relative to start and stores the counts. With the default start, it covers
    /// the same window that Execute uses as current for modes other than SameDayInPreviousWeek.
    /// </summary>
    public static void UpdateResultBasedOnStartTime(AlertPolicy alertPolicy, DateTime start = default)
    {
        try
        {
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.None)
            {
                Log.Error(
                    $"AlertPolicy:{alertPolicy.id} {alertPolicy.name} - alert comparision is {alertPolicy.alertSettings.alertCompareTo.ToString()}");
                return;
            }
            DateTime prevStart = default;
            DateTime prevEnd = default;
            UpdateStartAndEndTime(alertPolicy, start, ref prevStart, ref prevEnd);
            Log.Preview($"{alertPolicy.idForLog} From Start: {start} calculated  Start {prevStart} and End {prevEnd}");
            UpdateResult(alertPolicy, prevStart, prevEnd);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return;
        }
    }

    /// <summary>
    /// Runs the policy's report for one window as a grouped row count, and writes one history row
    /// per group (or one ungrouped row) for that window under the policy's filter-details version.
    /// It changes the shared alertPolicy.reportDetails: it replaces intelligentFilters and clears
    /// sortOptions.
    /// </summary>
    public static void UpdateResult(AlertPolicy alertPolicy, DateTime startDateTime, DateTime endDateTime)
    {
        try
        {
            if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.None)
            {
                Log.Error(
                    $"AlertPolicy:{alertPolicy.id} {alertPolicy.name} - alert comparision is {alertPolicy.alertSettings.alertCompareTo.ToString()}");
                return;
            }
            alertPolicy.reportDetails.intelligentFilters = new List<ReportRule>();
            var reportRules = new List<ReportRule>();
            var reportConfiguration = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
            var dynamicFilterString = reportConfiguration.GetIntelligentFilterColumn();
            Log.Preview($"{alertPolicy.idForLog} Updating result for StartDateTime: {startDateTime:o} EndDateTime:{endDateTime:o}");

            // Both bounds are moved back by the server's current UTC offset before the rules are
            // built. With an offset of +05:30, a window starting at 00:00 is queried from 18:30 on
            // the day before.
            reportRules.AddRange(AlertPolicy.CreateReportRule(reportConfiguration, 
                        startDateTime.Subtract(DateTimeOffset.Now.Offset), 
                        endDateTime.Subtract(DateTimeOffset.Now.Offset)));

            alertPolicy.reportDetails.intelligentFilters.AddRange(reportRules);
            Log.PreviewDetail($"{alertPolicy.idForLog} Updating result after adjusting for UTC time for " + alertPolicy.reportDetails.intelligentFilters.ToJsonString(true));
            // The row count is projected first and the group-by properties follow in list order,
            // which is the layout the row parsing below relies on.
            var projectionSelects = Projections.ProjectionList();
            projectionSelects.Add(Projections.RowCount());
            
            if (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings
                    .groupByAttributes.Count > 0)
            {
                foreach (var attributeName in alertPolicy.alertSettings.groupByAttributes)
                {
                    projectionSelects.Add(Projections.Alias(Projections.GroupProperty(attributeName), attributeName));
                }
            }


            // Sorting is cleared because the projection is a grouped count.
            alertPolicy.reportDetails.sortOptions = null;
            var reportResult = AlertEngine.GetReport(alertPolicy, alertPolicy.reportDetails, projectionSelects) as List<object>;
            Log.Preview($"{alertPolicy.idForLog} Updating result for start: {startDateTime:o} and {endDateTime:o} CompareToResult :{reportResult.ToJsonString()}");
            if (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0)
            {
                if (reportResult.Count > 0)
                {
                    
                    for (int i = 0; i < reportResult.Count; i++)
                    {
                        // Each row is [count, group value 1 ... group value N], and the values are
                        // read at index j + 1 to skip the count.
                        Object[] row = (Object[])reportResult[i];
                        long count = Convert.ToInt64(row[0]);
                        int index = 1;
                        int currentIndex = index + alertPolicy.alertSettings.groupByAttributes.Count;
                        Dictionary<string, object> groupByAttributes = new Dictionary<string, object>();
                        for (int j = 0; j < alertPolicy.alertSettings.groupByAttributes.Count; j++)
                        {
                            
                            // Values whose type directly derives from BitArrayX are stored as the
                            // Int64 string form of their bits. A null inner bitArray is stored as
                            // a null string.
                            if (row[j + 1] != null && row[j + 1].GetType().BaseType == typeof(BitArrayX))
                            {
                                row[j + 1] = typeof(BitArrayX).GetProperty("bitArray").GetValue(row[j + 1]);
                                if (row[j + 1] != null)
                                {
                                    row[j + 1] = BitArrayUtil.BitStringToInt64String(((BitArray)(row[j + 1])).ToBitString());
                                }
                                groupByAttributes.Add(alertPolicy.alertSettings.groupByAttributes[j], (string)row[j + 1]);
                            }
                            else
                            {
                                groupByAttributes.Add(alertPolicy.alertSettings.groupByAttributes[j], row[j + 1]);
                            }
                        }
                        Log.Preview($"{alertPolicy.idForLog} QueryParams Used : Start:{startDateTime:o} End: {endDateTime:o} Group:{groupByAttributes.ToJsonString(false)} count:{count} - {row.ToJsonString(false)}");
                        var alertPolicyResultHistory = new AlertPolicyResultHistory();
                        alertPolicyResultHistory.UpdateProps(alertPolicy, startDateTime, endDateTime, count, groupByAttributes);
                        AlertPolicyResultHistory.InsertIfUpdateFails(alertPolicyResultHistory);
                    }
                    
                }
                else
                {
                    // If a grouped report returns no rows, a single zero-count row with no group
                    // attributes is still written, so the window has stored history and Execute
                    // does not count it again.
                    InsertOrUpdateAlertPolicyResultHistory(alertPolicy, startDateTime, endDateTime, 0);
                }

                Log.Preview($"{alertPolicy.idForLog} is updated previous values for comparision - start:{startDateTime:o} and end: {endDateTime:o}");
            }
            else
            {
                // For an ungrouped report the first element is the row count. The conversion is
                // wrapped because the list can be empty.
                var currentResult = ExceptionUtil.JustTry<long>(() => Convert.ToInt64(reportResult[0]));
                Log.Preview($"{alertPolicy.idForLog} CurrentResult Used : Start:{startDateTime:o} End: {endDateTime:o} count:{currentResult} - {reportResult.Count()}");
                InsertOrUpdateAlertPolicyResultHistory(alertPolicy, startDateTime, 
                    endDateTime, currentResult);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
      
    }

    /// <summary>
    /// Produces the period wording used in alert text. The current form names the date, week of the
    /// month or month of start; the previous form is a fixed phrase, or "last &lt;weekday&gt;" for
    /// SameDayInPreviousWeek. Compare mode None gives an empty string.
    /// </summary>
    public static string GetCompareToText(AlertPolicy alertPolicy, DateTime start, DateTime end, bool formatForCurrent = true)
    {
        var returnText = "";
        if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.Yesterday)
        {
            returnText = formatForCurrent? $"{start.Day.DisplayWithSuffix()} {start:MMM}" : "previous day";
        }
        else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastWeek)
        {
            returnText = formatForCurrent? $"{start:MMM} {start.WeekOfMonth().DisplayWithSuffix()} Week" : "previous week";
        }
        else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.LastMonth)
        {
            returnText = formatForCurrent? $"{start:MMM} {start:yyyy}" : "previous month";
        }else if (alertPolicy.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
        {
            returnText = formatForCurrent? $"{start.Day.DisplayWithSuffix()} {start:MMM} " : "last " + start.DayOfWeek;
        }

        return returnText;
    }
    
    
    /// <summary>
    /// Writes one history row for a window and logs any exception, so a failed write does not stop
    /// the caller.
    /// </summary>
    private static void InsertOrUpdateAlertPolicyResultHistory(AlertPolicy alertPolicy, DateTime startDateTime,
        DateTime endDateTime, long currentResultCount, Dictionary<string, object> groupByAttributes = null)
    {
        try
        {
            var alertPolicyResultHistory = new AlertPolicyResultHistory();
            alertPolicyResultHistory.UpdateProps(alertPolicy, startDateTime, endDateTime, currentResultCount, groupByAttributes);
            AlertPolicyResultHistory.InsertIfUpdateFails(alertPolicyResultHistory);
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        
    }

    
    
}
