/*
 * Raises alerts for an alert policy and builds the report filters and message text each alert
 * carries. TriggerAlert walks the trigger windows; for each one it builds time-window rules plus
 * group-by equality rules (PrepareAlertFilters, which calls PrepareAlertFiltersIF), adds the
 * tenant filter, composes the text with GetAlertMessage, then creates and mails the alert.
 * GetAlertMessage chooses a wording by setting type, raise method and grouping, and hands the
 * Compare wording to CompareToAlertMessage. UpdateStartAndEndForResultRetrieve and
 * PrepareAlertFiltersIFRules rebuild the time rules from a stored alert. Trigger windows are
 * dictionaries of DateTime values keyed by AlertEngine constants.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution{
    public class PolicyExecutionCommonUtil{
        /// <summary>
        /// Raises one alert per entry of triggerParamsList, all sharing the same count. It returns
        /// how many created alerts got a nonzero alertId. Any exception ends the loop, and the
        /// count reached so far is returned.
        /// </summary>
        public static int TriggerAlert (List<Dictionary<string, DateTime>> triggerParamsList, AlertPolicy alertPolicy, long count, string? attributeValuesStr = null) {
            int alertCount = 0;
            try{
                Log.Preview(alertPolicy.idForLog + " Trigger Alert starts");

                // One copy is reused on every pass, and each pass replaces intelligentFilters.
                // Filters from one window therefore never carry into the next, and the policy's
                // own reportDetails is left as it was.
                ReportDetails reportDetails = alertPolicy.reportDetails.DeepCopy();//this must not change alertSettings record in database;

                foreach(Dictionary<string, DateTime> triggerParam in triggerParamsList){
                    reportDetails.intelligentFilters = new List<ReportRule>();//reset all intelligent filters
                    // The rules come from this window's start and end, plus the group-by values in
                    // attributeValuesStr when there are any.
                    reportDetails.intelligentFilters = PrepareAlertFilters(triggerParam, alertPolicy, attributeValuesStr);

                    // Runs only when debug logging is on. It runs the report and logs whether its
                    // row count equals count. The outcome only reaches the log, and any failure
                    // here is logged without stopping alert creation.
                    if(Log.IsDebugEnabled){
                        try{
                            Log.PreviewDetail(alertPolicy.idForLog + " ReportDetails: " + reportDetails.ToJsonString());
                            var report = AlertEngine.GetReport(alertPolicy, reportDetails, null, 0, -1, null);

                            // The rows are read through reflection from a property named
                            // CompactItems, and the cast expects a List<Dictionary<int, object?>>.
                            PropertyInfo compactItemsProp = report.GetType().GetProperty("CompactItems");
                            List<Dictionary<int, object?>> reportCompactItems = (List<Dictionary<int, object?>>)compactItemsProp.GetValue(report);
                            Log.PreviewDetail($"{alertPolicy.idForLog} CompactItems:{reportCompactItems.Count}");
                            if(count != reportCompactItems.Count) {
                                Log.PreviewDetail($"{alertPolicy.idForLog} Count mismatch {count} to {reportCompactItems.Count} for {triggerParamsList.ToJsonString()} ");
                            } else {
                                Log.PreviewDetail($"{alertPolicy.idForLog} Count matched {count} to {reportCompactItems.Count} for {triggerParamsList.ToJsonString()} ");
                            }
                        } catch (Exception e){
                            Log.Exception(e);
                        }
                    }
                    
                    // The tenant filter goes into reportDetails before the message and the alert
                    // are built from it, so both see the same filters.
                    AlertPolicyHandler.UpdateTenantGlobalFilter(alertPolicy, reportDetails);
                    string alertMessage = PolicyExecutionCommonUtil.GetAlertMessage(alertPolicy, count, reportDetails, triggerParam);
                    Alerts alert = Alerts.CreateAlert(alertPolicy, count, reportDetails, alertMessage, triggerParam, 0);
                    // The mail is sent for every created alert, before the alertId check below.
                    AlertHandler.SendAlertMail(alertPolicy, alert);
                    // An alert counts only if CreateAlert gave it a nonzero alertId.
                    if(alert.alertId != 0) alertCount++;
                }
                if(alertCount > 0){
                    // The stored count grows by the number of trigger windows, not by alertCount.
                    AlertHandler.UpdateAlertsCount(alertPolicy, triggerParamsList.Count);
                    Log.Preview(alertPolicy.idForLog + "Trigger Alert ends");
                }
            } catch (Exception e){
                Log.Exception(e);
            }
            return alertCount;
        }

        /// <summary>
        /// Returns the two time-window rules first, then one EqualsTo rule per group-by attribute.
        /// Example: groupByAttributes ["a","b"] and attributeValuesStr "x" + SEPARATOR + "y" give
        /// the time rules, then a = x, then b = y. On an exception the list holds whatever was
        /// added before it.
        /// </summary>
        public static List<ReportRule> PrepareAlertFilters(Dictionary<string, DateTime> triggerParam, AlertPolicy alertPolicy, string? attributeValuesStr = null) {
            ReportConfig reportInfo = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);

            string preFix = "";            
            List<ReportRule> reportRules = new List<ReportRule>();
            Log.Preview(alertPolicy.idForLog + " ");
            try{
                // Closes the generic rule factory over the report's row type, so each created rule
                // matches the report's model class.
                MethodInfo filterMethod = ReportRule.CreateMethodInfo.MakeGenericMethod(reportInfo.classType);
                
                // triggerParam must contain both START_DATE_TIME and END_DATE_TIME. A missing key
                // throws, the catch below logs it, and the method returns the empty list it
                // started with.
                reportRules = PrepareAlertFiltersIF((AlertSettingsType)alertPolicy.alertSettingsType, reportInfo, triggerParam[AlertEngine.START_DATE_TIME], triggerParam[AlertEngine.END_DATE_TIME]);
                // Group rules are added only when the policy has group-by attributes and a value
                // string was passed in.
                if(alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0 && attributeValuesStr != null){
                    // StringSplitOptions.None keeps empty segments, so value i still lines up with
                    // attribute i even when a value is blank.
                    string[] attributeValues = attributeValuesStr.Split(AlertEngine.SEPARATOR, StringSplitOptions.None);
                    for(int index=0; index < alertPolicy.alertSettings.groupByAttributes.Count; index++) {
                        string groupByAttributeName = alertPolicy.alertSettings.groupByAttributes[index];
                        ReportRule groupFilter = (ReportRule)filterMethod.Invoke(null, new object?[]{ groupByAttributeName, ComparisonOperator.EqualsTo, attributeValues[index] });
                        reportRules.Add(groupFilter);
                    }
                }
            } catch (Exception e){
                Log.Exception(e);
            }

            Log.Info("ReportRules: " + reportRules.ToJsonString());
            return reportRules;
        }


        /// <summary>
        /// Builds two rules on the report's intelligentFilterColumnName: column greater than start,
        /// and column at most end. For NewEvents the upper rule becomes strictly less than end,
        /// giving the window (start, end) instead of (start, end]. Both bounds are passed as text
        /// in the round-trip "o" format. On an exception the rules created so far are returned.
        /// </summary>
        public static List<ReportRule> PrepareAlertFiltersIF(AlertSettingsType alertPolicySettingsType, ReportConfig reportInfo, DateTime start, DateTime end){
            
            List<ReportRule> reportRules = new List<ReportRule>();

            try{
                MethodInfo filterMethod = ReportRule.CreateMethodInfo.MakeGenericMethod(reportInfo.classType);
                
                ReportRule reportRule = (ReportRule)filterMethod.Invoke(null, new object[] { reportInfo.intelligentFilterColumnName, ComparisonOperator.I_Y_GreaterThan, $"{start:o}" });
                reportRules.Add(reportRule);

                ComparisonOperator comparisonOperator = ComparisonOperator.I_Y_LessOrEqual;
                if(alertPolicySettingsType == AlertSettingsType.NewEvents) {
                    comparisonOperator = ComparisonOperator.I_Y_LessThan;
                }
                reportRule = (ReportRule)filterMethod.Invoke(null, new object[] { reportInfo.intelligentFilterColumnName, comparisonOperator, $"{end:o}" });
                reportRules.Add(reportRule);

            } catch (Exception e){
                Log.Exception(e);
            }
            return reportRules;
        }

        /// <summary>
        /// Fills start and end for the chosen setting type. Compare, and Threshold measured in
        /// days, take the stored start and end minus the local UTC offset in effect when this runs;
        /// with an offset of +02:00, a stored 10:00 becomes 08:00. Any other Threshold uses the
        /// event start and end. NewEvents with the Multiple raise method leaves both values
        /// unchanged. Every other case copies the stored start and end as they are.
        /// </summary>
        public static void UpdateStartAndEndForResultRetrieve(Alerts alert, ref DateTime start, ref DateTime end){
            if(alert.alertSettings.type == AlertSettingsType.Compare || (alert.alertSettings.type == AlertSettingsType.Threshold && alert.alertSettings.durationUnit == AlertDurationUnit.Day)){
                start = alert.startDateTime - DateTimeOffset.Now.Offset;
                end = alert.endDateTime - DateTimeOffset.Now.Offset;
            } else if (alert.alertSettings.type == AlertSettingsType.Threshold){
                start = alert.eventStartDateTime;
                end = alert.eventEndDateTime;
            } else if (alert.alertSettings.type == AlertSettingsType.NewEvents && alert.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple){
            } else {
                start = alert.startDateTime;
                end = alert.endDateTime;
            }
        }

        /// <summary>
        /// Returns an empty list when either bound is still default. With default inputs that is
        /// the NewEvents Multiple case, because UpdateStartAndEndForResultRetrieve leaves both
        /// bounds untouched for it.
        /// </summary>
        public static List<ReportRule> PrepareAlertFiltersIFRules(Alerts alert, ReportConfig reportConfig){
            List<ReportRule> reportRules = new List<ReportRule>();
            DateTime start = default;
            DateTime end = default;            
            UpdateStartAndEndForResultRetrieve(alert, ref start, ref end);

            if(start != default && end != default){
                reportRules = PrepareAlertFiltersIF(alert.alertSettings.type, reportConfig, start, end);
            }
            return reportRules;
        }

        /// PrepareAlertMessage
        public static string GetAlertMessage(AlertPolicy alertPolicy, long count, ReportDetails reportDetails, Dictionary<string, DateTime>? triggerParam = null, long prevCount = 0, string asSameValue = "", int sameAsGroupCount = 0, Dictionary<int, object?>? compactItems = null, Dictionary<int, object?>? rawCompactItems = null){
            // Starts from the policy name, so the name (or "" when it is null) is returned when no
            // branch matches or an exception occurs. The branch is picked by setting type, raise
            // method and whether group-by attributes exist. triggerParam must carry the keys each
            // branch reads.
            Log.Preview($"{alertPolicy.idForLog} Preparing alertMessage start. count:{count} triggerParam: {triggerParam.ToJsonString()} prevCount:{prevCount} asSameValue:{asSameValue} sameAsGroupCount:{sameAsGroupCount} ");
            Log.Preview($" compactItems: {compactItems.ToJsonString()} and rawCompactItems: {rawCompactItems.ToJsonString()}");
            string alertMessage = alertPolicy.name ?? "";
            try{
                ReportConfig reportInfo = ReportConfigCache.Get(reportDetails.reportId);

                /// displayPersistentModelName
                string displayPersistentModelName = count <= 1 ? reportInfo.displayPersistentModelNameSingular : reportInfo.displayPersistentModelName;
                // The singular display name is used when count is 1 or less, including 0. An empty
                // name falls back to a built-in word.
                if(displayPersistentModelName.IsNullOrEmpty()){
                    displayPersistentModelName = count <= 1 ? " Event" : "Events";
                }
                // Keeps the original casing for the grouped Threshold Single messages before the
                // name is lowercased below.
                string displayPersistentModelPluralName = displayPersistentModelName;
                displayPersistentModelName = displayPersistentModelName.ToLower();
                // The lowercase singular and plural names fall back to "event" when the report
                // config leaves them empty.
                string displayPersistentModelNameSingular = reportInfo.displayPersistentModelNameSingular.IsNullOrEmpty() ? "event" : reportInfo.displayPersistentModelNameSingular.ToLower();
                string displayPersistentModelPluralNameLowerCase = reportInfo.displayPersistentModelName.IsNullOrEmpty() ? "event" : reportInfo.displayPersistentModelName.ToLower();

                if(alertPolicy.alertSettings.type == AlertSettingsType.NewEvents){
                    if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single){
                        // Example: count 5 with plural name "Events" gives "5 events".
                        alertMessage = $"{count} {displayPersistentModelName}";
                    } else if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple){
                        // Takes the entry at index 1 of the profiled attributes, reads its
                        // attributeId, and looks up that attribute's display name.
                        var profiledReportAttributes = ProfiledReportAttributesCache.GetProfiledAttributes(0, 1, reportInfo.reportId, reportDetails);
                        int profiledAttributeId = Convert.ToInt32(profiledReportAttributes[1]["attributeId"].ToString());
                        Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = AttributesCache.GetAttributeInfo(reportInfo.reportId, profiledAttributeId);
                        string attributeDisplayName = attribute.attributeDisplayName;
                        // The value is read from the row at that attribute id. A null compactItems
                        // makes it null, which prints as empty text.
                        object? profiledAttributeValue = compactItems?[profiledAttributeId];
                        // Example: singular "event", value "abc" and display name "Host" give
                        // "Recent event: abc (host)".
                        alertMessage = $"Recent {displayPersistentModelNameSingular}: {profiledAttributeValue} ({attributeDisplayName.ToLower()})";
                    }
                } else if(alertPolicy.alertSettings.type == AlertSettingsType.Threshold && (alertPolicy.alertSettings.groupByAttributes == null || alertPolicy.alertSettings.groupByAttributes.Count == 0)){ 
                    DateTime start = triggerParam[AlertEngine.START_DATE_TIME];
                    DateTime end = triggerParam[AlertEngine.END_DATE_TIME];
                    string comparedToText = "";
                    string durationUnitVal = alertPolicy.alertSettings.durationUnit.ToString();
                    if(alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day){
                        durationUnitVal = alertPolicy.alertSettings.duration == 1 ? "a day" : "days";
                    }
                    // The window length shown is built from the event start and end times, not
                    // from the trigger window.
                    string datesDiffStr = AlertHandler.GetDateDiffStr(triggerParam[AlertEngine.EVENT_START_DATE_TIME], triggerParam[AlertEngine.EVENT_END_DATE_TIME], alertPolicy.alertSettings.durationUnit);                    
                    string mainCaption = $"{count} {displayPersistentModelName} in {datesDiffStr}";
                    // Equal counts add no suffix. Example: threshold 10 with GreaterThan and count
                    // 14 gives "(4 over the threshold)". LessThan with count 6 gives "(4 below the
                    // threshold)".
                    if(count - alertPolicy.alertSettings.count == 0) {
                        comparedToText = "";
                    } else if (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan) {
                        comparedToText = $"({count - alertPolicy.alertSettings.count} over the threshold)";
                    } else if (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.LessThan){
                        comparedToText = $"({alertPolicy.alertSettings.count - count} below the threshold)";
                    }
                    alertMessage = mainCaption + " " + comparedToText;

                } else if(alertPolicy.alertSettings.type == AlertSettingsType.Threshold && (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0)) {
                    DateTime start = triggerParam[AlertEngine.START_DATE_TIME];
                    // Any comparison other than GreaterThan is worded as "below the".
                    string comparedToText = alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan ? " over the " : " below the ";
                    if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single){
                        // With exactly one matching group, the message names the group-by
                        // attributes joined by commas and shows asSameValue in parentheses.
                        // Otherwise it gives the number of groups and joins the attribute names
                        // with " | ".
                        if(sameAsGroupCount == 1){
                            alertMessage = $"{displayPersistentModelPluralName} {comparedToText} threshold for {sameAsGroupCount} {string.Join(", ", alertPolicy.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId))} ({asSameValue})";
                        } else {
                            alertMessage = $"{displayPersistentModelPluralName} {comparedToText} threshold for {sameAsGroupCount} items on '{string.Join(" | ", alertPolicy.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId))}'";
                        }
                    } else if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple){
                        string comparedToTextWithCount = "";
                        if(count - alertPolicy.alertSettings.count == 0) {
                            comparedToTextWithCount = "";
                        } else if (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan) {
                            comparedToTextWithCount = $"({count - alertPolicy.alertSettings.count} over the threshold)";
                        } else if (alertPolicy.alertSettings.comparison == AlertSettingsComparisonOperator.LessThan){
                            comparedToTextWithCount = $"({alertPolicy.alertSettings.count - count} below the threshold)";
                        }
                        
                        // The phrase depends on the duration unit: Day with duration 1 gives "a
                        // day", and with 3 gives "3 days"; hours and minutes follow the same
                        // pattern. Any other unit uses the enum name as it is.
                        string durationUnit = alertPolicy.alertSettings.durationUnit.ToString();
                        if(alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Day){
                            durationUnit = alertPolicy.alertSettings.duration == 1 ? "a day" : $"{alertPolicy.alertSettings.duration} days";
                        } else if(alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Hours){
                            durationUnit = alertPolicy.alertSettings.duration == 1 ? "an hour" : $"{alertPolicy.alertSettings.duration} hours";
                        } else if(alertPolicy.alertSettings.durationUnit == AlertDurationUnit.Minutes){
                            durationUnit = alertPolicy.alertSettings.duration == 1 ? "a minute" : $"{alertPolicy.alertSettings.duration} minutes";
                        }
                        // With one group-by attribute the value is printed bare; with several it
                        // is wrapped in quotes, since asSameValue then holds a combined value.
                        if (alertPolicy.alertSettings.groupByAttributes.Count == 1){
                            alertMessage = $"{count} {displayPersistentModelName}  in {durationUnit} for {asSameValue} {comparedToTextWithCount}";
                        } else {
                            alertMessage = $"{count} {displayPersistentModelName}  in {durationUnit} for '{asSameValue}' {comparedToTextWithCount}";
                        }
                        
                    }

                } else if(alertPolicy.alertSettings.type == AlertSettingsType.Compare && (alertPolicy.alertSettings.groupByAttributes == null || alertPolicy.alertSettings.groupByAttributes.Count == 0)){
                    // Without grouping, asSameValue normally adds nothing; CompareToAlertMessage
                    // only adds a "for" clause when it is not empty.
                    alertMessage = CompareToAlertMessage(triggerParam, count, prevCount, alertPolicy, displayPersistentModelName, displayPersistentModelPluralNameLowerCase, asSameValue);
                    
                } else if(alertPolicy.alertSettings.type == AlertSettingsType.Compare && (alertPolicy.alertSettings.groupByAttributes != null && alertPolicy.alertSettings.groupByAttributes.Count > 0)) {
                    // Grouped Compare also needs the previous-window keys in triggerParam.
                    DateTime start = triggerParam[AlertEngine.START_DATE_TIME];
                    DateTime end = triggerParam[AlertEngine.END_DATE_TIME];
                    DateTime prevStart = triggerParam[AlertEngine.PREV_START_DATE_TIME];
                    DateTime prevEnd = triggerParam[AlertEngine.PREV_END_DATE_TIME];

                    if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Single) {
                        // The default word comes from the sign of the change and is then
                        // overridden by comparedToOperator. None blanks it, IncreasedFrom forces
                        // "high" and DecreasedFrom forces "low".
                        string comparedToText = count - prevCount > 0 ? "high" : "low";
                        if(alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.None){
                            comparedToText = "";
                        } else if(alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom) {
                            comparedToText = "high";
                        } else if(alertPolicy.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.DecreasedFrom) {
                            comparedToText = "low";
                        }
                        string startEndString = ComparePolicy.GetCompareToText(alertPolicy, start, end);
                        string prevStartEndString = ComparePolicy.GetCompareToText(alertPolicy, prevStart, prevEnd);

                        if (alertPolicy.alertSettings.groupByAttributes.Count == 1) {
                            // Example: count 7 and prevCount 4 give difference 3 and read "3
                            // <attribute> higher than <previous period>". Count 2 against 5 prints
                            // 3 with " less than", because the absolute value is shown.
                            long difference = (count - prevCount);
                            string grtOrLessThanText = (difference) > 0 ? " higher than" : " less than";
                            string sameAsText = (difference) == 0 ? "same as" : "";
                            string comparsionText = "";
                            if(difference == 0){
                                comparsionText = sameAsText + " " + prevStartEndString;
                            } else {
                                comparsionText = $"{System.Math.Abs(difference)} {alertPolicy.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0]} {grtOrLessThanText} {prevStartEndString}";
                            }
                            alertMessage = $"{count} {alertPolicy.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0]} recorded {comparedToText} {displayPersistentModelPluralNameLowerCase} on {startEndString} ( {comparsionText})";
                        } else {
                            // With several group-by attributes no comparison with the previous
                            // period is included.
                            alertMessage = $"{count} item recorded {comparedToText} {displayPersistentModelPluralNameLowerCase} on {startEndString} for same '{string.Join(", ", alertPolicy.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId))}'";
                        }
                    } else if(alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple){
                        alertMessage = CompareToAlertMessage(triggerParam, count, prevCount, alertPolicy, displayPersistentModelName, displayPersistentModelPluralNameLowerCase, asSameValue);
                    }
                }
            } catch (Exception ex) {
                // The message returned is whatever was assigned before the failure, usually the
                // policy name.
                Log.Exception(ex, $"{alertPolicy.idForLog} Exception in preparing alert message");
            }
            Log.Preview($"{alertPolicy.idForLog} Prepared alertMessage ends. AlertMessage: {alertMessage}");
            return alertMessage;
        }

        /// <summary>
        /// Picks one of four wordings, checked in order: unchanged, current count zero, previous
        /// count zero, then a general change. Because the unchanged case comes first, 0 against 0
        /// reads "0 … (same as …)" rather than "No …". The previous-period text is built with an
        /// extra false argument that the current-period text does not get.
        /// </summary>
        public static string CompareToAlertMessage(Dictionary<string, DateTime> triggerParam, long count, long prevCount, AlertPolicy alertPolicy, string displayPersistentModelName, string displayPersistentModelPluralName, string asSameValue){
            string alertMessage = "";
            DateTime start = triggerParam[AlertEngine.START_DATE_TIME];
            DateTime end = triggerParam[AlertEngine.END_DATE_TIME];
            DateTime prevStart = triggerParam[AlertEngine.PREV_START_DATE_TIME];
            DateTime prevEnd = triggerParam[AlertEngine.PREV_END_DATE_TIME];
            // Supplies the "percent" and "count" entries used only by the general case below.
            Dictionary<string, object> percentAndDifference = AlertHandler.GetDifference(prevCount, count);

            long difference = (count - prevCount);
            string grtOrLessThanText = (difference) > 0 ? " higher than" : " less than";
            string sameAsText = (difference) == 0 ? "same as" : "";
            string startEndString = ComparePolicy.GetCompareToText(alertPolicy, start, end);
            string prevStartEndString = ComparePolicy.GetCompareToText(alertPolicy, prevStart, prevEnd, false);
            string percentSymbol = alertPolicy.alertSettings.alertCompareToUnit == AlertCompareToUnits.Percentage ? "%" : "";
            // A non-empty asSameValue adds a quoted "for" clause after the period text.
            string sameValueText = asSameValue != "" ? " for '" + asSameValue + "'" : "";
            if(difference == 0) {
                alertMessage = $"{count} {displayPersistentModelName} on {startEndString}{sameValueText} ({sameAsText} {prevStartEndString}) ";
            } else if(count == 0){
                // When nothing was recorded, the comparison shows prevCount itself, with the
                // percent sign appended if the unit is Percentage, followed by "on" and the
                // previous period.
                grtOrLessThanText = "on";
                
                alertMessage = $"No {displayPersistentModelPluralName} on {startEndString}{sameValueText} ({prevCount}{percentSymbol} {grtOrLessThanText} {prevStartEndString}) ";
            } else if(prevCount == 0){
                alertMessage = $"{count} {displayPersistentModelName} on {startEndString}{sameValueText} (No {displayPersistentModelPluralName} in {prevStartEndString})";
            } else {
                // Chooses the "percent" or "count" entry from GetDifference according to
                // alertCompareToUnit. Example with the count unit: count 12 against 8 reads "12
                // events on <period> (<count entry> higher than <previous period>)".
                object value = alertPolicy.alertSettings.alertCompareToUnit == AlertCompareToUnits.Percentage ? percentAndDifference["percent"] : percentAndDifference["count"];
                alertMessage = $"{count} {displayPersistentModelName} on {startEndString}{sameValueText} ({value}{percentSymbol} {grtOrLessThanText} {prevStartEndString}) ";
            }

            return alertMessage;
        }

        /// <summary>
        /// Packs a run's outcome into a dictionary keyed by AlertEngine constants, so callers read
        /// results by key. It always holds all eight entries; the optional flags default to false,
        /// and the attempt count defaults to 0.
        /// </summary>
        public static Dictionary<string, object> GetDictionaryToReturn(AlertSettingsType alertSettingType, int raisedAlertCount, DateTime ranAlertStartTime, DateTime ranAlertEndTime, 
            bool maxAlertReached = false, int maxAttemptReached = 0, bool emptyReport = false, bool errorInServerExecution = false){
            return new Dictionary<string, object>() {
                {AlertEngine.ALERT_SETTING_TYPE, alertSettingType},
                {AlertEngine.RAISED_ALERT_COUNT_KEY, raisedAlertCount},
                {AlertEngine.RAN_ALERT_START_TIME, ranAlertStartTime},
                {AlertEngine.RAN_ALERT_END_TIME, ranAlertEndTime},
                {AlertEngine.MAX_ALERT_REACHED_KEY, maxAlertReached},
                {AlertEngine.MAX_ATTEMPT_REACHED_KEY, maxAttemptReached},
                {AlertEngine.EMPTY_REPORT, emptyReport},
                {AlertEngine.SERVER_ERROR, errorInServerExecution}
            };
        }

    }
}
