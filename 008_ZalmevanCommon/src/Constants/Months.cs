/*
 * Zero-based months, Jan 0 to Dec 11, so a DateTime.Month of 3 maps to Mar only after subtracting
 * one.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	public enum Months
	{
		Jan = 0,
		Feb = Jan + 1,
		Mar = Jan + 2,
		Apr = Jan + 3,
		May = Jan + 4,
		Jun = Jan + 5,
		July = Jan + 6,
		Aug = Jan + 7,
		Sep = Jan + 8,
		Oct = Jan + 9,
		Nov = Jan + 10,
		Dec = Jan + 11
	}
}
