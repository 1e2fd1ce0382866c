/*
 * Converts raw stat values for storage or display: byte counts become whole binary megabytes or
 * fractional decimal megabytes, and risk-level values become either a level limited to 1 to 3 or a
 * 0/1 visibility flag.
 */
using Zalmevan.Common.Extensions;
using System;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class StatsValueTransformer
    {
        public static long ConvertBytesToMb(object value)
        {
            long bytes = long.Parse(value.ToString());
            // Integer division truncates: 3,145,727 bytes gives 2.
            return bytes/(1024*1024);
        }

        public static double ConvertSpoStorageToDouble(object value)
        {
            long bytes = long.Parse(value.ToString());
            // Uses decimal megabytes as a double: 1,500,000 bytes gives 1.5.
            return bytes/(1000.0*1000);
        }

        private static int ParseRiskLevel(object value)
        {
            // Null or non-integer text yields 0.
            if (value != null && int.TryParse(value.ToString(), out int result))
                return result;
            return 0;
        }

        public static int RiskLevelFold(Object value, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType)
        {
            int result = ParseRiskLevel(value);
            // Levels 1 to 3 pass through; 0, 4 or anything else becomes 0.
            return (result >= 1 && result <= 3) ? result : 0;
        }
        public static int RiskVisibleFlag(Object value, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType)
        {
            // Only level 4 gives 0; every other value, including unparsable input, gives 1.
            return ParseRiskLevel(value) == 4 ? 0 : 1;
        }
    }
}
