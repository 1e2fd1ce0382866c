/*
 * Builds SQL literal text from values by quoting or stripping characters.
 */
using System;

namespace Zalmevan.Common.Utils
{
    public class SqlUtil
    {
        public static String GetEsapedQuotedString(String strValue)
        {
            // Doubling each quote keeps it literal, so it's becomes 'it''s'.
            return "'" + strValue.Replace("'", "''") + "'";
        }

        public static String GetInjectionPreventedValue(object unquotedValue)
        {
            // Removes ";" and "'", then "--"; null input throws.
            return unquotedValue.ToString().Replace(";", "").Replace("'", "").Replace("--", "");
        }
    }
}
