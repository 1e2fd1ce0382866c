using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values follow declaration order from Sum at 0.
	/// </summary>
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
		Distinct
	}
}
