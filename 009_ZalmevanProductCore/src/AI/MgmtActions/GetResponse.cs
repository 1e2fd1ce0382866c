/*
 * Sends prompts to a remote language-model service and turns its text answers into string lists or
 * dictionaries. Named prompt templates are read from prompts.adi on each call. GetResponseFromApi
 * formats a template with a dynamic value, posts it to cloudGptUrl, turns an "error" field into an
 * exception, records usage, and returns the "content" field. AsList and AsJson wrap that call and,
 * on any exception, return a one-entry sentinel keyed "error!@#", which callers test for.
 * ParseResponseToList pulls the last bracketed array out of the text and, when none is found, asks
 * a second endpoint at localGptUrl to reformat the answer as an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Markdig;
using CsvHelper.Configuration.Attributes;
using System.Linq;
using static Zalmevan.ProductCore.AI.MgmtActions.GetResponse;

namespace Zalmevan.ProductCore.AI.MgmtActions
{
    using Configurations = Zalmevan.Configurations;
    public class GetResponse
    {
        /// <summary>
        /// One entry of prompts.adi. Prompt is a string.Format template whose {0} receives the
        /// dynamic value, and ResponseFormat is appended after it.
        /// </summary>
        public class PromptConfig
        {
            public string Prompt { get; set; }
            public string SystemPrompt { get; set; }
            public string ResponseFormat { get; set; }
            public string DynamicSampleValue { get; set; }
            public string FunctionName { get; set; }
            public double Temperature { get; set; }
            public bool DevMode { get; set; }
        }
        /// <summary>
        /// Both URLs are built from aiHost once, when the type is first initialized.
        /// </summary>
        public static string cloudGptUrl = $"{Configurations.WebSiteLink.aiHost}/api/v1/llm/generate";
        public static string localGptUrl = $"{Configurations.WebSiteLink.aiHost}/localgpt/api";
        /// <summary>
        /// The whole file is read and deserialized on every call; an unknown key throws
        /// KeyNotFoundException, which AsList and AsJson catch.
        /// </summary>
        public static PromptConfig getAllValue(string key)
        {
            var path = $"{Configurations.ProductFolder.configRoot}\\essentials\\prompts.adi";
            var jsonStr = File.ReadAllText(path);
            var allList = JsonConvert.DeserializeObject<Dictionary<string, PromptConfig>>(jsonStr);
            return allList[key];
        }

        /// <summary>
        /// Returns the full text of the log file, which GetResponseFromApi overwrites in dev mode.
        /// </summary>
        public static string getGptLog(string key)
        {
            var path = $"{Configurations.ProductFolder.configRoot}\\essentials\\gptLog.adi";
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Returns null when the API gives a null response, the parsed list on success, or the
        /// sentinel list when anything throws.
        /// </summary>
        public static List<string> AsList(string key, string dynamicValue, bool action = false)
        {
            try
            {
                var response = GetResponseFromApi(key, dynamicValue, action);
                if (response == null)
                {
                    return null;
                }
                return ParseResponseToList(response);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, key);
                // Callers detect failure by checking for this entry, as SuggestedReports does with
                // Contains.
                return new List<string> { "error!@#" };
            }
        }
        public static Dictionary<string, object> AsJson(string key, string dynamicValue)
        {
            try
            {
                var response = GetResponseFromApi(key, dynamicValue);
                if (response == null)
                {
                    return null;
                }
                return ParseResponseToJson(response);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, key);
                // Failure is signaled by the "error!@#" key rather than by an exception.
                return new Dictionary<string, object> { { "error!@#", "An error occurred while processing the request." } };
            }
        }
        /// <summary>
        /// Uses a fixed system prompt and temperature 0.4 with no dynamic value, so the prompt is
        /// sent unformatted and braces in it are not interpreted. Regex.Unescape turns sequences
        /// such as \n into real characters. Optional Markdown-to-HTML conversion treats single line
        /// breaks as hard breaks. Any exception is logged and null is returned.
        /// </summary>
        public static string GetResponseRaw(string prompt, bool parseMarkdown = false)
        {
            try
            {
                var config = new PromptConfig();
                config.Temperature = 0.4;
                config.SystemPrompt = "You are a helpful AI assistant that answers user questions.";
                config.Prompt = prompt;
                string result = Regex.Unescape(GetResponseFromApi(config));
                if (parseMarkdown)
                {
                    var pipeline = new MarkdownPipelineBuilder().UseSoftlineBreakAsHardlineBreak().Build();
                    return Markdown.ToHtml(result, pipeline);
                }
                else
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
        public static string GetResponseFromApi(string key, string dynamicValue, bool action = false)
        {
            var param = getAllValue(key);
            return GetResponseFromApi(param, dynamicValue);
        }
        public static string GetResponseFromApi(PromptConfig param, string dynamicValue = null)
        {
            try
            {
                // string.Format runs only when a value is given, so templates with literal braces
                // work without one. With a value, "Reports: {0}" and "x" give "Reports: x", and
                // ResponseFormat is then appended.
                var promptToApi = (string.IsNullOrEmpty(dynamicValue) ? param.Prompt : string.Format(param.Prompt, dynamicValue)) + param.ResponseFormat;
                var apiParams = new Dictionary<string, object>()
                {
                    { "prompt", promptToApi },
                    { "temperature", param.Temperature },
                    { "system_prompt", param.SystemPrompt },
                    { "installationId", ProductSettings.Get().installationId }
                };
                string response = null;
                var url = cloudGptUrl;
                response = HttpUtil.Post(url, null, null, apiParams, "application/json; utf-8", null, 0, false, true);
                var responseDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                // A service-reported error becomes an exception, so the AsList and AsJson wrappers
                // return their sentinels.
                if (responseDict.ContainsKey("error")) throw new Exception(responseDict["error"].ToString());
                // Usage is recorded only after a response without an error field.
                ResourceManager.UpdateResourceUsage<IntelligentSqlComposer>(0L, 0, 0, 1, 0);
                // Each call overwrites the log, so only the latest request and response are kept.
                if (AppConfig.IsDevMode)
                {
                    var path = $"{Configurations.ProductFolder.configRoot}\\essentials\\gptLog.adi";
                    var logContent = new { Time = DateTime.UtcNow, Param = apiParams, Response = response };
                    File.WriteAllText(path, JsonConvert.SerializeObject(logContent, Formatting.Indented));
                }
                // Only the "content" field is returned; a reply without it throws
                // KeyNotFoundException.
                return ParseUtil.MarkDownParser(responseDict["content"].ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static List<string> ParseResponseToList(string response)
        {
            List<string>? listResponse = new List<string>();
            // LastIndexOf is used for both brackets, so a reply such as "Ids: [\"3\",\"5\"]"
            // yields ["3","5"], taking the final bracketed span.
            int startIndex = response.LastIndexOf("[");
            int endIndex = response.LastIndexOf("]");
            if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
            {
                var jsonStr = response.Substring(startIndex, (endIndex - startIndex) + 1);
                // Unescaping turns escaped quotes such as \" back into real quotes, so JSON that
                // the model escaped still deserializes.
                jsonStr = Regex.Unescape(jsonStr);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    listResponse = JsonConvert.DeserializeObject<List<string>>(jsonStr);
                }
                if (listResponse.Count == 0)
                {
                    Log.Enabled(response);
                }
            }
            else
            {
                // Fallback when no bracket pair exists: the raw answer is embedded in a
                // reformatting prompt, sent as a plain string body to localGptUrl, and then
                // extracted the same way.
                var prompt = "Parse the LLM model response, which may contain a list with a single value or multiple values, and convert it into a strict array format. Ensure the response values are preserved without any modification." +
                             "\nGUIDELINES: " +
                             "\n1.Extract each value from the response properly, ensuring no changes to the original value." +
                             "\n2.Return the values as an array, with each value enclosed in double quotes (\"), separated by commas, and enclosed within square brackets ([])." +
                             "\n3.If the response contains no values or is invalid, return an empty array: []." +
                             "\n4.Do not include any additional text, explanation, or formatting beyond the array. " +
                             $"\n{{ \"Response\" : \"{response}\"}}. " +
                             $"\nTASK:" +
                             $"\nAnalyze the given response and strictly return the extracted values in the array format:" +
                             $"\n\nEach value must be enclosed in double quotes." +
                             $"\nSeparate each value with a comma." +
                             $"\nEnclose the entire response in square brackets." +
                             $"\nIf no valid values are present, return an empty array []. Failure to respond in this format will result in the response being invalid.";
                response = HttpUtil.Post(localGptUrl, null, null, prompt, "application/json; utf-8", null, 0, false, false);
                startIndex = response.LastIndexOf("[");
                endIndex = response.LastIndexOf("]");
                if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
                {
                    var jsonStr = response.Substring(startIndex, (endIndex - startIndex) + 1);
                    jsonStr = Regex.Unescape(jsonStr);
                    if (!string.IsNullOrEmpty(jsonStr))
                    {
                        listResponse = JsonConvert.DeserializeObject<List<string>>(jsonStr);
                    }
                    if (listResponse.Count == 0)
                    {
                        Log.Enabled(response);
                    }
                }
            }
            // Returns an empty list, not null, when neither pass finds a bracket pair.
            return listResponse;

        }
        /// <summary>
        /// The span from the first '{' to the last '}' is used, so with nested objects the
        /// outermost object is parsed. Keys are matched case-insensitively.
        /// </summary>
        public static Dictionary<string, object> ParseResponseToJson(string response)
        {
            // The deserialized object uses the default key comparer, so its entries are copied
            // into this case-insensitive dictionary. Keys that differ only by case collapse, and
            // the later entry wins through the indexer.
            Dictionary<string, object>? jsonResponse = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int startIndex = response.IndexOf("{");
            int endIndex = response.LastIndexOf("}");
            if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
            {
                var jsonStr = response.Substring(startIndex, (endIndex - startIndex) + 1);
                // Unescaping is done as in ParseResponseToList, so an escaped JSON object still
                // parses.
                jsonStr = Regex.Unescape(jsonStr);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonStr);
                    if (jsonObject != null)
                    {
                        foreach (var item in jsonObject)
                        {
                            jsonResponse[item.Key] = item.Value;
                        }
                    }
                }
            }
            // An empty dictionary is returned when no brace pair is found or the JSON is null.
            return jsonResponse;

        }
    }
}
