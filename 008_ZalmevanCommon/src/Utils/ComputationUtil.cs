/*
 * Builds numeric time stamps and relative size changes.
 */
using System;

namespace Zalmevan.Common.Utils
{
    public class ComputationUtil
    {
        public static long GetLongValueByTime()
        {
            // UTC time in the format yyMMddHHmmssff becomes a 14-digit number that grows with
            // time.
            return Convert.ToInt64(DateTime.UtcNow.ToString("yyMMddHHmmssff"));
        }

        public static double PercentageCalculation(long oldsize, long newsize)
        {
            double result = ((newsize - oldsize)) / (double)oldsize;
            // Rounds before scaling, so oldsize 200 and newsize 250 gives 0.25, which becomes 25.
            return Math.Round(result, 2) * 100;
        }
    }
}
