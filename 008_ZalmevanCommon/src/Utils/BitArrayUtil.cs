using Zalmevan.Common.Extensions;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.Common.Utils
{
    public static class BitArrayUtil
    {
        /// <summary>
        /// Converts a csv int64 string into its bit string equivalent.
        /// </summary>
        /// <param name="value">The Int64 CSV string to convert.</param>
        /// <param name="length">The total length of the bit string to generate.</param>
        /// <returns>The bit string equivalent of the Int64 CSV.</returns>
        public static string Int64StringToBitString(this string value, int length)
        {
            var list = value?.Split(',')?.Select(long.Parse)?.ToList();
            var result = new StringBuilder();
            for (var i = list.Count - 1; i >= 0; --i)
            {
                var current = new StringBuilder(Convert.ToString(list[i], 2));
                if (i > 0)
                {
                    // 63 bits per chunk keeps every value within a non-negative long.
                    result = StringExtensions.Repeat("0", 63 - current.Length).Append(current).Append(result);
                }
                else
                {
                    // E.g. length 70 with two items: the last chunk takes 63 bits, the first is
                    // padded to 7.
                    result = StringExtensions.Repeat("0", length - current.Length - ((list.Count - 1) * 63)).Append(current).Append(result);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Converts a bit string into its Int64 CSV equivalent.
        /// </summary>
        /// <param name="value">The bit string to convert.</param>
        /// <returns>The Int64 CSV equivalent of the bit string.</returns>
        public static string BitStringToInt64String(this string value)
        {
            // Input already containing a comma is taken as converted and returned unchanged.
            if (value.IndexOf(',') == -1)
            {
                // Inserts a comma before each run of 63 digits counted from the right, so only the
                // leftmost chunk can be shorter.
                string pattern = @"(?<=\d)(?=(\d{63})+(?!\d))";
                string replacement = "$0,";
                string result = Regex.Replace(value, pattern, replacement);
                var resultArray = result.ToString().Split(',');
                var stringbuilder = new StringBuilder();
                for (int i = 0; i < resultArray.Length; i++)
                {
                    if (i != resultArray.Length - 1)
                    {
                        stringbuilder.Append(Convert.ToInt64(resultArray[i], 2).ToString() + ",");
                    }
                    else
                    {
                        stringbuilder.Append(Convert.ToInt64(resultArray[i], 2));
                    }
                }
                return stringbuilder.ToString();
            }
            return value;
        }

    }
}
