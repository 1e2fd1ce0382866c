/*
 * Turns raw report and management values into display text by looking up a named transformer
 * function. The static constructor creates the shared lookup tables and fills the count, boolean
 * and comma-separated-string suffix tables from spreadsheets in the configuration directory.
 * PreInitializer then registers the fixed transformer names. Transform and RawTransform choose a
 * transformer name for an attribute, trying a user-based override, then a profile setting, then
 * the attribute default. GetTransformedValue builds prefixed names such as "Count:day" or
 * "Enum:..." on first use and caches them in the same table. All state is static and shared across
 * callers, and many transformers show "-" for null, zero or default input.
 */
#pragma warning disable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using Humanizer;
using System.Linq;
using System.Text.Json;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Security;
using System.Globalization;
using HtmlAgilityPack;
using MessagePack;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using DotLiquid.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using NHibernate;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using StringExtensions = Zalmevan.Common.Extensions.StringExtensions;

namespace Zalmevan.ProductCore.Essentials.ValueTransformer
{
    /// <summary>
    /// Holds no instance state; every field and method is static, so the tables filled here are
    /// shared by all callers in the process.
    /// </summary>
    public class ValueTransformer
    {

        /// <summary>
        /// Per-attribute functions for management change data, keyed by attribute id.
        /// RegisterComputedTransformerFunc writes entries here when isMgmt is true, and
        /// MgmtChangeDataTransform checks this table before falling back to Transform. A later
        /// registration for the same id replaces the earlier one.
        /// </summary>
        public static Dictionary<int, Func<dynamic, dynamic, dynamic>> MgmtAttributeTransformer;

        /// <summary>
        /// Suffix texts from the first sheet of countTransformers.xls, keyed by the row id in lower
        /// case. Each list holds singular, plural and zero text, in that order. Names starting with
        /// "Count:" and "MultiValue:" both read this table, so callers must lower-case the part
        /// after the colon before looking it up.
        /// </summary>
        public static Dictionary<string, List<string>> countTransformers;

        /// <summary>
        /// True, false and null display texts keyed by the boolean attribute name from the second
        /// sheet. The static constructor gives this table a case-insensitive comparer, so lookups
        /// match whatever case the caller uses.
        /// </summary>
        public static Dictionary<string, List<string>> booleanTransformeres;

        /*
		 Map used to hold prefix name along with the suffix pattern i.e) day -> [Day,Days,Today]
		*/
        public static Dictionary<string, List<object>> strCountTransformers;
        /// <summary>
        /// Maps every resolvable transformer name to its display function. It holds the fixed names
        /// added by PreInitializer and also the computed prefixed names that
        /// RegisterComputedTransformerFunc adds on demand. RegisterTransformer refuses a name that
        /// is already present, but the computed path assigns through the indexer and can overwrite.
        /// </summary>
        private static Dictionary<string, Func<dynamic, dynamic, dynamic>> registeredTransformer;
        /// <summary>
        /// Suffix details from TransformerDetails.xls keyed by transformer name, stored as
        /// singular, plural, zero text and symbol. A row is kept only when at least one of the four
        /// fields is non-empty.
        /// </summary>
        public static Dictionary<string, List<string>> transformerSuffixes;

        // Transformed in raw export (CSV, EXCEL)
        private static HashSet<string> rawExportRegisteredTransformer;
        /// <summary>
        /// Holds conditions and attribute tags per transformer name, filled by
        /// LoadTransformerDetails from rows that have tags. The loader calls Dictionary.Add, so a
        /// repeated transformer name throws instead of overwriting.
        /// </summary>
        public static Dictionary<string, List<string>> attributeTagDetails;

        /// <summary>
        /// Export-only functions registered through the three-argument RegisterTransformer
        /// overload. RawTransform checks this table before any other rule, so a name listed here
        /// always exports through its raw function.
        /// </summary>
        private static Dictionary<string, Func<dynamic, dynamic, dynamic>> rawTransformers;

        /// <summary>
        /// Serves as the "no date" marker for the date transformers. DateTime equality compares
        /// ticks only, so a minimum date of any Kind also matches and gets the "-" or "Never Used"
        /// text.
        /// </summary>
        public static DateTime DefaultDate = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);


        // Used for unit conversion in customview's client
        public static readonly Dictionary<string, MemoryUnitSize> StorageTypeClientTransformers =
            new Dictionary<string, MemoryUnitSize> {
                { "MemoryUnitTransformer_fromByteToKbMbGb", MemoryUnitSize.Byte },
                { "MemoryUnitTransformer_fromMbToGbTb", MemoryUnitSize.MB },
				{ "MemoryUnitTransformer_fromByteToMB", MemoryUnitSize.Byte },
                { "MemoryUnitTransformer_fromByteToGB", MemoryUnitSize.Byte },
            };

        /// <summary>
        /// Records the unit each duration transformer expects its raw input in, matching how each
        /// function reads the value: the Ticks ones use TimeSpan.FromTicks, Minutes_Humanize uses
        /// FromMinutes, and the Seconds ones use FromSeconds. TimeSpan_Humanize also reads ticks,
        /// which is why it is listed as Tick.
        /// </summary>
        public static readonly Dictionary<string, TimeUnitConverter> TimeSpanDurationTypeClientTransformers =
            new Dictionary<string, TimeUnitConverter> {
                { "TicksTransformer", TimeUnitConverter.Tick },
                { "TicksTransformer_toMinutes", TimeUnitConverter.Tick },
                { "TicksTransformer_toHoursAndMinutes", TimeUnitConverter.Tick },
                { "Minutes_Humanize", TimeUnitConverter.Minute },
                { "TimeSpan_Humanize", TimeUnitConverter.Tick },
                { "Seconds_to_Humanize", TimeUnitConverter.Second },
                { "Seconds_to_Humanize_Day_Hour_Min", TimeUnitConverter.Second },
                { "Seconds_to_Humanize_Hour", TimeUnitConverter.Second },
                { "Seconds_Humanize", TimeUnitConverter.Second },
                { "Seconds_to_Humanize_Hour_Min_Sec", TimeUnitConverter.Second }
            };
        /// <summary>
        /// Registers the fixed transformer names. If a name is registered twice, the first function
        /// is kept and a warning is logged, so a repeated call leaves the table unchanged. Names
        /// flagged with transformOnRawExport are also recorded so that RawTransform runs their
        /// display formatting for CSV and Excel output.
        /// </summary>
        public static void PreInitializer()
        {
            RegisterTransformer("ArrayTransformer_withComma", ArrayTransformer_withComma);
            RegisterTransformer("MemoryUnitTransformer_fromByteToKbMbGb", MemoryUnitTransformer_fromByteToKbMbGb);
            RegisterTransformer("MemoryUnitTransformer_fromByteToMB", MemoryUnitTransformer_fromByteToMB);
            RegisterTransformer("MemoryUnitTransformer_fromByteToGB", MemoryUnitTransformer_fromByteToGB);
            RegisterTransformer("MemoryUnitTransformer_fromMbToGbTb", MemoryUnitTransformer_fromMbToGbTb);
            RegisterTransformer("MemoryUnitTransformer_fromByteToKbMbGbForUnlimited", MemoryUnitTransformer_fromByteToKbMbGbForUnlimited);
            RegisterTransformer("DoubleTransformer_toPercentage", DoubleTransformer_toPercentage);
            RegisterTransformer("DoubleTransformer_to2digitPrecision", DoubleTransformer_to2digitPrecision);
            RegisterTransformer("DateTransformer_withNumberOfDays", DateTransformer_withNumberOfDays);
            RegisterTransformer("DateTimeTransformer_withRelativeNumberOfDays", DateTimeTransformer_withRelativeNumberOfDays);
            RegisterTransformer("DateTimeTransformer_ExpiryWithRelativeNumberOfDays", DateTimeTransformer_ExpiryWithRelativeNumberOfDays);
            RegisterTransformer("DateTransformer_withOutTime", DateTransformer_withOutTime);
            RegisterTransformer("DateTransformer_MonthYear", DateTransformer_MonthYear);
            RegisterTransformer("DateTransformer_toLocalTime", DateTransformer_toLocalTime);
            RegisterTransformer("DateTimeTransformer_toDate", DateTimeTransformer_toDate);
            RegisterTransformer("DateTransformer_LocalTime", DateTransformer_LocalTime);
            RegisterTransformer("DateTransformer_WithOnlyReadableDays", DateTransformer_WithOnlyReadableDays);
            RegisterTransformer("DateTimeTransformer_removeRelativeNumberOfDays", DateTimeTransformer_removeRelativeNumberOfDays);
            RegisterTransformer("DateTransformer_removeRelativeNumberOfDays", DateTransformer_removeRelativeNumberOfDays);
            RegisterTransformer("Suffix_Day", Suffix_Day);
            RegisterTransformer("Suffix_User", Suffix_User);
            RegisterTransformer("EmptyStringTransformer", EmptyStringTransformer);
            RegisterTransformer("EmptyStringToUnknownTransformer", EmptyStringToUnknownTransformer);
            // The bare true is the transformOnRawExport flag. It is the same setting that the
            // later entries pass as a named argument.
            RegisterTransformer("CamelCaseToSpaceSeparator", CamelCaseToSpaceSeparator, true);
            RegisterTransformer("TimeSpan_Humanize", TimeSpan_Humanize);
            RegisterTransformer("Seconds_Humanize", Seconds_Humanize);
            RegisterTransformer("Minutes_Humanize", Minutes_Humanize);
            RegisterTransformer("CountTransformer_NoZero", CountTransformer_NoZero);
            RegisterTransformer("Count_Representation", Count_Representation);
            RegisterTransformer("NumberTransformer_HypenForZero", NumberTransformer_HypenForZero);
            RegisterTransformer("DateTransformer_withRelativeNumberOfDays", DateTransformer_withRelativeNumberOfDays);
            RegisterTransformer("XMLTransformer_ListOfNodesToKeyValue", XMLTransformer_ListOfNodesToKeyValue, true);
            RegisterTransformer("StringTransformer_withSpace", StringTransformer_withSpace, transformOnRawExport: true);
            RegisterTransformer("DateTransformer_dateHumanizeWithMonthName", DateTransformer_dateHumanizeWithMonthName);
            RegisterTransformer("DateTransformer_dayOfWeek", DateTransformer_dayOfWeek);
            RegisterTransformer("HourTransformer_OneHourDuration", HourTransformer_OneHourDuration);
            RegisterTransformer("HourTransformer_30MinDuration", HourTransformer_30MinDuration);
            RegisterTransformer("HourTransformer_From30Minutes", HourTransformer_From30Minutes);
            RegisterTransformer("EmptyGuidTransformer", EmptyGuidTransformer, true);
            RegisterTransformer("IdTransformer_AlertPolicy", IdTransformer_AlertPolicy, transformOnRawExport: true);
            RegisterTransformer("IdTransformer_Account", IdTransformer_Account, transformOnRawExport: true);
            RegisterTransformer("ReportIdTransformer", ReportIdTransformer, transformOnRawExport: true);
            RegisterTransformer("ScopeTypeTransformer", ScopeTypeTransformer, transformOnRawExport: true);
            RegisterTransformer("TicksTransformer", TicksTransformer, transformOnRawExport: true);
            // Uses the overload that also stores an export function. RawTransform therefore writes
            // a plain number of minutes to the export, for example 5, instead of the text "5
            // Minutes".
            RegisterTransformer("TicksTransformer_toMinutes", TicksTransformer_toMinutes, TicksTransformer_toMinutes_raw);
            RegisterTransformer("TicksTransformer_toHoursAndMinutes", TicksTransformer_toHoursAndMinutes, TicksTransformer_toHoursAndMinutes_raw);
            RegisterTransformer("EmptyArrayValueTransformer", EmptyArrayValueTransformer);
            RegisterTransformer("CamelCaseToSpaceSeparatorIgnoringPsCmdlet", CamelCaseToSpaceSeparatorIgnoringPsCmdlet);
            RegisterTransformer("StringTransformer_WithSquareBracket", StringTransformer_WithSquareBracket);
            RegisterTransformer("Percentage_ValueTransformer", Percentage_ValueTransformer);
            RegisterTransformer("Seconds_to_Humanize", Seconds_to_Humanize);
            RegisterTransformer("Seconds_to_Humanize_Hour", Seconds_to_Humanize_Hour);
            RegisterTransformer("Seconds_to_Humanize_Day_Hour_Min", Seconds_to_Humanize_Day_Hour_Min);
            RegisterTransformer("Seconds_to_Humanize_Hour_Min_Sec", Seconds_to_Humanize_Hour_Min_Sec);
            RegisterTransformer("AdminIdToDisplayName", AdminIdToDisplayName);
            RegisterTransformer("DelegationRuleTransformer", DelegationRuleTransformer, transformOnRawExport: true);
            RegisterTransformer("ScopeFriendlyNameTransformer", ScopeFriendlyNameTransformer, transformOnRawExport: true);
            RegisterTransformer("MonitoringEntityTransformer_IdToAddOnDisplayName", MonitoringEntityTransformer_IdToAddOnDisplayName, transformOnRawExport: true);
            RegisterTransformer("AccessRuleTransformer", AccessRuleTransformer, transformOnRawExport: true);
            RegisterTransformer("IntraSourceRoleTransformer", IntraSourceRoleTransformer, transformOnRawExport: true);
            RegisterTransformer("DateTimeNeverUsedTransformer_withRelativeNumberOfDays", DateTimeNeverUsedTransformer_withRelativeNumberOfDays);
            RegisterTransformer("DateTransformer_NeverUsed", DateTransformer_NeverUsed);
            RegisterTransformer("ChangeInfoTransformerForUI", ChangeInfoTransformerForUI);
            RegisterTransformer("ReminderStatusInfoTransformer", ReminderStatusInfoTransformer);
            RegisterTransformer("AttributeIdToNameTransformer", AttributeIdToNameTransformer);
            RegisterTransformer("WorkflowActionsNameTransformer", WorkflowActionsNameTransformer, transformOnRawExport: true);
            RegisterTransformer("CreatedByToDisplayName", CreatedByToDisplayName, transformOnRawExport: true);
            RegisterTransformer("ServiceIdTransformer", ServiceIdTransformer);
            RegisterTransformer("MgmtOutputValueTransformer", MgmtOutputValueTransformer);
            RegisterTransformer("MgmtExecutionMsgTransformer", MgmtExecutionMsgTransformer);
            RegisterTransformer("AlertsTransformer", AlertsTransformer);
            RegisterTransformer("AesCryptoMaskTransformer", AesCryptoMaskTransformer);
            RegisterTransformer("UrltoLastTwoSegmentTransfomer", UrltoLastTwoSegmentTransfomer);
            RegisterTransformer("MgmtParentExecutionMsgTransformer", MgmtParentExecutionMsgTransformer);
        }
        /// <summary>
        /// Reads the value as whole seconds and keeps one unit, up to weeks. For example, 90061
        /// seconds (one day, one hour, one minute and one second) shows as "1 day".
        /// </summary>
        private static dynamic Seconds_to_Humanize(object value, object obj = null)
        {
            return Humanize(value, obj, t => t.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week));
        }
        /// <summary>
        /// Caps the unit at hours, so the same 90061 seconds shows as "25 hours" instead of "1
        /// day".
        /// </summary>
        private static dynamic Seconds_to_Humanize_Hour(object value, object obj = null)
        {
            return Humanize(value, obj, t => t.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Hour));
        }
        /// <summary>
        /// Keeps up to three units with days as the largest, so 90061 seconds gives "1 day, 1 hour,
        /// 1 minute".
        /// </summary>
        private static dynamic Seconds_to_Humanize_Day_Hour_Min(object value, object obj = null)
        {
            return Humanize(value, obj, t => t.Humanize(precision: 3, maxUnit: Humanizer.Localisation.TimeUnit.Day));
        }
        /// <summary>
        /// Uses three units between seconds and hours, so 3725 seconds gives "1 hour, 2 minutes, 5
        /// seconds".
        /// </summary>
        public static object Seconds_to_Humanize_Hour_Min_Sec(object value, object obj = null)
        {
            return Humanize(value, obj, t => t.Humanize(precision: 3, minUnit: Humanizer.Localisation.TimeUnit.Second, maxUnit: Humanizer.Localisation.TimeUnit.Hour));
        }

        /// <summary>
        /// Reports whether a name can be resolved, without building anything. It accepts exact
        /// registered names, and prefixed names whose key part exists in one of the spreadsheet
        /// tables. "MultiValue:" is checked against countTransformers because MultiValueTransformer
        /// reads its singular and plural texts from that table.
        /// </summary>
        public static bool IsTransFormerWasRegister(string transformerName)
        {
            if (registeredTransformer.ContainsKey(transformerName))
            {
                return true;
            }
            else if (transformerName.StartsWithAnyOf("Count:") || transformerName.StartsWithAnyOf("MultiValue:"))
            {
                // For example, "Count:Day" splits into "Count" and "Day". Only "day" is looked up,
                // in lower case, because LoadCountTransformers stores its ids lower-cased.
                string[] countFormat = transformerName.Split(':');
                return countTransformers.ContainsKey(countFormat[1].ToLower());
            }
            else if (transformerName.StartsWithAnyOf("CommaSeparatedStr:"))
            {
                // Splits on the whole prefix string, so element 1 is everything after
                // "CommaSeparatedStr:". It is lower-cased to match the keys that
                // LoadCommaSeparatStrTransformers stores.
                string[] commaSeparatedStrFormat = transformerName.Split("CommaSeparatedStr:");
                return strCountTransformers.ContainsKey(commaSeparatedStrFormat[1].ToLower());
            }
            else if (transformerName.StartsWithAnyOf("BooleanTransformer_Type", "NullableBooleanTransformer_Type"))
            {
                string[] boolFormat = transformerName.Split(new string[] { "BooleanTransformer_Type" }, StringSplitOptions.None);
                return booleanTransformeres.ContainsKey(boolFormat[1]);
            }
            return false;
        }
        /// <summary>
        /// Shared by the Seconds_to_Humanize transformers: the value is read as seconds and the
        /// caller's lambda picks the units. Convert.ToInt64 rounds fractional input to the nearest
        /// even whole number, so 0.4 seconds becomes 0 and shows "-". The TimeSpan's own ToString
        /// text is passed to ExceptionUtil.Try as the alternative result.
        /// </summary>
        public static dynamic Humanize(dynamic value, dynamic obj, Func<TimeSpan, dynamic> humanizeOption)
        {
            if (value == null) return '-';
            if (Convert.ToInt64(value) == 0)
            {
                return "-";
            }
            TimeSpan timeSpan = TimeSpan.FromSeconds(Convert.ToInt64(value));
            dynamic split = ExceptionUtil.Try(() => humanizeOption(timeSpan), timeSpan.ToString());
            // Humanizer writes "no time" for an empty span; that text is shown as "-" so it
            // matches the zero case above.
            if (split.Equals("no time"))
            {
                return "-";
            }
            return split;
        }
        /// <summary>
        /// Turns a technician login id into that account's display name; null and 0 give "-".
        /// CreatedByToDisplayName does the same lookup but shows a fixed label for 0.
        /// </summary>
        public static dynamic AdminIdToDisplayName(dynamic value, dynamic obj = null)
        {
            long adminId = value is not null ? Convert.ToInt64(value) : 0;
            if (adminId != 0)
            {
                Account account = AccountManager.GetTechnicianById(adminId);
                return account.displayName;
            }
            else
            {
                return "-";
            }
        }
        /// <summary>
        /// Null or 0 shows "-". Otherwise the microservice display name comes from the config
        /// cache, and the null-conditional gives null when the id is unknown.
        /// </summary>
        public static dynamic ServiceIdTransformer(dynamic value, dynamic obj = null)
        {
            return value is null || (int)value == 0 ? "-" : MicroserviceConfigCache.GetMicroserviceById((int)value)?.DisplayName;
        }

        /// <summary>
        /// Humanizes a TimeSpan directly to one unit, up to weeks. For example, ten days gives "1
        /// week", and a zero span gives "-".
        /// </summary>
        public static dynamic Humanize(TimeSpan timeSpan)
        {
            dynamic split = ExceptionUtil.Try(() => timeSpan.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week), timeSpan.ToString());
            if (split.Equals("no time"))
            {
                return "-";
            }
            return split;
        }
        /// <summary>
        /// The value is unboxed with a double cast, so it must arrive as a boxed double. The result
        /// is rounded to two places and formatted in the current culture with " %" appended;
        /// 33.3333 gives "33.33 %", and 99.996 rounds to 100 and prints "100 %".
        /// </summary>
        private static dynamic Percentage_ValueTransformer(object value, object obj = null)
        {
            if (value.ToString().IsNullOrEmpty() || (double)value == 0)
            {
                return '-';
            }
            double formattedValue = Math.Round((double)value, 2);
            if (formattedValue == 100.00)
            {
                return "100 %";
            }
            return formattedValue.ToString() + " %";
        }
        private static dynamic StringTransformer_WithSquareBracket(object value, object obj = null)
        {
            if (value.ToString().IsNullOrEmpty() || value.ToString() == "[]")
            {
                return '-';
            }
            // The character class matches "]", "[" and the double quote, and each one becomes a
            // space; a space is then added after every comma. The result is not trimmed, so
            // ["a","b"] becomes "  a ,  b  ".
            return Regex.Replace(value.ToString(), "[][\"]", " ").Replace(",", ", ");
        }
        /// <summary>
        /// Reads the value as ticks and keeps one unit, up to weeks. For example, 36,000,000,000
        /// ticks is one hour and shows as "1 hour"; a zero value gives "no time", which is shown as
        /// "-".
        /// </summary>
        private static dynamic TicksTransformer(dynamic value, dynamic obj = null)
        {
            long seconds = Convert.ToInt64(value);
            TimeSpan ticksTimeSpan = TimeSpan.FromTicks(seconds);
            dynamic split = ExceptionUtil.Try(() => ticksTimeSpan.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week), ticksTimeSpan.ToString());
            if (split.Equals("no time"))
            {
                return "-";
            }
            return split;
        }
        /// <summary>
        /// Gives whole minutes for exports. Zero stays 0, and spans of one second to ninety seconds
        /// become 1; anything else is rounded with Math.Round, which rounds halves to the even
        /// number. For example, 1,500,000,000 ticks is 2.5 minutes and becomes 2. Spans under one
        /// second round to 0. The first branches return a boxed int, the last one a boxed double.
        /// </summary>
        private static object TicksTransformer_toMinutes_raw(object value, object obj = null)
        {
            if (value == null)
            {
                return 0;
            }
            long ticks = Convert.ToInt64(value);
            if (ticks == 0)
            {
                return 0;
            }
            if (ticks >= 10000000 && ticks <= 900000000)
            {
                return 1;//any thing between 1 second and 1.5 min is rounded to 1 minute
            }
            return Math.Round(TimeSpan.FromTicks(ticks).TotalMinutes);
        }
        /// <summary>
        /// Builds on the raw minute count, so the same rounding applies; for example, 3,000,000,000
        /// ticks gives "5 Minutes". The count is compared as text because it may be a boxed int or
        /// a boxed double, and both print a whole 1 as "1".
        /// </summary>
        private static dynamic TicksTransformer_toMinutes(dynamic value, dynamic obj = null)
        {
            object minutes = TicksTransformer_toMinutes_raw(value);
            if (Convert.ToInt64(minutes) == 0)
            {
                return "-";
            }
            return minutes.ToString().Equals("1") ? "1 Minute" : $"{minutes} Minutes";
        }

        /// <summary>
        /// Gives fractional hours for exports, rounded to two places and not first rounded to whole
        /// minutes; 90 minutes exports as 1.5.
        /// </summary>
        private static object TicksTransformer_toHoursAndMinutes_raw(object value, object obj = null)
        {
            return Math.Round(TimeSpan.FromTicks(Convert.ToInt64(value)).TotalHours, 2);
        }
        /// <summary>
        /// Splits the rounded minute count into hours and minutes: 95 minutes gives "1 Hour 35
        /// Minutes", and 120 gives "2 Hours " with a trailing space. A value that rounds to zero
        /// minutes gives "-".
        /// </summary>
        private static dynamic TicksTransformer_toHoursAndMinutes(dynamic value, dynamic obj = null)
        {
            long tolatlMinutes = Convert.ToInt64(TicksTransformer_toMinutes_raw(value));
            long hours = tolatlMinutes / 60;
            long minutes = tolatlMinutes % 60;
            if (hours.Equals(0) && minutes.Equals(0))
            {
                return "-";
            }
            // From one day upward the minutes are dropped, so 1500 minutes shows only "25 Hours ".
            if (hours >= 24)
            {
                return $"{hours} Hours ";
            }
            return (hours.Equals(0) ? "" : (hours.Equals(1) ? "1 Hour " : $"{hours} Hours "))
                + (minutes.Equals(0) ? "" : (minutes.Equals(1) ? "1 Minute" : $"{minutes} Minutes"));
        }
        /// <summary>
        /// Only scope type 1 has a label. Every other number, including 0, gives "Unknown".
        /// </summary>
        private static dynamic ScopeTypeTransformer(dynamic value, dynamic obj = null)
        {
            int scopeType = (int)value;
            switch (scopeType)
            {
                case 1:
                    return "Microsoft 365 Tenant";
                default:
                    return "Unknown";
            }
        }
        /// <summary>
        /// Looks the report up in ReportConfigCache. When no report matches, the id is returned
        /// unchanged instead of "-".
        /// </summary>
        private static dynamic ReportIdTransformer(dynamic value, dynamic obj = null)
        {
            int reportId = (int)value;
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);
            if (reportConfig is not null)
            {
                return reportConfig.reportName;
            }
            return value;
        }
        /// <summary>
        /// Null or the all-zero Guid text shows "-". Any other value is returned as it came in,
        /// with no formatting.
        /// </summary>
        private static dynamic EmptyGuidTransformer(dynamic value, dynamic obj = null)
        {
            if (value == null || value.ToString() == "00000000-0000-0000-0000-000000000000")
            {
                return '-';
            }
            return value;
        }
        /// <summary>
        /// Replaces every space with a comma, so "a b c" becomes "a,b,c". The value is cast to
        /// string, and null or empty text gives "-".
        /// </summary>
        private static dynamic StringTransformer_withSpace(dynamic value, dynamic obj = null)
        {
            string _value = (string)value;
            if (_value.IsNullOrEmpty()) return '-';
            return value.ToString().Replace(' ', ',');
        }
        /// <summary>
        /// Calls the four-argument CountTransformer with no zero text, so 0 gives "-", 1 gives "1
        /// Alert" and 3 gives "3 Alerts".
        /// </summary>
        public static dynamic AlertsTransformer(dynamic value, dynamic obj = null)
        {
            return CountTransformer(value, "Alert", "Alerts", null);
        }
        /// <summary>
        /// Text that SecurityCryptoMask reports as encrypted is replaced by its display text; any
        /// other text goes through DecodeMaskValue. If either result is empty, "-" is shown.
        /// </summary>
        public static dynamic AesCryptoMaskTransformer(dynamic value, dynamic obj = null)
        {
            string _value = (string)value;
            if (_value.IsNullOrEmpty()) return '-';
            if (SecurityCryptoMask.IsEncrypted(_value))
                _value = SecurityCryptoMask.GetDisplayText(_value);
            else
                _value = SecurityCryptoMask.DecodeMaskValue(_value);
            if (_value.IsNullOrEmpty()) return '-';
            return _value;
        }

        /// <summary>
        /// Every table must exist before the loaders run, because the loaders write into them. Each
        /// loader catches and logs its own exceptions, so a missing or malformed spreadsheet does
        /// not stop the later loaders. The outer catch only logs at Info level.
        /// </summary>
        static ValueTransformer()
        {
            try
            {
                MgmtAttributeTransformer = new Dictionary<int, Func<dynamic, dynamic, dynamic>> { };
                countTransformers = new Dictionary<string, List<string>>();
                // Boolean keys ignore case through the comparer, while the count and
                // comma-separated tables lower-case their keys when loading and when looking up.
                booleanTransformeres = new Dictionary<string, List<string>>(
                                           StringComparer.OrdinalIgnoreCase);
                strCountTransformers = new Dictionary<string, List<object>>();
                registeredTransformer = new Dictionary<string, Func<dynamic, dynamic, dynamic>>();
                rawExportRegisteredTransformer = new HashSet<string> { };
                attributeTagDetails = new Dictionary<string, List<string>>();
                transformerSuffixes = new Dictionary<string, List<string>>();
                LoadTransformerDetails();
                rawTransformers = new Dictionary<string, Func<dynamic, dynamic, dynamic>>();
                LoadCountTransformers();
                LoadBooleanTransformer();
                LoadCommaSeparatStrTransformers();
            }
            catch (Exception)
            {
                Log.Info("Exception occurred in Value Transformer");
            }
        }

        /// <summary>
        /// Opens the workbook only to read the first sheet's name, then hands that name to
        /// ExcelLoader, which maps each row onto transformerDetail. The callback returns true for
        /// every row, including null rows, and fills attributeTagDetails and transformerSuffixes.
        /// </summary>
        private static void LoadTransformerDetails()
        {
            try
            {
                var excelPath = Plugin.Essentials.configDirectory + "/TransformerDetails.xls";
                ExcelUtil excelUtil = new ExcelUtil(excelPath);
                var workbook = excelUtil.getExcelWorkBook();
                var worksheet = workbook.GetSheetAt(0);
                ExcelToTable.ExcelLoader.LoadExcelSheet1<transformerDetail>(excelPath, worksheet.SheetName,
                  transform =>
                  {
                      if (transform is not null)
                      {
                          if (StringExtensions.IsNullOrEmpty(transform.attributeTags).IsFalse())
                          {
                              attributeTagDetails.Add(transform.transformer, new List<string>(2) { transform.conditions, transform.attributeTags });
                          }
                          // The list always has four slots, in the order singular, plural, zero
                          // text and symbol; empty fields are kept as they were read.
                          if (StringExtensions.IsNullOrEmpty(transform.singular).IsFalse()
                           || StringExtensions.IsNullOrEmpty(transform.plural).IsFalse()
                           || StringExtensions.IsNullOrEmpty(transform.zeroText).IsFalse()
                           || StringExtensions.IsNullOrEmpty(transform.symbol).IsFalse())
                          {
                              transformerSuffixes.Add(transform.transformer, new List<string>(4) { transform.singular, transform.plural, transform.zeroText, transform.symbol });
                          }
                      }
                      return true;
                  });
            }
            catch (Exception ex)
            {
                Log.Error($"Exception occurred while loading QuickSearches by transformers + {ex.ToJsonString()}");
            }
        }

        /// <summary>
        /// Uses sheet index 1 of countTransformers.xls; the same workbook feeds
        /// LoadCountTransformers (sheet 0) and LoadCommaSeparatStrTransformers (sheet 2), and each
        /// loader opens it separately. Entries are set through the indexer, so a later row with the
        /// same name replaces an earlier one.
        /// </summary>
        private static void LoadBooleanTransformer()
        {
            try
            {

                var excelPath = Plugin.Essentials.configDirectory + "/countTransformers.xls";
                ExcelUtil excelUtil = new ExcelUtil(excelPath);
                var workbook = excelUtil.getExcelWorkBook();
                var worksheet = workbook.GetSheetAt(1);
                ExcelToTable.ExcelLoader.LoadExcelSheet1<booleanTransformers>(excelPath, worksheet.SheetName,
                obj =>
                {
                    if (obj != null) booleanTransformeres[obj.booleanAttribute] = new List<string>(3) { obj.trueValue, obj.falseValue, obj.nullValue };
                    return true;
                });
            }
            catch (Exception)
            {
                Log.Error("Exception occurred while loading boolean transformers");
            }
        }

        /// <summary>
        /// Public, so it can be called again to reload the table. The indexer updates keys already
        /// present but never removes ids that have since left the sheet.
        /// </summary>
        public static void LoadCountTransformers()
        {
            try
            {
                var excelPath = Plugin.Essentials.configDirectory + "/countTransformers.xls";
                ExcelUtil excelUtil = new ExcelUtil(excelPath);
                var workbook = excelUtil.getExcelWorkBook();
                var worksheet = workbook.GetSheetAt(0);
                ExcelToTable.ExcelLoader.LoadExcelSheet1<loadCountTransformers>(excelPath, worksheet.SheetName,
                obj =>
                {
                    if (obj != null)
                    {
                        // The ids are lower-cased here, so every lookup has to lower-case its key
                        // too. RegisterComputedTransformerFunc uses ToLowerInvariant and
                        // IsTransFormerWasRegister uses ToLower.
                        obj.id = obj.id.ToLowerInvariant();
                        countTransformers[obj.id] = new List<string>(3) { obj.singular, obj.plural, obj.zeroText };
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                Log.Error("Exception occurred in Loading Count Transformers");
            }
        }

        /// <summary>
        /// Loads sheet index 2. Each list holds singular, plural, zero text and the isNeedSingular
        /// flag; CommaSeparatedStrTypeTransformer casts the fourth item to bool, so that column
        /// must load as a bool.
        /// </summary>
        public static void LoadCommaSeparatStrTransformers()
        {
            try
            {
                var excelPath = Plugin.Essentials.configDirectory + "/countTransformers.xls";
                ExcelUtil excelUtil = new ExcelUtil(excelPath);
                var workbook = excelUtil.getExcelWorkBook();
                var worksheet = workbook.GetSheetAt(2);
                ExcelToTable.ExcelLoader.LoadExcelSheet1<stringCountTransformers>(excelPath, worksheet.SheetName,
                obj =>
                {
                    if (obj != null)
                    {
                        obj.key = obj.key.ToLowerInvariant();
                        strCountTransformers[obj.key] = new List<object>(4) { obj.singular, obj.plural, obj.zeroText, obj.isNeedSingular };
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                Log.Error("Exception occurred in Loading Count Transformers");
            }
        }

        /// <summary>
        /// If the GlobalSettings feature is not licensed, the profile lookup uses user id 0 instead
        /// of the logged-in user. The method returns null when no profile row exists or its
        /// clientTransformer is empty, so callers can fall through to the next source.
        /// </summary>
        public static string GetProfileBasedTransformerName(int moduleId, int reportId, int filterId, int attributeId)
        {
            bool isAllowed = LicenseManagement.CheckIsFeatureAllowed(FeatureNames.GlobalSettings);
            long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
            if (!isAllowed) loggedInUserId = 0;
            ProfiledReportAttributes currentProfileAttributesData = ProfiledReportAttributesCache.GetProfiledAttributesObject(loggedInUserId, moduleId, reportId, filterId, attributeId);
            if (currentProfileAttributesData != null && !string.IsNullOrEmpty(currentProfileAttributesData.clientTransformer))
                return currentProfileAttributesData.clientTransformer;
            return null;

        }
        ///<summary> 
        /// Purpose: Transformers on data objects like Reminder and UserAlert
        /// Since they do not have attributes present in REPORTSATTRIBUTES, we use the attribute/clientTransfromer directly instead of adding attribute info to db 
        ///</summary>
        public static dynamic GetTransformedValue(string clientTransformerName, dynamic value, dynamic obj = null)
        {
            // An unknown, non-empty name gets one attempt to be built as a prefixed transformer,
            // and then the table is checked again. A name that cannot be built is never cached, so
            // the build attempt and its error log repeat on every call with that name.
            try
            {
                if (!string.IsNullOrEmpty(clientTransformerName) && !registeredTransformer.ContainsKey(clientTransformerName))
                {
                    RegisterComputedTransformerFunc(clientTransformerName);
                }
                if (!string.IsNullOrEmpty(clientTransformerName) && registeredTransformer.ContainsKey(clientTransformerName))
                {
                    return registeredTransformer[clientTransformerName](value, obj);
                }
                // Reached only when no transformer applied: null becomes "-" and any other value
                // passes through unchanged.
                if (value == null) return "-";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // After an exception the parameter still holds the input, so a failing transformer
            // shows the untransformed value.
            return value;
        }
        ///<summary>
        /// Purpose: To create and assign computed Transformer functions to the corresponding transformer
        ///</summary>
        /// 
        public static void RegisterComputedTransformerFunc(string clientTransformerName, int attributeId = 0, bool isMgmt = false)
        {
            // Rebuilt on every call. Each entry receives the full name split on ':' and returns a
            // closure over those pieces, so for example "Flag32:T" calls EnumTransformer("Flag32",
            // "T", v), "MultiValueDictionary:Enum:T" uses pieces 1 and 2, "Count:Day" reads the
            // "day" row, and "Prefix:$" turns 5 into "$5".
            Dictionary<string, Func<string[], Func<object, object, object>>> registeredPrefixedTransformer = new Dictionary<string, Func<string[], Func<object, object, object>>>(){

            { "Enum", (string[] info) => (value, obj) => EnumTransformer(info[0], info[1],value)},
            { "Flag32", (string[] info) => (value, obj) => EnumTransformer(info[0], info[1], value)},
            { "Flag64",(string[] info) =>  (value, obj) => EnumTransformer(info[0], info[1], value)},
            { "EnumList", (string[] info) => (value, obj) => EnumTransformer(info[0], info[1], value)},
            { "MultiValueDictionary", (string[] info) => (value, obj) => DictionaryEnumTransformer(info[1], info[2], value)},
            { "DictionaryKeyValue", (string[] info) => (value, obj) => DictionaryTransformerKeyValue(info, value)},
            { "Count",(string[] info) =>  (value, obj) => CountTransformer(info[1].ToLowerInvariant(), value, obj)},
            { "MultiValue", (string[] info) => (value, obj) => MultiValueTransformer(info[1].ToLowerInvariant(), value, obj)},
            { "CommaSeparatedStr", (string[] info) => (value, obj) => CommaSeparatedStrTypeTransformer(info[1].ToLowerInvariant(), value, obj)},
            { "BooleanTransformer_Type", (string[] info)=> (value, obj) => BooleanTransformer(info[1], value, obj)},
            { "NullableBooleanTransformer_Type", (string[] info)=> (value, obj) => BooleanTransformer(info[1], value, obj)},
            { "Prefix", (string[] info)=> (value, obj) => PrefixTransformer(info[1], false, value, obj)},
            { "PrefixWithSpace", (string[] info)=> (value, obj) => PrefixTransformer(info[1], true, value, obj)},
            { "backlinkingAttributeTransformer", (string[] info)=> (value, obj) => backlinkingAttributeTransformer(info[1], value, obj)}
             };
            // The type is the text before the first colon, or the whole name when there is no
            // colon or it comes first. An unrecognised type is logged and nothing is stored.
            if (isMgmt is false)
            {
                int split = clientTransformerName.IndexOf(':');
                var type = split > 0 ? clientTransformerName.Substring(0, split) : clientTransformerName;
                if (registeredPrefixedTransformer.TryGetValue(type, out var registerFactory))
                {
                    string[] transformerInfo = split > 0 ? clientTransformerName.Split(':') : new[] { type };
                    // Cached under the full name, so later GetTransformedValue calls reuse this
                    // closure without splitting the name again.
                    registeredTransformer[clientTransformerName] = registerFactory(transformerInfo);
                }
                else
                {
                    Log.Error($"Registered transformer is not found for '{clientTransformerName}'");
                }
            }
            else
            {
                // The management path stores the function by attribute id. An already registered
                // name is copied first, and a recognised prefix then replaces it. If neither
                // matches, nothing is stored and nothing is logged, so MgmtChangeDataTransform
                // falls back to Transform.
                if (registeredTransformer.ContainsKey(clientTransformerName))
                {
                    MgmtAttributeTransformer[attributeId] = registeredTransformer[clientTransformerName];
                }
                int split = clientTransformerName.IndexOf(':');
                var type = split > 0 ? clientTransformerName.Substring(0, split) : clientTransformerName;
                if (registeredPrefixedTransformer.TryGetValue(type, out var registerFactory))
                {
                    string[] transformerInfo = split > 0 ? clientTransformerName.Split(':') : new[] { type };
                    MgmtAttributeTransformer[attributeId] = registerFactory(transformerInfo);
                }
            }
        }

        /// <summary>
        /// The first registration of a name wins; a duplicate returns false with a warning. The
        /// raw-export flag is recorded only when the name is new.
        /// </summary>
        public static bool RegisterTransformer(string transformerName, Func<dynamic, dynamic, dynamic> transformer, bool transformOnRawExport = false)
        {
            if (!registeredTransformer.ContainsKey(transformerName))
            {
                registeredTransformer[transformerName] = transformer;
                if (transformOnRawExport) rawExportRegisteredTransformer.Add(transformerName);
                return true;
            }
            Log.Warn($"Already transformer with name '{transformerName}' existed");
            return false;
        }

        ///<summary>
        /// Purpose: To register raw transformer on raw export - csv, xls
        ///</summary>
        public static bool RegisterTransformer(string transformerName, Func<dynamic, dynamic, dynamic> transformer, Func<dynamic, dynamic, dynamic> rawTransformer)
        {
            // Does not add the name to rawExportRegisteredTransformer, because RawTransform
            // already checks rawTransformers first. A null raw function registers the display
            // function only, and a duplicate is logged as an error instead of a warning.
            if (!registeredTransformer.ContainsKey(transformerName))
            {
                registeredTransformer[transformerName] = transformer;
                if (rawTransformer is not null) rawTransformers[transformerName] = rawTransformer;
                return true;
            }
            Log.Error($"Already transformer with name '{transformerName}' existed");
            return false;
        }

        ///<summary>
        /// Purpose: To convert the value from executed UserResults
        ///</summary>
        public static dynamic Transform(int reportId, int attributeId, dynamic value, dynamic obj = null, int filterId = 0, dynamic attributeObj = null, ReportDetails reportDetails = null)
        {
            // The name is chosen from the first non-empty source, in this order: the user-based
            // map from reportDetails (only while GlobalSettings is licensed), then the profile
            // setting, then the attribute's default clientTransformer, and last
            // attributeObj.defaultStaticOptionsPropertyName. Any exception is logged with the
            // attribute id, and the untransformed value is returned.
            try
            {
                int moduleId = 1;
                dynamic profileObj = attributeObj?.defaultStaticOptionsPropertyName;
                ///<summary>
                /// Getting clientTransformer based on the profile
                ///<summary>
                string clienttransformerString = "";
                Dictionary<int, string> userBasedTransformers = GetUserBasedClientTransformer(reportDetails);
                // When the attribute id is missing, TryGetValue sets the out string to null, and
                // the IsNullOrEmpty check below then moves on to the next source.
                if (userBasedTransformers != null && userBasedTransformers.Any() && LicenseManagement.CheckIsFeatureAllowed(FeatureNames.GlobalSettings))
                    userBasedTransformers.TryGetValue(attributeId, out clienttransformerString);
                if (string.IsNullOrEmpty(clienttransformerString))
                    clienttransformerString = GetProfileBasedTransformerName(moduleId, reportId, filterId, attributeId);
                if (string.IsNullOrEmpty(clienttransformerString))
                    clienttransformerString = AttributesCache.GetAttributeByAttributeId(attributeId).clientTransformer;
                if (string.IsNullOrEmpty(clienttransformerString) && !string.IsNullOrEmpty(profileObj))
                    clienttransformerString = profileObj;
                // The value is reassigned only when the call returns normally; if it throws, the
                // catch returns the original input.
                value = GetTransformedValue(clienttransformerString, value, obj);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"attributeId:{attributeId} value:{value}");
            }
            return value;
        }
        /// <summary>
        /// Returns whatever map reportDetails carries, or null without reportDetails. Callers treat
        /// null and an empty map the same way.
        /// </summary>
        public static Dictionary<int, string> GetUserBasedClientTransformer(ReportDetails reportDetails)
        {
            ///<summary> If raw values is asked, then user based encrypt Results
            /// DO NOT FILTER or ADD additional filters in this if condition
            /// Needed for "encryptResults" in Reports Custom View, to show result unencrypted
            ///</summary>
            if (reportDetails is not null) return reportDetails.userBasedClientTransformer;
            return null;
        }
        /// <summary>
        /// A function registered for the attribute in MgmtAttributeTransformer takes priority.
        /// Otherwise the value goes through report-style Transform with report id 0. A null result
        /// is shown as "-".
        /// </summary>
        public static object MgmtChangeDataTransform(int attributeId, object value, object obj = null)
        {
            if (MgmtAttributeTransformer.ContainsKey(attributeId))
                value = MgmtAttributeTransformer[attributeId](value, obj);
            else
                value = ValueTransformer.Transform(0, attributeId, value, obj);

            if (value == null)
                return "-";
            else
                return value;
        }
        /// <summary>
        /// Formats values for CSV and Excel exports. It chooses a name from the report attribute
        /// row when a profile entry exists, and from the attribute default otherwise. A dedicated
        /// raw function wins, then the listed date names export as plain local time, then
        /// raw-export-flagged names and enum or flag names go through the full Transform.
        /// Everything else exports unchanged, with null as empty text.
        /// </summary>
        public static dynamic RawTransform(int reportId, int attributeId, dynamic value, dynamic obj = null, ProfiledAttributesConfigTypes configType = ProfiledAttributesConfigTypes.None, int configTypeId = 0)
        {
            try
            {
                string clientTransformerName = null;
                if (ProfiledReportAttributesCache.CotainsProfileReportAttributes(reportId, attributeId))
                    clientTransformerName = ReportsAttributesCache.reportsAttributesRaw[10][reportId].First(t => t.attributeId == attributeId).clientTransformer;
                if (clientTransformerName.IsNullOrEmpty())
                    clientTransformerName = AttributesCache.GetAttributeByAttributeId(attributeId).clientTransformer;
                if (!clientTransformerName.IsNullOrEmpty() && rawTransformers.ContainsKey(clientTransformerName))
                {
                    return rawTransformers[clientTransformerName](value, obj);
                }
                bool isTrasnformThis = rawExportRegisteredTransformer.Contains(clientTransformerName) || clientTransformerName.StartsWithAnyOf("Enum:", "Flag32", "Flag64");
                // These names export only the local date and time, without text such as "(3 days
                // ago)" that their display functions add.
                if (clientTransformerName.EqualsAnyOf("DateTimeTransformer_withRelativeNumberOfDays", "DateTransformer_toLocalTime", "DateTransformer_LogIn", "DateTransformer_LogOff", "DateTimeTransformer_ExpiryWithRelativeNumberOfDays"))
                {
                    return DateTransformer_toLocalTime(value);
                }
                // Transform resolves the name again from its own sources, so user and profile
                // overrides apply here even if the name chosen above differs.
                if (isTrasnformThis)
                    return Transform(reportId, attributeId, value, obj, configTypeId);
                // Unlike GetTransformedValue, null becomes empty text, so the export cell is blank
                // instead of "-".
                if (value == null) return "";
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"attributeId:{attributeId} value:{value}");
            }
            return value;
        }
        /// <summary>
        /// Reads the value as seconds and keeps two units, up to days, so 90061 seconds gives "1
        /// day, 1 hour". Zero and negative values give "Less than a Second". If the conversion
        /// throws, for example on non-numeric text, the error is logged and the value's own text is
        /// returned.
        /// </summary>
        public static string Seconds_Humanize(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value == null) return "-";
                long val = Convert.ToInt64(value);
                if (val > 0)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(val);
                    return ExceptionUtil.Try(() => ts.Humanize(2, maxUnit: Humanizer.Localisation.TimeUnit.Day), ts.ToString());
                }
                return "Less than a Second";

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }
        /// <summary>
        /// Reads the value as minutes: 0 gives "0 minute", and 90 gives "1 hour" because only one
        /// unit is kept. A value outside the Int32 range makes Convert.ToInt32 throw; the error is
        /// logged and the original text is returned.
        /// </summary>
        public static string Minutes_Humanize(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value == null) return "-";
                int val = Convert.ToInt32(value);
                if (val == 0)
                {
                    return "0 minute";
                }
                TimeSpan ts = TimeSpan.FromMinutes(val);
                return ExceptionUtil.Try(() => ts.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week), ts.ToString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }
        /// <summary>
        /// Reads the value as ticks and keeps two units between seconds and days. For example,
        /// 36,610,000,000 ticks (3661 seconds) gives "1 hour, 1 minute", and zero or negative input
        /// gives "Less than a Second".
        /// </summary>
        public static string TimeSpan_Humanize(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value == null) return "-";
                long val = Convert.ToInt64(value);
                if (val > 0)
                {
                    TimeSpan ts = TimeSpan.FromTicks(val);
                    return ExceptionUtil.Try(() => ts.Humanize(2, maxUnit: Humanizer.Localisation.TimeUnit.Day, minUnit: Humanizer.Localisation.TimeUnit.Second), ts.ToString());
                }
                return "Less than a Second";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }
        /// <summary>
        /// Formats like TimeSpan_Humanize but takes a TimeSpan instead of ticks. A value of any
        /// other type fails the unboxing cast; the error is logged and the value's own text is
        /// returned.
        /// </summary>
        public static string DirectTimeSpan_Humanize(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value == null) return "-";
                TimeSpan val = (TimeSpan)value;
                if (val > TimeSpan.Zero)
                {
                    TimeSpan ts = val;
                    return ExceptionUtil.Try(() => ts.Humanize(2, maxUnit: Humanizer.Localisation.TimeUnit.Day, minUnit: Humanizer.Localisation.TimeUnit.Second), ts.ToString());
                }
                return "Less than a Second";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }
        /// <summary>
        /// Takes a map from attribute name to its list of values. One change shows the display name
        /// with the last value, for example "Updated 'Name' as 'x'". Two or three changes list the
        /// names. Five changes give "Updated A, B and 3 more". An empty map, or a failed cast,
        /// gives "-".
        /// </summary>
        public static string ChangeInfoTransformerForUI(dynamic value, dynamic obj = null)
        {
            try
            {
                Dictionary<string, List<dynamic>> changeInfo = (Dictionary<string, List<dynamic>>)value;
                string[] attributeNames = changeInfo.Keys.ToArray();
                if (changeInfo.Count == 1)
                {
                    return $"Updated '{ManagementObjectManager.GetDisplayName(attributeNames[0])}' as '{changeInfo.Values.Last().Last()}'";
                }
                else if (changeInfo.Count > 1 && changeInfo.Count <= 3)
                {
                    string temp = "Updated ";
                    for (int i = 0; i < attributeNames.Length; i++)
                    {
                        temp += ManagementObjectManager.GetDisplayName(attributeNames[i]);
                        if (i != attributeNames.Length - 1)
                        {
                            temp += ", ";
                        }
                    }
                    return temp;
                }
                else if (changeInfo.Count > 3)
                {
                    return $"Updated {ManagementObjectManager.GetDisplayName(attributeNames[0])}, {ManagementObjectManager.GetDisplayName(attributeNames[1])} and {changeInfo.Count - 2} more";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return "-";
        }
        /// <summary>
        /// Joins each output as "Display Name : value" with ", ". The cast needs the exact
        /// Dictionary&lt;string, dynamic&gt; type, and an empty map gives "-".
        /// </summary>
        public static dynamic MgmtOutputValueTransformer(dynamic value, dynamic obj = null)
        {
            Dictionary<string, dynamic> values = (Dictionary<string, dynamic>)value;
            if (values == null || values.Count == 0) return "-";
            return string.Join(", ", values.Select(kvp => $"{ManagementObjectManager.GetDisplayName(kvp.Key)} : {kvp.Value}"));
        }

        /// <summary>
        /// When the row is a ManagementTaskExecutionLog with an error message, the error replaces
        /// the value.
        /// </summary>
        public static dynamic MgmtExecutionMsgTransformer(dynamic value, dynamic obj = null)
        {
            ManagementTaskExecutionLog execLog = obj as ManagementTaskExecutionLog;
            if (execLog is not null && !execLog.errorMessage.IsNullOrEmpty())
                return execLog.errorMessage;
            return value;
        }

        /// <summary>
        /// 0 gives "Execution" and every other number gives "Revert".
        /// </summary>
        public static dynamic MgmtParentExecutionMsgTransformer(dynamic value, dynamic obj = null)
        {
            return (int)value == 0 ? "Execution" : "Revert";
        }

        /// <summary>
        /// For system reminders (type 1), the row's resolveStatus picks one of four closed labels.
        /// When the row, the property or the status does not match, the reminder type itself is
        /// looked up in the TemplateNotificationStatus enum table. A missing table, a missing entry
        /// or an exception gives "-".
        /// </summary>
        public static string ReminderStatusInfoTransformer(dynamic value, dynamic obj = null)
        {
            try
            {
                // reminderType == SYSTEM
                int reminderType = Convert.ToInt32(value);
                var remidnerRow = obj as dynamic;
                if (remidnerRow is not null && reminderType == 1)
                {
                    // Reads the property by reflection, so the row can be any type. A row without
                    // resolveStatus gives null and falls through to the enum lookup.
                    var resStatus = remidnerRow.GetType().GetProperty("resolveStatus")?.GetValue(obj);
                    if (resStatus is not null)
                    {
                        switch (Convert.ToInt32(resStatus))
                        {
                            case (int)PropertyNotifications.Templating.ReminderResolveStatus.TriggerChanged:
                                return "Closed - Reclassified";
                            case (int)PropertyNotifications.Templating.ReminderResolveStatus.ForceCloseByAdmin:
                                return "Closed - by Admin";
                            case (int)PropertyNotifications.Templating.ReminderResolveStatus.PolicyOnHold:
                                return "Closed - policy Hold";
                            case (int)PropertyNotifications.Templating.ReminderResolveStatus.Resolved:
                                return "Closed - Resolved";
                        }
                    }
                }
                // reminderType == USR(USER), email Tamplate notification status
                Dictionary<dynamic, EnumConfig> enumConfig = CommonEnums.enumsObjectByEnumName.ContainsKey("TemplateNotificationStatus") ? CommonEnums.enumsObjectByEnumName["TemplateNotificationStatus"] : null;
                if (enumConfig is not null)
                {
                    // Looks the key up as a long, so it only matches table entries stored with
                    // long keys; a boxed int key would not be equal to it.
                    return enumConfig.ContainsKey(Convert.ToInt64(reminderType)) ? enumConfig[Convert.ToInt64(reminderType)].displayName : "-";
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return "-";
        }
        private static dynamic UrltoLastTwoSegmentTransfomer(dynamic value, dynamic obj = null)
        {
            string url = value?.ToString();

            if (url.IsNullOrEmpty()) return "-";
            return string.Join('/', url.Split('/', StringSplitOptions.RemoveEmptyEntries)[^2..]);
        }
        /// <summary>
        /// Reads reportId from the row object when one is given; a missing or unconvertible
        /// property leaves it at 0. AttributesCache then gives the display name for that attribute
        /// and report.
        /// </summary>
        public static string AttributeIdToNameTransformer(object value, object obj = null)
        {
            int attributeId = Convert.ToInt32(value);
            int reportId = 0;
            if (obj != null)
            {
                reportId = ExceptionUtil.JustTry(() => Convert.ToInt32(obj.GetPropertyValue("reportId")), 0);
            }
            return AttributesCache.GetAttributeDisplayName(attributeId, reportId);
        }
        /// <summary>
        /// Reads the suffix triple loaded from the first sheet. For a row "day" with "Day", "Days"
        /// and "Today", 3 gives "3 Days" and 0 gives "Today". A key that is not in the table
        /// throws, and GetTransformedValue then logs and returns the raw value.
        /// </summary>
        private static string CountTransformer(string type, dynamic value, dynamic obj = null)
        {
            var values = countTransformers[type];
            return CountTransformer(value, values[0], values[1], values[2]);
        }

        /// <summary>
        /// Uses only the singular and plural texts from the count table; the zero text is not used.
        /// With "user" and "users", the JSON text ["a","b"] gives "2 users (a, b)".
        /// </summary>
        private static string MultiValueTransformer(string type, dynamic value, dynamic obj = null)
        {
            var values = countTransformers[type];
            return MultiValueStringTransformer(value, values[0], values[1]);
        }
        /// <summary>
        /// The loaded isNeedSingular flag decides whether the singular text is passed on.
        /// CommaSeparatedStrCount_Transformer shows the singular as a label only when it receives
        /// one.
        /// </summary>
        private static string CommaSeparatedStrTypeTransformer(string type, dynamic value, dynamic obj = null)
        {
            var values = strCountTransformers[type];
            if ((bool)values[3])
                return CommaSeparatedStrCount_Transformer(value, values[1].ToString(), values[2], values[0]);
            else
                return CommaSeparatedStrCount_Transformer(value, values[1].ToString(), values[2]);
        }
        /// <summary>
        /// Puts the prefix directly before the value, or with a space for "PrefixWithSpace": "$5"
        /// or "$ 5". A null value interpolates as empty, leaving only the prefix.
        /// </summary>
        private static string PrefixTransformer(string prefix, bool addSpace, dynamic value, dynamic obj = null)
        {
            return $"{prefix}{(addSpace ? " " : "")}{value}";
        }
        /// <summary>
        /// Looks the type up case-insensitively in the loaded table. An unknown type shows the
        /// value's own text.
        /// </summary>
        public static string BooleanTransformer(string type, dynamic value, dynamic obj = null)
        {
            if (booleanTransformeres.ContainsKey(type))
            {
                var values = booleanTransformeres[type];
                return BooleanTransformer(value, values[0], values[1], values[2]);
            }
            else
            {
                return value.ToString();
            }

        }

        /// <summary>
        /// Resolves the CLR type with Type.GetType. When there is no CLR type and no report enum
        /// sheet of that name, it logs and returns null, and GetTransformedValue passes that null
        /// on. It then dispatches on category: Enum, Flag32, Flag64 or EnumList. Any other category
        /// returns the value's text, and exceptions are logged and give null.
        /// </summary>
        public static string EnumTransformer(string enumCategory, string enumType, dynamic value)
        {
            try
            {
                Type type = Type.GetType(enumType);
                if (value == null) return "-";

                if (type is null && !ReportEnums.IsReportEnumAvailable(enumType))
                {
                    Log.Error($"Both Type and Enum Sheet is not available for enumCategory:{enumCategory} enumType:{enumType} value:{value}");
                    return null;
                }

                if (enumCategory == "Enum")
                {
                    // An enum-typed value is turned into its integer so that
                    // EnumTransformer_Simple can parse it as a number.
                    if (value.GetType().IsEnum) value = (int)Enum.Parse(type, value.ToString());
                    return EnumTransformer_Simple(type, value.ToString(), enumType);
                }
                if (enumCategory == "Flag32")
                    return EnumTransformer_Flag(type, value.ToString(), false, enumType);
                if (enumCategory == "Flag64")
                    return EnumTransformer_Flag(type, value.ToString(), true, enumType);
                if (enumCategory == "EnumList")
                    return ListOfEnumTransformer(enumType, value);

                return value.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Unknown Error in enumCategory:{enumCategory} enumType:{enumType} value:{value} !!!");
            }
            return null;
        }
        /// <summary>
        /// Null gives empty text. Otherwise each key is named through EnumTransformer and the
        /// result is counted with "item" or "items".
        /// </summary>
        public static string DictionaryEnumTransformer(string enumCategory, string enumType, dynamic value)
        {

            if (value == null) return string.Empty;
            return MultiValueTransformerForEnumJsonDictionary(enumCategory, enumType, value, "item", "items");
        }

        /// <summary>
        /// Round-trips the value through Newtonsoft JSON into Dictionary&lt;string, int&gt;, so
        /// every value must be an integer. Each key and value goes through its own transformer
        /// name; an empty name leaves the part unchanged. One entry shows just "k : v". Up to five
        /// show "3 items (a : 1 , b : 2 , c : 3)", and seven show the first five plus " + 2 items".
        /// </summary>
        public static string GenericDictionaryTransformer(string keyTransformer, string valueTransformer, dynamic value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true)
        {
            try
            {
                if (value == null) return empty;
                Dictionary<string, int> jsonObject = new Dictionary<string, int>();
                string json = JsonConvert.SerializeObject(value);
                jsonObject = json.DeserializeFromJson<Dictionary<string, int>>();
                if ((jsonObject.Count == 1) & noTextForSingleItem)
                {
                    return string.Join(" , ", jsonObject.Select(kv => $"{GetTransformedValue(keyTransformer, kv.Key)} : {GetTransformedValue(valueTransformer, kv.Value)}"));
                }
                if (jsonObject.Count == 0) return empty;
                var count = jsonObject.Count();
                var samples = string.Join(" , ", jsonObject.Take(5).Select(kv => $"{GetTransformedValue(keyTransformer, kv.Key)} : {GetTransformedValue(valueTransformer, kv.Value)}"));
                if (count <= 5)
                {
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})";
                }
                else
                {
                    var remainingCount = count - 5;
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})" + $" + {count - 5} {(remainingCount > 1 ? plural : singular)}";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return empty;
        }

        /// <summary>
        /// Reads the name split on ':' and finds a "key" and a "value" marker word; the words after
        /// each marker rebuild that side's transformer name. For example,
        /// "DictionaryKeyValue:key:Enum:X:value:Count:day" gives key transformer "Enum:X" and value
        /// transformer "Count:day". The markers can come in either order, and a missing side gets
        /// an empty name.
        /// </summary>
        public static string DictionaryTransformerKeyValue(string[] config, dynamic value)
        {
            if (config.Length == 0) return value.ToString();
            int keyIndex = -1;
            int keyDelimeterCount = 0;
            int valueDelimeterCount = 0;
            int valueIndex = -1;
            int temp = -1;
            // temp holds the key marker's position while inside the key section and -1 after
            // "value" is seen. The counts include the marker word itself, so in the example above
            // both counts reach 3.
            for (int i = 0; i < config.Length; i++)
            {
                if (config[i].ToLower() == "value")
                {
                    valueIndex = i;
                    temp = -1;
                }
                else if (config[i].ToLower() == "key")
                {
                    keyIndex = i;
                    temp = i;
                }
                if (temp != -1)
                {
                    keyDelimeterCount++;
                }
                else if (valueIndex != -1)
                {
                    valueDelimeterCount++;
                }
            }
            // Subtracts one to drop the "value" marker from its count; the key count gets the same
            // minus one in its call below.
            temp = valueDelimeterCount - 1;
            // With one following word that word is returned. With more, the words from index+1 to
            // index+count are joined with ':' again, which rebuilds a nested name such as
            // "Enum:X". A missing marker or a zero count gives empty text.
            static string substr(int index, int count, string[] config)
            {
                if (index != -1)
                {
                    if (count > 0)
                    {
                        if (count == 1)
                        {
                            return config[index + 1];
                        }
                        var start = index + 1;
                        var end = index + count;
                        string[] sub = new ArraySegment<string>(config, start, end - start + 1).ToArray<string>();
                        return string.Join(":", sub);
                    }
                }
                return string.Empty;
            }
            string keytransformer = substr(keyIndex, keyDelimeterCount - 1, config);
            string valuetransformer = substr(valueIndex, temp, config);
            return GenericDictionaryTransformer(keytransformer, valuetransformer, value, "item", "items");
        }

        /// <summary>
        /// Treats the value as a sequence and names each item as a simple Enum. Null or empty names
        /// are dropped and the rest are joined with ", ".
        /// </summary>
        public static string ListOfEnumTransformer(string enumType, dynamic value)
        {
            if (value == null) return string.Empty;
            List<string> result = new List<string>();
            foreach (var item in value as IEnumerable)
            {
                var tempResult = EnumTransformer("Enum", enumType, item);
                if (!tempResult.IsNullOrEmpty())
                    result.Add(tempResult);
            };
            return result.Join(", ");
        }
        /// <summary>
        /// Tries the sources in order. With no CLR type, the report enum sheet is the only source.
        /// Otherwise the sheet display name for the type comes first, then the CLR member name,
        /// which is passed through CamelCaseToSpaceSeparated. Enum.Parse accepts undefined numbers
        /// and prints them back as digits, so an undefined 7 shows as "7".
        /// </summary>
        public static string EnumTransformer_Simple(Type type, string value, string enumSheetName = null)
        {
            if (value is null) return "";
            var val = int.Parse(value);
            if (type is null && enumSheetName is not null)
            {
                return ReportEnums.GetDisplayName(enumSheetName, val);
            }

            string displayName = ReportEnums.GetDisplayName(type.Name, val);
            if (!displayName.IsNullOrEmpty()) return displayName;

            // When -1 has no member of its own, Enum.Parse prints "-1" back, which equals the
            // input, so "-" is shown instead.
            if (val == -1) // unknown/unauthorized
            {
                var parsedName = ExceptionUtil.Try(() => Enum.Parse(type, value).ToString(), "-");
                return StringUtil.CamelCaseToSpaceSeparated(parsedName.Equals(value) ? "-" : parsedName);
            }

            var tempVar = ExceptionUtil.Try(() => StringUtil.CamelCaseToSpaceSeparated(Enum.Parse(type, value).ToString()), "-");
            // An undefined 0 comes back as the text "0" and is shown as "-"; other undefined
            // numbers stay as digits.
            if (value == "0" && tempVar == value) return "-";
            return tempVar;
        }
        /// <summary>
        /// The conditional makes val a long in both branches. -1 is first tried as a whole value,
        /// using the sheet and then the CLR name. Otherwise each set bit is named on its own: 5 has
        /// bits 0 and 2, so the names for 1 and 4 are joined with ", ". Bits with no name are
        /// skipped, and "-" is shown when none are named.
        /// </summary>
        public static string EnumTransformer_Flag(Type type, string value, bool isLong = false, string enumSheetName = null)
        {
            // null, -1, 0
            if (value is null) return "";
            var val = isLong ? long.Parse(value) : int.Parse(value);
            string typeName = type?.Name;
            if (val == -1)
            {
                string displayName = ReportEnums.GetDisplayName(typeName ?? enumSheetName, val);
                if (!displayName.IsNullOrEmpty()) return displayName;
                if (type is not null)// unknown/unauthorized
                {
                    var parsedName = ExceptionUtil.Try(() => Enum.Parse(type, value).ToString(), "-");
                    return StringUtil.CamelCaseToSpaceSeparated(parsedName.Equals(value) ? "-" : parsedName);
                }
            }

            // int Flag - long Flag
            List<string> result = new List<string>();
            foreach (var bitPosition in val.GetEnabledPosition())
            {
                // Uses 1L so that bit positions above 31 from Flag64 values do not overflow.
                long bitvVlue = 1L << bitPosition;
                string dispValue = ReportEnums.GetDisplayName(typeName ?? enumSheetName, bitvVlue);
                if (dispValue.IsNullOrEmpty() && type is not null)
                    dispValue = Enum.GetName(type, bitvVlue);
                if (!dispValue.IsNullOrEmpty())
                    result.Add(StringUtil.CamelCaseToSpaceSeparated(dispValue));
            }
            if (result.Count > 0)
                return string.Join(", ", result);
            return "-";

        }

        /// <summary>
        /// Turns JSON array text into items joined with ", ", so "[1,2,3]" gives "1, 2, 3".
        /// </summary>
        public static dynamic ArrayTransformer_withComma(dynamic value, dynamic obj = null)
        {
            return ArrayTransformer_withSplChar(value, ", ");
        }
        public static dynamic DoubleTransformer_toPercentage(dynamic value, dynamic obj = null)
        {
            return DoubleTransformer_toPricision(value, 2) + "%";
        }
        public static dynamic DoubleTransformer_to2digitPrecision(dynamic value, dynamic obj = null)
        {
            return DoubleTransformer_toPricision(value, 2);
        }
        /// <summary>
        /// The value must be a string; the cast to string fails for other types and the catch
        /// returns the value's text. JSON that does not parse is also returned as the original
        /// text. An empty array or empty text gives "-".
        /// </summary>
        private static string ArrayTransformer_withSplChar(dynamic value, string joinString)
        {
            try
            {
                if (value == null) return "-";
                string val = (string)value;


                if (val.IsNullOrEmpty()) return "-";
                var result = val.Trim().DeserializeFromJson<List<dynamic>>();
                if (result != null && result.Count == 0) return "-";

                return string.Join(joinString, result);
            }
            catch
            {
                return value is not null ? value.ToString() : value;
            }
        }
        /// <summary>
        /// Replaces the last comma of the joined text with " and", so a, b, c gives "a, b and c". A
        /// single item is returned unchanged.
        /// </summary>
        public static string ArrayTransformer_withCommaPlusAnd(List<string> value)
        {
            string transformResult = string.Join(", ", value);
            int lastIndex = transformResult.LastIndexOf(',');
            if (lastIndex != -1)
                transformResult = transformResult
                .Remove(lastIndex, 1)
                .Insert(lastIndex, " and");
            return transformResult;
        }
        /// <summary>
        /// Rounds with Math.Round, which sends halves to even, and formats in the current culture.
        /// 3.14159 gives "3.14", or "3,14" where the decimal separator is a comma.
        /// </summary>
        private static string DoubleTransformer_toPricision(dynamic value, int pricision)
        {
            if (value == null) return "-";
            double val = (double)value;
            return Math.Round(val, pricision).ToString(CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Convert.ToInt64 rounds fractional input, so 1234.6 becomes 1235 and shows "1.235K". If
        /// that conversion fails an int cast is tried, and if that also fails the value's own text
        /// is returned.
        /// </summary>
        public static dynamic Count_Representation(dynamic value, dynamic obj = null)
        {
            if (value == null) return "-";
            try
            {
                long x = Convert.ToInt64(value);
                return Count_Convertor(x);
            }
            catch
            {
                try
                {
                    int x = (int)value;
                    return Count_Convertor(x);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Abbreviates with whole units before the dot and the next three digits after it,
        /// zero-padded to three places. For example, 2,345,678 gives "2.345M"
        /// and 1,250,000,000 gives "1.250B". All three strings are built first, and the checks
        /// below pick the largest unit the count reaches. Counts under 1000, including negative
        /// ones, are returned as plain digits.
        /// </summary>
        public static string Count_Convertor(long count)
        {
            var Billion = $"{count / 1000000000}.{count % 1000000000 / 1000000:D3}B";
            var Million = $"{count / 1000000}.{count % 1000000 / 1000:D3}M";
            var Thousand = $"{count / 1000}.{count % 1000:D3}K";

            // The boundaries are inclusive: 999 stays "999", 1000 gives "1.000K", 999,999 gives
            // "999.999K" and 1,000,000 gives "1.000M".
            if (count >= 1000000000) return Billion;
            else if (count >= 1000000) return Million;
            else if (count >= 1000) return Thousand;

            return count.ToString();
        }

        /// <summary>
        /// The -2 and -1 markers are recognised only when the value is a boxed int or long; the
        /// same numbers as text or other types are converted as byte counts. A global storage
        /// setting forces MB or GB output, and otherwise the unit is picked automatically with two
        /// decimals.
        /// </summary>
        public static dynamic MemoryUnitTransformer_fromByteToKbMbGbForUnlimited(dynamic value, dynamic obj = null)
        {
            if (value == null || (value is int or long) && Convert.ToInt64(value) == -2) return "-";
            if ((value is int or long) && Convert.ToInt64(value) == -1) return "Unlimited";
            string globalSettingValue = ProfiledReportAttributesCache.GetGlobalStorageSettings();
            try
            {
                long propertyValue = Convert.ToInt64(value);
                if (globalSettingValue is not null)
                    return GlobalSettings_MemoryUnitTransformer(propertyValue, globalSettingValue, obj);
                return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertByteToKbMbGbTb(propertyValue, 2);
            }
            catch { }
            try
            {
                int propertyValue = Convert.ToInt32(value);
                if (globalSettingValue is not null)
                    return GlobalSettings_MemoryUnitTransformer(propertyValue, globalSettingValue, obj);
                return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertByteToKbMbGbTb(propertyValue, 2);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }

        /// <summary>
        /// Same conversion as the unlimited variant, but only -1 is a marker, and it shows "-".
        /// </summary>
        public static dynamic MemoryUnitTransformer_fromByteToKbMbGb(dynamic value, dynamic obj = null)
        {
            if (value == null || (value is int or long) && Convert.ToInt64(value) == -1) return "-";
            string globalSettingValue = ProfiledReportAttributesCache.GetGlobalStorageSettings();
            try
            {
                long propertyValue = Convert.ToInt64(value);
                if (globalSettingValue is not null)
                    return GlobalSettings_MemoryUnitTransformer(propertyValue, globalSettingValue, obj);
                return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertByteToKbMbGbTb(propertyValue, 2);
            }
            catch { }
            try
            {
                int propertyValue = Convert.ToInt32(value);
                if (globalSettingValue is not null)
                    return GlobalSettings_MemoryUnitTransformer(propertyValue, globalSettingValue, obj);
                return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertByteToKbMbGbTb(propertyValue, 2);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }

        /// <summary>
        /// Compares the setting with the enum member names exactly as written, "MB" and "Gb". The
        /// comparison is case-sensitive, so the stored text must match. A setting naming any other
        /// unit returns null, and the calling transformer returns that null.
        /// </summary>
        private static string GlobalSettings_MemoryUnitTransformer(dynamic value, string globalStorageUnit, dynamic obj = null)
        {
            if (globalStorageUnit == MemoryUnitSize.MB.ToString())
            {
                return MemoryUnitTransformer_fromByteToMB(value, obj);
            }
            else if (globalStorageUnit == MemoryUnitSize.Gb.ToString())
            {
                return MemoryUnitTransformer_fromByteToGB(value, obj);
            }

            return null;
        }
        /// <summary>
        /// Always converts bytes to MB with two decimals, whatever the size. Conversion failures
        /// are logged and the original text is returned.
        /// </summary>
        public static dynamic MemoryUnitTransformer_fromByteToMB(dynamic value, dynamic obj = null)
        {
            if (value == null) return "-";
            try
            {
                long propertyValue = Convert.ToInt64(value);
                return MemoryUnitConverterExtension.ConvertByteToSpecificUnit(propertyValue, 2, Convert.ToString(MemoryUnitSize.MB));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }
        public static dynamic MemoryUnitTransformer_fromByteToGB(dynamic value, dynamic obj = null)
        {
            if (value == null) return "-";
            try
            {
                long propertyValue = Convert.ToInt64(value);
                return MemoryUnitConverterExtension.ConvertByteToSpecificUnit(propertyValue, 2, Convert.ToString(MemoryUnitSize.Gb));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value.ToString();
        }

        /// <summary>
        /// The input is already in MB and is scaled up to GB or TB with two decimals.
        /// </summary>
        public static string MemoryUnitTransformer_fromMbToGbTb(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value is null) return "-";
                long propertyValue = Convert.ToInt64(value);
                return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertMbToGbTb(propertyValue, 2);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value?.ToString();
        }
        /// <summary>
        /// Multiplies by 1024 before the byte scaling, so the input is treated as kilobytes; 2048
        /// becomes 2,097,152 bytes.
        /// </summary>
        public static dynamic MemoryUnitTransformer_TransformByteToKbThenConvert(dynamic value)
        {
            if (value == null) return "-";
            long pValue = Convert.ToInt64(value);
            pValue *= 1024;
            return Zalmevan.Common.Extensions.MemoryUnitConverterExtension.ConvertByteToKbMbGbTb(pValue, 2);
        }
        /// <summary>
        /// With empty suffixes the trailing space is trimmed and only the number remains; 0 has no
        /// zero text and gives "-".
        /// </summary>
        public static string CountTransformer_NoZero(object value, object obj = null)
        {
            return CountTransformer(value, "", "");
        }
        /// <summary>
        /// Parses the text of the value, so "5", 5 and 5L all work; text that long.Parse rejects
        /// falls back to Convert.ChangeType to int. The plural is used only above 1, so 1 and
        /// negative numbers take the singular: -2 with "Day" and "Days" gives "-2 Day". The printed
        /// number is the original value text, not the parsed one.
        /// </summary>
        public static string CountTransformer(object value, string suffixSingular, string suffixPlural, string zeroText = null)
        {
            bool isZeroVal = false;
            bool isGreaterThan_1 = false;
            if (value == null) return "-";

            try
            {
                long val = long.Parse(value.ToString());
                isZeroVal = val == 0;
                isGreaterThan_1 = val > 1;
            }
            catch
            {
                try
                {
                    int val = (int)Convert.ChangeType(value, typeof(int));
                    isZeroVal = val == 0;
                    isGreaterThan_1 = val > 1;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"value:{value.ToJsonString()} {suffixSingular} {suffixPlural}");
                }
            }
            if (isZeroVal)
            {
                return zeroText ?? "-";
            }
            // Trim removes the space left before an empty suffix.
            return StringExtensions.FormatWith("{0} {1}", value, isGreaterThan_1 ? suffixPlural : suffixSingular).Trim();
        }
        /// <summary>
        /// Null or a negative int gives the null text. The int cast is an unboxing, so a boxed bool
        /// lands in the InvalidCastException branch, where Convert.ToBoolean reads it directly. Any
        /// nonzero int counts as true. Other exceptions are logged and leave the result false.
        /// </summary>
        public static string BooleanTransformer(object value, string trueValue, string falseValue, string nullValue = null)
        {
            bool boolvalue1 = false;
            try
            {
                if (value == null || (int)value < 0)
                    return nullValue;
                bool boolvalue = Convert.ToBoolean(Convert.ToInt32(value));
                boolvalue1 = boolvalue;
            }
            catch (InvalidCastException ex)
            {
                bool boolvalue = Convert.ToBoolean(value);
                boolvalue1 = boolvalue;
            }
            catch (Exception ex)
            {
                Log.Warn($"Exception occurred bool value data : {ex.GetBaseException()}");
            }
            return boolvalue1 ? trueValue : falseValue;
        }
        /// <summary>
        /// The third piece of the split keeps the year with the time, so 5 March 2024 at 14:30
        /// gives "5th Mar 2024 14:30". The time shown is the stored one, with no time-zone
        /// conversion.
        /// </summary>
        public static string DateTransformer_dateHumanizeWithMonthName(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime d = Convert.ToDateTime(value);
            string[] m = d.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture).Split('-');
            string nd = "";
            switch (d.Day)
            {
                case 1:
                    nd = d.Day.ToString() + "st";
                    break;
                case 2:
                    nd = d.Day.ToString() + "nd";
                    break;
                case 3:
                    nd = d.Day.ToString() + "rd";
                    break;
                default:
                    nd = d.Day.ToString() + "th";
                    break;
            }
            var dm = d.ToString("MMM", CultureInfo.InvariantCulture);
            return string.Format("{0} {1} {2}", nd, dm, m[2]);
        }
        /// <summary>
        /// Casts the number to DayOfWeek and names it in the current culture; 0 is Sunday.
        /// </summary>
        public static dynamic DateTransformer_dayOfWeek(dynamic value, dynamic obj = null)
        {
            if (value == null)
            {
                return "-";
            }
            DayOfWeek dayOfWeek = (DayOfWeek)value;
            return DateTimeFormatInfo.CurrentInfo?.GetDayName(dayOfWeek);
        }
        /// <summary>
        /// Shows a one-hour window for an hour of the day, 0 to 23: 0 gives "12 AM - 1 AM", 11
        /// gives "11 AM - 12 PM", and 23 gives "11 PM - 12 AM" because 24 wraps to midnight.
        /// </summary>
        public static dynamic HourTransformer_OneHourDuration(dynamic value, dynamic obj = null)
        {
            if (value == null)
            {
                return "-";
            }
            int time = ((int)value);
            int nextTime = time + 1;//01-1hr timespan between time and nextTime
            string startTimeDayFormt = time < 12 ? "AM" : "PM";
            string nextTimeDayFormt = nextTime % 24 < 12 ? "AM" : "PM";

            time = time % 12 == 0 ? 12 : time % 12;
            nextTime = nextTime % 12 == 0 ? 12 : nextTime % 12;
            return $"{time} {startTimeDayFormt} - {nextTime} {nextTimeDayFormt}";

        }
        /// <summary>
        /// Reads minutes since midnight and shows a thirty-minute window; 90 gives "1:30 AM - 2:00
        /// AM". Only a remainder of exactly 30 prints ":30", so 75 shows as "1:00 AM". 1410 ends at
        /// 1440, which wraps to "12:00 AM".
        /// </summary>
        public static dynamic HourTransformer_30MinDuration(dynamic value, dynamic obj = null)
        {
            if (value == null)
            {
                return "-";
            }
            int time = (int)value;
            int localTime = time / 60;//time convted to hours
            int localMin = time % 60;
            string timeStartMin = localMin == 30 ? ":30 " : ":00 ";
            string startTimeDayFormt = localTime < 12 ? timeStartMin + "AM" : timeStartMin + "PM";
            localTime = localTime % 12 == 0 ? 12 : localTime % 12;

            time += 30;
            int localNextTime = time / 60;
            int localNextMin = time % 60;
            string timeEndMin = localNextMin == 30 ? ":30 " : ":00 ";
            string nextTimeDayFormt = localNextTime % 24 < 12 ? timeEndMin + "AM" : timeEndMin + "PM";
            localNextTime = localNextTime % 12 == 0 ? 12 : localNextTime % 12;
            return $"{localTime}{startTimeDayFormt} - {localNextTime}{nextTimeDayFormt}";

        }
        /// <summary>
        /// Counts half-hour slots. 4 gives "2 Hours" and 2 gives "1 Hour" through CountTransformer,
        /// 3 gives "1.5 Hours", 1 gives "30 minutes", and 0 gives "-". A negative odd count such as
        /// -1 falls through to "-1 Sessions".
        /// </summary>
        public static dynamic HourTransformer_From30Minutes(dynamic value, dynamic obj = null)
        {
            if (value == null)
            {
                return "-";
            }
            int time = ((int)value);
            if (time % 2 == 0) return CountTransformer(time / 2, "Hour", "Hours");
            else if (time > 1) return $"{time / 2}.5 Hours";
            else if (time == 1) return $"30 minutes";
            return $"{time} Sessions";

        }
        /// <summary>
        /// Uses the global date format when one is set, without time-zone conversion. Otherwise it
        /// uses "MMMM dd yyyy" in the current culture, for example "March 05 2024".
        /// </summary>
        public static dynamic DateTransformer_withOutTime(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            var transformedValue = DateTimeTransformer_GlobalSettings(dateValue, false);
            if (transformedValue is not null) return transformedValue.ToString();
            return dateValue.ToString("MMMM dd yyyy");
        }
        /// <summary>
        /// Counts whole days from the stored value to the local now, with no time-zone conversion.
        /// Ten days ago gives "... / 10 Days". The same day gives "... / -", because Suffix_Day has
        /// no zero text.
        /// </summary>
        public static dynamic DateTransformer_withNumberOfDays(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            TimeSpan timeDiff = DateTime.Now.Subtract(dateValue);
            int days = timeDiff.Days;
            return dateValue.ToString("MMMM dd yyyy") + " / " + Suffix_Day(days, obj);
        }
        /// <summary>
        /// Converts from UTC and includes the time.
        /// </summary>
        public static dynamic DateTimeTransformer_withRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj, isUTC: true);
        }
        /// <summary>
        /// Passes includeTime false, which also turns off the UTC conversion, so only the date is
        /// printed.
        /// </summary>
        public static dynamic DateTransformer_withRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj, false, false);
        }
        /// <summary>
        /// Prints only the date and time text, without the relative day count.
        /// </summary>
        public static dynamic DateTimeTransformer_removeRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj, true, removeDaysCount: true);
        }
        public static dynamic DateTransformer_removeRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj, false, removeDaysCount: true);
        }
        /// <summary>
        /// Same arguments as DateTimeTransformer_withRelativeNumberOfDays through the defaults, so
        /// both give the same text.
        /// </summary>
        public static dynamic DateTimeTransformer_ExpiryWithRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj);
        }
        /// <summary>
        /// Converts to local time when isUTC is set, formats with the global settings if present,
        /// and otherwise uses the default ToString or ToShortDateString. It appends the day
        /// difference. For a value three calendar days before today the result is "&lt;date&gt; (3
        /// days ago)", a future date gives "(in 2 days)", and the same day gives "(today)".
        /// </summary>
        public static dynamic _DateTimeTransformer_withRelativeNumberOfDays(dynamic value, dynamic obj, bool includeTime = true, bool withDaysAsMain = false, bool isUTC = true, bool removeDaysCount = false)
        {
            if (value == null || (DateTime)value == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            // Without this, a date stored at midnight would move to the previous day in time zones
            // behind UTC.
            if (!includeTime) isUTC = false;
            DateTime localTime = isUTC ? dateValue.ToLocalTime() : dateValue;
            dynamic transformedValue = DateTimeTransformer_GlobalSettings(localTime, includeTime);
            string catalogDateValue = includeTime ? localTime.ToString() : localTime.ToShortDateString();
            if (transformedValue is not null) catalogDateValue = transformedValue;
            // Compares calendar dates only, so 23:59 yesterday already counts as "1 day ago".
            TimeSpan timeDiff = DateTime.Now.Date.Subtract(localTime.Date);
            int days = (int)timeDiff.Days;
            if (removeDaysCount) return catalogDateValue ?? "";
            if (withDaysAsMain) return Suffix_RelativeDay(days, obj) + " (" + catalogDateValue + ")";
            return catalogDateValue + " (" + Suffix_RelativeDay(days, obj) + ")";
        }

        /// <summary>
        /// Returns null when neither a global date format nor a time format is set, so each caller
        /// keeps its own default. With time included both formats are combined in FormatDateTime;
        /// without it only the date format is applied.
        /// </summary>
        public static dynamic DateTimeTransformer_GlobalSettings(DateTime localTime, bool includeTime = true)
        {
            dynamic globalDateSettings = ProfiledReportAttributesCache.GetGlobalDateSettings();
            dynamic globalTimeSettings = ProfiledReportAttributesCache.GetGlobalTimeSettings();

            if (globalDateSettings is not null || globalTimeSettings is not null)
            {
                return includeTime ? FormatDateTime(localTime, globalDateSettings, globalTimeSettings, includeTime) : localTime.ToString(globalDateSettings);
            }
            return null;
        }
        /// <summary>
        /// The "Y" standard format gives month and year in the current culture, for example "March
        /// 2024" under en-US.
        /// </summary>
        public static dynamic DateTransformer_MonthYear(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            return dateValue.ToString("Y");
        }
        /// <summary>
        /// ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind as it is, then the
        /// global format or the default current-culture text is applied.
        /// </summary>
        public static dynamic DateTransformer_toLocalTime(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            DateTime localTime = dateValue.ToLocalTime();
            dynamic transformedValue = DateTimeTransformer_GlobalSettings(localTime);
            if (transformedValue is not null) return transformedValue.ToString();
            return localTime.ToString();
        }
        /// <summary>
        /// Prints the value as stored, with no time-zone conversion and no global format.
        /// </summary>
        public static dynamic DateTransformer_LocalTime(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            return dateValue.ToString();
        }

        /// <summary>
        /// Joins the date and time formats with a space into one custom format; for example,
        /// "dd/MM/yyyy HH:mm" gives "05/03/2024 14:30". Under the current culture, '/' and ':' in
        /// the format become that culture's separators.
        /// </summary>
        public static string FormatDateTime(DateTime date, dynamic dateFormat = null, dynamic timeFormat = null, bool includeTime = true)
        {
            string localDateFormat = dateFormat is not null ? dateFormat.ToString() : null;
            string localTimeFormat = timeFormat is not null ? timeFormat.ToString() : null;

            if (timeFormat is null)
            {
                localTimeFormat = date.TimeOfDay.ToString();
            }

            string formatExpression = includeTime ? localDateFormat + " " + localTimeFormat : localDateFormat;

            return date.ToString(formatExpression, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Counts whole days from the stored value to the local now, with no time-zone conversion,
        /// and passes the count to Suffix_ReadableDays.
        /// </summary>
        public static dynamic DateTransformer_WithOnlyReadableDays(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            TimeSpan timeDiff = DateTime.Now.Subtract(dateValue);
            int days = timeDiff.Days;
            return Suffix_ReadableDays(days, obj);
        }
        /// <summary>
        /// Uses the invariant culture, so the separator is always '/' whatever the current culture.
        /// </summary>
        public static dynamic DateTimeTransformer_toDate(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "-";
            }
            DateTime dateValue = (DateTime)value;
            return dateValue.ToString("MM/dd/yyyy",CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Folds days into years of 365 days, ignoring leap days. 400 gives "1 year 35 days ago",
        /// 730 gives "2 years ago", 1 gives "1 day ago", -5 gives "in 5 days", and 0 gives "today".
        /// </summary>
        public static dynamic Suffix_ReadableDays(dynamic value, dynamic obj = null)
        {
            int days = (int)value;
            int years = Math.Abs(days) / 365;
            int remainingDays = Math.Abs(days) % 365;

            string result;
            if (years > 0)
            {
                result = $"{(years != 1 ? $"{years} years" : "1 year")}";

                if (remainingDays > 0)
                {
                    result += $" {remainingDays} day{(remainingDays > 1 ? "s" : "")}";
                }
            }
            else
            {
                result = CountTransformer(Math.Abs(days), "day", "days", "today");
            }

            if (days > 0)
            {
                result += " ago";
            }
            else if (days < 0)
            {
                result = "in " + result;
            }

            return result;
        }

        /// <summary>
        /// Same wording as Suffix_ReadableDays but without folding into years, so 400 gives "400
        /// days ago".
        /// </summary>
        public static dynamic Suffix_RelativeDay(dynamic value, dynamic obj = null)
        {
            int days = (int)value;
            string returnValue = CountTransformer(Math.Abs(days), "day", "days", "today");

            if (days > 0)
            {
                returnValue += " ago";
            }
            else if (days < 0)
            {
                returnValue = "in " + returnValue;
            }

            return returnValue;
        }
        /// <summary>
        /// Zero has no zero text, so it shows "-"; 1 gives "1 Day".
        /// </summary>
        public static dynamic Suffix_Day(object value, object obj = null)
        {
            return CountTransformer(value, "Day", "Days");
        }
        public static dynamic Suffix_User(object value, object obj = null)
        {
            return CountTransformer(value, "User", "Users");
        }
        /// <summary>
        /// Casts to string. Null, whitespace and the empty JSON array "[]" all show "-".
        /// </summary>
        public static dynamic EmptyStringTransformer(dynamic value, dynamic obj = null)
        {
            string toBeEmpty = (string)value;
            if (toBeEmpty.IsNullOrWhiteSpace() || toBeEmpty == "[]") return "-";
            return toBeEmpty;
        }
        /// <summary>
        /// Null or whitespace text becomes "Unknown"; other text is returned unchanged.
        /// </summary>
        public static dynamic EmptyStringToUnknownTransformer(dynamic value, dynamic obj = null)
        {
            string toBeEmpty = (string)value;
            if (toBeEmpty.IsNullOrWhiteSpace()) return "Unknown";
            return toBeEmpty;
        }
        /// <summary>
        /// Null and empty text are returned as they are; other text is split at camel-case
        /// boundaries.
        /// </summary>
        public static dynamic CamelCaseToSpaceSeparator(dynamic value, dynamic obj = null)
        {
            string source = (string)value;
            if (!source.IsNullOrEmpty()) return StringUtil.CamelCaseToSpaceSeparated(source);
            return source;
        }
        /// <summary>
        /// Parses JSON array text. A single item is returned alone unless noTextForSingleItem is
        /// false, and an empty array gives the empty text. needCommaSeparateValue returns only the
        /// joined items. Otherwise the result is "2 users (a, b)", with every item listed.
        /// </summary>
        public static string MultiValueStringTransformer(object value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true, bool needCommaSeparateValue = false)
        {
            try
            {
                if (value == null || value.ToString().IsNullOrEmpty()) return empty;
                List<dynamic> jsonObject = null;
                jsonObject = value != null ? value.ToString().DeserializeFromJson<List<dynamic>>() : null;
                if (jsonObject.Count == 1 & noTextForSingleItem) return jsonObject[0].ToString();
                if (jsonObject.Count == 0) return empty;
                var samples = string.Join(", ", jsonObject);
                if (needCommaSeparateValue) return samples;
                return $"{jsonObject.Count} {(jsonObject.Count > 1 ? plural : singular)} ({samples})";
            }
            catch (Exception ex)
            {
                Log.Enabled($"Can't able to Deserialize the object: {value}");
                return (string)value;
            }

        }
        /// <summary>
        /// Expects a collection object, not JSON text. A string would serialize to a JSON string
        /// literal, fail to load as a list, and give the empty text. At most five items are listed:
        /// seven give "7 items (a, b, c, d, e) + 2 items". A single null item gives the empty text.
        /// </summary>
        public static string MultiValueTransformerForJson(dynamic value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true)
        {
            try
            {
                if (value == null) return empty;
                List<dynamic> jsonObject = new List<dynamic>();
                string json = JsonConvert.SerializeObject(value);
                jsonObject = json.DeserializeFromJson<List<dynamic>>();
                if (jsonObject.Count == 1 & noTextForSingleItem)
                {
                    if (jsonObject[0] == null) return empty;
                    return jsonObject[0].ToString();
                }
                if (jsonObject.Count == 0) return empty;
                var count = jsonObject.Count();
                var samples = string.Join(", ", jsonObject.Take(5));
                if (count <= 5)
                {
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})";
                }
                else
                {
                    var remainingCount = count - 5;
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})" + $" + {count - 5} {(remainingCount > 1 ? plural : singular)}";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return empty;
        }

        /// <summary>
        /// The values must be integers. A single entry is returned as its JSON text. More entries
        /// give the count with up to five pairs as compact JSON, for example "2 items
        /// ({"a":1,"b":2})".
        /// </summary>
        public static string MultiValueTransformerForJsonDictionary(dynamic value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true)
        {
            try
            {
                if (value == null) return empty;
                Dictionary<string, int> jsonObject = new Dictionary<string, int>();
                string json = JsonConvert.SerializeObject(value);
                jsonObject = json.DeserializeFromJson<Dictionary<string, int>>();
                if ((jsonObject.Count == 1) & noTextForSingleItem)
                {
                    return jsonObject.ToJsonString();
                }
                if (jsonObject.Count == 0) return empty;
                var count = jsonObject.Count();

                JsonSerializerOptions serializeOption = new JsonSerializerOptions() { WriteIndented = false };
                var samples = System.Text.Json.JsonSerializer.Serialize(jsonObject.Take(5).ToDictionary(kv => kv.Key, kv => kv.Value), serializeOption);
                if (count <= 5)
                {
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})";
                }
                else
                {
                    var remainingCount = count - 5;
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})" + $" + {count - 5} {(remainingCount > 1 ? plural : singular)}";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return empty;
        }
        /// <summary>
        /// Keys come from JSON as strings, so for the Enum category they must be numeric text that
        /// int.Parse accepts. {"1":4,"2":7} gives "2 items (Name1 : 4 , Name2 : 7)", where each
        /// name is what EnumTransformer returns for that key.
        /// </summary>
        public static string MultiValueTransformerForEnumJsonDictionary(string enumCategory, string enumType, dynamic value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true)
        {
            try
            {
                if (value == null) return empty;
                Dictionary<string, int> jsonObject = new Dictionary<string, int>();
                string json = JsonConvert.SerializeObject(value);
                jsonObject = json.DeserializeFromJson<Dictionary<string, int>>();
                if ((jsonObject.Count == 1) & noTextForSingleItem)
                {
                    return string.Join(" , ", jsonObject.Select(kv => $"{EnumTransformer(enumCategory, enumType, kv.Key)} : {kv.Value}"));
                }
                if (jsonObject.Count == 0) return empty;
                var count = jsonObject.Count();
                var samples = string.Join(" , ", jsonObject.Take(5).Select(kv => $"{EnumTransformer(enumCategory, enumType, kv.Key)} : {kv.Value}"));
                if (count <= 5)
                {
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})";
                }
                else
                {
                    var remainingCount = count - 5;
                    return $"{count} {(count > 1 ? plural : singular)} ({samples})" + $" + {count - 5} {(remainingCount > 1 ? plural : singular)}";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return empty;
        }
        /// <summary>
        /// Expects JSON text holding a list of objects with a "UPN" field. A single entry returns
        /// its UPN. With more, every entry is counted, but only entries that have a UPN are listed.
        /// </summary>
        public static string MultiValueStringTransformerUPN(object value, string singular, string plural, string empty = "-", bool noTextForSingleItem = true)
        {
            if (value == null || value.ToString().IsNullOrEmpty()) return empty;
            var jsonObject = value.ToString().DeserializeFromJson<List<Dictionary<dynamic, dynamic>>>();
            if (jsonObject.Count == 1 & noTextForSingleItem) return jsonObject[0]["UPN"].ToString();
            if (jsonObject.Count == 0) return empty;
            var userNameList = jsonObject.Where(x => x.ContainsKey("UPN")).Select(x => x["UPN"]).ToList();
            var samples = string.Join(", ", userNameList);
            return $"{jsonObject.Count} {(jsonObject.Count > 1 ? plural : singular)} ({samples})";
        }
        /// <summary>
        /// Returns the number alone, with 0 shown as "-".
        /// </summary>
        public static string NumberTransformer_HypenForZero(dynamic value, dynamic obj = null)
        {
            return CountTransformer(value, "", "", "-");
        }
        /// <summary>
        /// The backreference pairs each opening tag with a closing tag of the same name, so
        /// "&lt;a&gt;1&lt;/a&gt;&lt;b&gt;2&lt;/b&gt;" gives "a: 1, b: 2". Tag names cannot contain
        /// newlines, and '.' does not cross lines, so content spanning lines is not matched. Each
        /// pair is also written to the console. No match gives empty text.
        /// </summary>
        public static string XMLTransformer_ListOfNodesToKeyValue(dynamic value, dynamic obj = null)
        {
            try
            {
                if (value == null) return "";
                string strValue = (string)value;
                if (strValue.IsNullOrEmpty()) return "";
                Regex rx = new Regex("<([^>\n]*)>(.*?)</(\\1)>");
                Match _match = rx.Match(strValue);
                string str = "";
                while (_match.Success)
                {
                    Console.WriteLine("{0}='{1}'", _match.Groups[1], _match.Groups[2]);

                    str += $"{_match.Groups[1]}: {_match.Groups[2]}, ";
                    _match = _match.NextMatch();
                }
                if (!str.IsNullOrEmpty()) str = str.Remove(str.Length - 2);
                return str;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value is not null ? value.ToString() : value;
        }
        #region EmailReport Transformers
        /// <summary>
        /// Looks the policy up in TableCache by its id text. A missing policy gives "Unknown", and
        /// an exception gives "-".
        /// </summary>
        private static dynamic IdTransformer_AlertPolicy(dynamic value, dynamic obj = null)
        {
            try
            {
                string alertpolicyid = value.ToString();
                var alertPolicy = TableCache.Get<AlertPolicy>(alertpolicyid);
                if (alertPolicy == null)
                    return "Unknown";
                return alertPolicy.name;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{value}");
                return "-";
            }
        }
        /// <summary>
        /// Id "0" gets a fixed label. A missing account gives "Unknown", and otherwise the login
        /// name (not the display name) is shown.
        /// </summary>
        private static dynamic IdTransformer_Account(dynamic value, dynamic obj = null)
        {
            try
            {
                string loginid = value.ToString();
                if (loginid == "0")
                {
                    return "ZalmeVan App";
                }
                var account = TableCache.Get<Account>(loginid);
                if (account == null)
                    return "Unknown";
                return account.loginName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{value}");
                return "-";
            }
        }
        #endregion
        /// <summary>
        /// Uses the same precedence as Transform, with two differences: the user-based map is used
        /// without the GlobalSettings license check, and the profile lookup always uses the
        /// logged-in user id with filter 0. The result can be null or empty when the attribute has
        /// no transformer.
        /// </summary>
        public static string GetClientTransformerNameForAttribute(int reportId, Attributes attributeInfo, ReportDetails reportDetails = null)
        {
            ///<summary>
            ///clientTransformer name for profile spefific configured, else initial clientTransformer for attribute, else set it as empty
            /// ProfileType 1 for Report
            ///</summary>
            int profileType = (int)Reporting.DefaultModules.Reports;
            long currentuserId = AppAuthenticator.GetLoggedInUserId();
            Dictionary<int, string> userBasedTransformers = ValueTransformer.GetUserBasedClientTransformer(reportDetails);
            ProfiledReportAttributes profiledAttribute = ProfiledReportAttributesCache.GetProfiledAttributesObject(currentuserId, profileType, reportId, 0, attributeInfo.attributeId, 0);

            string currentTransformerStr;
            if (userBasedTransformers is not null && userBasedTransformers.TryGetValue(attributeInfo.attributeId, out currentTransformerStr))
                return currentTransformerStr;
            else if (profiledAttribute is not null && !string.IsNullOrEmpty(profiledAttribute.clientTransformer))
                return profiledAttribute.clientTransformer;
            else
                return attributeInfo.clientTransformer;
        }

        /// <summary>
        /// Looks up one name for the whole value. Dynamic report enums are tried first. Otherwise
        /// Enum.GetName needs an exact member, so a combination of bits with no member of its own
        /// gives "-"; EnumTransformer_Flag is the one that splits values into bits.
        /// </summary>
        public static object EnumTransformer_Flag_Helper(string typeName, object value, bool isLong = false)
        {
            if (value == null)
                return "";
            if (ReportEnums.IsDynamicEnumType(typeName))
            {
                string name = ReportEnums.GetName(typeName, value);
                if (!name.IsNullOrEmpty()) return name;
            }
            else
            {
                Type type = System.Type.GetType(typeName);
                string typeStr = Convert.ToString(value);
                long typeValue = isLong ? long.Parse(typeStr) : int.Parse(typeStr);

                if (typeValue == -1) // unknown/unauthorized
                {
                    var name = ExceptionUtil.Try(() => Enum.Parse(type, typeStr).ToString(), "-");
                    return StringUtil.CamelCaseToSpaceSeparated(name.Equals(typeStr) ? "-" : name);
                }

                string enumName = Enum.GetName(type, typeValue);
                if (!enumName.IsNullOrEmpty()) return StringUtil.CamelCaseToSpaceSeparated(enumName);
            }
            return "-";
        }

        /// <summary>
        /// Reads a JSON list of "profileType|profileId|intraRole" strings, for example "1|5|2", and
        /// names each rule from the three-level profile cache. Rules with a different token count,
        /// or not found in the cache, are skipped. A cached rule with an empty name shows
        /// "Unknown", and a parse failure gives "-".
        /// </summary>
        public static string DelegationRuleTransformer(dynamic value, dynamic obj = null)
        {
            try
            {
                List<string> result = new List<string>();
                foreach (string rule in ((string)value).DeserializeFromJson<List<string>>())
                {
                    string[] tokens = rule.Split('|');
                    if (tokens.Count() == 3)
                    {
                        int profileType = Convert.ToInt32(tokens[0]);
                        int profileId = Convert.ToInt32(tokens[1]);
                        int intraRole = Convert.ToInt32(tokens[2]);
                        if (DelegationProfileManager.MgmtProfileCache.ContainsKey(profileType) && DelegationProfileManager.MgmtProfileCache[profileType].ContainsKey(profileId) && DelegationProfileManager.MgmtProfileCache[profileType][profileId].ContainsKey(intraRole))
                            result.Add(DelegationProfileManager.MgmtProfileCache[profileType][profileId][intraRole].name.IsNullOrEmpty() ? "Unknown" : DelegationProfileManager.MgmtProfileCache[profileType][profileId][intraRole].name);
                    }
                }
                return result.Join(", ");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, ((string)value).ToJsonString() ?? "");
            }
            return "-";
        }

        /// <summary>
        /// Reads "type|id". "0|0" gives "Product", and any other pair is named by ScopeInfoCache.
        /// Any failure is logged and gives "-".
        /// </summary>
        public static string ScopeFriendlyNameTransformer(dynamic value, dynamic obj = null)
        {
            try
            {
                string[] scopeToken = ((string)value).Split('|');
                int scopeType = Convert.ToInt32(scopeToken[0]);
                int scopeId = Convert.ToInt32(scopeToken[1]);
                if (scopeType == 0 && scopeId == 0) return "Product";
                else return ScopeInfoCache.Get(scopeType, scopeId).FriendlyName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, value.ToString());
            }
            return "-";
        }

        /// <summary>
        /// Any failure, including an id with no config entry, is logged and gives "-".
        /// </summary>
        public static string MonitoringEntityTransformer_IdToAddOnDisplayName(dynamic value, dynamic obj = null)
        {
            try
            {
                return MonitoringEntityConfig.Get(Convert.ToInt32(value)).AddOnDisplayName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, ((object)value).ToJsonString());
            }
            return "-";
        }

        /// <summary>
        /// The regex is not anchored, so any text containing letters, a hyphen and letters, such as
        /// "Get-Item", is returned untouched. Other text is split at camel-case boundaries.
        /// </summary>
        public static string CamelCaseToSpaceSeparatorIgnoringPsCmdlet(dynamic source, dynamic obj = null)
        {
            if (source is not null && Regex.IsMatch((string)source, @"[A-Za-z]+[-][A-Za-z]+")) return source;
            return CamelCaseToSpaceSeparator(source);
        }


        /// <summary>
        /// Handles only dynamic report enums, with the value cast to BitArray. Everything else
        /// gives "-".
        /// </summary>
        public static object EnumTransformer_BitArray_Flag_Helper(string typeName, dynamic value)
        {
            if (value == null)
                return "";
            if (ReportEnums.IsDynamicEnumType(typeName))
            {
                string name = ReportEnums.GetName(typeName, (BitArray)value);
                if (!name.IsNullOrEmpty()) return name;
            }
            return "-";
        }

        public static dynamic EmptyArrayValueTransformer(dynamic value, dynamic obj = null)
        {
            // Null, "[]" and "{}" give "-". The null check comes first and short-circuits, so
            // ToString is never called on null.
            if (!(value is not null && value.ToString() != "[]") || value.ToString() == "{}") return "-";
            return value;
        }

        /// <summary>
        /// Splits on commas. One non-empty piece is shown as "singular ( x )" when a singular label
        /// is given, and as the piece alone otherwise. Several pieces show the count and the
        /// original text, so "a,b,c" with plural "Groups" gives "3 Groups ( a,b,c )". Empty text
        /// gives "-", while null gives the empty text if one is provided.
        /// </summary>
        public static string CommaSeparatedStrCount_Transformer(object value, string pluralAttri, object empty, object singular = null)
        {
            if (value is not null)
            {
                string str = Convert.ToString(value);
                var res = str.Split(',').ToList<string>();

                if (res.Count == 1)
                {
                    if (res[0] != "")
                    {
                        var output = singular is not null ? $"{singular} ( {res[0]} )" : (res[0] ?? "");

                        return output;
                    }
                }
                else if (res.Count > 1)
                    return $"{res.Count} {pluralAttri} ( {value} )";
            }
            else if (empty is not null)
                return empty.ToString() ?? "";
            return "-";
        }

        /// <summary>
        /// Returns a list of names, not a string. The row's profileType selects an access-rule enum
        /// name, and each set bit of the value is named by the first enum entry whose value equals
        /// that bit. An enum name not in ReportEnums gives an empty list, and any exception gives
        /// null.
        /// </summary>
        private static List<string> AccessRuleTransformer(object value, object objectValue = null)
        {
            List<string> output = new List<string>();
            try
            {
                int profileType = (int)objectValue.GetPropertyValue("profileType");
                var configByProfileType = ConfigurationProfileCache.GetConfigByProfileType(profileType);
                var num = Convert.ToInt64(value);
                if (ReportEnums.enumsByEnumName.ContainsKey(configByProfileType.accessRuleEnum))
                {
                    var enumValues = ReportEnums.enumsByEnumName[configByProfileType.accessRuleEnum];
                    foreach (var bitPosition in num.GetEnabledPosition())
                    {
                        output.Add(enumValues.FirstOrDefault(x => (long)x.Value == (1L << bitPosition)).Key);
                    }
                }
                return output;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses JSON text mapping ids to workflow nodes and returns the node names in the order
        /// the dictionary enumerates them. Any failure gives null.
        /// </summary>
        private static List<string> WorkflowActionsNameTransformer(object value, object objectValue = null)
        {
            List<string> output = new List<string>();
            try
            {
                Dictionary<string, WorkflowNode> actions = value.ToString().DeserializeFromJson<Dictionary<string, WorkflowNode>>();

                foreach (var action in actions)
                {
                    output.Add(action.Value.name);
                }
                return output;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads profileId, profileType and the intraRole id list from the row. It runs one
        /// database query per role, matching source profile id, source profile type and role id,
        /// and takes the first match's name. Any failure, including a role with no match, gives
        /// null.
        /// </summary>
        private static List<string> IntraSourceRoleTransformer(object value, object objectValue = null)
        {
            List<string> output = new List<string>();
            try
            {
                int profileId = (int)objectValue.GetPropertyValue("profileId");
                int profileType = (int)objectValue.GetPropertyValue("profileType");

                List<int> intraRoles = (List<int>)objectValue.GetPropertyValue("intraRole");

                foreach (var role in intraRoles)
                {
                    Conjunction conjunction = new Conjunction();
                    conjunction.Add(Restrictions.And(Restrictions.Eq("sourceProfileId", profileId), Restrictions.Eq("sourceProfileType", profileType)));
                    conjunction.Add(Restrictions.Eq("profileId", role));
                    IntraSourceRole src = DBService.FetchDatabaseFirstItem<IntraSourceRole>(conjunction);
                    output.Add(src.name);
                }
                return output;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null or 0 gives a fixed creator label; any other id is named by the technician account's
        /// display name.
        /// </summary>
        public static dynamic CreatedByToDisplayName(dynamic value, dynamic obj = null)
        {
            long loginId = value is not null ? Convert.ToInt64(value) : 0;
            if (loginId != 0)
            {
                Account account = AccountManager.GetTechnicianById(loginId);
                return account.displayName;
            }
            else
            {
                return "ZalmeVan";
            }
        }

        /// <summary>
        /// The type comes from "backlinkingAttributeTransformer:Type". The display column is
        /// mainColumnForDisplay, then mainColumnForDisplayId, then the id column. The value is JSON
        /// text holding a list of rows keyed by attribute id, and the rows' non-null values for
        /// that column are returned as a list. Any failure returns the input unchanged.
        /// </summary>
        public static dynamic backlinkingAttributeTransformer (string type, object value, object obj = null)
        {
            try
            {
                var persistentInfo = PersistentModelInfo.Get(type);
                // Column for reference
                var mainColumn = persistentInfo.mainColumnForDisplay;
                if (mainColumn == null || mainColumn.IsNullOrEmpty()) mainColumn = persistentInfo.mainColumnForDisplayId;
                if (mainColumn == null || mainColumn.IsNullOrEmpty()) mainColumn = persistentInfo.idColumn; // For removing project nullabble exception

                var repoColumnAttribute = AttributesCache.GetAttributeInfo(type, mainColumn);


                var rows = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(value.ToString());
                var res = new List<string>();

                // Kept in `if` because NULLABLE attribute handling with Backlinking `ApplyTo` 
                if (rows != null)
                {
                    foreach (var item in rows)
                    {

                        if (item.TryGetValue(repoColumnAttribute.attributeId.ToString(), out var name) && name != null)
                        {
                            res.Add(name.ToString());
                        }
                    }
                }

                return res;
            }
            catch
            {
                return value;
            }
        }
        /// <summary>
        /// Null and the default date show "Never Used"; other dates show in local time with the
        /// default format.
        /// </summary>
        public static dynamic DateTransformer_NeverUsed(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "Never Used";
            }
            DateTime dateValue = (DateTime)value;
            return dateValue.ToLocalTime().ToString();
        }
        /// <summary>
        /// Uses the same "Never Used" marker, and otherwise gives the UTC-converted date, time and
        /// relative day text.
        /// </summary>
        public static dynamic DateTimeNeverUsedTransformer_withRelativeNumberOfDays(dynamic value, dynamic obj = null)
        {
            if (value == null || Convert.ToDateTime(value) == DefaultDate)
            {
                return "Never Used";
            }
            return _DateTimeTransformer_withRelativeNumberOfDays(value, obj);
        }
    }
}
