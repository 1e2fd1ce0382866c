/*
 * Converts XML Schema duration strings to whole milliseconds. Null input, or a pattern that fails
 * to parse, gives null, and a parse error is also logged; the two methods have the same body.
 */
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.ProductCore.Utils
{
    public class PeriodPatternUtil
    {
        public static long? ConvertToMilliSec(string periodPattern)
        {
            try
            {
                if (periodPattern != null)
                {
                    // PT1M30S is 90 seconds, so the result is 90000; the cast drops any fraction
                    // of a millisecond.
                    TimeSpan time = System.Xml.XmlConvert.ToTimeSpan(periodPattern);
                    return (long)time.TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }


        public static long? ConvertToMilliSec1(string periodPattern)
        {
            try
            {
                if (periodPattern != null)
                {

                    TimeSpan time = System.Xml.XmlConvert.ToTimeSpan(periodPattern);
                    return (long)time.TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
    }
}
