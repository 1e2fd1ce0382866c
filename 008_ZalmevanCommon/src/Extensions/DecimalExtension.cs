/*
 * Bit helpers for int and long that count positions from bit 0, the least significant.
 * GetEnabledPosition lazily yields each set position in ascending order, and HasEnabledBit tests
 * one position with a shifted mask.
 */
using System.Collections;
using System.Collections.Generic;

namespace Zalmevan.Common.Extensions;
public static class DecimalExtension
{
    /// <summary>
    /// The int is widened to long, but only its 32 low bits are scanned; for example, 6 yields 1
    /// and 2.
    /// </summary>
    public static IEnumerable<int> GetEnabledPosition(this int value)
        => GetBitPosition(value, 32);

    public static IEnumerable<int> GetEnabledPosition(this long value)
        => value.GetBitPosition(64);

    static IEnumerable<int> GetBitPosition(this long n,int limit)
    {
        for (var i = 0; i < limit; i++)
        {
            var maskValue = (long)1 << i;
            if ((n & maskValue) == maskValue) yield return i;
        }
    }

    public static bool HasEnabledBit(this long number,int bitPosition)
    {
        long mask = (long)1 << bitPosition;  
        var result = (number & mask) == mask;  
        return result;
    }

    public static bool HasEnabledBit(this int number, int bitPosition)
    {
        long mask = (long)1 << bitPosition;
        var result = (number & mask) == mask;
        return result;
    }
}
