/*
 * Aggregation and grouping kinds, numbered implicitly from Sum 0.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	public enum ProjectionType
	{
		Sum,
		Avg,
		Max,
		Min,
		Count,
		CountDistinct,
		GroupBy,
		RowCount,
		RowCountInt64,
		Date,
		Period,
		Scope,
		Custom,
		/// <summary>
		/// The trailing upper-case names alias earlier members, so COUNT_DISTINCT equals
		/// CountDistinct (5) and the two compare equal.
		/// </summary>
		BY, CUSTOM_PROJECTION, Calculate, Calculation, CountByReport, DDMax, DateTimePeriod, Distinct, GROUP, GroupByReport, GroupedColumn, Local, LocalDate, MaxDate, None, PERIODIC, PERIOD_DATE, PeriodType, ScopeCombinations, Timeframe, Timestamp, UngroupedColumn, AVG = Avg, COUNT = Count, COUNT_DISTINCT = CountDistinct, GROUPBY = GroupBy, MAX = Max, MIN = Min, PERIOD = Period, ROWCOUNT = RowCount, ROWCOUNTINT64 = RowCountInt64, SUM = Sum
	}
}
