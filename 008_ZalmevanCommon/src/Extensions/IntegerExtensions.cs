/*
 * Turns an integer into its decimal text followed by an English ordinal suffix.
 */
using System;

namespace Zalmevan.Common.Extensions
{
    public static class IntegerExtensions
    {
        public static string DisplayWithSuffix(this int num)
        {
            string suffix = num.ToString();
            // The 11, 12 and 13 endings are checked before 1, 2 and 3, so 112 becomes 112th, while
            // 22 becomes 22nd and 0 becomes 0th.
            if (suffix.EndsWith("11"))
                return suffix + "th";
            if (suffix.EndsWith("12"))
                return suffix + "th";
            if (suffix.EndsWith("13"))
                return suffix + "th";
            if (suffix.EndsWith("1"))
                return suffix + "st";
            if (suffix.EndsWith("2"))
                return suffix + "nd";
            if (suffix.EndsWith("3"))
                return suffix + "rd";

            return suffix + "th";
        }
    }
}
