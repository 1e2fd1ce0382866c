/*
 * Computes named date ranges around a reference moment and offers static helpers for weekly
 * splits, elapsed-day checks, parsing short duration strings and building last, next and over
 * ranges. Compute builds an instance whose constructor fills a table mapping each DatePeriod to a
 * start and an end. Most ranges are inclusive, ending one tick before the next period starts, and
 * weeks begin on the current thread culture's first day of week. GetWeeklyDuration reuses Compute
 * to find where its first week starts.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Zalmevan.Common.Constants;

namespace Zalmevan.Common.Utils
{
    public class DateRangeUtil
    {
        /// <summary>
        /// Year 1, January 1, midnight: equal to DateTime.MinValue and to default(DateTime).
        /// </summary>
        public static readonly DateTime defaultDBDateTimeVal = new DateTime(1, 1, 1, 0, 0, 0);
        public DateTime now;
        public DateTime today;
        public DateTime yesterday;
        public DateTime firstDayOfThisWeek;
        public DateTime firstDayOfLastWeek;
        public DateTime lastdayOfLastWeek;
        public DateTime firstDayOfThisMonth;
        public DateTime lastDayOfThisMonth;
        public DateTime firstDayOfLastMonth;
        public DateTime lastDayOfLastMonth;
        /// <summary>
        /// Each list holds exactly two entries, index 0 the start and index 1 the end of the
        /// period.
        /// </summary>
        public Dictionary<DatePeriod, List<DateTime>> duration;

        /// <summary>
        /// Private, so instances come only from Compute; a caller-given startTime is used as it is,
        /// including its Kind.
        /// </summary>
        private DateRangeUtil(DateTime startTime = default, DateTime endTime = default, bool isUTC = true)
        {
            // In UTC mode the local clock value is labelled UTC without conversion, so with no start
            // time the ranges follow the local wall clock. Otherwise the moment is taken to local
            // time before its day is taken, so the ranges start at local midnight.
            now = startTime == default? DateTime.SpecifyKind(DateTime.Now, isUTC ? DateTimeKind.Utc : DateTimeKind.Local) : startTime;
            today = isUTC ? now.Date : TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).Date;

            DayOfWeek firstDayOfWeek = GetFirstDayOfWeek();

            // The gap from today back to the week start; a positive gap means the start day comes
            // later in the enumeration, so a week is subtracted. Example: Monday start (1) with
            // today a Sunday (0) gives 1, then -6, so the week began the previous Monday.
            int firstDayOfWeekDifference = (int) firstDayOfWeek - (int) today.DayOfWeek;
            if (firstDayOfWeekDifference > 0)
                firstDayOfWeekDifference -= 7;
            firstDayOfThisWeek = today.AddDays(firstDayOfWeekDifference);
            firstDayOfLastWeek = firstDayOfThisWeek.AddDays(-7);
            // One tick before this week's start, so last week is an inclusive range.
            lastdayOfLastWeek = firstDayOfThisWeek.AddTicks(-1);


            var firstDayOfCurrentMonth = new DateTime(today.Year, today.Month, 1);
            // firstDayOfCurrentMonth has Unspecified Kind, which ConvertTime treats as local, so
            // in local mode the 1st stays at local midnight with the same clock time.
            firstDayOfThisMonth = isUTC ? firstDayOfCurrentMonth : TimeZoneInfo.ConvertTime(firstDayOfCurrentMonth, TimeZoneInfo.Local);
            lastDayOfLastMonth = firstDayOfThisMonth.AddTicks(-1);
            firstDayOfLastMonth = firstDayOfThisMonth.AddMonths(-1);
            // Despite the name this is one tick before today's midnight, the last tick of
            // yesterday, and it closes the Yesterday range.
            var lastDayOfToday = today.AddTicks(-1);

            // With no end time given, Today runs to its last tick, 23:59:59.9999999.
            if (endTime == default)
                endTime = today.AddDays(1).AddTicks(-1);

            // The end time is moved into the mode's zone by its Kind: a non-UTC value becomes UTC
            // in UTC mode, a UTC value becomes local otherwise, and other pairs pass unchanged.
            // Only the Today range uses this end; every other end is derived from today.
            if (!endTime.Kind.Equals(DateTimeKind.Utc) & isUTC)
                endTime = TimeZoneInfo.ConvertTime(endTime, TimeZoneInfo.Utc);
            else if (endTime.Kind.Equals(DateTimeKind.Utc) & !isUTC)
                endTime = TimeZoneInfo.ConvertTime(endTime, TimeZoneInfo.Local);

            yesterday = today.AddDays(-1);
            duration = new Dictionary<DatePeriod, List<DateTime>>();
            duration[DatePeriod.Today] = new List<DateTime> {today, endTime};
            duration[DatePeriod.Yesterday] = new List<DateTime> {yesterday, lastDayOfToday};
            duration[DatePeriod.ThisWeek] = new List<DateTime> {firstDayOfThisWeek, firstDayOfThisWeek.AddDays(7).AddTicks(-1)};
            duration[DatePeriod.LastWeek] = new List<DateTime> {firstDayOfLastWeek, lastdayOfLastWeek};
            duration[DatePeriod.ThisMonth] = new List<DateTime> {firstDayOfThisMonth, firstDayOfThisMonth.AddMonths(1).AddTicks(-1)};
            duration[DatePeriod.LastMonth] = new List<DateTime> {firstDayOfLastMonth, lastDayOfLastMonth};
            // Rolling windows count today as one of the days: with today the 10th, Last7Days
            // starts six days back and covers the 4th through the end of the 10th.
            duration[DatePeriod.Last7Days] = new List<DateTime> {today.AddDays(-6), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.Last30Days] = new List<DateTime> {today.AddDays(-29), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.Last60Days] = new List<DateTime> {today.AddDays(-59), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.Last90Days] = new List<DateTime> {today.AddDays(-89), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.Last120Days] = new List<DateTime> {today.AddDays(-119), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.Last180Days] = new List<DateTime> {today.AddDays(-179), today.AddDays(1).AddTicks(-1)};
            // TomorrowOnwards covers tomorrow only, from its midnight to its last tick.
            duration[DatePeriod.TomorrowOnwards] = new List<DateTime>{today.AddDays(1), today.AddDays(2).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNextWeek] = new List<DateTime>{today.AddDays(1), today.AddDays(7).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNext30Days] = new List<DateTime>{today.AddDays(1), today.AddDays(30).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNext60Days] = new List<DateTime>{today.AddDays(1), today.AddDays(60).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNext90Days] = new List<DateTime>{today.AddDays(1), today.AddDays(90).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNext120Days] = new List<DateTime>{today.AddDays(1), today.AddDays(120).AddTicks(-1)};
            duration[DatePeriod.TomorrowInNext180Days] = new List<DateTime>{today.AddDays(1), today.AddDays(180).AddTicks(-1)};
            duration[DatePeriod.NextMonth] = new List<DateTime>{firstDayOfThisMonth.AddMonths(1), firstDayOfThisMonth.AddMonths(2).AddTicks(-1)};
            // Next7Days is the whole next calendar week, from the start of next week to one tick
            // before the week after, not the seven days from today.
            duration[DatePeriod.Next7Days] = new List<DateTime>{firstDayOfThisWeek.AddDays(7), firstDayOfThisWeek.AddDays(14).AddTicks(-1)};
            duration[DatePeriod.IncludingToday7] = new List<DateTime>{today.AddDays(-6), today.AddDays(1).AddTicks(-1)};
            duration[DatePeriod.IncludingToday14] = new List<DateTime>{today.AddDays(-13), today.AddDays(1).AddTicks(-1)};
            // The over ranges start at default(DateTime) and end exactly at midnight N days back,
            // with no tick subtracted.
            duration[DatePeriod.Over7DaysAgo] = new List<DateTime> {default, today.AddDays(-7)};
            duration[DatePeriod.Over30DaysAgo] = new List<DateTime> {default, today.AddDays(-30)};
            duration[DatePeriod.Over90DaysAgo] = new List<DateTime> {default, today.AddDays(-90)};
            duration[DatePeriod.Over180DaysAgo] = new List<DateTime> {default, today.AddDays(-180)};
        }

        public static DateRangeUtil Compute(DateTime startTime = default, DateTime endTime = default, bool isUtc = true)
        {
            // Defaults give the ranges for the current moment; isUtc is passed through as the
            // constructor's mode.
            return new DateRangeUtil(startTime, endTime, isUtc);
        }

        public static Dictionary<DateTime, DateTime> GetWeeklyDuration(DateTime fromDate, DateTime endDate)
        {
            DateTime start, last = DateTime.MinValue;
            var weeklyPeriod = new Dictionary<DateTime, DateTime>();
            // Buckets are keyed by week start, beginning with the week holding fromDate, so the
            // first key can precede fromDate; a default fromDate makes Compute use the current
            // moment.
            start = DateRangeUtil.Compute(fromDate).firstDayOfThisWeek;
            // Example with Monday weeks, fromDate Wednesday the 3rd and endDate Tuesday the 16th:
            // Mon 1st to the end of Sun 7th, Mon 8th to the end of Sun 14th, then Mon 15th to
            // endDate. An endDate at or before DateTime.MinValue gives an empty dictionary.
            while (last < endDate)
            {
                last = start.AddDays(7).AddTicks(-1);
                if (last > endDate)
                    weeklyPeriod.Add(start, endDate);
                else
                    weeklyPeriod.Add(start, last);
                start = start.AddDays(7);
            }

            return weeklyPeriod;
        }

        public static bool IsDaysCrossed(int day, DateTime lastUpdatDateTime)
        {
            // DateTime.MinValue counts as never updated and returns true; otherwise it is true
            // once day days have passed, compared against UtcNow whatever the value's Kind.
            return lastUpdatDateTime.Equals(DateTime.MinValue) || (!lastUpdatDateTime.Equals(null) &&
                   lastUpdatDateTime.AddDays(day) <= DateTime.UtcNow);
        }

        public static TimeSpan GetTimeSpan(string strTimeSpan)
        {
            try
            {
                string unit = "d";
                var duration = 0;
                // If the string holds any letter, its last character is the unit and the rest the
                // number, so "12h" gives 12 hours; without letters, "30" gives 30 days. Parse
                // errors are logged and give a zero span.
                if (Regex.IsMatch(strTimeSpan, ".*[a-zA-Z]"))
                {
                    unit = strTimeSpan.Substring(strTimeSpan.Length - 1).ToLower();
                    duration = Convert.ToInt32(strTimeSpan.Substring(0, strTimeSpan.Length - 1));
                }
                else
                {
                    duration = Convert.ToInt32(strTimeSpan);
                }

                return GetTimeSpan(duration, unit);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new TimeSpan(0, 0, 0, 0);
        }

        public static TimeSpan GetTimeSpan(int duration, string strUnit = "d")
        {
            // Units match case-insensitively; any other unit is logged at info level and gives a
            // zero span, and a negative duration gives a negative span.
            switch (strUnit.ToLower())
            {
                case "d":
                    return new TimeSpan(duration, 0, 0, 0);
                case "h":
                    return new TimeSpan(0, duration, 0, 0);
                case "m":
                    return new TimeSpan(0, 0, duration, 0);
                case "s":
                    return new TimeSpan(0, 0, 0, duration);
                default:
                    Log.Info("Some Unknown unit found.");
                    return new TimeSpan(0, 0, 0, 0);
            }
        }

        public static DayOfWeek GetFirstDayOfWeek()
        {
            // Monday is kept if reading the thread culture throws.
            DayOfWeek firstDayOfWeek = DayOfWeek.Monday;
            try
            {
                var ci = Thread.CurrentThread.CurrentCulture;
                firstDayOfWeek = ci.DateTimeFormat.FirstDayOfWeek;
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }

            return firstDayOfWeek;
        }

        public static List<DateTime> GetDynamicNValues(int dynamicNValueType, int value)
        {
            var duration = new List<DateTime>();
            // The type is a DynamicNValue passed as an int; any other value returns an empty list.
            // Example with value 7 and today the 10th: Last gives the 4th at midnight to the end
            // of the 10th, Next the 10th to the end of the 16th, Over DateTime.MinValue to the end
            // of the 3rd.
            switch (dynamicNValueType)
            {
                case (int) DynamicNValue.Last: //sub equal
                    duration.Add(DateTime.Now.AddDays(-(value - 1)).Date);
                    duration.Add(DateTime.Today.AddDays(1).AddTicks(-1));
                    break;
                case (int) DynamicNValue.Next: //greater equal
                    duration.Add(DateTime.Today);
                    duration.Add(DateTime.Today.AddDays(value).AddTicks(-1));
                    break;
                case (int) DynamicNValue.Over: //sub
                    duration.Add(DateTime.MinValue);
                    duration.Add(DateTime.Today.AddDays(-value).AddDays(1).AddTicks(-1));
                    break;
            }

            return duration;
        }
    }
}
