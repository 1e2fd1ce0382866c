/*
 * Single-bit quality flags that combine into sets; for example, Good|Excellent is 24, and Unknown
 * 0 is the empty set.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	[System.Flags]
	public enum Rating
	{
		Unknown = 0,
		Bad = 1 << 0,
		Poor = 1 << 1,
		Fair = 1 << 2,
		Good = 1 << 3,
		Excellent = 1 << 4
	}
}
