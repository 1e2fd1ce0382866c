/*
 * Converts tick, second and minute counts into rounded minute or hour figures and picks a display
 * unit for a tick count; GetTimeUnitString names a TimeUnitConverter by its integer index into
 * TimeUnitString.
 */
#nullable enable

namespace Zalmevan.Common.Extensions
{
    public static class TimeUnitConverterExtension
    {
        private static readonly string[] TimeUnitString = new[] { "Day", "Hour", "Minute", "Second", "MilliSecond", "Tick" };

        public static double ConvertTicksToMinOrHrTimeUnit(this long value, TimeUnitConverter unit)
        {
            if (unit == TimeUnitConverter.Minute)
            {
                // A tick is 100 ns, so this range is 1 to 90 seconds, all reported as 1 minute;
                // shorter spans round to 0, and any unit besides Minute gives rounded hours.
                if (value >= 10000000 && value <= 900000000)
                    return 1;
                else
                    return Math.Round(TimeSpan.FromTicks(value).TotalMinutes);
            }
            else
                return Math.Round(TimeSpan.FromTicks(value).TotalHours);
        }

        public static KeyValuePair<TimeUnitConverter, double> GetBestTimeUnitValueFromTicks(this long value)
        {
            // Uses the TimeSpan components, not totals, returning the first nonzero one from days
            // down: 1 day 5 hours gives Day 1, 90 minutes gives Hour 1, under a second gives
            // Second 0.
            TimeSpan tick = TimeSpan.FromTicks(value);

            int days = tick.Days;

            if (days > 0)
            {
                return new KeyValuePair<TimeUnitConverter, double>(TimeUnitConverter.Day, days);
            }

            int hour = tick.Hours;

            if (hour > 0)
            {
                return new KeyValuePair<TimeUnitConverter, double>(TimeUnitConverter.Hour, hour);
            }

            int min = tick.Minutes;
            if (min > 0)
            {
                return new KeyValuePair<TimeUnitConverter, double>(TimeUnitConverter.Minute, min);
            }

            int sec = tick.Seconds;

            return new KeyValuePair<TimeUnitConverter, double>(TimeUnitConverter.Second, sec);
        }
        

        public static string GetTimeUnitString(this TimeUnitConverter unit)
        {
            return TimeUnitString[(int)unit];
        }

        public static double ConvertSecondsToMinOrHrTimeUnit(this long value, TimeUnitConverter unit)
        {
            if (unit == TimeUnitConverter.Minute)
            {
                return Math.Round(TimeSpan.FromSeconds(value).TotalMinutes);
            }
            else
                return Math.Round(TimeSpan.FromSeconds(value).TotalHours);
        }

        /// <summary>
        /// Only Hour converts; 150 minutes gives 2 because Math.Round takes 2.5 to even, and other
        /// units return minutes unchanged.
        /// </summary>
        public static double ConvertMinutesToMinOrHr(this long value, TimeUnitConverter unit)
        {
            if (unit == TimeUnitConverter.Hour)
            {
                return Math.Round(TimeSpan.FromMinutes(value).TotalHours);
            }
            else
                return value;
        }

    }
}
