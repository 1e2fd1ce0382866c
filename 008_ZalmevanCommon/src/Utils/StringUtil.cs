using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Name-case conversions and small text helpers. Table and column names of every mapped class
    /// are built with CamelCaseToUnderscroreCase, so its output must not change.
    /// </summary>
    public static class StringUtil
    {
        // A capital after a lower-case letter starts a word ("tenantId" -> tenant_Id), and the last
        // capital of an upper-case run starts a word when a lower-case letter follows
        // ("MFAStatus" -> MFA_Status). A digit does not end a word ("oauth2Allow" stays one word).
        private static readonly Regex LowerToUpper = new Regex("([a-z])([A-Z])", RegexOptions.Compiled);
        private static readonly Regex UpperRunToWord = new Regex("([A-Z])([A-Z][a-z])", RegexOptions.Compiled);

        /// <summary>
        /// Turns a camel or pascal case name into lower-case words joined by underscores. For
        /// example, "TenantId" gives tenant_id, "MFAStatus" gives mfa_status and
        /// "spod_analyticsDriveItemVersion" gives spod_analytics_drive_item_version.
        /// </summary>
        public static string CamelCaseToUnderscroreCase(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return SplitWords(str, "_").ToLowerInvariant();
        }

        /// <summary>
        /// Same word split as CamelCaseToUnderscroreCase, but joined by spaces and with the case kept,
        /// e.g. "UserLogon" gives "User Logon".
        /// </summary>
        public static string CamelCaseToSpaceSeparated(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return SplitWords(str, " ");
        }

        private static string SplitWords(string str, string separator)
        {
            var replacement = "$1" + separator + "$2";
            var result = LowerToUpper.Replace(str, replacement);
            return UpperRunToWord.Replace(result, replacement);
        }

        /// <summary>
        /// Joins underscore-separated words into camel case; the first word is kept as given, e.g.
        /// "tenant_id" gives tenantId.
        /// </summary>
        public static string UnderscoreToCamelCase(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            var words = str.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return str;
            return words[0] + string.Concat(words.Skip(1).Select(FirstCharToUpper));
        }

        /// <summary>
        /// Joins the words split by separator, each starting with a capital, e.g. "File detonation"
        /// with ' ' gives FileDetonation.
        /// </summary>
        public static string CharSeparatedToCamelCase(string str, char separator)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return string.Concat(str.Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(word => FirstCharToUpper(word.Trim())));
        }

        /// <summary>
        /// "Azure Active Directory" gives AzureActiveDirectory.
        /// </summary>
        public static string SpaceSeparatedToCamelCase(this string str)
        {
            return CharSeparatedToCamelCase(str, ' ');
        }

        public static string FirstCharToUpper(this string str)
        {
            if (string.IsNullOrEmpty(str) || char.IsUpper(str, 0))
                return str;
            return char.ToUpperInvariant(str[0]) + str.Substring(1);
        }

        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Parses text holding a JSON array into a list. Returns false, leaving list unchanged, for
        /// null text or text that is not such an array.
        /// </summary>
        public static bool TryParseStringList<T>(string text, ref List<T> list)
        {
            if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("["))
                return false;
            try
            {
                var parsed = JsonConvert.DeserializeObject<List<T>>(text);
                if (parsed == null)
                    return false;
                list = parsed;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Joins at most maxCount values with separator; when more values are given, the count of
        /// the rest is appended, e.g. "a|b|c (+2 more)". An empty list gives "".
        /// </summary>
        public static string ShortTextMessage(List<string> values, string separator, int maxCount)
        {
            if (values == null || values.Count == 0)
                return "";
            var text = string.Join(separator, values.Take(maxCount));
            if (values.Count > maxCount)
                text += $" (+{values.Count - maxCount} more)";
            return text;
        }

        /// <summary>
        /// Returns the text inside each outermost balanced pair of open and close characters, in
        /// order. With includeDelimiters the pair itself is kept. For example "(a (b)) (c)" gives
        /// "a (b)" and "c".
        /// </summary>
        public static List<string> ExtractTextBetween(string text, char open, char close, bool includeDelimiters)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text))
                return result;
            int depth = 0;
            int start = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == open)
                {
                    if (depth == 0)
                        start = i;
                    depth++;
                }
                else if (text[i] == close && depth > 0)
                {
                    depth--;
                    if (depth == 0)
                    {
                        result.Add(includeDelimiters
                            ? text.Substring(start, i - start + 1)
                            : text.Substring(start + 1, i - start - 1));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Merges clauses that each start with prefix into one, e.g. "ORDER BY a" and "ORDER BY b"
        /// give "ORDER BY a, b". Null or empty values are skipped; null is returned when none is
        /// left.
        /// </summary>
        public static string CombineValuesAfterPrefix(string prefix, List<string> values)
        {
            var parts = new List<string>();
            foreach (var value in values ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                var part = value.Trim();
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    part = part.Substring(prefix.Length).Trim();
                if (part.Length > 0)
                    parts.Add(part);
            }
            if (parts.Count == 0)
                return null;
            return prefix + " " + string.Join(", ", parts);
        }
    }
}
