/*
 * Builds per-policy and overall alert counts from the Alerts table through grouped NHibernate
 * queries. GetAlertsAggregatedRawData runs the query: one summed column per status name, plus, on
 * request, one per severity name. PolicyWiseByStatus turns each policy's row into a map keyed by
 * status code, with a total under -1. GetAlertPoliciesOverView runs that twice, for a date range
 * and for the same-length window before it, and UpdateDifference uses GetPercent to mark each
 * count with its change. GetAlertSummary folds the rows into overall status and severity
 * breakdowns instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertSummaryHelper
    {
        /// <summary>
        /// Each key is a property name that both Alerts (summed in the query) and AlertSummary
        /// (read back by reflection) must have. The value is the status code used as a result key;
        /// -1 is kept for totals.
        /// </summary>
        private static Dictionary<string, int> alertStatusNameValue = new Dictionary<string, int>() { { "openStatus", 0 }, { "investigatingStatus", 1 }, { "closeStatus", 2 } };

        /// <summary>
        /// Severity property names and their codes, used the same way as the status names above.
        /// Read only when includeSeverity or GetAlertSummary asks for them.
        /// </summary>
        private static Dictionary<string, int> severityByNameValue = new Dictionary<string, int>() { { "severeSeverity", 10 }, { "highSeverity", 20 }, { "mediumSeverity", 30 }, { "lowSeverity", 40 }, { "infoSeverity", 50 } };

        private static List<string> alertStatusByName = new List<string>() { "openStatus", "investigatingStatus", "closeStatus" };


        /// <summary>
        /// Sums every status column, grouped by policy, for the alerts matching conjuctCriteria,
        /// and maps each row onto an AlertSummary. Returns null after logging if anything throws.
        /// </summary>
        public static IList<AlertSummary> GetAlertsAggregatedRawData(Conjunction conjuctCriteria, bool includeSeverity = false, List<Order> arrangeAs = null)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();

                    criteria.Add(conjuctCriteria);

                    // The projection and ordering go on the copy, so criteria keeps only the
                    // filter conjunction.
                    ICriteria groupByCriteria = CriteriaTransformer.Clone(criteria);

                    ProjectionList projectionList = Projections.ProjectionList();
                    projectionList.Add(Projections.Property("alertPolicyId"), "alertPolicyId");
                    // Grouping by policy id gives one row per policy, as long as status is not
                    // grouped as well.
                    projectionList.Add(Projections.GroupProperty("alertPolicyId"), "alertPolicyId");
                    foreach (var statusFacet in alertStatusNameValue.Keys)
                    {
                        // Each alias equals the summed property's name, so AliasToBean can set the
                        // AlertSummary property of the same name.
                        projectionList.Add(Projections.Sum(statusFacet), statusFacet);
                    }

                    if (includeSeverity)
                    {
                        foreach (var severityFacet in severityByNameValue.Keys)
                        {
                            projectionList.Add(Projections.Sum(severityFacet), severityFacet);
                        }
                        // Grouping on status as well splits a policy into one row per status it
                        // has, so the same alertPolicyId can appear in several rows.
                        projectionList.Add(Projections.GroupProperty("status"), "status");
                    }
                    if (arrangeAs != null)
                    {
                        arrangeAs.ForEach(order =>
                        {
                            groupByCriteria.AddOrder(order);
                        });
                    }
                    groupByCriteria.SetProjection(projectionList);
                    // Every alias must match a settable AlertSummary property, or the transform
                    // fails and null is returned.
                    groupByCriteria.SetResultTransformer(Transformers.AliasToBean(typeof(AlertSummary)));
                    var rawResult = groupByCriteria.List<AlertSummary>();
                    Log.PreviewDetail($"QueryRawResult {rawResult?.ToJsonString(false)}");
                    return rawResult;

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached only after an exception, so callers get null rather than an empty list.
            return null;
        }

        /// <summary>
        /// Returns policy id → (status code → count), with -1 holding the sum of the statuses when
        /// includeTotalCount is set. Example: sums of 3 open, 1 investigating and 0 closed give
        /// {0:3, 1:1, 2:0, -1:4}; without totals, -1 holds 0.
        /// </summary>
        public static Dictionary<long, Dictionary<int, AlertStatProps>> PolicyWiseByStatus(Conjunction conjuctCriteria, Dictionary<long, AlertPolicy> alertPoliciesDict, bool includeTotalCount, List<Order> arrangeAs = null)
        {
            Dictionary<long, Dictionary<int, AlertStatProps>> onlyStatus = new Dictionary<long, Dictionary<int, AlertStatProps>>();
            try
            {
                // A throwaway AlertSummary instance supplies the property descriptors, so each
                // summed column can be read by its status name.
                PropertyDescriptorCollection statusProperty = TypeDescriptor.GetProperties(Activator.CreateInstance(typeof(AlertSummary)));

                // Converting raw result into OnlyStatus of desired output format
                var rawResult = GetAlertsAggregatedRawData(conjuctCriteria, false, arrangeAs);
                // If the query failed and returned null, this loop throws, the exception is
                // logged, and the dictionary built so far (empty) is returned.
                foreach (AlertSummary rd in rawResult)
                {
                    Dictionary<int, AlertStatProps> row = new Dictionary<int, AlertStatProps>();
                    AlertStatProps total = new AlertStatProps();

                    foreach (var eachStatus in alertStatusNameValue)
                    {
                        AlertStatProps statusProps = new AlertStatProps();
                        var alertStatusCount = statusProperty[eachStatus.Key].GetValue(rd);
                        // The unboxing cast to long succeeds only if the AlertSummary property is
                        // of type long.
                        statusProps.count = (long)Convert.ChangeType(alertStatusCount, statusProperty[eachStatus.Key].PropertyType);
                        if (statusProps.count > 0 && includeTotalCount)
                        {
                            total.count += statusProps.count;
                        }
                        row.Add(eachStatus.Value, statusProps);
                    }
                    // The -1 entry is always written, even when its count stays 0.
                    row[-1] = total;
                    // Add throws on a repeated policy id. Severity is not requested here, so
                    // status is not grouped and each policy gives one row.
                    onlyStatus.Add(rd.alertPolicyId, row);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.PreviewDetail($"QueryProcessedResult {onlyStatus.ToJsonString(false)}");
            return onlyStatus;
        }

        /// <summary>
        /// Counts each policy's alerts by status within the optional date range. It then compares
        /// them with the same-length window just before startDate, filling each entry's prevCount,
        /// percentage and isIncrement.
        /// </summary>
        public static Dictionary<long, Dictionary<int, AlertStatProps>> GetAlertPoliciesOverView(List<AlertPolicy> alertPolicies, Dictionary<string, DateTime> dateValue, bool includeTotalCount)
        {
            Dictionary<long, Dictionary<int, AlertStatProps>> result = new Dictionary<long, Dictionary<int, AlertStatProps>>();
            Dictionary<long, Dictionary<int, AlertStatProps>> prevStatsResult = new Dictionary<long, Dictionary<int, AlertStatProps>>();
            Dictionary<long, AlertPolicy> alertPoliciesDict = new Dictionary<long, AlertPolicy>();
            alertPolicies.ForEach(policy =>
            {
                alertPoliciesDict.Add(policy.id, policy);
            });
            Conjunction filterByPolicy = new Conjunction();
            AbstractCriterion whereClauseForPolicies = ReportHelper.GetRestriction("alertPolicyId", ComparisonOperator.In, alertPolicies.Select(policy => policy.id).Cast<object>().ToArray());
            filterByPolicy.Add(whereClauseForPolicies);

            // Both dates must be set; default(DateTime) means no range. A missing "startDate" or
            // "endDate" key makes the indexer throw KeyNotFoundException.
            if (dateValue["startDate"] != default(DateTime) && dateValue["endDate"] != default(DateTime))
            {
                filterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.GreaterThanOrEqualTo, dateValue["startDate"]));
                filterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.LesserThanOrEqualTo, dateValue["endDate"]));
            }
            result = PolicyWiseByStatus(filterByPolicy, alertPoliciesDict, true);

            if (dateValue["startDate"] != default(DateTime) && dateValue["endDate"] != default(DateTime))
            {
                Conjunction previousFilterByPolicy = new Conjunction();
                previousFilterByPolicy.Add(whereClauseForPolicies);
                // Whole days between the dates set the length of the previous window. Example: an
                // end 7 days after the start gives a window from 7 days before startDate up to
                // startDate. A range under one day gives 0, which is raised to 1.
                int numberOfDays = ((DateTime)dateValue["endDate"]).Subtract((DateTime)dateValue["startDate"]).Days;
                numberOfDays = numberOfDays == 0 ? 1 : numberOfDays;
                previousFilterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.GreaterThanOrEqualTo, dateValue["startDate"].AddDays(-numberOfDays)));
                previousFilterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.LesserThanOrEqualTo, dateValue["startDate"]));
                prevStatsResult = PolicyWiseByStatus(previousFilterByPolicy, alertPoliciesDict, true);
                Log.PreviewDetail("prevStatsResult : " + prevStatsResult.ToJsonString(false));
                // includeTotalCount is left at false, so no -1 policy entry is added. Each
                // policy's -1 total from PolicyWiseByStatus is compared like any other status.
                UpdateDifference(result, prevStatsResult);
            }
            else
            {
                // With no range, prevStats is empty, so every previous count is 0. Any positive
                // count then reads as a 100% increase, and 0 stays 0.
                UpdateDifference(result, prevStatsResult);
            }
            Log.PreviewDetail("PolicyWiseByStatus after updating difference : " + result.ToJsonString(false));
            return result;
        }

        /// <summary>
        /// Applies the policy, easy-filter and date restrictions, then returns GetAlertSummary's
        /// overall breakdown by status and by severity.
        /// </summary>
        public static Dictionary<string, object> GetAlertsOverview(List<AlertPolicy> alertPolicies, Dictionary<string, DateTime> dateValue, bool includeTotalCount, string easyFilters = "")
        {
            Dictionary<string, object> summary;
            Dictionary<long, AlertPolicy> alertPoliciesDict = new Dictionary<long, AlertPolicy>();
            alertPolicies.ForEach(policy =>
            {
                alertPoliciesDict.Add(policy.id, policy);
            });
            Conjunction filterByPolicy = new Conjunction();
            AbstractCriterion whereClauseForPolicies = ReportHelper.GetRestriction("alertPolicyId", ComparisonOperator.In, alertPolicies.Select(policy => policy.id).Cast<object>().ToArray());
            filterByPolicy.Add(whereClauseForPolicies);
            // The easy filters are applied to the same conjunction before the date bounds are
            // added.
            AlertPolicyHandler.UpdateEasyFilters(easyFilters, filterByPolicy, AlertPolicyHandler.OnlyPositiveAlertsReportId);
            if (dateValue["startDate"] != default(DateTime) && dateValue["endDate"] != default(DateTime))
            {
                filterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.GreaterThanOrEqualTo, dateValue["startDate"]));
                filterByPolicy.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.LesserThanOrEqualTo, dateValue["endDate"]));
            }
            // Totals are always requested here, whatever includeTotalCount holds.
            summary = GetAlertSummary(filterByPolicy, alertPoliciesDict, true);
            return summary;
        }

        /// <summary>
        /// Folds the per-policy-and-status rows into two maps. Status code → count keeps a
        /// per-severity breakdown in severityDict and a -1 total. Severity code → number of
        /// distinct policies with alerts of that severity.
        /// </summary>
        public static Dictionary<string, object> GetAlertSummary(Conjunction conjuctCriteria, Dictionary<long, AlertPolicy> alertPoliciesDict, bool includeTotalCount)
        {
            Dictionary<int, AlertStatProps> summaryByStatus = new Dictionary<int, AlertStatProps>();
            Dictionary<int, AlertStatProps> summaryBySeverity = new Dictionary<int, AlertStatProps>();
            // To check involved polices are distinct within each severity
            List<Tuple<int, long>> involvedPolicies = new List<Tuple<int, long>>();
            try
            {
                AlertStatProps total = new AlertStatProps();

                // Converting raw result into OnlyStatus of desired output format
                PropertyDescriptorCollection statusProperty = TypeDescriptor.GetProperties(Activator.CreateInstance(typeof(AlertSummary)));
                var rawResult = GetAlertsAggregatedRawData(conjuctCriteria, true);
                foreach (AlertSummary rd in rawResult)
                {
                    foreach (var eachStatus in alertStatusNameValue)
                    {
                        var alertStatusCount = statusProperty[eachStatus.Key].GetValue(rd);
                        var statusCount = (long)Convert.ChangeType(alertStatusCount, statusProperty[eachStatus.Key].PropertyType);
                        // Zero counts are skipped, so a status with no alerts gets no entry.
                        if (statusCount > 0)
                        {
                            AlertStatProps currentStatus = summaryByStatus.ContainsKey(eachStatus.Value) ? summaryByStatus[eachStatus.Value] : new AlertStatProps();
                            currentStatus.count += statusCount;
                            if (includeTotalCount)
                            {
                                // The running total is read back from the stored -1 entry, so it
                                // accumulates across rows rather than restarting.
                                total = summaryByStatus.ContainsKey(-1) ? summaryByStatus[-1] : new AlertStatProps();
                                total.count += statusCount;
                            }
                            // For each status with a positive count, the row's full severity sums
                            // are added both to that status's breakdown and to the total's.
                            foreach (var eachSeverity in severityByNameValue)
                            {
                                AlertStatProps currentSeverity = currentStatus.severityDict.ContainsKey(eachSeverity.Value) ? currentStatus.severityDict[eachSeverity.Value] : new AlertStatProps();
                                var alertSeverityCount = statusProperty[eachSeverity.Key].GetValue(rd);
                                var severityCount = (long)Convert.ChangeType(alertSeverityCount, statusProperty[eachSeverity.Key].PropertyType);
                                currentSeverity.count += severityCount;
                                currentStatus.severityDict[eachSeverity.Value] = currentSeverity;
                                if (includeTotalCount && total != null)
                                {
                                    AlertStatProps totalSeverity = total.severityDict.ContainsKey(eachSeverity.Value) ? total.severityDict[eachSeverity.Value] : new AlertStatProps();
                                    totalSeverity.count += severityCount;
                                    total.severityDict[eachSeverity.Value] = totalSeverity;
                                }
                                // Tuple compares by value, so each (severity, policy) pair is
                                // counted once. Example: policy 7 with high-severity alerts in two
                                // status rows raises the count for code 20 only once.
                                if (severityCount > 0 && !involvedPolicies.Contains(Tuple.Create(eachSeverity.Value, rd.alertPolicyId)))
                                {
                                    AlertStatProps involvedPoliciesSeverity = summaryBySeverity.ContainsKey(eachSeverity.Value) ? summaryBySeverity[eachSeverity.Value] : new AlertStatProps();
                                    involvedPoliciesSeverity.count += 1;
                                    summaryBySeverity[eachSeverity.Value] = involvedPoliciesSeverity;
                                    involvedPolicies.Add(Tuple.Create(eachSeverity.Value, rd.alertPolicyId));
                                }
                            }
                            summaryByStatus[eachStatus.Value] = currentStatus;
                        }
                    }
                    // Stored after every row. With includeTotalCount off, this is the initial
                    // total with count 0. With no rows, no -1 key exists.
                    summaryByStatus[-1] = total;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Dictionary<string, object> summary = new Dictionary<string, object>();
            summary.Add("AlertSummaryByStatus", summaryByStatus);
            summary.Add("InvolvedAlertPoliciesBySeverityWise", summaryBySeverity);
            return summary;
        }

        /// <summary>
        /// Compares each policy's status counts with the same policy and status in prevStats, then
        /// writes prevCount, percentage (absolute) and isIncrement onto the current entries in
        /// place. With includeTotalCount it also replaces each policy's -1 entry with that policy's
        /// sums, and adds cross-policy totals under policy key -1 in both maps.
        /// </summary>
        public static void UpdateDifference(Dictionary<long, Dictionary<int, AlertStatProps>> currentStats, Dictionary<long, Dictionary<int, AlertStatProps>> prevStats, bool includeTotalCount = false)
        {

            Dictionary<int, AlertStatProps> currentTotal = new Dictionary<int, AlertStatProps>() { { -1, new AlertStatProps() } };
            Dictionary<int, AlertStatProps> prevTotal = new Dictionary<int, AlertStatProps>() { { -1, new AlertStatProps() } };

            foreach (KeyValuePair<long, Dictionary<int, AlertStatProps>> alertPolicyStats in currentStats)
            {
                long alertPolicyId = alertPolicyStats.Key;
                Dictionary<int, AlertStatProps> alertStats = alertPolicyStats.Value;
                Dictionary<int, AlertStatProps> prevAlertStats = null;
                // A policy absent from prevStats leaves prevAlertStats null, so its previous
                // counts are 0.
                prevStats.TryGetValue(alertPolicyId, out prevAlertStats);
                long currentSum = 0;
                long prevSum = 0;
                foreach (KeyValuePair<int, AlertStatProps> status in alertStats)
                {
                    long prevCount = 0;
                    if (prevAlertStats != null && prevAlertStats.ContainsKey(status.Key))
                    {
                        prevCount = prevAlertStats[status.Key].count;
                    }

                    var stat = status.Value;
                    // Example: prev 4 and current 6 give 50, stored as percentage 50 with
                    // isIncrement true. Equal counts give 0 and isIncrement false.
                    var percent = GetPercent(prevCount, stat.count);
                    stat.prevCount = prevCount;
                    stat.isIncrement = percent > 0;
                    stat.percentage = Math.Abs(percent);
                    if (includeTotalCount)
                    {
                        currentSum += stat.count;
                        prevSum += prevCount;
                        // Creates a status entry the first time the status is seen, so the +=
                        // below has an object to add to.
                        currentTotal[status.Key] = currentTotal.ContainsKey(status.Key) ? currentTotal[status.Key] : new AlertStatProps();
                        prevTotal[status.Key] = prevTotal.ContainsKey(status.Key) ? prevTotal[status.Key] : new AlertStatProps();
                        currentTotal[status.Key].count += stat.count;
                        prevTotal[status.Key].count += prevCount;
                        currentTotal[-1].count += stat.count;
                        prevTotal[-1].count += prevCount;
                    }
                }
                if (includeTotalCount)
                {
                    var totalPercent = GetPercent(prevSum, currentSum);
                    currentStats[alertPolicyId][-1] = new AlertStatProps(currentSum, prevSum, Math.Abs(totalPercent), totalPercent > 0);
                }
            }

            // The overall rows are finished here, after every policy is summed, and prevStats is
            // modified too.
            if (includeTotalCount)
            {
                foreach (KeyValuePair<int, AlertStatProps> status in currentTotal)
                {
                    var totalPercent = GetPercent(prevTotal[status.Key].count, status.Value.count);
                    status.Value.prevCount = prevTotal[status.Key].count;
                    status.Value.isIncrement = totalPercent > 0;
                    status.Value.percentage = Math.Abs(totalPercent);
                }
                currentStats[-1] = currentTotal;
                prevStats[-1] = prevTotal;
            }

        }


        /// <summary>
        /// Signed change in percent from value1 (previous) to value2 (current). Examples: 4→6 gives
        /// 50, 6→3 gives -50, 0→5 gives 100, 5→0 gives -100.
        /// </summary>
        public static long GetPercent(long value1, long value2)
        {
            Log.PreviewDetail($"Values - {value1} - {value2}");
            if (value1 == 0 && value2 == 0)
            {
                return 0;
            }
            else if (value1 == 0 || value2 == 0)
            {
                // When only one side is zero, the relative change is undefined, so ±100 is
                // reported in the direction of the change.
                return 100 * (value2 > value1 ? 1 : -1);
            }
            else
            {
                // Decimal.ToInt64 truncates toward zero. Example: 3→4 gives 1/3 × 100 = 33.33,
                // returned as 33.
                var result = (Convert.ToDecimal(Math.Abs((value1 - value2))) / value1) * (value1 > value2 ? -100 : 100);
                return Decimal.ToInt64(result);
            }
        }
    }
}
