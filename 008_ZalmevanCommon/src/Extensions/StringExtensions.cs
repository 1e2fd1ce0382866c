#nullable enable

using System;
using System.Security;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Zalmevan.Common.Extensions
{
    public static class StringExtensions
    {
        #region MemberVariable
        static MethodInfo DeserializerMethodInfo;
        static JsonSerializerSettings jsonSerializerSettings;
        #endregion

        #region StaticConstructor
        static StringExtensions()
        {
            // This is cached so that DeserializeFromJsonUsingType can call the generic
            // DeserializeFromJson with a Type known only at runtime. Renaming that method breaks
            // this lookup.
            DeserializerMethodInfo = typeof(StringExtensions).GetMethod("DeserializeFromJson", BindingFlags.Public | BindingFlags.Static);

            // This single settings object is shared by every deserialisation in the process, so
            // changes made to it affect all later callers.
            jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Error = HandleDeserializationError;
        }
        #endregion

        #region DeserializationHandler
        public static void HandleDeserializationError(object? sender, Newtonsoft.Json.Serialization.ErrorEventArgs? errorArgs)
        {
            string? errMsg = errorArgs?.ErrorContext.Error.Message;
            // skipFrame 9 points the log entry at the caller beyond the Json.NET frames. The count
            // depends on the depth of the Json.NET call stack.
            Log.Enabled($"{Log.GetMethodInfo(skipFrame: 9)}" + " : " + errMsg);
            // Marking the error handled lets deserialisation continue past bad members instead of
            // throwing.
            errorArgs!.ErrorContext.Handled = true;
        }
        #endregion

        #region RevertIgnoringMissingMember
        public static void SetDebugMode()
        {
            // After this call, JSON members with no matching property raise errors, which the
            // handler above logs.
            jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Error;
        }
        #endregion

        public static string? FormatWith(this string s, params object[] args)
        {
            try
            {
                // If the format string and the arguments do not match, the unformatted template is
                // returned after logging.
                return string.Format(s, args);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return s;
            }
        }

        /// <summary>
        /// Returns true if the source string starts with any of the supplied list entries
        /// </summary>
        public static bool StartsWithAnyOf(this string source, params string[] list)
        {
            return source is not null && list.Any(source.StartsWith);
        }

        /// <summary>
        /// Returns true if the source string contains any of the supplied list entries
        /// </summary>
        public static bool ContainsAnyOf(this string source, params string[] list)
        {
            return source is not null && list.Any(source.Contains);
        }

        /// <param name="printMissedMember">wether to print missing members in json response</param>
        public static T? DeserializeFromJson<T>(this string? str, bool printMissedMember = true, bool throwExceptionOnError = false)
        {
            try
            {
                if (!str.IsNullOrEmpty())
                {
                    // This changes the shared settings, and nothing in this method sets the value
                    // back. After any call with false, missing members are ignored for every
                    // caller until SetDebugMode is run.
                    if (!printMissedMember)
                        jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;

                    return JsonConvert.DeserializeObject<T>(str!, jsonSerializerSettings);
                }
                // Null or empty input returns default(T) without logging.
                return default;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{Log.GetMethodInfo(1)} : {new StackTrace().GetFrame(1)} {str} : and type is {typeof(T).Name}", printBeforeText: false);
                if (throwExceptionOnError)
                    throw e;
                return default;
            }
        }

        public static string? CleanTruncatedJson(this string str)
        {
            try
            {
                JToken jsonObject;
                string? path = null;

                using (StringReader sr = new StringReader(str))
                using (JsonReader jr = new JsonTextReader(sr))
                using (JTokenWriter jw = new JTokenWriter())
                {
                    try
                    {
                        // This copies tokens until the reader fails. The partial tree built so far
                        // is kept, and the rest of the truncated text is dropped.
                        jw.WriteToken(jr);
                    }
                    catch (JsonReaderException jre)
                    {
                        path = jre.Path;
                    }
                    jsonObject = jw.Token;
                }

                // if error while serializing, we place the cursor at the
                // last understanded item path
                if (path != null)
                {
                    var lastPosition = jsonObject.SelectToken(path);
                }

                // Null-valued properties are left out of the rebuilt JSON.
                return jsonObject.ToJsonString(serializeNull: false);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{Log.GetMethodInfo(1)} : {new StackTrace().GetFrame(1)} {str}", printBeforeText: false);
                // If rebuilding fails, the input is returned unchanged.
                return str;
            }
        }

        /// <param name="printMissMember">wether to print missing members in json response</param>
        public static object? DeserializeFromJsonUsingType(this string str, Type serializedType, bool printMissMember = true, bool throwExceptiononError = false)
        {
            // Passing null as the target makes this a static invocation of the cached
            // DeserializeFromJson.
            return GenericUtil.InvokeGenericMethod(DeserializerMethodInfo, serializedType, null, str, printMissMember, throwExceptiononError);
        }

        public static bool IsNullOrEmpty(this string? str)
        {
            return String.IsNullOrEmpty(str);
        }

        public static bool IsNotNullOrEmpty(this string? str)
        {
            return !String.IsNullOrEmpty(str);
        }

        public static bool IsNullOrWhiteSpace(this string? str)
        {
            return String.IsNullOrWhiteSpace(str);
        }

        public static string? EncodeBase64(this string? text)
        {
            if (text is null) { return null; }
            var textBytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(textBytes);
        }

        public static string? DecodeBase64(this string? encodedText)
        {
            if (encodedText is null) { return null; }
            // Input that is not valid Base64 throws FormatException here. It is not caught.
            var textBytes = Convert.FromBase64String(encodedText);
            return Encoding.UTF8.GetString(textBytes);
        }

        /// <summary>
        /// To encrypt the Secure String. We can't directly convert the plain string into SecureString.
        /// </summary>
        public static SecureString ToSecureString(this string plainString)
        {
            SecureString plainSecureString = new SecureString();

            try
            {
                // Characters are appended one at a time. If an append fails, the partly filled
                // SecureString is still returned.
                plainString.ToList().ForEach(plainSecureString.AppendChar);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return plainSecureString;
        }

        /// <summary>
        /// To convert first character in a string into lower case
        /// </summary>
        public static string FirstCharacterToLower(this string str)
        {
            try
            {
                // If the first character is not a letter, such as a digit, it goes through
                // ToLowerInvariant unchanged.
                if (String.IsNullOrEmpty(str) || Char.IsLower(str!, 0))
                    return str;

                return Char.ToLowerInvariant(str[0]) + str.Substring(1);
            }
            catch (Exception e)
            {
                Log.Exception(e, str);
                return str;
            }
        }

        /// <summary>
        ///  To convert first character in a string into upper case
        /// </summary>
        public static string FirstCharacterToUpper(this string str)
        {
            try
            {
                if (String.IsNullOrEmpty(str) || Char.IsUpper(str!, 0))
                    return str;

                return Char.ToUpperInvariant(str[0]) + str.Substring(1);
            }
            catch (Exception e)
            {
                Log.Exception(e, str);
                return str;
            }
        }

        /// <summary>
        /// Pascal case: each word's first character upper case, the rest kept, and the spaces,
        /// underscores and hyphens between words dropped, e.g. "allowGuest delete_channels" gives
        /// "AllowGuestDeleteChannels".
        /// </summary>
        public static string ToPascalCase(this string str)
        {
            if (String.IsNullOrEmpty(str))
                return str;
            return String.Concat(Regex.Split(str, @"[\s_\-]+").Where(word => word.Length > 0).Select(word => word.FirstCharacterToUpper()));
        }

        /// <summary>
        /// Trim start of string using values in string
        /// </summary>
        public static string TrimStart(this string str, string sStartValue)
        {
            // Only one occurrence of the prefix is removed, and the match is culture-sensitive.
            if (str.StartsWith(sStartValue))
                str = str.Remove(0, sStartValue.Length);
            return str;
        }

        /// <summary>
        /// Trim end of string using values in string
        /// </summary>
        public static string TrimEnd(this string str, string sEndValue)
        {
            if (str.EndsWith(sEndValue))
                str = str.Remove(str.Length - sEndValue.Length, sEndValue.Length);

            return str;
        }

        /// <summary>
        /// Trim start-end of string using string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="sStart"></param>
        /// <param name="sEnd"></param>
        /// <returns></returns>
        public static string TrimStartEnd(this string str, string sStart, string sEnd)
        {
            // If the start and end overlap, for example "ab" with both set to "ab", the computed
            // length is negative and Substring throws.
            if (CheckStartEnd(str, sStart, sEnd))
                str = str.Substring(sStart.Length, str.Length - sStart.Length - sEnd.Length);
            return str;
        }

        /// <summary>
        /// Extend string class with validatation results
        /// </summary>
        /// <param name="str"></param>
        /// <param name="sStart"></param>
        /// <param name="sEnd"></param>
        /// <returns></returns>
        public static bool CheckStartEnd(this string str, string sStart, string sEnd)
        {
            return str is not null && str.StartsWith(sStart) && str.EndsWith(sEnd);
        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source makes the comparison null >= 0, which is false, so false is returned.
            return source?.IndexOf(toCheck, comp) >= 0;
        }


        public static bool WordSplitEquals(this string source, string toCheck, StringComparison comp = StringComparison.OrdinalIgnoreCase)
        {
            if (!source.IsNullOrEmpty())
            {
                // Split() with no arguments splits on any whitespace character.
                return source.Split().Any(item => item.Equals(toCheck, comp));
            }
            return false;
        }
        public static string RemoveSpaces(this string source, bool convertToLower = false)
        {
            string result = source.Replace(" ", "");
            if (convertToLower)
            {
                result = result.ToLower();
            }

            return result;
        }

        /// <summary>
        /// This function used to check whether two string is equal or not? Optionally we could specify caseSensitive or not
        /// </summary>
        public static bool IsEqual(this string str1, string str2, bool caseSensitive = false)
        {
            StringComparison comparisonType = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return string.Equals(str1, str2, comparisonType);
        }

        public static string Join(this List<string> strings, string separator)
        {
            return String.Join(separator, strings);
        }

        /// <summary>
        /// It converts user principal name to license user format
        /// </summary>
        public static string UpnToUnderScoreSeparated(this string upn)
        {
            string upnToLicenseUser = upn.Replace('@', '_');
            upnToLicenseUser = upnToLicenseUser.Replace('.', '_');

            return upnToLicenseUser;
        }


        public static string? GetDomainFromEmail(this string email)
        {
            // Regular expression pattern to match the domain part of the email address
            string pattern = @"@([\w.-]+)";

            Match match = Regex.Match(email, pattern);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return null; // Return null if no match is found
        }


        /// <summary>
        /// Repeats the input string multiple times
        /// </summary>
        public static StringBuilder Repeat(this string input, int count)
        {
            if (string.IsNullOrEmpty(input) || count < 1)
                return new StringBuilder();

            StringBuilder sb = new StringBuilder(input.Length * count);
            for (int i = 0; i < count; i++)
                sb.Append(input);

            return sb;
        }

        /// <summary>
        /// converts seperator seperated string to list of strings
        /// </summary>
        public static List<string> ToList(this string input, char separator)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<string>();
            }

            return input.Split(separator).ToList();
        }


        /// <summary>
        ///  converts seperator seperated string to hashset of strings
        /// </summary>
        public static HashSet<string> ToHashSet(this string input, char separator)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new HashSet<string>();
            }

            return input.Split(separator).ToHashSet();
        }

        /// <summary>
        ///  replace the macro values present in the string
        /// </summary>
        public static string ReplaceMacroValues(this string input, Dictionary<string, object> macroValues)
        {
            // The non-greedy match means "%{a}% and %{b}%" is handled as two separate macros.
            return Regex.Replace(input, @"%\{(.+?)\}%", match =>
            {
                string key = match.Groups[1].Value;
                if (macroValues.ContainsKey(key))
                {
                    // A null value in the dictionary throws NullReferenceException here.
                    return macroValues[key].ToString();
                }
                return match.Value; // Return the original match if key not found in dictionary
            });
        }




        public static string ReplaceWholeWord(this string input, string wordToReplace, string replacementWord)
        {
            // Escaping makes the word match literally. The \b boundaries still need word
            // characters at its ends to take effect.
            string pattern = "\\b" + Regex.Escape(wordToReplace) + "\\b";
            return Regex.Replace(input, pattern, replacementWord);
        }


        /// <summary>
        /// Returns the zero-based index of the first occurrence of a specified string within this StringBuilder, or -1 if the string is not found.
        /// </summary>
        /// <param name="strBuilder">The string builder in which to search.</param>
        /// <param name="str">The string to seek.</param>
        /// <returns>The zero-based index of the occurrence of value if found; otherwise, -1.</returns>
        public static int IndexOf(this StringBuilder strBuilder, string str)
        {
            // An empty search string returns -1, unlike string.IndexOf, which returns 0.
            if (string.IsNullOrEmpty(str)) return -1;

            for (int i = 0; i <= strBuilder.Length - str.Length; i++)
            {
                bool found = true;

                for (int j = 0; j < str.Length; j++)
                {
                    if (strBuilder[i + j] != str[j])
                    {
                        found = false;
                        break;
                    }
                }

                if (found)
                    return i;
            }

            return -1;
        }

        public static string ToSha256Hash(this string value)
        {
            var sb = new StringBuilder();

            using (SHA256 hash = SHA256.Create())
            {
                Encoding enc = Encoding.UTF8;
                Byte[] result = hash.ComputeHash(enc.GetBytes(value));

                foreach (Byte b in result)
                    sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        public static Guid GenerateGuidWithHash(this string input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // The 16-byte MD5 digest fills a Guid exactly, so the same input always gives the
                // same Guid.
                return new Guid(hashBytes);
            }
        }

        public static string? GetUserTenant(this string user)
        {
            string tenant = user.Split('@')[1].Split('.')[0];
            return tenant;
        }
    }
}
