/*
 * Wraps Regex calls that extract text from brackets, quotes or key-prefixed fragments, and that
 * validate version strings and table names. Every method catches exceptions, such as those from
 * null input, and logs them. On failure the extractors return the input or null, and the
 * validators return false.
 */
using System;
using System.Text.RegularExpressions;
using Zalmevan.Common;

namespace Zalmevan.Common.Utils
{
    public class RegExUtil
    {
        public static String GetTextInsideBracket(string text)
        {
            try
            {
                // Group 1 is the text between the first ( and the next ), so "f(a, b) g(c)" gives
                // "a, b". When nothing matches, the result is an empty string, not the input.
                return Regex.Match(text, @"\(([^)]*)\)").Groups[1].Value;
            }
            catch (Exception e)
            {
                Log.Exception(e, text);
                return text;
            }
        }

        public static String GetTextInsideQuotes(string text)
        {
            try
            {
                // Takes the first double-quoted run and trims its quote marks, so say "hi" now
                // gives hi. No match gives an empty string.
                return Regex.Match(text, @"""[^""]*""").ToString().Trim('"');
            }
            catch (Exception e)
            {
                Log.Exception(e, text);
                return text;
            }
        }


        public static Boolean isValidZalmeVanVersion(string versionNumber)
        {
            try
            {
                return Regex.IsMatch(versionNumber, @"^([0-9](\.)?){3}[0-9]$");
            }
            catch (Exception ex)
            {
                Log.Error("Error validating ZalmeVan version. Text: " + versionNumber + ", Error: " + ex.Message);
            }

            return false;
        }

        public static Boolean isValidDatabaseTableName(string tableName)
        {
            try
            {
                return Regex.IsMatch(tableName, @"^([a-zA-Z0-9_]+)$");
            }
            catch (Exception)
            {
                Log.Error("Unable to determine whether the given tableName is valid. TableName: " + tableName);
            }

            return false;
        }

        public static string GetValueWithKey(string key, string parameter)
        {
            try
            {
                // The key goes into the pattern as regex text, unescaped. The lazy group stops at
                // the first closing quote, so key Id on Id "7" x "8" gives 7.
                string _regExInput = key + " \"(.*?)\"";
                return Regex.Match(parameter, _regExInput).Groups[1].Value;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static string GetValueInsideBracketWithKey(string key, string parameter)
        {
            try
            {
                // At least one whitespace must separate the key from the opening bracket, and the
                // lazy group ends at the first ).
                string _regExInput = key + @"\s+\((.*?)\)";
                return Regex.Match(parameter, _regExInput).Groups[1].Value;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
    }
}
