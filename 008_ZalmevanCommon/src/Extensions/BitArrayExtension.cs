/*
 * Helpers that turn BitArray values to and from '0'/'1' strings and inspect their set bits.
 * LongToBitString and HasEnabledBit count positions from the right-hand end of the array, so bit 0
 * of a number is the last character. GetEnabledPosition counts from index 0 instead and reports
 * "nothing set" as a single -1, which HasAtleastOneSetBit relies on.
 */
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using Log = Zalmevan.Common.Utils.Log;

namespace Zalmevan.Common.Extensions;

public static class BitArrayExtension
{
    public static string ToBitString(this BitArray bitArray)
    {
        var sb = new StringBuilder();

        foreach (bool bit in bitArray)
        {
            sb.Append(bit ? '1' : '0');
        }
        
        return sb.ToString();
    }

    public static bool CheckBitArrayEquality(this BitArray bitArray,BitArray otherBitArray)
    {
        if ((bitArray != null && otherBitArray == null) || (bitArray == null && otherBitArray != null))
            return false;

        if (bitArray == null && otherBitArray == null)
            return true;

        if (!(bitArray.Length == otherBitArray.Length))
            return false;

        // Lengths already match here, so the result rests on comparing the JSON text of both
        // arrays.
        return JsonConvert.SerializeObject(bitArray) == JsonConvert.SerializeObject(otherBitArray);
    }

    public static string LongToBitString(this long val, int bitArrLen = 72)
    {
        // Bit i of val goes to index bitArrLen - i - 1, so bitArrLen must be greater than the
        // highest set bit. For example, val 5 with bitArrLen 8 sets indices 7 and 5 and gives
        // "00000101".
        var returnBitArr = new BitArray(bitArrLen);
        var setIndices = new List<int>();

        for (int i = 0; i < 64; i++)
        {
            // Comparing the masked value with the mask also works for i = 63, where 1L << 63 is
            // negative.
            if ((val & (1L << i)) == (1L << i))
            {
                setIndices.Add(i);
                returnBitArr.Set(bitArrLen - i - 1, true);
            }
        }

        Log.Enabled("setIndices: " + setIndices.ToJsonString());
        return returnBitArr.ToBitString();
    }

    /// <summary>
    /// The first character becomes index 0, and any character other than '1' becomes false.
    /// </summary>
    public static BitArray StrToBitArray(this string str)
        => new BitArray(str.Select(c => c == '1').ToArray());

    public static string ToVarbit(this BitArray bitArray)
    {
        // Produces a SQL bit-string literal, e.g. B'0101'.
        var bitString = $"B'{bitArray.ToBitString()}'";
        return bitString;
    }

    public static IEnumerable<int> GetEnabledPosition(this BitArray bitArray)
    {
        if (bitArray != null)
        {
            bool noSetBits = true;
            for (int i=0; i<bitArray.Length; i++)
            {
                if (bitArray.Get(i))
                {
                    noSetBits = false;
                    yield return i;
                }
            }
            if (noSetBits)
            {
                // A -1 is yielded only when no bit is set, and it is never mixed with real
                // positions.
                yield return -1;
            }
        }
        else
        {
            yield return -1;
        }
    }

    public static bool HasAtleastOneSetBit(this BitArray bitArray)
    {
        if (bitArray == null)
            return false;
        
        foreach (int item in bitArray.GetEnabledPosition())
        {
            if (item == -1)
                return false;
        }

        return true;
    }

    public static bool HasEnabledBit(this BitArray bitArray,int bitPosition)
    {
        // Position 0 is the last index, matching LongToBitString; for example, length 72 and
        // position 0 read index 71.
        if (bitArray.Get(bitArray.Length - bitPosition - 1) == true)
        {
            return true;
        }

        return false;
    }
}
