using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values follow declaration order; later additions such as HalfHourly sit at the end so
	/// earlier values stay the same.
	/// </summary>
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
		HalfHourly
    }
}
