/*
 * Time units ordered from Seconds 1 to Year 7, with None 0 as the default.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	public enum UnitOfDateAndTime
	{
		None = 0,
		Seconds = 1,
		Minutes = 2,
		Hour = 3,
		Day = 4,
		Week = 5,
		Month = 6,
		Year = 7
	}
}
