/*
 * Converts byte counts to readable sizes in binary steps of 1024, either choosing the largest unit
 * whose value reaches 1 or forcing MB or GB by name. ConvertByteToMemoryUnitAndValue makes the
 * automatic choice, ConvertByteToSpecificMemoryUnitAndValue puts the named-unit overrides in front
 * of it, and the string methods format either result with GetMemoryUnitString. Many methods catch
 * exceptions, pass them to Log.Exception and return the raw number, Unknown or 0 instead of
 * throwing. Separate helpers take MB or KB input, convert to one fixed unit, or go back to bytes.
 */
#nullable enable

using Zalmevan.Common.Utils;

namespace Zalmevan.Common.Extensions
{
    public static class MemoryUnitConverterExtension
    {
        /// <summary>
        /// GetMemoryUnitString indexes this array with the MemoryUnitSize integer value, so the
        /// order of these labels has to match that enum's order.
        /// </summary>
        private static readonly string[] MemoryUnitSizeString = new[] { "", "Byte", "Bytes", "KB", "MB", "GB", "TB" };
        /// <summary>
        /// Each constant is 1024 times the one before, so OneTb is 1,099,511,627,776 bytes.
        /// </summary>
        const long OneKb = 1024;
        const long OneMb = OneKb * 1024;
        const long OneGb = OneMb * 1024;
        const long OneTb = OneGb * 1024;

        public static string ConvertByteToKbMbGbTb(this int value, int decimalPlaces = 0)
        {
            return ConvertByteToKbMbGbTb((long)value, decimalPlaces);
        }

        /// <summary>
        /// This used to convert and add the unit string. eg: 1048576 to "1 MB"
        /// </summary>
        public static string ConvertByteToKbMbGbTb(this long value, int decimalPlaces = 0)
        {
            try
            {
                // Unknown comes back only when the conversion threw; the raw byte count is then
                // printed without a unit.
                var memoryUnitAndValue = ConvertByteToMemoryUnitAndValue(value, decimalPlaces, true);
                var valueText = "";

                if (memoryUnitAndValue.Key == MemoryUnitSize.Unknown)
                    valueText = value.ToString();
                else
                    valueText = $"{memoryUnitAndValue.Value} {memoryUnitAndValue.Key.GetMemoryUnitString()}";

                return valueText;
            }
            catch (Exception e)
            {
                var valueText = value.ToString();
                Log.Exception(e, valueText);
                return valueText;
            }
        }

        /// <summary>
        /// This used to convert and add the unit string. eg: 1048576 to "1 MB"
        /// </summary>
        public static string ConvertByteToSpecificUnit(this long value, int decimalPlaces = 0, string? userBasedStorageUnit = default)
        {
            try
            {
                // No global unit is passed here, so only a userBasedStorageUnit of "MB" or "GB"
                // can force the unit; anything else gets the automatic choice.
                var memoryUnitAndValue = ConvertByteToSpecificMemoryUnitAndValue(value, decimalPlaces, userBasedStorageUnit);
                var valueText = "";

                if (memoryUnitAndValue.Key == MemoryUnitSize.Unknown)
                    valueText = value.ToString();
                else
                    valueText = $"{memoryUnitAndValue.Value} {memoryUnitAndValue.Key.GetMemoryUnitString()}";

                return valueText;
            }
            catch (Exception e)
            {
                var valueText = value.ToString();
                Log.Exception(e, valueText);
                return valueText;
            }
        }

        public static KeyValuePair<MemoryUnitSize, double> ConvertByteToSpecificMemoryUnitAndValue(this double value, int decimalPlaces = 0, string? userBasedStorageUnit = default, string? globalStorageUnit = null)
        {
            // Convert.ToInt64 rounds fractional bytes to the nearest whole number and throws for
            // values outside the long range, before the catching overload runs.
            return ConvertByteToSpecificMemoryUnitAndValue(Convert.ToInt64(value), decimalPlaces, userBasedStorageUnit, globalStorageUnit);
        }

        /// <summary>
        /// This function based on userBasedStorageUnit
        /// </summary>
        public static KeyValuePair<MemoryUnitSize, double> ConvertByteToSpecificMemoryUnitAndValue(this long value, int decimalPlaces = 0, string? userBasedStorageUnit = default, string? globalStorageUnit = null)
        {
            try
            {
                // A globalStorageUnit equal to "MB" or "GB" wins over everything else and is
                // always rounded to a whole number, ignoring decimalPlaces, so 1,610,612,736 bytes
                // with "GB" gives GB 2 (1.5 rounded to even); other strings fall through.
                if (globalStorageUnit != null)
                {

                    if (globalStorageUnit == MemoryUnitSize.MB.ToString())
                    {
                        var mb = Math.Round(Convert.ToDouble(value) / OneMb);
                        return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.MB, mb);
                    }
                    else if (globalStorageUnit == MemoryUnitSize.GB.ToString())
                    {
                        var gb = Math.Round(Convert.ToDouble(value) / OneGb);
                        return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.GB, gb);
                    }
                }

                // Values of one byte or less skip the user unit, so they never appear as a
                // fraction of MB or GB.
                if (value <= 1)
                {
                    return ConvertByteToMemoryUnitAndValue(value, decimalPlaces);
                }

                var storageUnitInfo = new Dictionary<string, (MemoryUnitSize sizeUnit, double byteValue)>
                {
                    [MemoryUnitSize.MB.ToString()] = (MemoryUnitSize.MB, OneMb),
                    [MemoryUnitSize.GB.ToString()] = (MemoryUnitSize.GB, OneGb)
                };
                // Only the exact, case-sensitive names "MB" and "GB" select a fixed unit; null or
                // any other name goes to the automatic choice below.
                if (userBasedStorageUnit is not null && storageUnitInfo.TryGetValue(userBasedStorageUnit, out var sizeInfo))
                {
                    // With "GB" and one decimal place, 1,610,612,736 bytes gives 1.5. A negative
                    // decimalPlaces makes Math.Round throw, and the catch turns that into Unknown.
                    var convertedValue = Math.Round(value / sizeInfo.byteValue, decimalPlaces);
                    return new KeyValuePair<MemoryUnitSize, double>(sizeInfo.sizeUnit, convertedValue);
                }

                return ConvertByteToMemoryUnitAndValue(value, decimalPlaces);
            }
            catch (Exception e)
            {
                // The original byte count is returned alongside Unknown so callers can still show
                // the raw value.
                Log.Exception(e, null, true);
                return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.Unknown, value);
            }
        }

        /// <summary>
        /// Convert byte to [Unit, value] based on value
        /// If the value below 1 MB, then it will go with next unit
        /// </summary>
        public static KeyValuePair<MemoryUnitSize, double> ConvertByteToMemoryUnitAndValue(this long value, int decimalPlaces = 0, bool roundOff = true)
        {
            try
            {
                // Rounding is skipped when roundOff is false or decimalPlaces is negative, which
                // also keeps Math.Round from receiving a negative digit count.
                Func<double, double> getDecimalValue = _val =>
                {
                    if (!roundOff || decimalPlaces < 0)
                    {
                        return _val;
                    }
                    return Math.Round(_val, decimalPlaces);
                };

                // memoryUnitAndValue holds the value in TB, tb in GB, gb in MB and mb in KB. All
                // four are rounded before the checks below, so a value just under a boundary can
                // round into it: 1,048,000 bytes is 0.9995 MB, rounds to 1 with zero decimals, and
                // is reported as MB 1.
                var memoryUnitAndValue = getDecimalValue(Convert.ToDouble(value) / OneTb);
                var tb = getDecimalValue(Convert.ToDouble(value) / OneGb);
                var gb = getDecimalValue(Convert.ToDouble(value) / OneMb);
                var mb = getDecimalValue(Convert.ToDouble(value) / OneKb);

                // Checks run from the largest unit down and return the first value of at least 1;
                // 1536 bytes gives KB 2 with zero decimals (1.5 rounds to even) and KB 1.5 with
                // one.
                if (memoryUnitAndValue >= 1)
                {
                    return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.TB, memoryUnitAndValue);
                }

                if (tb >= 1)
                {
                    return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.GB, tb);
                }

                if (gb >= 1)
                {
                    return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.MB, gb);
                }

                if (mb >= 1)
                {
                    return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.KB, mb);
                }

                // Reached only when even the KB figure rounds below 1, such as 500 bytes at 0.49
                // KB; one byte or more is Bytes, zero or negative counts get Byte.
                if (value >= 1)
                {
                    return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.Bytes, value);
                }

                return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.Byte, value);
            }
            catch (Exception e)
            {
                var val = value.ToString();
                Log.Exception(e, val);
                return new KeyValuePair<MemoryUnitSize, double>(MemoryUnitSize.Unknown, value);
            }
        }

        /// <summary>
        /// Convert byte value to any memoryUnitSize based on passed memoryUnitSize
        /// </summary>
        public static double ConvertToMemoryUnitSize(this int value, MemoryUnitSize unit, int decimalPlaces = 0)
        {
            return ConvertToMemoryUnitSize((double)value, unit, decimalPlaces);
        }

        public static double ConvertToMemoryUnitSize(this long value, MemoryUnitSize unit, int decimalPlaces = 0)
        {
            return ConvertToMemoryUnitSize((double)value, unit, decimalPlaces);
        }

        public static double ConvertToMemoryUnitSize(this double value, MemoryUnitSize unit, int decimalPlaces = 0, bool roundOff = true)
        {
            try
            {
                double resultValue = 0.0;

                // Units other than TB, GB, MB and KB leave the value in bytes.
                if (unit == MemoryUnitSize.TB)
                    resultValue = value / (double)OneTb;
                else if (unit == MemoryUnitSize.GB)
                    resultValue = value / (double)OneGb;
                else if (unit == MemoryUnitSize.MB)
                    resultValue = value / (double)OneMb;
                else if (unit == MemoryUnitSize.KB)
                    resultValue = value / (double)OneKb;
                else
                    resultValue = value;

                // A decimalPlaces above 15 makes Math.Round throw, and the catch then returns 0.
                if (roundOff && decimalPlaces > -1)
                {
                    return Math.Round(resultValue, decimalPlaces);
                }

                return resultValue;
            }
            catch (Exception e)
            {
                Log.Exception(e, value.ToString());
                return 0;
            }
        }

        public static string GetMemoryUnitString(this MemoryUnitSize unit)
        {
            // The enum's integer value is used directly as the array index.
            return MemoryUnitSizeString[(int)unit];
        }

        /// <summary>
        /// This function is used to convert MB value into GB, TB based on given value
        /// </summary>
        public static string ConvertMbToGbTb(this long value, int decimalPlaces = 0)
        {
            try
            {
                // The input is in MB, so dividing by OneMb gives TB and by OneKb gives GB; both
                // are rounded first, so 1536 with zero decimals becomes 1.5 GB rounded to 2 and
                // prints "2 GB".
                double memoryUnitAndValue = Math.Round(value / (double)OneMb, decimalPlaces);
                double gb = Math.Round(value / (double)OneKb, decimalPlaces);
                // Anything under one GB after rounding is printed unchanged in MB, e.g. "500 MB".
                string data = memoryUnitAndValue >= 1 ? $"{memoryUnitAndValue} TB" : gb >= 1 ? $"{gb} GB" : $"{value} MB";
                return data;
            }
            catch (Exception e)
            {
                var valueStr = value.ToString();
                Log.Exception(e, valueStr);
                return valueStr;
            }
        }

        /// <summary>
        /// This function is used to convert KB value into MB, GB, TB based on given value
        /// </summary>
        public static string ConvertKbToMbGbTb(this long value)
        {
            // Input is in KB; each pass divides by 1024 only while the remainder is zero, at most
            // three times, with order counting the passes. 3,145,728 gives 3072, then 3, stopping
            // at order 2 as "3GB"; 1536 stops at once as "1536kB"; zero divides evenly every pass
            // and prints "0TB".
            string[] sizes = { "MB", "GB", "TB" };
            int order = 0;
            // loop to determine order after conversion
            for (order = 0; order < sizes.Length; order++)
            {
                if (value % OneKb == 0)
                    value /= OneKb;
                else
                    break;
            }
            // The unit follows the number with no space, and only exact multiples move up, so
            // 1,572,864 prints "1536MB" rather than 1.5 GB.
            return $"{value}{(order > 0 ? sizes[order - 1] : "kB")}";
        }

        public static double ConvertToBytes(this double value, MemoryUnitSize valueUnit)
        {
            try
            {
                // Byte, Bytes, Unknown and any enum value not listed return the input unchanged;
                // the others multiply by the matching power of 1024.
                switch (valueUnit)
                {
                    case MemoryUnitSize.Unknown:
                    case MemoryUnitSize.Byte:
                    case MemoryUnitSize.Bytes:
                        break;
                    case MemoryUnitSize.KB: value *= OneKb; break;
                    case MemoryUnitSize.MB: value *= OneMb; break;
                    case MemoryUnitSize.GB: value *= OneGb; break;
                    case MemoryUnitSize.TB: value *= OneTb; break;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e); ;
            }
            return value;
        }
    }
}
