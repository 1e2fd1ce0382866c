/*
 * Resolves macro strings into display text by substituting values and rendering DotLiquid
 * templates. GetExtractedValue does most of the work. It finds each separator-delimited macro in a
 * string and splits it into a base key and trailing filter operations through MacroRegexHandler.
 * It then looks the key up in a source dictionary, optionally converts and client-transforms the
 * value via GetTransformedValue, and renders base plus operations with computeMacroValue. Macros
 * whose values contain further macros, and macros nested inside operations, are resolved by
 * recursive calls that share one cache of transformed values. ComputeNestedLevelValue applies that
 * resolution in place to every macro-bearing string entry of a dictionary, and failures are logged
 * and turned into empty or null results rather than thrown.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System;
using System.Text.Json;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    public static class DynamicValue
    {
        /// <summary>
        /// Parses templateValue as a DotLiquid template and renders it with no variables, so only
        /// literal text and registered filters take effect. Any parse or render exception is logged
        /// and yields an empty string.
        /// </summary>
        public static string computeValue(object inputmodel, string templateValue)
        {
            try
            {
                // Registering MacroCustomFunctions before parsing makes its methods usable as
                // Liquid filters; the registration is global to DotLiquid and is repeated on every
                // call.
                DotLiquid.Template.RegisterFilter(typeof(MacroCustomFunctions));
                var value = "";
                var template = DotLiquid.Template.Parse(templateValue);
                string result = template.Render();
                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "";
            }
        }
        /// <summary>
        /// Renders one macro with its filter chain. After all separators are removed, the text
        /// before the first targetString plus replacebleValue becomes baseValue, and the text after
        /// targetString becomes the filter tail of {{baseValue...}}. Example: with separators
        /// removed the macro reads {Name}|upcase; target {Name} and value Ann give baseValue Ann
        /// and tail |upcase, so {{baseValue|upcase}} renders ANN. If targetString does not occur,
        /// Split returns one element, reading the second throws, and the catch returns an empty
        /// string.
        /// </summary>
        public static string computeMacroValue(string originalString, string targetString, string replacebleValue)
        {
            try
            {
                var computedString = originalString.Replace(MacroRegexHandler.MACRO_SEPARATOR.ToString(), "");

                // Null targets and replacement values fall back to empty strings before splitting
                // and concatenating.
                var targetStr = "";
                var replaceStr = "";
                if (!string.IsNullOrEmpty(targetString))
                {
                    targetStr = targetString;
                }
                if (!string.IsNullOrEmpty(replacebleValue))
                {
                    replaceStr = replacebleValue;
                }
                // Limiting the split to two parts keeps any later occurrence of targetString
                // inside the filter tail.
                string[] splitted = computedString.Split(new[] { targetStr }, 2, StringSplitOptions.None);
                var leftSide = splitted[0] + replaceStr;
                var rightSide = splitted[1];

                DotLiquid.Template.RegisterFilter(typeof(MacroCustomFunctions));
                DotLiquid.Hash parameters = DotLiquid.Hash.FromAnonymousObject(new { baseValue = leftSide });
                // An empty tail renders baseValue unchanged; otherwise the tail is parsed as
                // Liquid filter syntax, and a parse error is caught below.
                var template = DotLiquid.Template.Parse("{{baseValue" + rightSide + "}}");

                string result = template.Render(parameters);

                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "";
            }
        }
        /// <summary>
        /// Replaces each match of the separator regex with the value stored in neededProps under
        /// the match's group 1, then renders the whole result as a DotLiquid template so filters
        /// written around the substituted values run. A missing key or a null value throws and the
        /// catch returns null. With no matches the input is returned unrendered.
        /// </summary>
        public static string computeValue(string inputString, Dictionary<string, object> neededProps, Regex separator)
        {
            try
            {
                MatchCollection matches = separator.Matches(inputString);

                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        var key = match.Groups[1].Value;
                        var value = neededProps[key].ToString();
                        var pattern = Regex.Escape(match.Value);
                        // The match text is escaped so it is replaced literally, and all
                        // case-insensitive occurrences go at once, so a later identical match
                        // finds nothing left to replace.
                        inputString = Regex.Replace(inputString, pattern, value, RegexOptions.IgnoreCase);
                    }

                    inputString = computeValue(null, inputString);
                }
                Log.Info("DYnamicValue: " + inputString);
                return inputString;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        // Level OneUp:: (MailMacros Value change eg; El:${Contributors}) - Preview;
        public static Dictionary<string, object> ComputeNestedLevelValue(Dictionary<string, object> mainSource, Dictionary<string, object> sourceToCheck, bool needValueTransform = false)
        {
            // Rewrites mainSource in place: each string entry that still contains a macro after
            // the nested-separator swap is replaced by GetExtractedValue's resolution of that key,
            // while non-string and macro-free entries are left alone. The same instance is
            // returned, and after an exception it comes back with whatever entries were already
            // replaced.
            try
            {
                // Keys are copied into a list first so entries can be reassigned inside the loop
                // without enumerating the dictionary being modified.
                var mainKeys = new List<string>(mainSource.Keys);
                foreach (var key in mainKeys)
                {
                    var mainActualValue = "";
                    if (mainSource[key] != null && mainSource[key] is string)
                    {
                        mainActualValue = mainSource[key].ToString();
                        // Swapping separators inside filter arguments stops globalMacroRegex from
                        // pairing an outer separator with an inner one, so only outer macros are
                        // counted.
                        mainActualValue = MacroRegexHandler.changeNestedMacroUnicodeToUnique(mainActualValue);
                        MatchCollection mainMacrosMatch = MacroRegexHandler.globalMacroRegex.Matches(mainActualValue);

                        if (mainMacrosMatch.Count > 0)
                        {
                            var mappedOriginalValue = GetExtractedValue(key, mainSource, sourceToCheck, needValueTransform);
                            mainSource[key] = mappedOriginalValue;
                        }
                    }
                }
                return mainSource;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return mainSource;
            }
        }
        /// <summary>
        /// Resolves every macro in mainSource[inputKey] and returns that string with each macro
        /// replaced by its rendered value. It returns null when inputKey is absent, the depth limit
        /// is passed or an exception occurs, and an empty string when the stored value is null or
        /// empty. transformedDataSource caches transformed values by macro key across the recursive
        /// calls of one resolution. isOperationsMacro marks text taken from a filter tail, whose
        /// separators were already restored and must not be swapped again.
        /// </summary>
        public static string? GetExtractedValue(string inputKey, Dictionary<string, object> mainSource, Dictionary<string, object> sourceToCheck, bool needValueTransform = false, Dictionary<string, object>? transformedDataSource = null, bool isOperationsMacro = false, int loopCount = 0)
        {
            // The recursion for values that hold macros passes loopCount on, so a call made with
            // loopCount above 20 returns null and self-referencing chains end instead of recursing
            // without limit.
            if (loopCount > 20)
                return null;

            loopCount++;

            try
            {
                // A new cache is created only when none is passed in; recursive calls below pass
                // the same instance on.
                if (transformedDataSource == null)
                {
                    transformedDataSource = new Dictionary<string, object>();
                }
                if (mainSource.ContainsKey(inputKey))
                {
                    // Null and empty stored values are treated alike and produce an empty string.
                    string? originalString = (mainSource[inputKey] != null && !string.IsNullOrEmpty(mainSource[inputKey].ToString())) ? mainSource[inputKey].ToString() : null;

                    if (originalString == null)
                        return "";

                    var mainActualValue = originalString;
                    if (!isOperationsMacro)
                    {
                        mainActualValue = MacroRegexHandler.changeNestedMacroUnicodeToUnique(mainActualValue);
                    }

                    MatchCollection mainMacrosMatch = MacroRegexHandler.globalMacroRegex.Matches(mainActualValue);

                    if (mainMacrosMatch.Count > 0)
                    {
                        foreach (Match mmMatch in mainMacrosMatch)
                        {
                            var result = mmMatch.Value;
                            string anotherMacroOperations = "";
                            var macroWithOperations = result;
                            var matchedValue = result.ToString();

                            // Splits the macro into its base, kept with separators, and its
                            // operations; the base is then stripped to the plain key used to index
                            // sourceToCheck.
                            var resultParts = MacroRegexHandler.GetBaseMacroAndOperationsFromSingleMacro(result != null ? result.ToString() : null, true);

                            if (resultParts != null && resultParts.TryGetValue("base", out var baseMacroValue))
                            {
                                matchedValue = MacroRegexHandler.DiscloseFromMacroUnicode(baseMacroValue);
                            }

                            // The segment after the last pipe of the key, e.g. Email from
                            // Group|Email, is what ManagementObjectManager is queried with.
                            var uniqueIdentifier = matchedValue.ToString().Split("|").Last();

                            object? targetValue = "";
                            object? transformedValue = "";

                            // Only a non-null, non-empty source value is used; otherwise
                            // targetValue stays an empty string.
                            if (sourceToCheck.ContainsKey(matchedValue) && sourceToCheck[matchedValue] != null && !string.IsNullOrEmpty(sourceToCheck[matchedValue].ToString()))
                            {

                                if (needValueTransform)
                                {
                                    Attributes? attributeInfo = ManagementObjectManager.GetInfo(uniqueIdentifier);

                                    // Conversion is skipped for keys already in the cache, since
                                    // the cached value is used further down instead.
                                    if (attributeInfo != null && !transformedDataSource.ContainsKey(matchedValue))
                                    {
                                        transformedValue = ManagementObjectManager.ConvertPropertyToType(uniqueIdentifier, sourceToCheck[matchedValue]) ?? "";
                                    }
                                }

                                targetValue = sourceToCheck[matchedValue];
                            }

                            // A non-empty converted value replaces the raw source value, as a
                            // string.
                            if (!string.IsNullOrEmpty(transformedValue.ToString()))
                            {
                                targetValue = transformedValue.ToString();
                            }
                            
                            MatchCollection nestedCheck = MacroRegexHandler.globalMacroRegex.Matches(targetValue.ToString());

                            // A value that itself contains macros is resolved by recursing with
                            // matchedValue as the key, so that nested text is read from
                            // mainSource, not sourceToCheck, and resolves to null if mainSource
                            // lacks the key.
                            if (nestedCheck.Count > 0)
                            {
                                targetValue = GetExtractedValue(matchedValue, mainSource, sourceToCheck, needValueTransform, transformedDataSource, isOperationsMacro, loopCount);
                            }
                            else if (needValueTransform)
                            {
                                // Cached results are reused so each key is transformed once per
                                // resolution; empty results are never cached.
                                if (transformedDataSource.ContainsKey(matchedValue))
                                {
                                    targetValue = transformedDataSource[matchedValue];
                                }
                                else if (!string.IsNullOrEmpty(transformedValue.ToString())) // while converting, eg: value null in time column.
                                {
                                    targetValue = GetTransformedValue(uniqueIdentifier, transformedValue, true);
                                    if (!string.IsNullOrEmpty(targetValue.ToString()))
                                    {
                                        transformedDataSource[matchedValue] = targetValue;
                                    }
                                }
                            }

                            // GetBaseMacroAndOperationsFromSingleMacro always returns an
                            // operations entry, so this block runs for every macro match, with
                            // empty operations when the macro has no filter tail.
                            if (resultParts != null && resultParts.TryGetValue("operations", out anotherMacroOperations))
                            {
                                // Macros inside filter arguments still carry the nested separator;
                                // they are restored to normal separators, resolved through a
                                // recursive call on a one-entry source, and the result replaces
                                // the raw operations within the macro before rendering.
                                MatchCollection macroCheckCollection = MacroRegexHandler.nestedMacrosGlobalRegex.Matches(anotherMacroOperations);
                                
                                if (macroCheckCollection.Count > 0)
                                {
                                    var operationDataSource = new Dictionary<string, object>() { { "macroOperations", MacroRegexHandler.changeModifiedNestedMacroUnicodeToDefault(anotherMacroOperations)} };
                                    var valueToReplace = GetExtractedValue("macroOperations", operationDataSource, sourceToCheck, needValueTransform, transformedDataSource, true);
                                    macroWithOperations = macroWithOperations.Replace(anotherMacroOperations, valueToReplace.ToString());
                                }

                                // hasTypeAlreadyConverted is true here, so GetTransformedValue
                                // applies only the client transformer and the final string or JSON
                                // handling, not another type conversion.
                                var replaceWithString = GetTransformedValue(uniqueIdentifier, targetValue, true)?.ToString() ?? "";

                                // The key is wrapped in braces to match how it appears in the
                                // macro text, so computeMacroValue can split at it and pass the
                                // value through the filter tail.
                                var rendered = DynamicValue.computeMacroValue(macroWithOperations, "{" + matchedValue + "}", replaceWithString);

                                // Replace swaps every identical occurrence of this macro at once,
                                // so later repeats of the same macro find nothing left to replace.
                                mainActualValue = mainActualValue.Replace(mmMatch.Value, rendered);
                            }
                        }
                    }

                    return mainActualValue;
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Applies an attribute's client transformer to a value and decides its final form. The
        /// attribute key is the segment after the last pipe and, if it holds runtime:, the text
        /// after the last runtime:, e.g. Group|runtime:eventCount gives eventCount. When that
        /// attribute exists, has a client transformer and the value is non-null, the value is
        /// converted to the attribute type unless hasTypeAlreadyConverted is set, then passed to
        /// TransformChangeInfo, and a null result there becomes an empty string.
        /// </summary>
        public static object? GetTransformedValue(string uniqueId, object? originalSourceValue, bool hasTypeAlreadyConverted = false)
        {
            object? transformedVal = originalSourceValue;

            var uniqueIdentifier = uniqueId.ToString().Split("|").Last();

            if (uniqueIdentifier.Contains("runtime:"))
            {
                uniqueIdentifier = uniqueIdentifier.Split("runtime:").Last();
            }

            Attributes? attributeInfo = ManagementObjectManager.GetInfo(uniqueIdentifier);

            if (attributeInfo != null && !StringExtensions.IsNullOrEmpty(attributeInfo.clientTransformer) && originalSourceValue != null)
            {
                if (!hasTypeAlreadyConverted)
                {
                    transformedVal = ManagementObjectManager.ConvertPropertyToType(uniqueIdentifier, originalSourceValue);
                }
                // If condition added to check uniqueIdentifier like eventCount
                if (transformedVal != null)
                {
                    transformedVal = ManagementSubTask.TransformChangeInfo(uniqueIdentifier, transformedVal, false) ?? "";
                }
            }

            // Bool value (eg: with runtime:) converted to string might got error in MailtemplateMacroDB
            // So String (as well as String with date/numeric values) are skipped here to continue with MailTemplateMacroDB -> parse --> Render func.
            bool isValString = transformedVal is string;
            // Non-string values go through ToJsonString unless the attribute is Numeric or
            // DateTime; strings and values of those two kinds are returned as they are.
            bool isValDateOrNumeric = attributeInfo != null && (attributeInfo.valueInfo.ToString() == "Numeric" || attributeInfo.valueInfo.ToString() == "DateTime");

            if (!isValString && !isValDateOrNumeric)
            {
                transformedVal = transformedVal.ToJsonString();
            }
            return transformedVal;
        }
    }
}
