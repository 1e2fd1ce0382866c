/*
 * Turns raw report values into chart keys, display labels and common value units. A static table
 * of named transformers is filled once by the static constructor and is shared by Transform and
 * TransformBitArray. Transform handles one value by choosing a date format, a flag helper, a
 * registered transformer or the general ValueTransformer. TransformMultiValue splits bit masks,
 * bit arrays and comma lists into one entry per item and sends each item back through Transform or
 * TransformBitArray. TransformValue converts a single user-entered value from a given unit, and
 * TransformValues rescales a whole series in place to one unit picked by the GetCommon helpers and
 * reports it through its ref parameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.ProductCore.Essentials.ReportChart {
    /// <summary>
    /// Stateless apart from the shared transformer table, so every member is static and can be
    /// called without setup.
    /// </summary>
    public class ChartValueTransformer {
        /// <summary>
        /// Maps a client transformer name to a function taking (value, extra argument) and
        /// returning a display object. None of the registered functions reads the extra argument.
        /// Transform looks names up here with ContainsKey, but TransformBitArray indexes it
        /// directly.
        /// </summary>
        static Dictionary<string, Func<object, object, object>> registeredTransformer;

        /// <summary>
        /// Runs before any static member is used, so the table is always filled before Transform or
        /// TransformBitArray reads it.
        /// </summary>
        static ChartValueTransformer() {
            registeredTransformer = new Dictionary<string, Func<object, object, object>>();
            LoadTransformers();
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each name may be registered only once. A
        /// repeated name would make the static constructor fail and leave the type unusable.
        /// </summary>
        private static void LoadTransformers() {
            // Using same transform_1HourDuration but without "to".
            registeredTransformer.Add("HourTransformer_OneHourDuration", HourTransformer_OneHourDuration_Without_To);
            // Using same transform_30MinDuartion but without "to".
            registeredTransformer.Add("HourTransformer_30MinDuration", HourTransformer_30MinDuration_Without_To);

            registeredTransformer.Add("MaskTransformer_License", MaskTransformer_License);
            registeredTransformer.Add("MaskTransformer_Role", MaskTransformer_Role);
            registeredTransformer.Add("FlagTransformer_AllMFAMethods", FlagTransformer_AllMFAMethods);
        }

        /// <summary>
        /// Turns an hour of the day (0 to 23) into a 12-hour label. For example, 0 gives "12 AM", 9
        /// gives "9 AM", 12 gives "12 PM" and 15 gives "3 PM". The value is converted to double, so
        /// a fractional input keeps its fraction in the label.
        /// </summary>
        private static object HourTransformer_OneHourDuration_Without_To(object value, object obj = null) {
            double hr = Convert.ToDouble(value);
            string displayValue;

            if (hr == 0)
                displayValue = "12 AM";
            else if (hr < 12)
                displayValue = $"{hr} AM";
            else if (hr == 12)
                displayValue = $"{hr} PM";
            else
                displayValue = $"{hr - 12} PM";

            return displayValue;
        }

        /// <summary>
        /// Turns minutes since midnight into a clock label at half-hour resolution. A null value
        /// gives "-".
        /// </summary>
        private static object HourTransformer_30MinDuration_Without_To(object value, object obj = null) {
            if (value == null)
                return "-";

            // This is an unboxing cast, so the value must be a boxed int. A boxed long or double
            // throws InvalidCastException.
            var val = (int)value;
            var hr = val / 60;
            var min = (val % 60);

            // Only a remainder of exactly 30 shows ":30". Any other minute, such as 15 or 45, is
            // labelled ":00".
            var time = min == 30 ? ":30 " : ":00 ";
            var tt = (hr < 12 ? time + "AM" : time + "PM");

            // Maps hour 0 and hour 12 to 12, and folds hours 13 to 23 down to 1 to 11. For
            // example, 810 minutes gives hr 13 and min 30, so the result is "1:30 PM". A value of
            // 0 gives "12:00 AM".
            hr = (hr % 12 == 0) ? 12 : hr % 12;
            string displayValue = hr + tt;
            return displayValue;
        }

        /// <summary>
        /// Delegates to the shared bit-array flag helper with a fixed key, so the label comes
        /// entirely from that helper.
        /// </summary>
        private static object MaskTransformer_License(object value, object obj = null) {
            return ValueTransformer.ValueTransformer.EnumTransformer_BitArray_Flag_Helper("licenseServiceType", value);
        }

        private static object MaskTransformer_Role(object value, object obj = null) {
            return ValueTransformer.ValueTransformer.EnumTransformer_BitArray_Flag_Helper("directoryRoleMaskType", value);
        }

        /// <summary>
        /// Uses the same flag helper form as the Flag32/Flag64 branch of Transform, but with a
        /// fixed type name instead of one parsed from the transformer name.
        /// </summary>
        private static object FlagTransformer_AllMFAMethods(object value, object obj = null) {
            return ValueTransformer.ValueTransformer.EnumTransformer_Flag_Helper("Zalmevan.Office365.Azure.Msol.Data.MsolMFAMethodTypes, Zalmevan.Office365", value, true);
        }

        /// <summary>
        /// Returns (key, label) for one raw value. The key is the raw value, possibly normalized: a
        /// date string for a null date, or 1, 0 or -1 for a bool. The label starts as "-" and is
        /// replaced only when a transformer succeeds.
        /// </summary>
        public static KeyValuePair<object, string> Transform(int reportId, object rawData, Attributes attributeInfo, string aggregationType = null, ReportDetails reportDetails = null) {
            object transformedValue = "-";

            try {
                // Date attributes are formatted here and never reach the registered transformers.
                // The aggregation type picks the granularity of the label.
                if (AttributesUtil.IsDateTimeInputType(attributeInfo.inputType)) {
                    // "groupBy:hour" data holds hour numbers rather than dates, so it is labelled
                    // with the 12-hour transformer.
                    if (aggregationType == "groupBy:hour")
                        transformedValue = HourTransformer_OneHourDuration_Without_To(rawData);
                    else {
                        // Day precision is the default. "groupBy:hourly" adds the hour, and
                        // "groupBy:monthly" or a month-year client transformer drops the day. The
                        // invariant culture keeps month names the same on every server locale.
                        var transformFormat = "dd MMM yyyy";
                        if (aggregationType == "groupBy:hourly")
                            transformFormat = "dd MMM yyyy - hh tt";
                        else if (aggregationType == "groupBy:monthly") {
                            transformFormat = "MMM yyyy";
                        }
                        else if (ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, null) == "DateTransformer_MonthYear")
                            transformFormat = "MMM yyyy";

                        transformedValue = Convert.ToDateTime(rawData).ToString(transformFormat, CultureInfo.InvariantCulture);
                    }

                    // A null date key is replaced by Convert.ToDateTime(null), which is
                    // DateTime.MinValue, written in sortable ISO form. Non-null keys are returned
                    // unchanged.
                    rawData = rawData == null ? Convert.ToDateTime(rawData).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : rawData;
                }
                else {
                    // For non-date attributes, the transformer name decides the path in a fixed
                    // order: Flag32/Flag64 prefix first, then the registered table, then the
                    // general ValueTransformer.
                    string transformerName = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, reportDetails);

                    // The name must contain a colon, and the text after the first colon is passed
                    // as the enum type name. For example, "Flag64:T" passes "T". A name without a
                    // colon throws, and the catch then returns the "-" label.
                    if (transformerName.StartsWithAnyOf(new[] {
                        "Flag32", "Flag64"
                    }))
                        transformedValue = ValueTransformer.ValueTransformer.EnumTransformer_Flag_Helper(transformerName.Split(':')[1], rawData, true);
                    else if (registeredTransformer.ContainsKey(transformerName))
                        transformedValue = registeredTransformer[transformerName](rawData, null);
                    else {
                        // This general path dereferences reportDetails.filterId, so reportDetails
                        // must be non-null here. Otherwise the catch returns the "-" label.
                        transformedValue = ValueTransformer.ValueTransformer.Transform(
                                reportId, attributeInfo.attributeId, rawData, null, reportDetails.filterId, null, reportDetails);

                        if (transformedValue == null)
                            transformedValue = "-";
                    }

                    // Normalizes bool keys: null or -1 gives -1, true gives 1, and false gives 0.
                    // For example, a raw true passes the -1 check because Convert.ToInt16(true) is
                    // 1, and it then maps to 1.
                    if (attributeInfo.dataType == "bool")
                        rawData = rawData != null && Convert.ToInt16(rawData) != -1 ? (Convert.ToBoolean(rawData) ? 1 : 0) : -1;
                }

                // Labels are always strings. Convert.ToString turns a null result into an empty
                // string, which is why the null case above is replaced by "-" first.
                return new KeyValuePair<object, string>(rawData, Convert.ToString(transformedValue));
            }
            catch (Exception e) {
                // Returns whatever was set before the failure. The key may already be normalized
                // and the label may still be "-".
                Log.Exception(e);
                return new KeyValuePair<object, string>(rawData, Convert.ToString(transformedValue));
            }
        }

        /// <summary>
        /// Expands one raw value into one (key, label) entry per selected item. On an exception,
        /// the entries added so far are returned after logging, so the list can be partial or
        /// empty.
        /// </summary>
        public static List<KeyValuePair<object, string>> TransformMultiValue(int reportId, object rawData, Attributes attributeInfo, ReportDetails reportDetails = null) {
            var transformedList = new List<KeyValuePair<object, string>>();

            try {
                if (AttributesUtil.IsBitMaskInputType(attributeInfo.inputType)) {
                    // Bit-array masks are decoded one set position at a time through
                    // TransformBitArray. Integer masks are split into single-flag values and
                    // passed back through Transform.
                    if (attributeInfo.inputType.Equals("bit-mask-bitarray")) {
                        BitArray bitArrays = null;
                        // The bits come from one of three places. BitArray128, BitArray256 and
                        // BitArray512 are converted directly, the generic wrappers expose a
                        // "bitArray" property read by reflection, and anything else is cast to BitArray.
                        if (rawData.GetType() == typeof(BitArray128)) {
                            bitArrays = (BitArray)(BitArray128)rawData;
                        }
                        else if (rawData.GetType() == typeof(BitArray256)) {
                            bitArrays = (BitArray)(BitArray256)rawData;
                        }
                        else if (rawData.GetType() == typeof(BitArray512)) {
                            bitArrays = (BitArray)(BitArray512)rawData;
                        }
                        else if (rawData.GetType().IsGenericType && (rawData.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>) ||
                                rawData.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))) {
                            bitArrays = (BitArray)rawData.GetType().GetProperty("bitArray").GetValue(rawData);
                        }
                        else {
                            bitArrays = (BitArray)rawData;
                        }
                        // Only non-negative positions are used, and each position yields one
                        // entry.
                        var roleArray = bitArrays.GetEnabledPosition();
                        foreach (int pos in roleArray) {
                            if (pos > -1) {
                                // The wrapper type is passed on so TransformBitArray can size its
                                // single-bit array to match the input.
                                var rawValue = TransformBitArray(reportId, pos, attributeInfo, rawData.GetType());
                                transformedList.Add(new KeyValuePair<object, string>(Convert.ToString(rawValue.Key), rawValue.Value));
                            }
                        }
                    }
                    else {
                        // The mask must fit in a long. Negative masks fall through both branches
                        // below and add nothing.
                        long flagMask = Convert.ToInt64(rawData);
                        if (flagMask > 0) {
                            // Each enabled bit index becomes its own flag value. For example, mask
                            // 5 has bits 0 and 2, giving values 1 and 4, and each is transformed
                            // separately.
                            var bitIndices = flagMask.GetEnabledPosition();
                            foreach (var bitPosition in bitIndices) {
                                long bitValue = (long)Math.Pow(2, bitPosition);
                                var rawValue = Transform(reportId, bitValue, attributeInfo, null, reportDetails);
                                transformedList.Add(new KeyValuePair<object, string>(Convert.ToString(rawValue.Key), rawValue.Value));
                            }
                        }
                        else if (flagMask == 0) {
                            // A zero mask still yields one entry, so the "no flags" value gets its
                            // own label instead of an empty list.
                            var rawValue = Transform(reportId, flagMask, attributeInfo, null, reportDetails);
                            transformedList.Add(new KeyValuePair<object, string>(Convert.ToString(rawValue.Key), rawValue.Value));
                        }
                    }
                }
                else if (AttributesUtil.IsMultiStringValueTransformer(reportId, attributeInfo)) {
                    // A null or empty string yields a single "-" entry keyed by the original raw
                    // value.
                    var rawValue = Convert.ToString(rawData);
                    if (rawValue.IsNullOrEmpty())
                        transformedList.Add(new KeyValuePair<object, string>(rawData, "-"));
                    else {
                        // Each comma-separated item is both key and label, untrimmed. For example,
                        // "a, b" gives "a" and " b".
                        var transformedValue = rawValue.Split(',');
                        foreach (var val in transformedValue) {
                            transformedList.Add(new KeyValuePair<object, string>(val, val));
                        }
                    }
                }
                else {
                    // Single-valued attributes yield exactly one entry from Transform.
                    transformedList.Add(Transform(reportId, rawData, attributeInfo, null, reportDetails));
                }
            }
            catch (Exception e) {
                // Errors do not propagate to the caller, which receives the entries built so far.
                Log.Exception(e);
            }

            return transformedList;
        }

        /// <summary>
        /// Labels one set bit of a bit-array mask and computes its key. The label comes from
        /// running the attribute's registered transformer on a fresh array with only that bit set.
        /// </summary>
        private static KeyValuePair<object, string> TransformBitArray(int reportId, int position, Attributes attributeInfo, Type typeInfo) {
            // Size comes from the wrapper type: fixed lengths for the 128, 256 and 512 types, or a
            // static GetLength method for the generic wrappers. For any other type it stays 0.
            int size = 0;
            if (typeInfo == typeof(BitArray128)) {
                size = BitArray128.Length;
            } 
            else if (typeInfo == typeof(BitArray256)) {
                size = BitArray256.Length;
            } 
            else if (typeInfo == typeof(BitArray512)) {
                size = BitArray512.Length;
            }
            else if (typeInfo.IsGenericType && (typeInfo.GetGenericTypeDefinition() == typeof(BitArrayEnum<>) ||
                typeInfo.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))) {
                // GetLength is found by reflection and invoked with no instance and no arguments,
                // so it must be a public static parameterless method on the closed generic type.
                size = (int)typeInfo.GetMethod("GetLength").Invoke(null, null);
            }

            string transformerName = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, null);
            // The fresh array has the same length as the source, so bit positions mean the same
            // thing to the transformer.
            BitArray bitarray = new BitArray(size);

            if (position > -1) {
                bitarray.Set(position, true);
            }

            // The indexer requires the client transformer name to be registered. An unknown name
            // throws KeyNotFoundException, which TransformMultiValue catches and logs.
            var transformedValue = registeredTransformer[transformerName](bitarray, null);
            // The key reverses the bit index from the other end of the array. For example, size
            // 128 and position 5 give key 122. Only one bit is set, so FirstOrDefault returns that
            // position.
            return new KeyValuePair<object, string>(size - (bitarray.GetEnabledPosition().FirstOrDefault()) - 1, Convert.ToString(transformedValue)); ;
        }

        /// <summary>
        /// Converts one user-entered value from the unit named by convertFrom. Without a unit, or
        /// for other input types or transformers, the value is returned unchanged. Unlike the other
        /// public methods, exceptions from this one reach the caller.
        /// </summary>
        public static object TransformValue(object value, int reportId,ReportDetails reportDetails ,Attributes valueAttribute, object convertFrom = null) {
            string valueTransformer = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, valueAttribute, reportDetails);
            // convertFrom must hold an enum member name. If it does not parse, each branch below
            // falls through and the original value is returned.
            if (convertFrom != null && valueAttribute.inputType.EqualsAnyOf("number-input", "storage-input", "time-duration")) {
                if (valueTransformer.EqualsAnyOf("MemoryUnitTransformer_fromByteToKbMbGb", "MemoryUnitTransformer_fromByteToMB", "MemoryUnitTransformer_fromByteToGB")) {
                    // Memory inputs are normalized to whole bytes before the general transformer
                    // formats them, so its byte-based output is in the expected unit.
                    if (Enum.TryParse(Convert.ToString(convertFrom), out MemoryUnitSize convertedMemoryUnit)) {
                        // BYTES inputs are passed through unchanged. All other units are
                        // scaled to bytes first, then Convert.ToInt64 rounds to a whole number.
                        var byteValue = Convert.ToInt64(convertedMemoryUnit.EqualsAnyOf(MemoryUnitSize.BYTES) ? Convert.ToDouble(value) :
                            Convert.ToDouble(value).ConvertToBytes(convertedMemoryUnit));

                        // reportDetails must be non-null because its filterId is read. The same
                        // holds for the TB branch below.
                        return ValueTransformer.ValueTransformer.Transform(reportId, valueAttribute.attributeId, byteValue,
                            null, reportDetails.filterId, null, reportDetails);
                    }
                } else if (valueTransformer == "MemoryUnitTransformer_fromMbToGbTb") {
                    if (Enum.TryParse(Convert.ToString(convertFrom), out MemoryUnitSize convertedMemoryUnit)) {
                        // The input is scaled to bytes and then to TB, unless it is already in TB,
                        // and rounded to a long before formatting.
                        var tbValue = Convert.ToInt64(convertedMemoryUnit.Equals(MemoryUnitSize.TB) ? Convert.ToDouble(value) : Convert.ToDouble(value)
                            .ConvertToBytes(convertedMemoryUnit)
                            .ConvertToMemoryUnitSize(MemoryUnitSize.TB, 0, false));

                        return ValueTransformer.ValueTransformer.Transform(reportId, valueAttribute.attributeId, tbValue,
                            null, reportDetails.filterId, null, reportDetails);
                    }
                } else if (valueTransformer.EqualsAnyOf("TicksTransformer", "Seconds_to_Humanize_Hour", "Seconds_Humanize", "Seconds_to_Humanize_Day_Hour_Min",
                                "Seconds_to_Humanize_Hour_Min_Sec", "TicksTransformer_toMinutes", "TicksTransformer_toHoursAndMinutes", "TimeSpan_Humanize", "Minutes_Humanize",
                                "CountTransformer_Minutes", "HourTransformer_From30Minutes", "Seconds_to_Humanize")) {
                    // Time values are re-expressed in the unit DataViewModelGenerator judges best
                    // for their size and input unit. The transformer itself is not called on this
                    // path.
                    if (Enum.TryParse(Convert.ToString(convertFrom), out TimeUnitConverter convertedTimeUnit)) {
                        var timeUnitValue = Convert.ToDouble(value);
                        var bestUnit = DataViewModelGenerator.GetBestTimeUnit(timeUnitValue, convertedTimeUnit);
                        // Rounded to two decimals before the label is built.
                        var val = Math.Round(DataViewModelGenerator.TransformTimeUnitValue(timeUnitValue, convertedTimeUnit, bestUnit), 2);

                        // Only seconds, minutes, hours and day get a suffix. For any other best
                        // unit the suffix stays empty and the value is returned unchanged.
                        var suffix = "";
                        switch (bestUnit) {
                            case TimeUnitConverter.SECONDS:
                                suffix = "Sec";
                                break;
                            case TimeUnitConverter.MINUTES:
                                suffix = "Min";
                                break;
                            case TimeUnitConverter.HOURS:
                                suffix = "Hr";
                                break;
                            case TimeUnitConverter.DAY:
                                suffix = "Day";
                                break;
                        }
                        if(!suffix.IsNullOrEmpty()) {
                            // The suffix is plural only above 1. For example, 1 gives "1 Hr", 1.5
                            // gives "1.5 Hrs" and 0.5 gives "0.5 Hr".
                            if (val > 1)
                                suffix += "s";

                            // double.ToString uses the current culture here, so the decimal
                            // separator follows the server locale.
                            value = val.ToString() + " " + suffix;
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Rescales the "Value" of every row in place to one unit shared by the whole series and
        /// reports that unit through valueUnit. The list is returned as the same object. On an
        /// exception, rows already converted stay converted and valueUnit keeps any value already
        /// set.
        /// </summary>
        public static List<Dictionary<string, object>> TransformValues(int reportId, List<Dictionary<string, object>> data, ref string valueUnit, Attributes attributeInfo,
            ChartAttribute chartAttribute = null, ReportDetails reportDetails = null) {
            try {
                // Each row must contain a "Value" key, because the indexers below throw otherwise.
                // In most branches, null values become 0.
                if (AttributesUtil.IsNumberInputAttribute(reportId, attributeInfo)) {
                    var valueTransformer = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, reportDetails);
                    if (!valueTransformer.IsNullOrEmpty()) {
                        if (valueTransformer.EqualsAnyOf("MemoryUnitTransformer_fromByteToKbMbGb", "MemoryUnitTransformer_fromByteToMB", "MemoryUnitTransformer_fromByteToGB")) {
                            // Takes the unit part of the transformer name as the user-chosen
                            // storage unit. For example, "MemoryUnitTransformer_fromByteToKbMbGb"
                            // splits into "MemoryUnitTransformer_from" and "KbMbGb", and
                            // "...fromByteToMB" gives "MB".
                            var byteSplit = valueTransformer.Split(new[] { "ByteTo" }, StringSplitOptions.None);
                            string userBasedStorageUnit = byteSplit.Length > 1 ? byteSplit[1] : string.Empty;
                            // One unit is chosen from the largest value, so every bar is scaled to
                            // the same unit and stays comparable.
                            var mgSize = GetCommonMemoryUnitFromBytes(data, userBasedStorageUnit);
                            valueUnit = mgSize.GetMemoryUnitString();

                            for (int i = 0; i < data.Count; i++) {
                                double memoryUnitValue = 0;
                                if (data[i]["Value"] != null) {
                                    double bytes = Convert.ToDouble(data[i]["Value"]);
                                    memoryUnitValue = bytes.ConvertToMemoryUnitSize(mgSize);
                                }
                                data[i]["Value"] = memoryUnitValue;
                            }
                        }
                        else if (valueTransformer == "MemoryUnitTransformer_fromMbToGbTb") {
                            // The common unit is chosen from the largest value using the same
                            // TB-based conversion applied to each row below, so the unit and the
                            // converted values agree.
                            var mgSize = GetCommonMemeoryUnitFromMB(data);
                            valueUnit = mgSize.GetMemoryUnitString();

                            for (int i = 0; i < data.Count; i++) {
                                double memoryUnitValue = 0;
                                var val = data[i]["Value"];
                                if (val != null) {
                                    double mb = Convert.ToDouble(val);
                                    // When the chosen unit is TB, the stored number is kept as it
                                    // is. Otherwise it goes through the same bytes-and-unit
                                    // conversion used to pick the unit.
                                    memoryUnitValue = !mgSize.Equals(MemoryUnitSize.TB) ? mb.ConvertToBytes(MemoryUnitSize.TB).ConvertToMemoryUnitSize(mgSize) : mb;
                                }
                                data[i]["Value"] = memoryUnitValue;
                            }
                        }
                        else if (valueTransformer.EqualsAnyOf("TicksTransformer", "TicksTransformer_toMinutes", "TicksTransformer_toHoursAndMinutes", "TimeSpan_Humanize")) {
                            // Tick values are shown in hours only when every non-zero value is a
                            // whole number of hours. Otherwise they are shown in minutes.
                            var timeSpanUnit = GetCommonTimeUnitFromTicks(data);
                            valueUnit = timeSpanUnit.GetTimeUnitString();

                            for (int i = 0; i < data.Count; i++) {
                                double timeUnitValue = 0;
                                if (data[i]["Value"] != null) {
                                    long ticks = Convert.ToInt64(data[i]["Value"]);
                                    timeUnitValue = ticks.ConvertTicksToMinOrHrTimeUnit(timeSpanUnit);
                                }
                                data[i]["Value"] = timeUnitValue;
                            }
                        } else if(valueTransformer.EqualsAnyOf("Minutes_Humanize", "CountTransformer_Minutes")) {
                            // Same whole-hour rule as for ticks, but applied to minute counts.
                            var timeSpanUnit = GetCommonTimeUnitFromMinutes(data);
                            valueUnit = timeSpanUnit.GetTimeUnitString();

                            for (int i = 0; i < data.Count; i++) {
                                double timeUnitValue = 0;
                                if (data[i]["Value"] != null) {
                                    long mins = Convert.ToInt64(data[i]["Value"]);
                                    timeUnitValue = mins.ConvertMinutesToMinOrHr(timeSpanUnit);
                                }
                                data[i]["Value"] = timeUnitValue;
                            }
                        } else if(valueTransformer == "HourTransformer_From30Minutes") {
                            valueUnit = "Hours";
                            for (int i = 0; i < data.Count; i++) {
                                var val = data[i]["Value"];
                                if (val != null) {
                                    // The value must be a boxed int, or this unboxing cast throws.
                                    // It is treated as a count of half hours.
                                    int min = (int) val;
                                    // Halves the count, adding 0.5 for an odd count. For example,
                                    // 5 gives 2 + 0.5 = 2.5 hours, and 4 gives 2.0.
                                    data[i]["Value"] = min / 2 + (min % 2 == 0 ? 0 : 0.5);
                                } else
                                    data[i]["Value"] = 0;
                            }
                        }  else if(valueTransformer.EqualsAnyOf("DoubleTransformer_toPercentage", "DoubleTransformer_to2digitPrecision")) {
                            // Both transformers round to two decimals. Only the percentage
                            // transformer sets a unit, so for the other one valueUnit keeps
                            // whatever the caller passed in.
                            if(valueTransformer == "DoubleTransformer_toPercentage")
                                valueUnit = "%";

                            for (int i = 0; i < data.Count; i++) {
                                var val = data[i]["Value"];
                                if (val != null)
                                    data[i]["Value"] = Math.Round(Convert.ToDouble(val), 2);
                                else
                                    data[i]["Value"] = 0;
                            }
                        }else if (valueTransformer.EqualsAnyOf("Seconds_to_Humanize", "Seconds_to_Humanize_Hour",
                                        "Seconds_to_Humanize_Day_Hour_Min", "Seconds_to_Humanize_Hour_Min_Sec", "Seconds_Humanize")) {
                            // Same whole-hour rule as for ticks, but applied to second counts.
                            var timeSpanUnit = GetCommonTimeUnitFromSeconds(data);
                            valueUnit = timeSpanUnit.GetTimeUnitString();

                            for (int i = 0; i < data.Count; i++) {
                                if (data[i]["Value"] != null) {
                                    double timeUnitValue = 0;
                                    if (data[i]["Value"] != null) {
                                        long seconds = Convert.ToInt64(data[i]["Value"]);
                                        timeUnitValue = seconds.ConvertSecondsToMinOrHrTimeUnit(timeSpanUnit);
                                    }
                                    data[i]["Value"] = timeUnitValue;
                                } else {
                                    data[i]["Value"] = 0;
                                }
                            }
                        }
                    }
                } else if (AttributesUtil.IsDateTimeInputType(attributeInfo.inputType) 
                    && (chartAttribute?.aggregationType == "max" || chartAttribute?.aggregationType == "min" || chartAttribute?.aggregationType == "select")) {
                    // For min, max and select aggregations on dates, each value becomes a display
                    // string with a month name. The UTC check is made once for the whole series.
                    var isUtcAttribute = AttributesUtil.IsUtcDateTimeAttribute(reportId, attributeInfo);

                    for (int i = 0; i < data.Count; i++) {
                        // A null value converts to DateTime.MinValue rather than being skipped.
                        var val = Convert.ToDateTime(data[i]["Value"]);

                        if (isUtcAttribute) {
                            // Server currently doesn't support the chart aggregations to consider Timzone adjustment provided on query.
                            // So it treats UTC as Timzeone as Timzone adjusted query. 
                            // Hence we convert the value to LocalTime here.
                            val = val.ToLocalTime();
                        }

                        // The numeric or date value is replaced by a formatted string, so rows
                        // leaving this branch no longer hold DateTime values.
                        data[i]["Value"] = ValueTransformer.ValueTransformer.DateTransformer_dateHumanizeWithMonthName(val, null);
                    }
                }
            }
            catch (Exception e) {
                // Exceptions are logged and the data is returned with whatever conversions
                // finished.
                Log.Exception(e);
            }

            return data;
        }

        /// <summary>
        /// Finds the largest byte value in the series and lets the extension method pick the
        /// display unit from it. The choice also uses the user-chosen unit and the global storage
        /// setting.
        /// </summary>
        private static MemoryUnitSize GetCommonMemoryUnitFromBytes(List<Dictionary<string, object>> chartData, string userBasedStorageUnit) {
            long maxValue = 0;
            for (int i = 0; i < chartData.Count; i++) {
                // A null value converts to 0, and the maximum starts at 0. Negative values
                // therefore never win, and an empty list gives a maximum of 0.
                long currValue = Convert.ToInt64(chartData[i]["Value"]);
                if (currValue > maxValue) {
                    maxValue = currValue;
                }
            }

            // The global storage setting is read from the cache on each call, so a change to it
            // affects the next chart built.
            var globalStorageUnit = ProfiledReportAttributesCache.GetGlobalStorageSettings();

            var result = maxValue.ConvertByteToSpecificMemoryUnitAndValue(2, userBasedStorageUnit, globalStorageUnit);
            return result.Key;
        }

        /// <summary>
        /// Same maximum search as the byte version, but with doubles. The maximum is converted
        /// through TB and bytes before the unit is picked, using the extension's default arguments.
        /// </summary>
        private static MemoryUnitSize GetCommonMemeoryUnitFromMB(List<Dictionary<string, object>> chartData) {
            double maxValue = 0;
            for (int i = 0; i < chartData.Count; i++) {
                double currValue = Convert.ToDouble(chartData[i]["Value"]);
                if (currValue > maxValue) {
                    maxValue = currValue;
                }
            }

            var result = maxValue.ConvertToBytes(MemoryUnitSize.TB).ConvertByteToSpecificMemoryUnitAndValue();
            return result.Key;
        }

        /// <summary>
        /// Returns HOURS when every non-zero, non-null value is a whole number of hours, and
        /// MINUTES otherwise. An empty or all-zero series gives HOURS, because both counts are 0.
        /// daysCount counts whole-hour values.
        /// </summary>
        public static TimeUnitConverter GetCommonTimeUnitFromTicks(List<Dictionary<string, object>> chartData) {
            int daysCount = 0;
            int zeroCount = 0;
            for (int d = 0; d < chartData.Count; d++) {
                if (chartData[d]["Value"] != null) {
                    var val = Convert.ToInt64(chartData[d]["Value"]);
                    if (val == 0) {
                        zeroCount++;
                        continue;
                    }
                    var timespan = TimeSpan.FromTicks(val);
                    // Minutes are rounded before the check, so tiny tick remainders still count as
                    // whole hours. For example, 120 minutes counts, while 90 minutes makes the
                    // series MINUTES.
                    if (Math.Round(timespan.TotalMinutes) % 60 == 0) {
                        daysCount++;
                    }
                } else {
                    zeroCount++;
                }
               
            }

            // Zeros and nulls are excluded from the comparison, so they never force MINUTES.
            if (daysCount == chartData.Count - zeroCount)
                return TimeUnitConverter.HOURS;

            return TimeUnitConverter.MINUTES;
        }

        /// <summary>
        /// Same rule as the ticks version, applied to seconds.
        /// </summary>
        public static TimeUnitConverter GetCommonTimeUnitFromSeconds(List<Dictionary<string, object>> data) {
            int daysCount = 0;
            int zeroCount = 0;
            for (int d = 0; d < data.Count; d++) {
                if (data[d]["Value"] != null) {
                    var val = Convert.ToInt64(data[d]["Value"]);
                    if (val == 0) {
                        zeroCount++;
                        continue;
                    }
                    // Rounding to whole minutes means 3590 seconds (59.83 minutes) rounds to 60
                    // and counts as a whole hour, while 5400 seconds (90 minutes) does not.
                    var timespan = TimeSpan.FromSeconds(val);
                    if (Math.Round(timespan.TotalMinutes) % 60 == 0) {
                        daysCount++;
                    }
                } else {
                    zeroCount++;
                }
            }

            if (daysCount == data.Count - zeroCount)
                return TimeUnitConverter.HOURS;

            return TimeUnitConverter.MINUTES;
        }

        /// <summary>
        /// Same rule applied directly to minute counts, with no rounding step.
        /// </summary>
        public static TimeUnitConverter GetCommonTimeUnitFromMinutes(List<Dictionary<string, object>> data) {
            int daysCount = 0;
            int zeroCount = 0;
            for (int d = 0; d < data.Count; d++) {
                if (data[d]["Value"] != null) {
                    var val = Convert.ToInt64(data[d]["Value"]);
                    if (val == 0) {
                        zeroCount++;
                        continue;
                    }
                    // An exact remainder test. For example, 120 counts as whole hours and 125 does
                    // not. C# remainder keeps the sign, so -60 also counts.
                    var rem = (val % 60);
                    if (rem == 0) {
                        daysCount++;
                    }
                } else {
                    zeroCount++;
                }
            }

            // Returns HOURS when every non-zero, non-null value is a multiple of 60, including
            // when there are no such values.
            if (daysCount == data.Count - zeroCount)
                return TimeUnitConverter.HOURS;

            return TimeUnitConverter.MINUTES;
        }
    }
}
