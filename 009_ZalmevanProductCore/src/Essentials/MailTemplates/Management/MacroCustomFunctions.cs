/*
 * Supplies helper functions that template macros apply to values: splitting and picking text,
 * capitalizing, boolean and number conversion, and date arithmetic and formatting. Every helper
 * except ReplaceFunction ends in a try/catch that logs through Log.Exception and returns "-"
 * instead of throwing; SplitCharFunction gets this through SelectFunction. Every date helper
 * parses its input with the exact pattern dd-MM-yyyy HH:mm:ss under the invariant culture, so
 * input in any other shape yields "-".
 */
using Zalmevan.Common.Utils;
namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    internal class MacroCustomFunctions
    {
        /// <summary>
        /// Splits on separator and joins the chosen parts with single spaces, not with the
        /// separator. A positive index takes the first index parts, and zero or a negative index
        /// takes the last |index| parts. For "a,b,c" with ',': index 2 gives "a b", -1 gives "c", 0
        /// gives "", and 4 or -4 gives "".
        /// </summary>
        public static string SplitFunction(string input, char separator, int index)
        {
            try
            {
                string[] parts = input.Split(separator);
                if (index < 0 && index < parts.Length * -1)
                {
                    return "";
                }
                if (index > parts.Length)
                {
                    return "";
                }

                return index > 0
                    ? string.Join(" ", parts.Take(index))
                    : string.Join(" ", parts.Skip(Math.Max(0, parts.Length + index)));
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// Upper-cases only the first character of each space-separated word and leaves the rest as
        /// is, so "hello  wORLD" becomes "Hello  WORLD". Empty words from doubled spaces are kept,
        /// which preserves the spacing.
        /// </summary>
        public static string CapitalizeFunction(string input)
        {
            try
            {
                string[] words = input.Split(' ');

                string pascalCaseString = string.Join(" ", words.Select(word =>
                    string.IsNullOrEmpty(word) ? word : char.ToUpper(word[0]) + word.Substring(1)));

                return pascalCaseString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// The index is 1-based: "a|b|c" with "|" and 2 gives "b". An index of 0 or one past the
        /// last part throws inside the try and yields "-".
        /// </summary>
        public static string SelectFunction(string input, string separator, int index)
        {
            try
            {
                string[] parts = input.Split(separator);
                return parts[index - 1];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts bools, numbers (nonzero is true) and the strings
        /// "True"/"False" in any case. So 5 gives 1 and null gives 0, but the string "1" fails to
        /// parse and yields "-".
        /// </summary>
        public static object? TonumberFunction(object input)
        {
            try
            {
                return Convert.ToBoolean(input) ? 1 : 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// Uses the same conversion as TonumberFunction, so the result is either a bool or the
        /// string "-".
        /// </summary>
        public static object? TobooleanFunction(object input)
        {
            try
            {
                return Convert.ToBoolean(input);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// By precedence the test reads (int &amp;&amp; true) || true, so only
        /// Convert.ToBoolean(input) decides the result: 0 or "false" give "disabled", and 7 or
        /// "True" give "enabled". A null input throws at GetType and yields "-".
        /// </summary>
        public static string? DefaultFunction(object input)
        {
            try
            {
                return input.GetType() == typeof(int) && Convert.ToBoolean(input) || Convert.ToBoolean(input) ? "enabled" : "disabled";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        public static string NewdateFunction(string input, string format)
        {
            try
            {
                format = format.ToLower();
                // After lower-casing, every m becomes M (month), and each / is quoted as a literal
                // so the culture's date separator is not substituted. "DD/MM/YYYY" becomes
                // "dd'/'MM'/'yyyy", which turns "25-12-2024 14:05:00" into "25/12/2024".
                if (format.Contains('m') || format.Contains('/'))
                {
                    format = format.Replace("m", "M");
                    format = format.Replace("/", "'/'");
                }
                // The input must match exactly, with a 24-hour "HH" field. The same pattern is
                // used by every date helper below.
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                string newDateString = parsedDate.ToString(format);
                return newDateString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// XM is swapped for the AM/PM specifier before the whole format is lower-cased, so "HH:MM
        /// XM" ends as "hh:mm tt" and "25-12-2024 14:05:00" becomes "02:05 PM" in the current
        /// culture's designator. The check is case-sensitive, so "xm" is not converted.
        /// </summary>
        public static string NewtimeFunction(string input, string format)
        {
            try
            {
                if (format.Contains("XM"))
                {
                    format = format.Replace("XM", "tt");
                }
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                string newDateString = parsedDate.ToString(format.ToLower());
                return newDateString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }
        /// <summary>
        /// Only the exact strings "Days" and "Months" are recognised; any other interval adds
        /// years. AddMonths clamps to the month's last day, so "31-01-2024 10:00:00" plus 1 Months
        /// gives "29-02-2024". The time part is dropped from the result.
        /// </summary>
        public static string AddFunction(string input, int count, string interval)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime newDate;
                if (interval == "Days")
                {
                    newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddDays(count);
                }
                else if (interval == "Months")
                {
                    newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddMonths(count);
                }
                else
                {
                    newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddYears(count);
                }
                string newDateString = newDate.ToString("dd-MM-yyyy");
                return newDateString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }
        /// <summary>
        /// count is added with its own sign, as in AddFunction, so moving back in time takes a
        /// negative count.
        /// </summary>
        public static string SubFunction(string input, int count, string interval)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime newDate;
                string newDateString = input;
                // This text is DateTime.MinValue in the input pattern. It is returned as is, time
                // included, and never shifted, because a negative shift from it would throw and
                // give "-".
                if (input != "01-01-0001 00:00:00")
                {
                    if (interval == "Days")
                    {
                        newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddDays(count);
                    }
                    else if (interval == "Months")
                    {
                        newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddMonths(count);
                    }
                    else
                    {
                        newDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture).AddYears(count);
                    }
                    newDateString = newDate.ToString("dd-MM-yyyy");
                }
                return newDateString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// Returns the day of the month without padding: "05-03-2024 08:00:00" gives "5".
        /// </summary>
        public static string DateFunction(string input)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                return parsedDate.Day.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// DayOfWeek.ToString gives the English enum name, such as "Tuesday", whatever the current
        /// culture.
        /// </summary>
        public static string DayFunction(string input)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                return parsedDate.DayOfWeek.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }
        /// <summary>
        /// Month and year come back as plain numbers: "3" and "2024" for "05-03-2024 08:00:00".
        /// </summary>
        public static string MonthFunction(string input)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                return parsedDate.Month.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }
        public static string YearFunction(string input)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                return parsedDate.Year.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }



        /// <summary>
        /// Drops the date part: "05-03-2024 18:30:00" gives "18:30:00".
        /// </summary>
        public static string TimeFunction(string input)
        {
            try
            {
                string inputFormat = "dd-MM-yyyy HH:mm:ss";
                DateTime parsedDate = DateTime.ParseExact(input, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
                // The output uses 24-hour "HH", like the input pattern.
                string newDateString = parsedDate.ToString("HH:mm:ss");
                return newDateString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "-";
            }
        }

        /// <summary>
        /// Uses SelectFunction's 1-based single-part pick, not SplitFunction's first-or-last-n
        /// join.
        /// </summary>
        public static string SplitCharFunction(string input, string separator, int index)
        {
            return SelectFunction(input, separator, index);
        }

        /// <summary>
        /// Has no try/catch, so a null input or an empty from string throws to the caller instead
        /// of returning "-".
        /// </summary>
        public static string ReplaceFunction(string input, string from, string to)
        {
            return input.Replace(from, to);
        }
    }
}
