/*
 * Schedule and period kinds, numbered implicitly from None 0 up to Year 38.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	public enum PeriodType
	{
		/// <summary>
		/// Indicates No automatic refresh
		/// </summary>
		None,

		Hourly,
		Daily,
		Weekly,
		Monthly,
		Yearly,
		Custom,
		Minute,
		Second,
		Cron,
		AllTime,
		CustomExpression,
		HalfHourly,
		/// <summary>
		/// The members after Year reuse earlier values, so daily, DAILY and Daily are all 2 and
		/// parse to the same value. ToString of such a value may return any of its names.
		/// </summary>
		ALL, AlertMinute, Day, Date, DayOfWeek, Days, Empty, FOLLOWUP_CATCHUP, Five_Mins, GLOBAL, Hour, HOURLY_BASED, HoursOfTheDay, Immediate, LAST_30_DAYS, LAST_90_DAYS, Month, Months, OneMinutes, QUARTER, Raw, THIS_MONTH, THIS_WEEK, Week, Weeks, Year, CUSTOM = Custom, CUSTOMEXPRESSION = CustomExpression, DAILY = Daily, MINUTE = Minute, MONTHLY = Monthly, daily = Daily, hourly = Hourly, monthly = Monthly, weekly = Weekly, DAY = Day, day = Day, HOUR = Hour, MONTH = Month, WEEK = Week
    }
}
