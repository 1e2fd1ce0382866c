using Zalmevan.Common.Extensions;
using System.ComponentModel;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Negative values mark the unknown and no-range cases; the remaining values are ordered by
	/// when they were added, not by period length.
	/// </summary>
	public enum DatePeriod
	{
		/// <summary>
		/// Unknown date. The default value
		/// </summary>
		[Description("Unknown date")] 
		Unknown = -2,

		/// <summary>
		/// All date time until now
		/// </summary>
		[Description("No range")]
		[DisplayString(DisplayString ="No range")]
		AllTime = -1,

		/// <summary>
		/// Today
		/// </summary>
		[Description("Today date range")]
		Today = 0,

		/// <summary>
		/// Yesterday
		/// </summary>
		[Description("Yesterday date range")]
		Yesterday = 1,

		/// <summary>
		/// This Week
		/// </summary>
		[Description("This week date range")]
		ThisWeek = 2,

		/// <summary>
		/// Last Week
		/// </summary>
		[Description("Last week date range")]
		LastWeek = 3,

		/// <summary>
		/// This Month
		/// </summary>
		[Description("This month date range")]
		ThisMonth = 4,

		/// <summary>
		/// Last Month
		/// </summary>
		[Description("Last month date range")]
		LastMonth = 5,

		/// <summary>
		/// Last 7 days
		/// </summary>
		[Description("Last 7 days date range")]
		Last7Days = 6,

		/// <summary>
		/// Last 30 days
		/// </summary>
		[Description("Last 30 days date range")]
		Last30Days = 7,

		/// <summary>
		/// Tomorrow
		/// </summary>
		[Description("Tomorrow date range")]
		Tomorrow = 8,

		/// <summary>
		/// Next 7 days
		/// </summary>
		[Description("Next 7 days date range")]
		Next7Days = 9,

		/// <summary>
		/// Next 30 days
		/// </summary>
		[Description("Next 30 days date range")]
		Next30Days = 10,

		/// <summary>
		/// NextMonth
		/// </summary>
		[Description("Next month date range")]
		NextMonth = 11,

		/// <summary>
		/// Last 60 days
		/// </summary>
		[Description("Last 60 days date range")]
		Last60Days = 12,

		/// <summary>
		/// Last 90 days
		/// </summary>
		[Description("Last 90 days date range")]
		Last90Days = 13,

		/// <summary>
		/// Last 120 days
		/// </summary>
		[Description("Last 120 days date range")]
		Last120Days = 14,

		/// <summary>
		/// Last 180 days
		/// </summary>
		[Description("Last 180 days date range")]
		Last180Days = 15,

		/// <summary>
		/// Next 60 days
		/// </summary>
		[Description("Next 60 days date range")]
		Next60Days = 16,

		/// <summary>
		/// Next 90 days
		/// </summary>
		[Description("Next 90 days date range")]
		Next90Days = 17,

		/// <summary>
		/// Next 120 days
		/// </summary>
		[Description("Next 120 days date range")]
		Next120Days = 18,

		/// <summary>
		/// Next 180 days
		/// </summary>
		[Description("Next 180 days date range")]
		Next180Days = 19,

		/// <summary>
		/// NextWeek
		/// </summary>
		[Description("Next Week date range")]
		NextWeek = 20,

		/// <summary>
		/// Last 10 days
		/// </summary>
		[Description("Last 10 days date range")]
		Last10Days = 21,

		/// <summary>
		/// Last 14Days
		/// </summary>
		[Description("Last 14 days date range")]
		Last14Days = 22,

		/// <summary>
		/// Over 7 days ago
		/// </summary>
		[Description("Last 7 days date range")]
		Over7DaysAgo = 23,

		/// <summary>
		/// Over 30 days ago
		/// </summary>
		[Description("Last 30 days date range")]
		Over30DaysAgo=24,

		/// <summary>
		/// Over 90 days ago
		/// </summary>
		[Description("Last 90 days date range")]
		Over90DaysAgo =25,

		/// <summary>
		/// Over 180 days ago
		/// </summary>
		[Description("Last 180 days date range")]
		Over180DaysAgo=26,
		All = 27,
		IncludingToday14 = 28,
		IncludingToday7 = 29,
		Last15Days = 30,
		LastNWeeks = 31,
		Last_12_Months = 32,
		MonthToDate = 33,
		NONE = 34,
		ThisQuarter = 35,
		ThisYear = 36,
		TomorrowInNext120Days = 37,
		TomorrowInNext180Days = 38,
		TomorrowInNext30Days = 39,
		TomorrowInNext60Days = 40,
		TomorrowInNext90Days = 41,
		TomorrowInNextWeek = 42,
		TomorrowOnwards = 43,
		Monthly = 44,
		undefined = 45,
	}
}
