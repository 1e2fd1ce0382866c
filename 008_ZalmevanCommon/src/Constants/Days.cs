/*
 * Weekday enum whose values copy System.DayOfWeek, so a cast in either direction keeps the day:
 * Sunday is 0 and Saturday is 6.
 */
using Zalmevan.Common.Extensions;
using System;

namespace Zalmevan.Common.Constants
{
	public enum Days
	{
		Sunday = (int)DayOfWeek.Sunday,
		Monday = (int)DayOfWeek.Monday,
		Tuesday = (int)DayOfWeek.Tuesday,
		Wednesday = (int)DayOfWeek.Wednesday,
		Thursday = (int)DayOfWeek.Thursday,
		Friday = (int)DayOfWeek.Friday,
		Saturday = (int)DayOfWeek.Saturday
	}
}
