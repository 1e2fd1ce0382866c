using System;
using Zalmevan.Common.Constants;
using System.Globalization;

namespace Zalmevan.Common.Extensions
{
    public static class DateTimeExtension
    {
        public enum TimeType
        {
            StartingTime,
            EndingTime,
            start = StartingTime,
            end = EndingTime
        }

        /// <summary>
        /// Moves the time to the start of the period of the given type that holds it, or to the last
        /// tick of that period. Weeks start on the current culture's first day. Types that are
        /// no calendar period (None, Custom, Cron, ...) leave the time as it is.
        /// </summary>
        public static DateTime GetStartingOrEndingTimeOfPeriodType(TimeType timeType, DateTime dateTime, PeriodType periodType)
        {
            DateTime start;
            DateTime next;
            switch (periodType)
            {
                case PeriodType.Second:
                    start = dateTime.RoundDown(TimeSpan.FromSeconds(1));
                    next = start.AddSeconds(1);
                    break;
                case PeriodType.Minute:
                    start = dateTime.RoundDown(TimeSpan.FromMinutes(1));
                    next = start.AddMinutes(1);
                    break;
                case PeriodType.HalfHourly:
                    start = dateTime.RoundDown(TimeSpan.FromMinutes(30));
                    next = start.AddMinutes(30);
                    break;
                case PeriodType.Hourly:
                    start = dateTime.RoundDown(TimeSpan.FromHours(1));
                    next = start.AddHours(1);
                    break;
                case PeriodType.Daily:
                    start = dateTime.Date;
                    next = start.AddDays(1);
                    break;
                case PeriodType.Weekly:
                    int daysBack = ((int)dateTime.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
                    start = dateTime.Date.AddDays(-daysBack);
                    next = start.AddDays(7);
                    break;
                case PeriodType.Monthly:
                    start = new DateTime(dateTime.Year, dateTime.Month, 1, 0, 0, 0, dateTime.Kind);
                    next = start.AddMonths(1);
                    break;
                case PeriodType.Yearly:
                    start = new DateTime(dateTime.Year, 1, 1, 0, 0, 0, dateTime.Kind);
                    next = start.AddYears(1);
                    break;
                default:
                    return dateTime;
            }
            return timeType == TimeType.StartingTime ? start : next.AddTicks(-1);
        }

        /// <summary>
        /// Rounds the time down to a whole multiple of the interval, e.g. 10:47 with 10 minutes gives
        /// 10:40. The kind of the time is kept.
        /// </summary>
        public static DateTime RoundDown(this DateTime dateTime, TimeSpan interval)
        {
            if (interval.Ticks <= 0)
                return dateTime;
            return new DateTime(dateTime.Ticks - dateTime.Ticks % interval.Ticks, dateTime.Kind);
        }

        /// <summary>
        /// Rounds the time up to a whole multiple of the interval, e.g. 10:41 with 30 minutes gives
        /// 11:00; a time already on a multiple stays. The kind of the time is kept.
        /// </summary>
        public static DateTime RoundUp(this DateTime dateTime, TimeSpan interval)
        {
            if (interval.Ticks <= 0)
                return dateTime;
            var remainder = dateTime.Ticks % interval.Ticks;
            return remainder == 0 ? dateTime : new DateTime(dateTime.Ticks - remainder + interval.Ticks, dateTime.Kind);
        }

        /// <summary>
        /// The week of the month that holds the date, counted from 1; weeks start on Sunday, so the
        /// days before the month's first Sunday are week 1.
        /// </summary>
        public static int WeekOfMonth(this DateTime dateTime)
        {
            var firstDay = new DateTime(dateTime.Year, dateTime.Month, 1);
            return (dateTime.Day + (int)firstDay.DayOfWeek - 1) / 7 + 1;
        }

        /// <summary>
        /// The date as "Dec_13_2026", fit for file and folder names.
        /// </summary>
        public static string ToMMM_DD_YYYY(this DateTime dateTime)
            => dateTime.ToString("MMM_dd_yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// The time of day as "03_15_20_PM", fit for file and folder names.
        /// </summary>
        public static string ToHH_MM_SS_TT(this DateTime dateTime)
            => dateTime.ToString("hh_mm_ss_tt", CultureInfo.InvariantCulture);

        /// <summary>
        /// The date as "13 Dec 2026", for messages shown to the user.
        /// </summary>
        public static string ToDD_MMM_YYYY(this DateTime dateTime)
            => dateTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    }
}
