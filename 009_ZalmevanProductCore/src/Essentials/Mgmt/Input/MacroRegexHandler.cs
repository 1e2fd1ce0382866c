/*
 * Supplies the regular expressions and string helpers that locate macros delimited by
 * MACRO_SEPARATOR, split a macro into its {key} base and its filter operations, and add or strip
 * the delimiters. changeNestedMacroUnicodeToUnique swaps separators inside recognised filter
 * arguments to a second separator so the lazy macro regexes pair only outer delimiters.
 * changeModifiedNestedMacroUnicodeToDefault swaps them back before inner macros are processed.
 * getAllMacroListFromString combines this swap with extractMacroFromString and the recursive bnf
 * to collect the distinct key names of all macros, including those nested in filter arguments. All
 * patterns are static and built once from the separator characters.
 */
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    class MacroRegexHandler
    {
        public static char MACRO_SEPARATOR = EmailTemplateHandler.MACRO_SEPARATOR;
        private static char NESTED_MACRO_SEPERATOR = '\x04';
        /// <summary>
        /// Lazily matches from one separator to the next and captures the text between; without the
        /// nested swap, a macro whose arguments hold separators would end at the first inner one.
        /// </summary>
        public static string globalMacroRegexPattern = Regex.Escape(MACRO_SEPARATOR.ToString()) + "(.*?)" + Regex.Escape(MACRO_SEPARATOR.ToString());
        public static Regex globalMacroRegex = new Regex(globalMacroRegexPattern, RegexOptions.Compiled);
        public static string nestedMacrosGlobalRegexPattern = Regex.Escape(NESTED_MACRO_SEPERATOR.ToString()) + "(.*?)" + Regex.Escape(NESTED_MACRO_SEPERATOR.ToString());
        public static Regex nestedMacrosGlobalRegex = new Regex(nestedMacrosGlobalRegexPattern, RegexOptions.Compiled);
        /// <summary>
        /// Matches only when the whole string starts and ends with the separator;
        /// IsValidMacroString relies on this.
        /// </summary>
        public static string macroRegExPattern = $@"^{Regex.Escape(MACRO_SEPARATOR.ToString())}.*{Regex.Escape(MACRO_SEPARATOR.ToString())}$";
        public static Regex validMacroRegexPattern = new Regex(macroRegExPattern);

        /// <summary>
        /// Matches a separator, a brace-enclosed key with no closing brace inside, and optionally a
        /// following separator or pipe, the pipe marking where filter operations begin.
        /// </summary>
        public static string baseMacroRegexPattern = Regex.Escape(MACRO_SEPARATOR.ToString()) + @"\{[^}]+\}(?:" + Regex.Escape(MACRO_SEPARATOR.ToString()) + @"|\|)?";
        public static Regex baseMacroRegex = new Regex(baseMacroRegexPattern);
        public static bool IsValidMacroString(string input)
        {
            return validMacroRegexPattern.IsMatch(input);
        }

        public static bool HasMacroProp(string input)
        {
            return input.Contains(MACRO_SEPARATOR);
        }

        /// <summary>
        /// Wraps a plain key as separator, {key}, separator; already delimited strings and null or
        /// empty input are returned unchanged.
        /// </summary>
        public static string EncloseByMacroUnicode(string input)
        {
            if (IsValidMacroString(input) || string.IsNullOrEmpty(input))
            {
                return input;
            }
            return $"{MACRO_SEPARATOR}{{{input}}}{MACRO_SEPARATOR}";
        }

        /// <summary>
        /// Reverses EncloseByMacroUnicode for delimited strings by removing the first
        /// separator-plus-brace, the last brace-plus-separator, then any remaining last brace and
        /// last separator, so a delimited {Name} gives Name. Other strings come back as given.
        /// </summary>
        public static string DiscloseFromMacroUnicode(string input)
        {
            if (IsValidMacroString(input) && !string.IsNullOrEmpty(input))
            {
                input = ReplaceCharOccurrences(input, MACRO_SEPARATOR + "{", "", "first");
                input = ReplaceCharOccurrences(input, "}" + MACRO_SEPARATOR, "", "last");
                input = ReplaceCharOccurrences(input, "}", "", "last");
                input = ReplaceCharOccurrences(input, MACRO_SEPARATOR + "", "", "last");
                return input;
            }
            return input;
        }

        /// <summary>
        /// Replaces all, only the first, or only the last occurrence of unichar, chosen by type;
        /// null or empty values give an empty string and an unrecognised type returns the value
        /// unchanged.
        /// </summary>
        public static string ReplaceCharOccurrences(string value, string unichar, string replacement, string type = "all")
        {
            if (string.IsNullOrEmpty(value)) return "";
            string outputData = value;
            // unichar is escaped so it matches as literal text; the regex is built anew on each
            // call.
            var regex = new Regex(Regex.Escape(unichar) + "");
            switch (type){
                case "all":
                    outputData = regex.Replace(value, replacement);
                    break;
                case "first":
                    outputData = regex.Replace(value, replacement, 1, 0);
                    break;
                case "last":
                    outputData = ReplaceLastOccurrence(value, unichar, replacement);
                    break;
            }
            return outputData;
        }

        private static string ReplaceLastOccurrence(string value, string unichar, string replacement)
        {
          // Splices the replacement over the last occurrence of unichar; if it is absent the value
          // is returned unchanged.
          int num = value.LastIndexOf(unichar);
          if (num < 0 || num + unichar.Length > value.Length)
          {
            return value;
          }
          return value.Substring(0, num) + replacement + value.Substring(num + unichar.Length);
        }

        /// <summary>
        /// Copies value unchanged except inside matches of nestedMacroRegex, where every separator
        /// becomes the nested separator, so separators in filter arguments no longer end the
        /// enclosing macro. Null or empty input is returned as is.
        /// </summary>
        public static string changeNestedMacroUnicodeToUnique(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var result = new List<string>();
            int lastIndex = 0;

            for (Match match = nestedMacroRegex.Match(value); match.Success; match = match.NextMatch())
            {
                result.Add(value.Substring(lastIndex, match.Index - lastIndex));
                string item = match.Value;
                item = item.Replace(MACRO_SEPARATOR.ToString(), NESTED_MACRO_SEPERATOR.ToString());
                result.Add(item);
                lastIndex = match.Index + match.Length;
            }
            // Keeps the text after the last match, or the whole string when nothing matched.
            result.Add(value.Substring(lastIndex));

            return string.Join("", result);
        }

        public static string changeModifiedNestedMacroUnicodeToDefault(string value)
        {
            return value.Replace(NESTED_MACRO_SEPERATOR.ToString(), MACRO_SEPARATOR.ToString());
        }

        /// <summary>
        /// Splits one macro into base and operations: the base is the baseMacroRegex match,
        /// operations is the rest of the value with its last separator removed, and with no match
        /// the whole value is the base with empty operations. Example: for a delimited
        /// {Name}|upcase the match is separator, {Name} and the pipe, leaving operations upcase;
        /// with isReturnWithUnicode the base becomes the delimited {Name}, otherwise plain {Name}.
        /// Null or empty input returns it as base with empty operations.
        /// </summary>
        public static Dictionary<string, string> GetBaseMacroAndOperationsFromSingleMacro(string value, bool isReturnWithUnicode = false)
        {
            if (string.IsNullOrEmpty(value)) {
                return new Dictionary<string, string>() {
                    { "base", value },
                    { "operations", ""}
                };
            }

            string baseMacro = value;
            string operation = "";
            Match match = baseMacroRegex.Match(baseMacro);

            if (match.Success)
            {
                baseMacro = match.Value;
                // Replace removes every occurrence of the base text from the value, not only the
                // leading one.
                operation = value.Replace(baseMacro, "");
            }

            if (!isReturnWithUnicode){
                baseMacro = ReplaceCharOccurrences(baseMacro, MACRO_SEPARATOR.ToString(), "", "all");
                baseMacro = ReplaceCharOccurrences(baseMacro, "}|", "}", "last");
            }
            else
            {
                baseMacro = ReplaceCharOccurrences(baseMacro, "}|", "}" + MACRO_SEPARATOR.ToString(), "last");
            }

            return new Dictionary<string, string>(){
                {"base", baseMacro},
                {"operations", ReplaceCharOccurrences(operation, MACRO_SEPARATOR.ToString(), "", "last")}
            };
        }

        /// <summary>
        /// Counts matches of pattern in input, giving 0 when either is null or empty.
        /// </summary>
        public static int GetMatchCount(string input, string pattern)
        {
          if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern)) return 0;
          return Regex.Matches(input, pattern).Count;
        }

        /// <summary>
        /// Alternates between a lazily delimited macro and a run of text without separators, so
        /// successive matches cut a string into macros and the literal text between them.
        /// </summary>
        static string macroExtractingRegexPattern = $@"({Regex.Escape(MACRO_SEPARATOR.ToString())}.*?{Regex.Escape(MACRO_SEPARATOR.ToString())})" +
                                                $@"|([^{Regex.Escape(MACRO_SEPARATOR.ToString())}]+)";
        static Regex macroExtractingRegex = new Regex(macroExtractingRegexPattern);

        /// <summary>
        /// Returns the trimmed segments of inputValue in order, after the nested swap keeps each
        /// outer macro whole; text, a macro and text give three entries, and whitespace-only text
        /// becomes an empty entry.
        /// </summary>
        private static List<string> extractMacroFromString(string inputValue)
        {
            var outputList = new List<string>();
            if (string.IsNullOrEmpty(inputValue))
            {
                return outputList;
            }

            inputValue = changeNestedMacroUnicodeToUnique(inputValue);

            for (Match match = macroExtractingRegex.Match(inputValue); match.Success; match = match.NextMatch())
            {
                outputList.Add(match.Value.Trim());
            }

            return outputList;
        }

        /// <summary>
        /// Returns each distinct macro key once, without braces or separators, including keys found
        /// inside filter arguments; the dictionary serves only to drop duplicates.
        /// </summary>
        public static List<string> getAllMacroListFromString(string inputValue)
        {
            var resultDict = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(inputValue)){
                return new List<string>();
            }

            inputValue = changeNestedMacroUnicodeToUnique(inputValue);

            bnf(resultDict, inputValue);

            return resultDict.Keys.ToList();
        }



        /// <summary>
        /// Filter-call forms whose quoted arguments may contain macros; only text matching one of
        /// these has its separators swapped.
        /// </summary>
        static List<string> nestedMacroPrefices = new List<string>() {
            @"(append: "".*?"")", 
            @"(prepend: "".*?"")", 
            @"(remove: "".*?"")", 
            @"(replace: "".*?"","".*?"")",
            @"(split_char_function:"".*?"","".*?"")",
            @"(slice: .*?,"".*?"")",
            @"(split_function:"" "","".*?"")", // Sample - {${Email ${Creator given name} | Creator Mail }|split_function:" ","$"} BUT nested already handled {{...}}
            @"(select_function:"" "","".*?"")",
            @"(date: "".*?"")", 
            
            @"(newdate_function:"".*?"")",
            @"(newtime_function:"".*?"")",
            @"(add_function:"".*?"","".*?"")",
            @"(sub_function:"".*?"","".*?"")",
        };
        public static Regex nestedMacroRegex = new Regex(string.Join("|", nestedMacroPrefices));

        /// <summary>
        /// Collects macro keys into sourceList. Each segment has its nested separators restored and
        /// is split into base and operations, and operations are searched by a recursive call with
        /// checkBaseMacro false, where a segment counts only if its base starts and ends with a
        /// separator. At the top level a segment counts when its base matches baseMacroRegex.
        /// Accepted keys lose braces and separators and are added once. Example: a macro {Name}
        /// whose append argument holds a macro {Other} adds Other from the recursive call before
        /// Name; null or empty input adds nothing.
        /// </summary>
        internal static void bnf(Dictionary<string, string> sourceList, string sourceValue, bool checkBaseMacro = true)
        {
            if (string.IsNullOrEmpty(sourceValue)){
              } else
            {
                var dups = extractMacroFromString(sourceValue);
                dups.ForEach(extraction =>
                {
                    extraction = changeModifiedNestedMacroUnicodeToDefault(extraction);

                    var resultSet = GetBaseMacroAndOperationsFromSingleMacro(extraction, true);
                    if(resultSet != null && resultSet.TryGetValue("base", out var baseMacro)){


                        var isValidMacro = IsValidMacroString(baseMacro);

                        if (checkBaseMacro)
                        {
                            isValidMacro = baseMacroRegex.IsMatch(baseMacro);
                            baseMacro = ReplaceLastOccurrence(baseMacro, "}|", "}");
                        }

                        string remainMacroOperations;
                        resultSet.TryGetValue("operations", out remainMacroOperations);

                        if (!string.IsNullOrEmpty(remainMacroOperations))
                        {
                            bnf(sourceList, remainMacroOperations, false);
                        }

                        if (isValidMacro)
                        {
                            baseMacro = Regex.Replace(baseMacro, "[{}]", "");
                            baseMacro = ReplaceCharOccurrences(baseMacro, MACRO_SEPARATOR.ToString(), "", "all");
                            if (!sourceList.ContainsKey(baseMacro))
                            {
                                sourceList.Add(baseMacro, baseMacro);
                            }
                        }
                    }
                    
                });
            }
        }
    }
}
