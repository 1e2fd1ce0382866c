/*
 * Builds the tabular view of a raised alert and handles the alert notification mail.
 * GetAsSameViewAlertData turns an alert and its sub-alerts into column definitions, display rows,
 * raw rows and optional per-row report filters. It uses a Threshold or Compare column builder and
 * a matching row builder, which share fixed numeric column keys and read them back by position.
 * SendAlertMail and the sample-alert methods run their gating checks, build template data and
 * export it under a task context and a delegated user. Per-policy daily counts of raised alerts
 * and sent mails live in two cache entries updated under one lock, and raised counts are also
 * written to the database. The remaining static helpers format durations, counts, percentages and
 * dates, and build links into the product.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.AlertExtension;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using static Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution.PolicyExecutionCommonUtil;
using ReportHelper = Zalmevan.ProductCore.Essentials.Reporting.ReportHelper;
using ReportsResult = Zalmevan.ProductCore.Essentials.Reporting.ReportsResult;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Every member is static, and the only state is the two cache keys and the lock declared
    /// further down, so the class serves as a utility holder.
    /// </summary>
    public class AlertHandler
    {
        /// <summary>
        /// Adds the six fixed Threshold columns under keys 3, 5, 1, 2, 4 and 6, in that insertion
        /// order, and returns the same dictionary. GetThresholdAsSameData reads the keys back as a
        /// list and indexes it by position: position 0 is key 3 (count), 2 is key 1 (first seen)
        /// and 3 is key 2 (last seen). Reordering these Add calls therefore changes which value
        /// lands in which column. Dictionary.Add throws if the supplied dictionary already holds
        /// any of these keys.
        /// </summary>
        public static Dictionary<int, Dictionary<string, object>> GetThresholdAlertAsSameViewColumns(int reportId,
            Dictionary<int, Dictionary<string,
                object>> columns = null)
        {
            // A null argument yields a fresh dictionary. Otherwise the caller's dictionary, which
            // may already hold group-by columns, is extended in place.
            columns = columns == null ? new Dictionary<int, Dictionary<string, object>>() : columns;
            // The report's display name for its persisted records feeds the count header and the
            // two tooltip titles. An empty name gives a header that starts with a space.
            var persistentModelDisplayName =
                ReportConfigCache.Get(reportId).displayPersistentModelName;
            columns.Add(3,
                new Dictionary<string, object>()
                {
                    { "attributeId", 3 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", $"{persistentModelDisplayName} Count" },
                    { "showLink", true }
                });
            columns.Add(5,
                new Dictionary<string, object>()
                {
                    { "attributeId", 5 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", "Event Window" },
                    { "showTooltip", true }
                });
            // Keys 1 and 2 carry tooltip titles saying that the first and last event times are
            // approximate.
            columns.Add(1,
                new Dictionary<string, object>()
                {
                    { "attributeId", 1 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", "First event seen on" },
                    { "title", $"This is approximate time of the first {persistentModelDisplayName} matched for this alert." }
                });
            columns.Add(2,
                new Dictionary<string, object>()
                {
                    { "attributeId", 2 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", "Last event seen on" },
                    { "title", $"This is approximate time of the last {persistentModelDisplayName} matched for this alert." }
                });
            // Key 4 shows the condition text that GetThresholdAsSameData assembles, such as "More
            // than 10 events in 5 minutes".
            columns.Add(4,
                new Dictionary<string, object>()
                {
                    { "attributeId", 4 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", "Configured Threshold" }
                });
            // Key 6 receives the duration text from GetDurationStr but is flagged hidden, so the
            // value travels with the row without being displayed.
            columns.Add(6,
                new Dictionary<string, object>()
                {
                    { "attributeId", 6 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", "Threshold" },
                    { "hidden", true }
                });
            return columns;
        }

        /// <summary>
        /// Adds the Compare columns: keys 7 and 8 for the two counts and key 9 for the change. When
        /// onlySelectedColumns is false it also adds 10–13 for the current and previous period
        /// bounds. GetAsSameViewAlertData uses the default true, so only 7–9 become visible.
        /// GetCompareToAsSameData passes null and false to get all seven keys in order for
        /// positional indexing.
        /// </summary>
        public static Dictionary<int, Dictionary<string, object>> GetCompareToAlertAsSameViewColumns(
            Alerts alert,
            SubAlerts subAlerts = null,
            Dictionary<int,Dictionary<string,
            object>> columns = null, bool onlySelectedColumns = true)
        {
            var persistentModelDisplayName =
                ReportConfigCache.Get(alert.reportId).displayPersistentModelName;
            // An empty display name is replaced by "Count" before it goes to
            // ComparePolicy.HeaderDynamic. GetCompareToAsSameData does not make this substitution.
            persistentModelDisplayName = persistentModelDisplayName == "" ? "Count" : persistentModelDisplayName;
            var unit = "";
            // For any unit other than Events, the unit's enum name prefixes the change header. For
            // Events the unit part stays empty, so the header starts with a space, for example "
            // Increased".
            if (alert.alertSettings.alertCompareToUnit != AlertCompareToUnits.Events
            )
            {
                unit = alert.alertSettings.alertCompareToUnit.ToString()!;
            }

            columns = columns == null ? new Dictionary<int, Dictionary<string, object>>() : columns;

            var percentCaption = "";
            // Any operator other than IncreasedFrom and DecreasedFrom falls through to the
            // combined "Increased/Decreased" caption.
            if (alert.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom)
            {
                percentCaption = "Increased";
            }
            else if (alert.alertSettings.comparedToOperator == AlertCompareToComparisonOperator.DecreasedFrom)
            {
                percentCaption = "Decreased";
            }
            else
            {
                percentCaption = "Increased/Decreased";
            }

            // Keys 7 and 8 get their headers from ComparePolicy.HeaderDynamic, with true for key 7
            // and false for key 8. GetCompareToAsSameData puts the current count under 7 and the
            // previous count under 8.
            columns.Add(7,
                new Dictionary<string, object>()
                {
                    { "attributeId", 7 },
                    { "width", 150 },
                    { "isDynamic", false },
                    {
                        "attributeDisplayName",
                        ComparePolicy.HeaderDynamic(alert, subAlerts, persistentModelDisplayName, true)
                    },
                    { "showLink", true }
                });
            columns.Add(8,
                new Dictionary<string, object>()
                {
                    { "attributeId", 8 },
                    { "width", 150 },
                    { "isDynamic", false },
                    {
                        "attributeDisplayName",
                        ComparePolicy.HeaderDynamic(alert, subAlerts, persistentModelDisplayName, false)
                    },
                    { "showLink", true }
                });
            columns.Add(9,
                new Dictionary<string, object>()
                {
                    { "attributeId", 9 },
                    { "width", 150 },
                    { "isDynamic", false },
                    { "attributeDisplayName", $"{unit} {percentCaption}" }
                });
            // The period-bound headers are added only on request. Rows from GetCompareToAsSameData
            // always fill keys 10–13, so with the default only the values exist for those keys,
            // not the column definitions.
            if (!onlySelectedColumns)
            {
                columns.Add(10,
                    new Dictionary<string, object>()
                    {
                        { "attributeId", 10 }, { "width", 150 }, { "isDynamic", false },
                        { "attributeDisplayName", "Event Start Time" }
                    });
                columns.Add(11,
                    new Dictionary<string, object>()
                    {
                        { "attributeId", 11 }, { "width", 150 }, { "isDynamic", false },
                        { "attributeDisplayName", "Event End Time" }
                    });
                columns.Add(12,
                    new Dictionary<string, object>()
                    {
                        { "attributeId", 12 }, { "width", 150 }, { "isDynamic", false },
                        { "attributeDisplayName", "Previous Start Time" }
                    });
                columns.Add(13,
                    new Dictionary<string, object>()
                    {
                        { "attributeId", 13 }, { "width", 150 }, { "isDynamic", false },
                        { "attributeDisplayName", "Previous End Time" }
                    });
            }

            return columns;
        }

        /// <summary>
        /// Builds the view for Notification alerts by turning each sub-alert's JSON
        /// dynamicAttributes into a NotificationInfo and letting NotificationPolicy render the
        /// table. Only the first group-by attribute is looked up, so groupByAttributes must be
        /// non-null and non-empty. Each JSON object must carry "reportRules" and "value". The
        /// presence of "oldValue" marks an Onchange notification; its absence marks an Ondue one
        /// with an empty old value.
        /// </summary>
        public static Dictionary<string, object> GetNotificationViewAlertData(Alerts alert, List<SubAlerts> subAlerts)
        {
            Log.Preview($"Generated Notification AlertId: {alert.alertId} and subAlert count : {subAlerts.Count}");
            var attribute = AttributesCache.GetAttributeInfo(alert.reportId, alert.alertSettings.groupByAttributes[0]);
            List<Zalmevan.ProductCore.Essentials.PropertyNotifications.NotificationInfo> notifications = new();
            subAlerts.ForEach((subAlert) =>
            {
                var dynamicAttributes = subAlert.dynamicAttributes.DeserializeFromJson<Dictionary<string, dynamic>>();
                notifications.Add(new Zalmevan.ProductCore.Essentials.PropertyNotifications.NotificationInfo()
                {
                    reportId = alert.reportId,
                    objectRuleStr = dynamicAttributes["reportRules"],
                    newValue = dynamicAttributes["value"],
                    notificationTypeString = dynamicAttributes.ContainsKey("oldValue")
                        ? Zalmevan.ProductCore.Essentials.PropertyNotifications.NotificationType.Onchange.ToString()
                        : Zalmevan.ProductCore.Essentials.PropertyNotifications.NotificationType.Ondue.ToString(),
                    oldValue = dynamicAttributes.ContainsKey("oldValue") ? dynamicAttributes["oldValue"] : "",
                });
            });
            return NotificationPolicy.GetTableContentForNotifications(alert.reportId, attribute, notifications);
        }

        /// <summary>
        /// Loads the alert and its sub-alerts by id and delegates to the overload below with
        /// includeFiltersInfo left false.
        /// </summary>
        public static Dictionary<string, object> GetAsSameViewAlertData(long alertId)
        {
            var alert = AlertPolicyHandler.GetAlert(alertId);
            var subAlerts = AlertPolicyHandler.GetSubAlerts(alertId, alert.alertPolicyId);
            var alertPolicy = TableCache.Get<AlertPolicy>(alert.alertPolicyId.ToString());
            return GetAsSameViewAlertData(alert, subAlerts);
        }

        /// <summary>
        /// Produces the dictionary the alert view consumes. "pagedList" holds display rows
        /// (CompactItems) and raw rows (RawCompactItems), and "selectedColumnList" holds the column
        /// definitions. When includeFiltersInfo is set, "filtersInfo" maps a row label to the
        /// report rules that select that row's records. Group-by columns are built first, then the
        /// type columns. Each sub-alert then yields one display row, one raw row and possibly one
        /// filter entry.
        /// </summary>
        public static Dictionary<string, object> GetAsSameViewAlertData(Alerts alert, List<SubAlerts> subAlerts,
            bool includeFiltersInfo = false)
        {
            // Notification alerts leave through their own renderer before any columns are built,
            // and includeFiltersInfo is ignored for them.
            if (alert.alertSettings.type == AlertSettingsType.Notification) return GetNotificationViewAlertData(alert, subAlerts);
            Dictionary<string, List<ReportRule>> filtersInfo = new Dictionary<string, List<ReportRule>>();
            var paginatedRows = new List<Dictionary<int, dynamic>>();
            var rawRows = new List<Dictionary<int, dynamic>>();
            var columns = new Dictionary<int, Dictionary<string, object>>();
            // Group-by columns are inserted first, in groupByAttributes order. The row loop below
            // relies on that order to pair them by position with each sub-alert's stored values.
            if (alert.alertSettings.groupByAttributes != null)
            {
                foreach (var groupByAttribute in alert.alertSettings.groupByAttributes)
                {
                    var reportConfig = ReportConfigCache.Get(alert.reportId);
                    var attribute =
                        AttributesCache.GetAttributeInfo(reportConfig.reportId, groupByAttribute);
                    // && binds tighter than ||, so this is true for every Compare alert and for
                    // Threshold alerts measured in days. Group values of hourly or minute
                    // thresholds are flagged as not local time.
                    var isLocalTime = alert.alertSettings.type == AlertSettingsType.Compare ||
                                      alert.alertSettings.type == AlertSettingsType.Threshold &&
                                      alert.alertSettings.durationUnit == AlertDurationUnit.Day;
                    columns.Add(attribute.attributeId,
                        new Dictionary<string, object>()
                        {
                            { "attributeId", attribute.attributeId },
                            { "width", 150 },
                            { "isDynamic", true },
                            { "attributeDisplayName", attribute.attributeDisplayName },
                            { "isLocalTime", isLocalTime }
                        });
                }
            }

            // Every type other than Threshold takes the Compare branch, since Notification has
            // already returned.
            if (alert.alertSettings.type == AlertSettingsType.Threshold)
            {
                GetThresholdAlertAsSameViewColumns(alert.reportId, columns);
            }
            else
            {
                // Compare headers are derived from the first sub-alert only, so a Compare alert
                // needs at least one sub-alert here. The default onlySelectedColumns keeps the
                // visible columns to keys 7–9.
                GetCompareToAlertAsSameViewColumns(alert, subAlerts[0], columns);
            }


            // Each iteration builds three parallel structures for one sub-alert: the display row,
            // the raw row, and the list of report rules that select its records.
            for (var i = 0; i < subAlerts.Count; i++)
            {
                string filterName = "";
                var currentFilters = new List<ReportRule>();

                Dictionary<int, dynamic> row = new Dictionary<int, dynamic>();
                var groupColValues = new Dictionary<int, dynamic>();
                Dictionary<int, dynamic> rawRow = new Dictionary<int, dynamic>();
                var reportConfig = ReportConfigCache.Get(alert.reportId);
                if (alert.alertSettings.groupByAttributes != null)
                {
                    // dynamicAttributes holds the sub-alert's group values as a JSON object, and
                    // its properties are read by position, not by name.
                    var groupValues =
                        JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(subAlerts[i].dynamicAttributes);

                    // Value j is paired with the j-th column key. That key is the j-th group-by
                    // attribute because those columns were added first and in the same order as
                    // the stored values.
                    for (var j = 0; j < groupValues.Count; j++)
                    {
                        var attribute = AttributesCache.GetAttributeObj(columns.ElementAt(j).Key);
                        // GetFormatValue converts the JSON value back to the attribute's property
                        // type, and the transformer then produces the text shown in the row. Both
                        // values are kept because the filters need the underlying value.
                        var value = GetFormatValue(reportConfig.reportId, attribute.attributeName,
                            groupValues.ElementAt(j).Value);
                        var formattedValue =
                            Zalmevan.ProductCore.Essentials.ValueTransformer.ValueTransformer.Transform(
                                alert.reportId, attribute.attributeId, value);
                        groupColValues.Add(attribute.attributeId, formattedValue);
                        // For bit-array attributes, the raw row stores an Int64 string built from
                        // the BitArrayX's inner bit array. The raw row and the filter therefore
                        // carry a number rather than the transformed text.
                        if (attribute.inputType.IsNotNullOrEmpty() &&
                            attribute.inputType.Equals("bit-mask-bitarray", StringComparison.OrdinalIgnoreCase))
                        {
                            // The inner bit array is read through reflection on the BitArrayX
                            // property named "bitArray", so value is expected to be a BitArrayX
                            // instance here.
                            var bitarray = (BitArray)typeof(BitArrayX).GetProperty("bitArray").GetValue(value);
                            if (bitarray == null)
                            {
                                rawRow.Add(attribute.attributeId, null);
                            }
                            else
                            {
                                rawRow.Add(attribute.attributeId,
                                    BitArrayUtil.BitStringToInt64String(bitarray.ToBitString()));
                            }
                        }
                        else
                        {
                            // A raw entry is written only when transformation changed the value:
                            // the types differ, the formatted value is null, or the two are
                            // unequal. When the transformer returns an equal value of the same
                            // type, rawRow gets no entry for this attribute, and the formatted
                            // value doubles as the raw one.
                            if (!(formattedValue?.GetType() == value?.GetType() && formattedValue != null &&
                                  formattedValue.Equals(value)))
                            {
                                // Bit-mask-long values are stored as their string form, so the raw
                                // row holds the number's text rather than a numeric object.
                                if (attribute.inputType.IsNotNullOrEmpty() &&
                                    attribute.inputType.Equals("bit-mask-long", StringComparison.OrdinalIgnoreCase))
                                {
                                    rawRow.Add(attribute.attributeId, value?.ToString());
                                }
                                else
                                {
                                    rawRow.Add(attribute.attributeId, value);
                                }
                            }
                        }

                        // Every group value is appended with a trailing hyphen. Group values "A"
                        // and "B" on a report named "Logons" end up as "A-B-Logons-<start>-<end>"
                        // once the report name and period are added.
                        filterName += formattedValue + "-";
                        // Filters prefer the raw value when one was recorded, so the rules match
                        // stored data rather than display text.
                        var attributeValue =
                            rawRow.ContainsKey(attribute.attributeId) ? rawRow[attribute.attributeId] : formattedValue;
                        // A null attributeValue is passed on as a null string. This happens when
                        // GetFormatValue failed or the transformer returned null.
                        var condition = ReportRule.GetEqualConditionByDataType(attribute, attributeValue?.ToString());
                        // The generic method held in ReportRule.CreateMethodInfo is closed over
                        // the entity type, which is known only at run time from
                        // reportConfig.classType. It is then invoked statically with the attribute
                        // name, the condition and the value.
                        var createMethodInfo =
                            ReportRule.CreateMethodInfo.MakeGenericMethod(new Type[] { reportConfig.classType });
                        object[] parametersArray =
                            new object[] { attribute.attributeName, condition, attributeValue };
                        currentFilters.Add((ReportRule)createMethodInfo.Invoke(null, parametersArray));
                    }
                }

                reportConfig = ReportConfigCache.Get(alert.reportId);
                string valueName = reportConfig.reportName;
                // Report names longer than 51 characters are cut to their first 50 and suffixed
                // with a hyphen and the report id. For example, a 60-character name on report 12
                // becomes those 50 characters plus "-12".
                valueName = valueName.Length > 51 ? $"{valueName.Substring(0, 50)}-{alert.reportId}" : valueName;
                filterName += valueName;

                // The row builders also fill rawRow, and the keys read back here depend on that.
                // Threshold puts ISO 8601 UTC first and last event times under keys 1 and 2;
                // Compare puts the current period's start and end under keys 10 and 11.
                if (alert.alertSettings.type == AlertSettingsType.Threshold)
                {
                    row = GetThresholdAsSameData(alert, subAlerts[i], groupColValues, rawRow);
                    // RoundtripKind keeps the UTC kind from the "o" string, so ToLocalTime
                    // converts to the server's zone before the compact timestamp is added to the
                    // label.
                    var rawEventSTime =
                        DateTime.Parse(rawRow[1].ToString(), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
                    rawEventSTime = rawEventSTime.ToLocalTime();
                    // The "HH" specifier gives a 24-hour clock, so morning and evening times
                    // produce different text.
                    var eventStartDateTime = rawEventSTime.ToString("ddMMyyyyTHHmmssff");
                    var rawEventETime =
                        DateTime.Parse(rawRow[2].ToString(), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
                    rawEventETime = rawEventETime.ToLocalTime();
                    var eventEndDateTime = rawEventETime.ToString("ddMMyyyyTHHmmssff");
                    // The label suffix takes the shape "-ddMMyyyyTHHmmssff-ddMMyyyyTHHmmssff":
                    // two-digit day and month, four-digit year, a literal T, then hours, minutes,
                    // seconds and hundredths.
                    filterName += "-" + eventStartDateTime + "-" + eventEndDateTime;
                }
                else
                {
                    // The Compare branch builds the same timestamp suffix from the current
                    // period's bounds instead of the first and last event times.
                    row = GetCompareToAsSameData(alert, subAlerts[i], groupColValues, rawRow);
                    var startDateTime =
                        DateTime.Parse(rawRow[10].ToString(), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
                    startDateTime = startDateTime.ToLocalTime();
                    var rStartDateTime = startDateTime.ToString("ddMMyyyyTHHmmssff");
                    var endDateTime = DateTime.Parse(rawRow[11].ToString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                    endDateTime = endDateTime.ToLocalTime();
                    var rEndDateTime = endDateTime.ToString("ddMMyyyyTHHmmssff");
                    filterName += "-" + rStartDateTime + "-" + rEndDateTime;
                }
                // Every row's rule list also gets the alert's period rules from
                // PrepareAlertFiltersIFRules, after the group-value equality rules.
                List<ReportRule> filtersIF = PrepareAlertFiltersIFRules(alert, reportConfig);
                currentFilters.AddRange(filtersIF);

                // Sub-alerts with a zero count contribute a row but no filter entry, so there is
                // no drill-down for them.
                if (subAlerts[i].count != 0)
                {
                    // Without grouping, a single Compare sub-alert is labelled by report name and
                    // compared period rather than by the composite filterName. Threshold alerts
                    // without grouping never get a filter entry.
                    if (alert.alertSettings.groupByAttributes == null && subAlerts.Count == 1 &&
                        alert.alertSettings.type == AlertSettingsType.Compare)
                    {
                        // rawRow[11] is the round-trip string of the current period's end written
                        // by GetCompareToAsSameData. The day before it names the Yesterday and
                        // LastMonth periods.
                        DateTime date = DateTime.Parse(rawRow[11].ToString());
                        date = date.AddDays(-1);
                        var fName = valueName;
                        if (alert.alertSettings.alertCompareTo == AlertCompareTo.Yesterday)
                        {
                            fName += " on " + GetDateFormatted(date);
                        }
                        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.LastMonth)
                        {
                            // LastMonth labels use the current culture's abbreviated month name
                            // followed by the year.
                            fName += $" on {CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(date.Month)} {date.Year}";
                        }
                        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.LastWeek)
                        {
                            // LastWeek shows the sub-alert's own start and end, and
                            // SameDayInPreviousWeek shows only its start. Any other compare target
                            // leaves fName as the bare report name.
                            fName += " for " + GetDateFormatted(subAlerts[i].startDateTime) + " to " +
                                     GetDateFormatted(subAlerts[i].endDateTime);
                        }
                        else if (alert.alertSettings.alertCompareTo == AlertCompareTo.SameDayInPreviousWeek)
                        {
                            fName += " on " + GetDateFormatted(subAlerts[i].startDateTime);
                        }

                        // Dictionary.Add throws on a repeated label, but this branch runs at most
                        // once per call because it requires exactly one sub-alert.
                        filtersInfo.Add(fName, currentFilters);
                    }
                    else if (alert.alertSettings.groupByAttributes != null)
                    {
                        // Group labels combine the group values, report name and period
                        // timestamps. Two sub-alerts reach the same key only if all of these
                        // match, and Add throws in that case.
                        filtersInfo.Add(filterName, currentFilters);
                        filterName = "";
                        currentFilters = new List<ReportRule>();
                    }
                }

                paginatedRows.Add(row);
                rawRows.Add(rawRow);
            }

            // Callers receive null rather than an empty map when no row produced a filter entry.
            if (filtersInfo.Count == 0)
            {
                filtersInfo = null;
            }

            // columns.Values follows insertion order, so the column list shows group-by columns
            // first, then the type columns.
            Dictionary<string, object> result = new Dictionary<string, object>()
            {
                {
                    "pagedList", new Dictionary<string, object>()
                    {
                        { "CompactItems", paginatedRows },
                        { "RawCompactItems", rawRows }
                    }
                },
                { "selectedColumnList", columns.Values.ToList() }
            };
            if (includeFiltersInfo)
            {
                result.Add("filtersInfo", filtersInfo);
            }

            return result;
        }

        /// <summary>
        /// Fills a Threshold display row and raw row for one sub-alert and returns the display row.
        /// This is the same dictionary passed as row, so group values the caller added stay in it.
        /// Keys come by position from a fresh Threshold column set: 3 count, 5 event window, 1
        /// first seen, 2 last seen, 4 configured condition, 6 duration text.
        /// </summary>
        public static Dictionary<int, dynamic> GetThresholdAsSameData(Alerts alert, SubAlerts subAlert,
            Dictionary<int, dynamic> row, Dictionary<int, dynamic> rawData)
        {
            // Any comparison other than GreaterThan is described as "Less than".
            var thresholdSign = alert.alertSettings.comparison == AlertSettingsComparisonOperator.GreaterThan
                ? "More than"
                : "Less than";
            // Example: GreaterThan, count 10, duration 5, unit Minutes and no configured display
            // names give "More than 10 events in 5 minutes".
            thresholdSign =
                $"{thresholdSign} {alert.alertSettings.count} {GetPersistentModelDisplayName(alert.reportId, alert.alertSettings.count)} in {alert.alertSettings.duration} ";
            var unit = alert.alertSettings.durationUnit.ToString()
                .ToLower();
            // Appends "s" unless the lowercased unit name already ends in one, so Day becomes
            // "days" and Minutes stays "minutes". The unit is pluralized even for a duration of 1.
            thresholdSign += unit[unit.Length - 1] != 's' ? unit + "s" : unit;
            var paginatedColumns = GetThresholdAlertAsSameViewColumns(alert.reportId).Keys.ToList();
            row.Add(paginatedColumns[0],
                $"{subAlert.count} {GetPersistentModelDisplayName(alert.reportId, subAlert.count)}");
            // The event window is the measured gap between the first and last event, in the unit
            // GetDateDiffStr picks, not the configured duration.
            row.Add(paginatedColumns[1],
                $"{GetDateDiffStr(subAlert.eventStartDateTime, subAlert.eventEndDateTime, alert.alertSettings.durationUnit) ?? ""}");
            // Day-based event times are shown as stored, while shorter units are converted to
            // local time for display. The raw branch below mirrors this split.
            if (alert.alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                row.Add(paginatedColumns[2], subAlert.eventStartDateTime);
                row.Add(paginatedColumns[3], subAlert.eventEndDateTime);
            }
            else
            {
                row.Add(paginatedColumns[2],
                    ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.eventStartDateTime));
                row.Add(paginatedColumns[3],
                    ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.eventEndDateTime));
            }

            row.Add(paginatedColumns[4], thresholdSign);
            row.Add(paginatedColumns[5], GetDurationStr(alert.alertSettings));

            rawData.Add(paginatedColumns[0], subAlert.count);
            if (alert.alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                // Day-based times go through ToUniversalTime, which treats an Unspecified kind as
                // local. Shorter units are only relabelled as UTC, so their stored value is taken
                // to be UTC already. Both are written in round-trip "o" format, which
                // GetAsSameViewAlertData parses back.
                rawData.Add(paginatedColumns[2], subAlert.eventStartDateTime.ToUniversalTime().ToString("o"));
                rawData.Add(paginatedColumns[3], subAlert.eventEndDateTime.ToUniversalTime().ToString("o"));
            }
            else
            {
                rawData.Add(paginatedColumns[2],
                    DateTime.SpecifyKind(subAlert.eventStartDateTime, DateTimeKind.Utc).ToString("o"));
                rawData.Add(paginatedColumns[3],
                    DateTime.SpecifyKind(subAlert.eventEndDateTime, DateTimeKind.Utc).ToString("o"));
            }

            return row;
        }

        /// <summary>
        /// Fills a Compare row: key 7 current count, 8 previous count, 9 change text, and 10–13 the
        /// current and previous period bounds in local time. The raw row holds the counts, the four
        /// bounds as UTC round-trip strings, and under key 9 the absolute difference; previous 40
        /// and current 50 give 10.
        /// </summary>
        public static Dictionary<int, dynamic> GetCompareToAsSameData(Alerts alert, SubAlerts subAlert,
            Dictionary<int, dynamic> row, Dictionary<int, dynamic> rawData)
        {
            var filterName = alert.alertSettings.comparedToOperator ==
                             AlertCompareToComparisonOperator.IncreasedFrom
                ? "Up"
                : "Down";
            var persistentModelDisplayName =
                ReportConfigCache.Get(alert.reportId).displayPersistentModelName;
            string unit = "";
            // Events units put the count change first: previous 3, current 4 and name "logins"
            // give "+1 logins (+33%)". Other units put the percentage first: "+33% (+1 logins)".
            if (alert.alertSettings.alertCompareToUnit == AlertCompareToUnits.Events)
            {
                unit = GetCountWithPercent(subAlert.previousCount, subAlert.count, true, persistentModelDisplayName);
            }
            else
            {
                var percentValue =
                    GetCountWithPercent(subAlert.previousCount, subAlert.count, false, persistentModelDisplayName);

                unit = $"{percentValue}";
            }

            // A fresh column set with onlySelectedColumns false yields keys 7–13 in insertion
            // order, so positions 0–6 map to keys 7–13. alert and subAlert matter here only for
            // header text.
            var paginatedColumns =
                GetCompareToAlertAsSameViewColumns(alert, subAlert, null, false).Keys.ToList();

            row.Add(paginatedColumns[1],
                $"{subAlert.previousCount} {GetPersistentModelDisplayName(alert.reportId, subAlert.previousCount)}");
            row.Add(paginatedColumns[0],
                $"{subAlert.count} {GetPersistentModelDisplayName(alert.reportId, subAlert.count)}");
            row.Add(paginatedColumns[2],
                $"{unit}");
            row.Add(paginatedColumns[3],
                ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.startDateTime));
            row.Add(paginatedColumns[4],
                ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.endDateTime));

            row.Add(paginatedColumns[5],
                ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.prevStartDateTime));
            row.Add(paginatedColumns[6],
                ValueTransformer.ValueTransformer.DateTransformer_toLocalTime(subAlert.prevEndDateTime));

            rawData.Add(paginatedColumns[1], subAlert.previousCount);
            rawData.Add(paginatedColumns[0], subAlert.count);

            rawData.Add(paginatedColumns[3], subAlert.startDateTime.ToUniversalTime().ToString("o"));
            rawData.Add(paginatedColumns[4], subAlert.endDateTime.ToUniversalTime().ToString("o"));

            rawData.Add(paginatedColumns[5], subAlert.prevStartDateTime.ToUniversalTime().ToString("o"));
            rawData.Add(paginatedColumns[6], subAlert.prevEndDateTime.ToUniversalTime().ToString("o"));

            rawData.Add(paginatedColumns[2], Math.Abs(subAlert.previousCount - subAlert.count));
            return row;
        }

        /// <summary>
        /// Sends the mail for a raised alert. Four checks run in order, and each one ends the call:
        /// demo mode, temporary policy, notifications disabled, and today's mail count at or above
        /// dailyNotificationLimit. Any exception is logged and swallowed, so callers never see a
        /// failure.
        /// </summary>
        public static void SendAlertMail(AlertPolicy alertPolicy, Alerts alert, List<SubAlerts> subAlerts = null,
            List<List<long>> resultCount = null)
        {
            try
            {
                if (AppConfig.IsDemoMode)
                {
                    Log.Preview($"{alertPolicy.idForLog} mail notification not sent because of demo mode config");
                    return;
                }

                if (alertPolicy.isTemporary)
                {
                    return;
                }

                if (!Notify.IsNotifyEnabled(alertPolicy))
                {
                    Log.Preview(
                        $"{alertPolicy.idForLog} Alert Mail Notifications not send for this alertId:{alert.alertId}  sendNotifications:{Notify.IsNotifyEnabled(alertPolicy)}");
                    return;
                }

                Log.Preview(
                    $"{alertPolicy.idForLog} Send Alert Mail starts - alerts: {(alert != null ? alert.ToJsonString() : null)} subAlerts: {(subAlerts != null ? subAlerts.ToJsonString() : null)} resultCount:{(resultCount != null ? resultCount.ToJsonString<List<List<long>>>() : null)}");
                int emailCount = GetTriggeredNotificationsCount(alertPolicy);

                // The limit counts mails already triggered today for this policy. A limit of 5
                // with 5 recorded blocks the sixth mail.
                if (emailCount >= alertPolicy.dailyNotificationLimit)
                {
                    Log.Preview(
                        $"{alertPolicy.idForLog} Maximum notification limit reached at {DateTime.Now.Date.ToString()} - DailyNotificationLimit: {alertPolicy.dailyNotificationLimit} - TriggeredNotificationCount-{emailCount}- Total alerts generated for today - {GetRecentAlertsCount(alertPolicy)}");
                    return;
                }

                // The day's mail counter is bumped before the template is built and exported, so a
                // later failure still uses up one slot of the daily limit.
                UpdateTriggeredAlertsNotificationCount(alertPolicy);
                var templateData = SendTemplateMail.GetAlertNotificationTemplate(alertPolicy, alert, subAlerts, resultCount);
                // The template may carry the per-row report filters; when it does not, null is
                // passed to the export.
                Dictionary<string, List<ReportRule>> filtersInfo=(templateData.ContainsKey("filtersInfo"))? (Dictionary<string, List<ReportRule>>) templateData["filtersInfo"] :null;
                // The export runs inside the policy's scheduled-job task context while
                // impersonating the policy's creator. Both scopes end when their using blocks
                // exit, even if the export throws.
                using (TaskContext.SetTaskContext(TaskInfo.Get<ScheduledAlertJob>((int)alertPolicy.id)))
                {
                    using (DelegationContext.User(alertPolicy.addedBy))
                    {
                        ScheduledAlertJob.ExportNow(alertPolicy, alert, templateData, alertPolicy.addedBy,
                            filtersInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // This closing log line runs after normal completion or a caught exception, but not
            // after the early returns inside the try.
            Log.Preview(alertPolicy.idForLog + " Alert Mail ends");
        }

        /// <summary>
        /// Sends a sample of a policy's alert. With tempPolicyId 0 it first evaluates a temporary
        /// copy of the policy. A caller that already ran that evaluation passes the temporary id
        /// and the empty-report flag to skip it.
        /// </summary>
        public static void SendSampleAlert(long policyId, long tempPolicyId = 0, bool isEmptyReport = false)
        {
            try
            {
                Log.Preview($"Processing sample alert for policyId:{policyId} tempPolicyId:{tempPolicyId} isEmptyReport:{isEmptyReport}");
                var alertPolicy = TableCache.Get<AlertPolicy>(policyId.ToString());
                // The changes below are made on a clone, so the instance returned by TableCache
                // keeps its id and isTemporary flag.
                alertPolicy = (AlertPolicy)alertPolicy.Clone();

                if (tempPolicyId == 0)
                {
                    alertPolicy.isTemporary = true;
                    // The copy gets an id from the temporary range and is marked temporary, which
                    // keeps UpdateAlertsCount and the mail counter from recording it.
                    alertPolicy.id = AlertEngine.GetNextTempAlertPolicyId();
                    var result = AlertEngine.TempTriggerNow(alertPolicy, alertPolicy.addedBy, false);
                    tempPolicyId = alertPolicy.id;
                    // The evaluation result must contain a boolean "EmptyReport"; a failed cast is
                    // caught and logged below.
                    isEmptyReport = (bool)result["EmptyReport"];
                }

                Log.Preview($"isEmptyReport {isEmptyReport}");

                if (!isEmptyReport)
                {
                    var cond = new Conjunction();
                    cond.Add(Restrictions.Eq("alertPolicyId", tempPolicyId));
                    // Sorting by alertId descending and taking the first row gives the newest
                    // alert raised for the temporary policy.
                    List<Order> orders = new List<Order>() { Order.Desc("alertId") };
                    Alerts alert = new Alerts();
                    List<SubAlerts> subAlerts = null;
                    List<List<long>> resultCount = null;
                    // The reads run under the application delegation context, which is disposed
                    // once the sub-alerts are loaded.
                    using (DelegationContext dcApp = DelegationContext.App)
                    {
                        alert = DBService.FetchDatabaseItems<Alerts>(cond, orders)
                            .FirstOrDefault();
                        Log.Preview($"Temp Alert{alert?.alertId}");
                        // Sub-alerts are loaded for grouped or Compare policies. resultCount is
                        // built from the first sub-alert's previous and current counts, so such a
                        // policy needs at least one sub-alert row.
                        if (alertPolicy.alertSettings.groupByAttributes != null ||
                            alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                        {
                            cond = new Conjunction();
                            cond.Add(Restrictions.Eq("alertId", alert.alertId));
                            subAlerts = DBService.FetchDatabaseItems<SubAlerts>(cond).ToList();
                            Log.Preview($"Temp SubAlerts Count:{subAlerts?.Count} for alert:{alert?.alertId}");
                            resultCount = new List<List<long>>()
                            {
                                new List<long>()
                                {
                                    subAlerts[0].previousCount,
                                    subAlerts[0].count
                                }
                            };
                        }
                    }

                    // The sample takes its severity from the policy's current setting, not from
                    // the value stored on the alert.
                    if (alert.severity != alertPolicy.severity) alert.severity = alertPolicy.severity;
                    SendSampleAlert(alertPolicy, alert, subAlerts, resultCount);
                }
                else
                {
                    Log.Preview($"No recents alerts found for policy {alertPolicy.ToJsonString()}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends a sample mail without SendAlertMail's demo-mode, temporary-policy and daily-limit
        /// checks, and without touching any counter; only disabled notifications stop it. It
        /// creates a fresh task entry, starts it, exports as the policy's creator and marks the
        /// task finished with success. If the export throws, Finish is skipped and the exception is
        /// logged.
        /// </summary>
        public static void SendSampleAlert(AlertPolicy alertPolicy, Alerts alert, List<SubAlerts> subAlerts = null,
            List<List<long>> resultCount = null)
        {
            try
            {
                if (!Notify.IsNotifyEnabled(alertPolicy))
                {
                    Log.Preview(
                        $"Notify disabled for {alertPolicy.idForLog}. Sample Alert not sent because notifications are disabled for alertId:{alert.alertId}.");
                    return;
                }

                Log.Preview(
                    $"{alertPolicy.idForLog} Send Sample Alert Mail starts - alerts: {(alert != null ? alert.ToJsonString() : null)} subAlerts: {(subAlerts != null ? subAlerts.ToJsonString() : null)} resultCount:{(resultCount != null ? resultCount.ToJsonString<List<List<long>>>() : null)}");
                var templateData = SendTemplateMail.GetAlertNotificationTemplate(alertPolicy, alert, subAlerts, resultCount,
                    false);
                Dictionary<string, List<ReportRule>> filtersInfo=(templateData.ContainsKey("filtersInfo"))? (Dictionary<string, List<ReportRule>>) templateData["filtersInfo"] :null;
                TaskInfo taskInfo = TaskInfo.Get<ScheduledAlertJob>((int)alertPolicy.id);
                // PrepareNew attributes the task to the caller's delegated user and names it after
                // the policy, while the export itself runs as the policy's creator.
                taskInfo.PrepareNew(DelegationContext.GetCurrentContext().user.id, alertPolicy.name);
                using (TaskContext.SetTaskContext(taskInfo))
                {
                    taskInfo.Start();
                    using (DelegationContext.User(alertPolicy.addedBy))
                    {
                        ScheduledAlertJob.ExportNow(alertPolicy, alert, templateData, alertPolicy.addedBy,
                            filtersInfo);
                    }

                    taskInfo.Finish(new TaskResult(true, taskInfo.progressInfo));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Converts the 1-based pageIndex to the 0-based index ReportHelper expects. pageSize is
        /// passed by reference, but any change ReportHelper makes to it is not returned to the
        /// caller.
        /// </summary>
        public static ReportsResult GetReport(ReportDetails reportDetails, long profileId = 0, int pageIndex = 1,
            long pageSize = 50)
        {
            profileId = profileId == 0 ? 0 : profileId;
            var reportId = reportDetails.reportId;

            return (ReportsResult)ReportHelper.GetReport(pageIndex - 1, ref pageSize, reportId, null, profileId,
                reportDetails);
        }


        /// <summary>
        /// Cache key for per-policy counts of raised alerts. Each entry holds "count" and "date"
        /// strings, with the date in dd-MM-yyyy form. UpdateAlertsCount writes it and
        /// GetRecentAlertsCount reads it.
        /// </summary>
        static string notificationCountCacheKey = "Alert Notification";
        /// <summary>
        /// Cache key for per-policy counts of alert mails sent today, in the same shape. It drives
        /// the daily limit in SendAlertMail.
        /// </summary>
        static string triggeredNotificationCountCacheKey = "Alert Mail Notification";
        /// <summary>
        /// Serializes the read-modify-write of both cached count maps; the two getters read without
        /// taking it.
        /// </summary>
        static object alertCountInfoLock = new object();

        /// <summary>
        /// Takes the period start from the intelligent filter using GreaterThanEqual and the end
        /// from the one using LessThan. For Minutes, Hours and Day units it then replaces the end
        /// with start plus the configured duration. A missing start rule leaves start at
        /// DateTime.MinValue. Both values are returned in local time, so a 10:00 UTC start with a
        /// 2-hour duration yields 10:00 and 12:00 UTC expressed locally.
        /// </summary>
        public static List<DateTime> GetEventDuration(Alerts alert, ReportDetails reportDetails)
        {
            DateTime startDate = new DateTime();

            DateTime endDate = new DateTime();

            foreach (ReportRule rule in reportDetails.intelligentFilters)
            {
                if (rule.condition == (int)ComparisonOperator.GreaterThanEqual)
                {
                    // RoundtripKind keeps any UTC marker in the rule value, so the ToLocalTime at
                    // the end converts the time instead of treating it as local.
                    startDate = DateTime.Parse(rule.value, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                }
                else if (rule.condition == (int)ComparisonOperator.LessThan)
                {
                    endDate = DateTime.Parse(rule.value, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                }
            }

            if (alert.alertSettings.durationUnit == AlertDurationUnit.Minutes)
            {
                endDate = startDate.AddMinutes(alert.alertSettings.duration);
            }
            else if (alert.alertSettings.durationUnit == AlertDurationUnit.Hours)
            {
                endDate = startDate.AddHours(alert.alertSettings.duration);
            }
            else if (alert.alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                endDate = startDate.AddDays(alert.alertSettings.duration);
            }

            return new List<DateTime>() { startDate.ToLocalTime(), endDate.ToLocalTime() };
        }

        /// <summary>
        /// Chooses a layout from the whole days between start and end; TimeSpan.Days truncates.
        /// More than 30 days gives day-month and year, 1 to 30 days gives day-month and 12-hour
        /// time, and under a day puts the time first, then day-month. A 45-day span shows years and
        /// a 36-hour span shows times. Month names and AM/PM follow the current culture.
        /// </summary>
        public static Dictionary<string, List<string>> GetEventDurationForAlertNotification(Alerts alert,
            ReportDetails reportDetails)
        {
            Dictionary<string, List<string>> dictEventDuration = new Dictionary<string, List<string>>();
            List<DateTime> eventDuration = GetEventDuration(alert, reportDetails);
            var days = (eventDuration[1] - eventDuration[0]).Days;
            if (days > 30)
            {
                return new Dictionary<string, List<string>>()
                {
                    {
                        "start", new List<string>()
                        {
                            $"{eventDuration[0].Day} {eventDuration[0].ToString("MMM")}",
                            eventDuration[0].Year.ToString()
                        }
                    },
                    {
                        "end",
                        new List<string>()
                        {
                            $"{eventDuration[1].Day} {eventDuration[1].ToString("MMM")}",
                            eventDuration[1].Year.ToString()
                        }
                    }
                };
            }
            else if (days > 0)
            {
                return new Dictionary<string, List<string>>()
                {
                    {
                        "start", new List<string>()
                        {
                            $"{eventDuration[0].Day} {eventDuration[0].ToString("MMM")}",
                            eventDuration[0].ToString("hh:mm tt")
                        }
                    },
                    {
                        "end",
                        new List<string>()
                        {
                            $"{eventDuration[1].Day} {eventDuration[1].ToString("MMM")}",
                            eventDuration[1].ToString("hh:mm tt")
                        }
                    }
                };
            }
            else
            {
                return new Dictionary<string, List<string>>()
                {
                    {
                        "start",
                        new List<string>()
                        {
                            eventDuration[0].ToString("hh:mm tt"),
                            $"{eventDuration[0].Day} {eventDuration[0].ToString("MMM")}"
                        }
                    },
                    {
                        "end",
                        new List<string>()
                        {
                            eventDuration[1].ToString("hh:mm tt"),
                            $"{eventDuration[1].Day} {eventDuration[1].ToString("MMM")}"
                        }
                    }
                };
            }
        }


        /// <summary>
        /// Builds a period label from the "startDate" and "endDate" entries, both of which must be
        /// present. months is start minus end in calendar months, so it is negative when end is
        /// later; only its absolute value, or zero, is tested.
        /// </summary>
        public static string GetDateDuration(Dictionary<string, DateTime> dateValue)
        {
            int months;
            int divideby = 12;
            months = (dateValue["startDate"].Year - dateValue["endDate"].Year) * divideby +
                     dateValue["startDate"].Month - dateValue["endDate"].Month;
            string dateString;

            // Two default dates mean no period and give an empty string.
            if (dateValue["startDate"] == new DateTime() && dateValue["endDate"] == new DateTime())
            {
                return "";
            }

            // A one-month gap is named by the month of the day after the start, with the start's
            // year. A start of Jan 31 and end of Feb 28 give "Feb" and the start year.
            if (Math.Abs(months) == 1)
            {
                return dateValue["startDate"].AddDays(1).ToString("MMM", CultureInfo.InvariantCulture) + " " +
                       dateValue["startDate"].Year.ToString();
            }
            else if (months == 0 && Math.Abs(dateValue["endDate"].Day - dateValue["startDate"].Day) == 1)
            {
                // Same month and days one apart print the end date alone. "yyy" prints at least
                // three year digits, so four-digit years appear in full.
                return dateValue["endDate"].ToString("dd MMM yyy", CultureInfo.InvariantCulture);
            }
            else if (dateValue["startDate"].Year == dateValue["endDate"].Year)
            {
                // Same year gives "MMM dd - MMM dd of yyyy", always in invariant English.
                return dateValue["startDate"].ToString("MMM dd", CultureInfo.InvariantCulture) + " - " +
                       dateValue["endDate"].ToString("MMM dd", CultureInfo.InvariantCulture) + " of " +
                       dateValue["endDate"].Year;
            }
            else
            {
                // Different years use the full month name in the current culture, unlike the
                // invariant formats above.
                return dateValue["startDate"].ToString("MMMM dd, yyyy") + " - " +
                       dateValue["endDate"].ToString("MMMM dd, yyyy");
            }
        }


        /// <summary>
        /// Adds count to the policy's in-memory totalRaisedAlerts and to its raised-alert count for
        /// today, both in the cache and in the database. Temporary policies are skipped.
        /// </summary>
        public static void UpdateAlertsCount(AlertPolicy policy, int count = 1)
        {
            if (policy.isTemporary)
            {
                return;
            }

            lock (alertCountInfoLock)
            {
                policy.totalRaisedAlerts = policy.totalRaisedAlerts + count;
                Dictionary<long, Dictionary<string, string>> notificationCount =
                    new Dictionary<long, Dictionary<string, string>>();

                if (CacheManager.HasKey(notificationCountCacheKey))
                {
                    notificationCount =
                        CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(
                            notificationCountCacheKey);
                }

                // A policy seen for the first time gets a new cache entry and an inserted database
                // row for today.
                if (notificationCount.Count == 0 || notificationCount.NotContainsKey(policy.id))
                {
                    notificationCount.Add(policy.id, new Dictionary<string, string>()
                    {
                        { "count", count.ToString() },
                        { "date", DateTime.Now.ToString("dd-MM-yyyy") }
                    });
                    CacheManager.Put(notificationCountCacheKey, notificationCount);
                    DBService.Insert(new AlertNotificationCount(policy, count, DateTime.Now.Date));

                    Log.Preview(
                        $"{policy.idForLog} Alerts Count initialized for {policy.id} to {count} on {notificationCount[policy.id]["date"]}");
                }
                else
                {
                    // On the same day the stored count is summed and the row updated; 2 stored
                    // plus a count of 1 gives 3.
                    if (notificationCount[policy.id]["date"] == DateTime.Now.ToString("dd-MM-yyyy"))
                    {
                        int recentCount = int.Parse(notificationCount[policy.id]["count"]);
                        notificationCount[policy.id] = new Dictionary<string, string>()
                        {
                            { "count", (count + recentCount).ToString() },
                            { "date", DateTime.Now.ToString("dd-MM-yyyy") }
                        };
                        CacheManager.Put(notificationCountCacheKey, notificationCount);
                        DBService.Update(new AlertNotificationCount(policy, count + recentCount, DateTime.Now.Date));
                        Log.Preview(
                            $"{policy.idForLog} Alerts Count updated for {policy.id} from {recentCount} to {count + recentCount} on {DateTime.Now.Date}");
                    }
                    else
                    {
                        // An entry from an earlier day is replaced with today's count and a new
                        // row is inserted, leaving the earlier day's row as it was.
                        Log.Preview(
                            $"{policy.idForLog} Alerts Count initialized for {policy.id} to {count} on {DateTime.Now.Date} and cleared for {notificationCount[policy.id]["date"]}");
                        notificationCount[policy.id] = new Dictionary<string, string>()
                        {
                            { "count", count.ToString() },
                            { "date", DateTime.Now.ToString("dd-MM-yyyy") }
                        };
                        CacheManager.Put(notificationCountCacheKey, notificationCount);
                        DBService.Insert(new AlertNotificationCount(policy, count, DateTime.Now.Date));
                    }
                }
            }
        }


        /// <summary>
        /// Tracks mails sent per policy per day in the cache only, with no database row and no
        /// change to totalRaisedAlerts, so the count restarts from zero if the cache is cleared.
        /// Temporary policies are skipped.
        /// </summary>
        public static void UpdateTriggeredAlertsNotificationCount(AlertPolicy policy, int count = 1)
        {
            if (policy.isTemporary)
            {
                return;
            }

            lock (alertCountInfoLock)
            {
                Dictionary<long, Dictionary<string, string>> notificationCount =
                    new Dictionary<long, Dictionary<string, string>>();

                if (CacheManager.HasKey(triggeredNotificationCountCacheKey))
                {
                    notificationCount =
                        CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(
                            triggeredNotificationCountCacheKey);
                }

                // A missing policy and a stale date both reset the entry to count. Indexer
                // assignment replaces rather than adds, so no duplicate-key error can arise.
                if (notificationCount.Count == 0 || notificationCount.NotContainsKey(policy.id) ||
                    notificationCount[policy.id]["date"] != DateTime.Now.ToString("dd-MM-yyyy"))
                {
                    notificationCount[policy.id] = new Dictionary<string, string>()
                    {
                        { "count", count.ToString() },
                        { "date", DateTime.Now.ToString("dd-MM-yyyy") }
                    };

                    CacheManager.Put(triggeredNotificationCountCacheKey, notificationCount);
                    Log.Preview(
                        $"{policy.idForLog} Alerts Mail Triggered count initialized for {policy.id}  to {count} on {DateTime.Now.Date}");
                }
                else
                {
                    // On the same day the counts are summed; 4 stored plus a count of 1 gives 5.
                    int recentCount = int.Parse(notificationCount[policy.id]["count"]);
                    Log.Preview(
                        $"{policy.idForLog} Alerts Mail Triggered count updated for {policy.id} from {recentCount} to {count + recentCount} on {DateTime.Now.Date} and cleared for {notificationCount[policy.id]["date"]}");
                    notificationCount[policy.id] = new Dictionary<string, string>()
                    {
                        { "count", (count + recentCount).ToString() },
                        { "date", DateTime.Now.ToString("dd-MM-yyyy") }
                    };

                    CacheManager.Put(triggeredNotificationCountCacheKey, notificationCount);
                }
            }
        }

        /// <summary>
        /// Returns today's mail count for the policy. It returns 0 when the cache key, the policy
        /// entry or a same-day date is missing, and a stale entry is reported as 0 without being
        /// cleared.
        /// </summary>
        public static int GetTriggeredNotificationsCount(AlertPolicy policy)
        {
            if (CacheManager.HasKey(triggeredNotificationCountCacheKey))
            {
                var triggeredNotificationCount =
                    CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(
                        triggeredNotificationCountCacheKey);
                if (triggeredNotificationCount.ContainsKey(policy.id) &&
                    triggeredNotificationCount[policy.id]["date"] == DateTime.Now.ToString("dd-MM-yyyy"))
                {
                    return int.Parse(triggeredNotificationCount[policy.id]["count"]);
                }
            }

            return 0;
        }

        /// <summary>
        /// Applies the same rules as GetTriggeredNotificationsCount to the raised-alert counts.
        /// </summary>
        public static int GetRecentAlertsCount(AlertPolicy policy)
        {
            if (CacheManager.HasKey(notificationCountCacheKey))
            {
                var recentAlertsCount =
                    CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(notificationCountCacheKey);
                if (recentAlertsCount.ContainsKey(policy.id) &&
                    recentAlertsCount[policy.id]["date"] == DateTime.Now.ToString("dd-MM-yyyy"))
                {
                    return int.Parse(recentAlertsCount[policy.id]["count"]);
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the ids of all alerts stored for the policy, in query order. It returns null
        /// both when there are none and when the query throws, so callers must check for null
        /// rather than an empty list.
        /// </summary>
        public static List<long> GetAlerts(long alertPolicyId)
        {
            List<long> countList = null;
            try
            {
                // The session is disposed when the block exits, including on exception.
                using (ISession session = DBService.GetSession())
                {
                    NHibernate.ICriteria query = session.CreateCriteria<Alerts>();
                    query.Add(Restrictions.Eq("alertPolicyId", alertPolicyId));
                    var result = query.List<Alerts>();
                    if (result != null && result.Count > 0)
                    {
                        countList = new List<long>();
                        foreach (var row in result)
                        {
                            countList.Add(row.alertId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return countList;
        }

        /// <summary>
        /// Deserializes the report details stored with the alert and replaces their intelligent
        /// filters with rules for the alert's period. UpdateStartAndEndForResultRetrieve first
        /// adjusts that period's start and end through ref.
        /// </summary>
        public static ReportDetails GetReportDetailsWithUpdatedIF(Alerts alert)
        {
            var reportConfig = ReportConfigCache.Get(alert.reportId);
            var reportDetails = JsonConvert.DeserializeObject<ReportDetails>(alert.reportDetails);
            var alertPeriodStartDate = alert.startDateTime;
            var alertPeriodEndDate = alert.endDateTime;
            PolicyExecutionCommonUtil.UpdateStartAndEndForResultRetrieve(alert, ref alertPeriodStartDate,
                ref alertPeriodEndDate);
            // Compare alerts and daily Threshold alerts get their rules from
            // AlertPolicy.CreateReportRule.
            if (alert.alertSettings.type == AlertSettingsType.Compare ||
                (alert.alertSettings.type == AlertSettingsType.Threshold &&
                 alert.alertSettings.durationUnit == AlertDurationUnit.Day))
            {
                reportDetails.intelligentFilters = AlertPolicy.CreateReportRule(reportConfig,
                    alertPeriodStartDate, alertPeriodEndDate);
            }
            else if (alert.alertSettings.type != AlertSettingsType.Threshold ||
                     alert.alertSettings.alertRaiseMethod != AlertRaiseMethod.Multiple)
            {
                // All other types get PrepareAlertFiltersIF, except Threshold alerts raised with
                // the Multiple method, which keep the filters stored in reportDetails unchanged.
                reportDetails.intelligentFilters = PrepareAlertFiltersIF(alert.alertSettings.type, reportConfig,
                    alertPeriodStartDate, alertPeriodEndDate);
            }

            return reportDetails;
        }

        /// <summary>
        /// Converts a stored value to the attribute's property type on the report's entity: Guid, a
        /// generic BitArrayX subtype, or anything else through Convert.ChangeType. Any failure is
        /// logged and null is returned. For example, Convert.ChangeType of null to a value type
        /// throws, so a null value for an int property yields null.
        /// </summary>
        public static object GetFormatValue(int reportId, string attributeName, object value)
        {
            object formattedValue = null;
            try
            {
                var reportConfig = ReportConfigCache.Get(reportId);
                var attribute = AttributesCache.GetAttributeInfo(reportConfig.persistentModel, attributeName);
                var reportPropertyType = AttributesCache.GetAttributeType(attribute.attributeId,
                    reportConfig.propertyInfo);

                if (reportPropertyType == typeof(Guid))
                {
                    // A null value becomes Guid.Empty rather than null.
                    formattedValue = (value == null ? Guid.Empty : new Guid(value.ToString()));
                }
                else if (reportPropertyType.IsGenericType &&
                         reportPropertyType.BaseType == typeof(BitArrayX))
                {
                    // A "-" placeholder is kept as the string "-" rather than parsed.
                    if ("-".Equals(value))
                    {
                        formattedValue = value.ToString();
                    }
                    else
                    {
                        // The value is read as an Int64 string and expanded to a bit string of the
                        // length registered for this type's assembly-qualified name. That bit
                        // array is then passed to the type's constructor.
                        var bitArrayLength =
                            CustomUserTypes.BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(
                                reportPropertyType.AssemblyQualifiedName!);
                        formattedValue = Activator.CreateInstance(reportPropertyType,
                            BitArrayUtil.Int64StringToBitString(value.ToString(), bitArrayLength).StrToBitArray());
                    }
                }
                else
                {
                    formattedValue = Convert.ChangeType(value, reportPropertyType);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return formattedValue;
        }

        /// <summary>
        /// Returns the absolute change between two counts, a percentage relative to oldCount, and
        /// whether the count rose. Long integer division truncates the percentage: old 3 and new 4
        /// give count 1 and 100/3 = 33. From zero the percentage is 100 times the new count, so 0
        /// to 5 gives 500. Falling to zero gives 100 with isIncrement false. Equal nonzero counts
        /// give 0 and 0 with isIncrement false, and both zero give 0 and 0 with isIncrement true.
        /// </summary>
        public static Dictionary<string, object> GetDifference(long oldCount, long newCount)
        {
            long count = 0;
            decimal percent = 0;
            bool isIncrement = true;
            if (oldCount == 0 && newCount != 0)
            {
                percent = ((long)100 * newCount);
                count = newCount;
            }
            else if (newCount == 0 && oldCount != 0)
            {
                percent = 100;
                count = oldCount;
                isIncrement = false;
            }
            else if (oldCount != 0 && newCount != 0)
            {
                count = Math.Abs(newCount - oldCount);
                percent = (count * 100 / oldCount);
                isIncrement = newCount > oldCount;
            }

            var result = new Dictionary<string, object>()
            {
                { "count", count },
                { "percent", percent },
                { "isIncrement", isIncrement }
            };

            return result;
        }

        /// <summary>
        /// Describes end minus start in days, hours or minutes. Days need the Day unit and at least
        /// a full day; hours apply to any unit except Minutes once the gap reaches an hour;
        /// otherwise minutes are rounded up. A fraction above 0.9 is kept to two decimals, and
        /// anything else is rounded to a whole number with banker's rounding. The unit is plural
        /// from 2 upward: 90 minutes under Hours gives "2 hours", 2.95 hours stays "2.95 hours",
        /// and 30 seconds gives "1 minute".
        /// </summary>
        public static string GetDateDiffStr(DateTime start, DateTime end, AlertDurationUnit durationUnit)
        {
            TimeSpan difference = end - start;
            double val = 0;
            string durationUnitStr = "";
            if (durationUnit == AlertDurationUnit.Day && difference.TotalDays >= 1)
            {
                val = difference.TotalDays;
                durationUnitStr = "day";
            }
            else if (durationUnit != AlertDurationUnit.Minutes && difference.TotalHours >= 1)
            {
                val = difference.TotalHours;
                durationUnitStr = "hour";
            }
            else
            {
                val = Math.Ceiling(difference.TotalMinutes);
                durationUnitStr = "minute";
            }

            val = val - Math.Truncate(val) > 0.9 ? Math.Round(val, 2) : Math.Round(val);
            durationUnitStr = val >= 2 ? $"{durationUnitStr}s" : $"{durationUnitStr}";
            return $"{val} {durationUnitStr}";
        }

        /// <summary>
        /// Day, Hours and Minutes get article wording at 1, such as "an hour", and number wording
        /// otherwise, such as "3 hours". Any other unit falls back to its enum name without the
        /// number.
        /// </summary>
        public static string GetDurationStr(AlertSettings alertSettings)
        {
            string durationStr = alertSettings.durationUnit.ToString();
            if (alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                durationStr = alertSettings.duration == 1 ? "a day" : $"{alertSettings.duration} days";
            }
            else if (alertSettings.durationUnit == AlertDurationUnit.Hours)
            {
                durationStr = alertSettings.duration == 1 ? "an hour" : $"{alertSettings.duration} hours";
            }
            else if (alertSettings.durationUnit == AlertDurationUnit.Minutes)
            {
                durationStr = alertSettings.duration == 1 ? "a min" : $"{alertSettings.duration} mins";
            }

            return durationStr;
        }

        /// <summary>
        /// Counts above 1 use the plural display name, while 0 and 1 use the singular. A null or
        /// empty configured name falls back to "events" or "event".
        /// </summary>
        public static string GetPersistentModelDisplayName(int reportId, long count = 0)
        {
            var reportConfig = ReportConfigCache.Get(reportId);
            if (count > 1)
            {
                return (string.Empty.Equals(reportConfig.displayPersistentModelName) ||
                        reportConfig.displayPersistentModelName == null)
                    ? "events"
                    : reportConfig.displayPersistentModelName;
            }

            return (string.Empty.Equals(reportConfig.displayPersistentModelNameSingular) ||
                    reportConfig.displayPersistentModelNameSingular == null)
                ? "event"
                : reportConfig.displayPersistentModelNameSingular;
        }

        /// <summary>
        /// Forwards int counts so they get the same wording as long counts.
        /// </summary>
        public static string GetPersistentModelDisplayName(int reportId, int count = 0)
        {
            return GetPersistentModelDisplayName(reportId, (long)count);
        }

        /// <summary>
        /// Adds an "s" when count exceeds 1 and the name does not already end in a lowercase s. The
        /// name's last character is read, so it must be non-empty in that case.
        /// </summary>
        public static string CheckAndGetPluralizedStr(string displayName, long count)
        {
            if (count > 1 && displayName[displayName.Length - 1] != 's')
            {
                return $"{displayName}s";
            }

            return displayName;
        }

        /// <summary>
        /// Formats the change from GetDifference. No change gives "-". A previous count of zero, or
        /// a percentage that truncates to 0, leaves the percentage out: 1000 to 1005 gives "+5
        /// events". Otherwise countFirst chooses between "+1 events (+33%)" and "+33% (+1 events)".
        /// The sign comes from isIncrement, so a drop prints "-".
        /// </summary>
        public static string GetCountWithPercent(long prevCount, long currentCount, bool countFirst = true,
            string displayName = "")
        {
            Dictionary<string, object> val = GetDifference(prevCount, currentCount);
            string result = "";
            string sign = ((bool)val["isIncrement"]) ? "+" : "-";
            decimal percent = (decimal)val["percent"];
            long count = (long)val["count"];
            if (countFirst)
            {
                if (count == 0)
                {
                    result = "-";
                }
                else if (prevCount == 0)
                {
                    result = $"{sign}{count} {displayName}";
                }
                else if (percent == 0.00M)
                {
                    result = $"{sign}{count} {displayName}";
                }
                else
                {
                    result = $"{sign}{count} {displayName} ({sign}{percent}%)";
                }
            }
            else
            {
                if (count == 0)
                {
                    result = "-";
                }
                else if (prevCount == 0 || (percent == 0.00M))
                {
                    result = $"{sign}{count} {displayName}";
                }
                else
                {
                    result = $"{sign}{percent}% ({sign}{count} {displayName})";
                }
            }

            return result;
        }

        /// <summary>
        /// Adds an English ordinal suffix to the day, with 11, 12 and 13 taking "th": 21 becomes
        /// "21st", 22 "22nd" and 13 "13th". The month is the current culture's abbreviation.
        /// </summary>
        public static string GetDateFormatted(DateTime dateTime)
        {
            var day = dateTime.Day;
            var nth = "";
            if (day % 10 == 1 && day % 100 != 11)
            {
                nth = "st";
            }
            else if (day % 10 == 2 && day % 100 != 12)
            {
                nth = "nd";
            }
            else if (day % 10 == 3 && day % 100 != 13)
            {
                nth = "rd";
            }
            else
            {
                nth = "th";
            }

            return $"{dateTime.Day}{nth} {CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(dateTime.Month)} {dateTime.Year}";
        }

        /// <summary>
        /// The links are built from the configured product endpoint followed by a client-side hash
        /// route.
        /// </summary>
        public static string GetAlertPolicyPageLink()
        {
            return $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/policy";
        }

        /// <summary>
        /// The alert id goes as JSON in the easyFilter parameter. The collection from
        /// ParseQueryString(string.Empty) URL-encodes its values when converted to a string.
        /// </summary>
        public static string GetAlertLink(long alertId)
        {
            string link = $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/list/1/20";
            var parameters = HttpUtility.ParseQueryString(string.Empty);
            parameters["easyFilter"] = JsonConvert.SerializeObject(new Dictionary<string, long>()
            {
                { "alertId", alertId }
            });
            return $"{link}?{parameters.ToString()}";
        }

        /// <summary>
        /// Produces the same link as GetAlertLink plus the sub-table index and attribute id
        /// parameters.
        /// </summary>
        public static string GetSubAlertCountLink(long alertId, int index, int attributeId)
        {
            string link = $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/list/1/20";
            var parameters = HttpUtility.ParseQueryString(string.Empty);
            parameters["easyFilter"] = JsonConvert.SerializeObject(new Dictionary<string, long>()
            {
                { "alertId", alertId }
            });
            parameters["subTable"] = index.ToString();
            parameters["attributeId"] = attributeId.ToString();
            return $"{link}?{parameters.ToString()}";
        }

        /// <summary>
        /// Builds a link to the alert list filtered by period, status and policies. An empty date
        /// skips the period; otherwise the duration runs from the day after the parsed start to the
        /// parsed end, both as yyyy-MM-dd, with IsBetween. Status -1 means no status filter and
        /// policy id -1 is skipped; every other id must be a key of policyInfo.
        /// </summary>
        public static string GetAlertSummaryCountLink(string date, int status, List<long> policies,
            Dictionary<long, AlertPolicy> policyInfo, bool includeDisplayName = true)
        {
            string link = $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/list/1/20";
            var parameters = HttpUtility.ParseQueryString(string.Empty);
            Dictionary<string, dynamic> easyFilter = new Dictionary<string, dynamic>();
            Dictionary<string, dynamic> easyFilterDisplayNames = new Dictionary<string, dynamic>();
            if (date != "")
            {
                var dateValue = AlertPolicyHandler.ParseDateTimeValue(date);
                parameters["duration"] =
                    $"{dateValue["startDate"].AddDays(1).ToString("yyyy-MM-dd")},{dateValue["endDate"].ToString("yyyy-MM-dd")},IsBetween";
            }

            if (status != -1)
            {
                easyFilter.Add("status", status);
            }

            List<long> policyFilter = new List<long>();
            Dictionary<int, dynamic> policyNameFilter = new Dictionary<int, dynamic>();
            policies.ForEach((policyId) =>
            {
                if (policyId != -1)
                {
                    policyFilter.Add(policyId);
                    policyNameFilter.Add(policyNameFilter.Count, policyInfo[policyId].name);
                }
            });
            // alertPolicyId is always added, even as an empty list, so easyFilter is never empty
            // and is serialized on every call.
            easyFilter.Add("alertPolicyId", policyFilter);
            if (includeDisplayName) easyFilterDisplayNames.Add("alertPolicyId", policyNameFilter);
            if (easyFilter.Count > 0)
            {
                parameters["easyFilter"] = JsonConvert.SerializeObject(easyFilter);
                if (easyFilterDisplayNames.Count > 0)
                    parameters["easyFilterDisplayNames"] = JsonConvert.SerializeObject(easyFilterDisplayNames);
            }

            link = $"{link}?{parameters.ToString()}";
            // A URL above 2047 characters triggers one retry without the policy display names.
            // That retry returns its link whatever its length, since includeDisplayName is then
            // false.
            return (link.Length > 2047 && includeDisplayName)
                ? GetAlertSummaryCountLink(date, status, policies, policyInfo, false)
                : link;
        }

        /// <summary>
        /// The subject reads "&lt;severity&gt; Alert: #&lt;id&gt; - &lt;policy&gt; -
        /// &lt;message&gt;", or "Sample Alert - &lt;policy&gt; - &lt;message&gt;" for samples. The
        /// severity emoji and a space go in front unless inclueEmoji is false. alert must be
        /// non-null in both cases because its message is read.
        /// </summary>
        public static string GetAlertMailSubJect(AlertPolicy alertPolicy, Alerts alert, bool isSampleAlert = false,
            bool inclueEmoji = true)
        {
            var subject =
                $"{(!isSampleAlert ? $"{((AlertSeverity)alert.severity).ToString()} Alert: #{alert.alertId}" : "Sample Alert")}";
            subject = $"{subject} - {alertPolicy.name} - {alert.alertMessage}";
            return inclueEmoji ? AlertPolicyHandler.GetSeverityEmoji(alert.severity) + " " + subject : subject;
        }

        /// <summary>
        /// Replaces, in place, every value whose direct base type is BitArrayX with the Int64
        /// string of its bits, the same form the raw rows use. A null map or a null value is left
        /// alone.
        /// </summary>
        public static void ConvertBitArrayValueInAttributeVsValue(Dictionary<string, dynamic> attributeVsValue)
        {
            if (attributeVsValue == null) return;
            foreach (var key in attributeVsValue.Keys)
            {
                var value = attributeVsValue[key];
                if (value == null) continue;
                var type = value.GetType();
                if (value.GetType().BaseType == typeof(BitArrayX))
                {
                    var bitArray = (BitArray)typeof(BitArrayX).GetProperty("bitArray").GetValue(value);
                    attributeVsValue[key] = BitArrayUtil.BitStringToInt64String(bitArray.ToBitString());
                }
            }
        }
    }
}
