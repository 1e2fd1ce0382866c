/*
 * Unit enums for memory sizes and time in which one unit can have several spellings with separate
 * values. For example, MB is 4 and MegaByte is 12, and Day is 0 and DAY is 6, so a check for one
 * spelling misses the other.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.Common.Extensions
{
	public enum MemoryUnitSize
	{
		Unknown = 0,
		Byte = 1,
		Bytes = 2,
		KB = 3,
		MB = 4,
		GB= 5,
		TB =6,
		BYTES = 7,
		Bit = 8,
		Gb = 9,
		GigaByte = 10,
		KiloByte = 11,
		MegaByte = 12,
		TeraByte = 13,
	}

	public enum TimeUnitConverter
	{
		Day=0,
		Hour=1,
		Minute=2,
		Second=3,
		MilliSecond=4,
		Tick=5,
		DAY = 6,
		HOURS = 7,
		MINUTES = 8,
		SECONDS = 9,
	}
}
