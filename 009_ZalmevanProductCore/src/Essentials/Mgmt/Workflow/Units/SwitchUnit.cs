/*
 * Picks the next workflow node by comparing one value against a list of cases. Parse builds the
 * unit from a property dictionary, where cases is JSON for a list of dictionaries mapping a case
 * value to a target node id. A caller fills a details dictionary with the value and its type,
 * either from item data through getValueWithType or from an object's properties through
 * GetValueWithTypeFromObject. Evaluate then checks the cases in list order with
 * checkSwitchValueIsEqual, returns the first match's target or defaultCase, and records a message
 * in the current management task context's sequence details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class SwitchUnit : IWorkflowUnit
    {
        /// <summary>
        /// Per-case amount used by GetTimeToBeSaved, e.g. 3 cases give 3 * 20 = 60.
        /// </summary>
        public static readonly int timeSaved = 20;
        public virtual string property { get; set; }
        public virtual string displayName { get; set; }
        /// <summary>
        /// Only the first entry of each dictionary is read: its key is the case value and its value
        /// is the target node id.
        /// </summary>
        public virtual List<Dictionary<object, string>> cases { get; set; }
        public virtual string defaultCase { get; set; }

        public virtual RunTimeUserInfo selectedObjectInfo { get; set; }

        /// <summary>
        /// "property" is required, and a missing key throws; "cases" and "defaultCase" are
        /// optional, and a null entry leaves the field null.
        /// </summary>
        public static SwitchUnit Parse(Dictionary<string, object> props)
        {
            var switchUnit = new SwitchUnit
            {
                property = props["property"].ToString()
            };

            // Without "cases" the list stays null, and both Evaluate and GetTimeToBeSaved iterate
            // or count it.
            if (props.ContainsKey("cases"))
                switchUnit.cases = props["cases"]?.ToString().DeserializeFromJson<List<Dictionary<object, string>>>();
            // defaultCase is taken from the "defaultCase" entry and holds the node id to run when
            // no case matches.
            if (props.ContainsKey("defaultCase"))
                switchUnit.defaultCase = props["defaultCase"]?.ToString();
            return switchUnit;
        }

        /// <summary>
        /// details must hold "name" and "property", and also "type" when "value" is present. If
        /// "value" is absent, no case can match and the default is returned. errorMsg only changes
        /// the wording of the default-case message.
        /// </summary>
        public string Evaluate(Dictionary<string, object> details = null, string errorMsg = null)
        {
            foreach (var switchCase in cases)
            {
                var kvp = switchCase.First();
                if (details.ContainsKey("value") && checkSwitchValueIsEqual(kvp.Key, details))
                {
                    details["message"] =
                        $"The Switch Unit '{details["name"]}' evaluated the Property '{details["property"]}' and found a match with the Value '{details["value"]}', so the corresponding case was executed.";
                    ManagementTaskContext.GetCurrentContext().UpdateSequenceDetails(details);
                    return kvp.Value;
                }
            }

            // With no errorMsg the message says no case matched; otherwise the caller's error text
            // explains why the default was used.
            if (errorMsg.IsNullOrEmpty())
                details["message"] =
                    $"The Switch Unit '{details["name"]}' evaluated the Property '{details["property"]}', but no matching case was found so the default case was executed.";
            else
                details["message"] =
                    $"{errorMsg} so the default case in the Switch Unit '{details["name"]}' was executed.";
            ManagementTaskContext.GetCurrentContext().UpdateSequenceDetails(details);
            return defaultCase;
        }

        public virtual int GetTimeToBeSaved()
        {
            return cases.Count * timeSaved;
        }

        /// <summary>
        /// itemData[property] throws when the key is absent; the catch logs it and returns details
        /// without "value", so Evaluate falls to the default. The type is the value's runtime type,
        /// or null for a null value.
        /// </summary>
        public Dictionary<string, object> getValueWithType(Dictionary<string, object> itemData,
            Dictionary<string, object> details, string property)
        {
            try
            {
                var value = itemData[property];
                if (itemData.TryGetValue(property, out var type))
                {
                    details["type"] = type?.GetType();
                }

                details["value"] = value;
                return details;
            }
            catch(Exception  ex)
            {
                Log.Exception(ex);
                return details;
            }
        }

        /// <summary>
        /// Looks the value up by the exact attribute key, then with its first letter upper-cased
        /// (e.g. "email" to "Email"), then through the persistent model's management attribute name
        /// in the same two forms. A property whose value is null counts as not found. An empty key
        /// or a null class info throws inside the try, so details come back only partly filled.
        /// </summary>
        public Dictionary<string, object> GetValueWithTypeFromObject(object user, string attributeKey,
            Dictionary<string, object> details,
            string className)
        {
            try
            {
                var property = char.ToUpper(attributeKey[0]) + attributeKey.Substring(1);

                var classInfo = ManagementClassInfo.Get(className);
                if (user.GetType().GetProperty(attributeKey)?.GetValue(user) != null)
                {
                    details["type"] = user.GetType().GetProperty(attributeKey)?.PropertyType;
                    details["value"] = user.GetType().GetProperty(attributeKey)?.GetValue(user);
                }
                else if(user.GetType().GetProperty(property)?.GetValue(user) != null)
                {
                    details["type"] = user.GetType().GetProperty(property)?.PropertyType;
                    details["value"] = user.GetType().GetProperty(property)?.GetValue(user);
                }
                else
                {
                    if (classInfo != null && classInfo.relatedPersistentModel != null)
                    {
                        var pmAttributeName =
                            AttributesCache.GetAttributeInfoByName(classInfo.relatedPersistentModel, attributeKey);
                        if (pmAttributeName != null)
                        {
                            property = char.ToUpper(pmAttributeName.managementAttributeName[0]) +
                                       pmAttributeName.managementAttributeName.Substring(1);
                            if (user.GetType().GetProperty(pmAttributeName.managementAttributeName)?.GetValue(user) != null)
                            {
                                details["type"] = user.GetType().GetProperty(pmAttributeName.managementAttributeName)?.PropertyType;
                                details["value"] = user.GetType().GetProperty(pmAttributeName.managementAttributeName)?.GetValue(user);
                            }
                            else if(user.GetType().GetProperty(property)?.GetValue(user) != null)
                            {
                                details["type"] = user.GetType().GetProperty(property)?.PropertyType;
                                details["value"] = user.GetType().GetProperty(property)?.GetValue(user);
                            }
                        }
                    }
                }

                // When this returns a type, it replaces the reflected type and the value is
                // compared as its string form.
                var type = InputDataSource.GetAttributeTypeIfEnum(attributeKey, classInfo.relatedPersistentModel);
                if (type != null)
                {
                    details["type"]= type;
                    if (details.ContainsKey("value"))
                    {
                        details["value"]= details["value"]?.ToString();
                    }
                }
                    
                return details;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return details;
        }

        /// <summary>
        /// Compares one case value with details["value"] according to details["type"]. DateTime
        /// compares calendar dates only, ignoring time. Bool converts the detail value to 0 or 1
        /// and matches only a case key equal to that string. A string list splits the case on
        /// commas and needs both sides to contain each other, e.g. "a,b" matches [b, a]; items are
        /// not trimmed. Any other type, including null, is compared as strings after conversion.
        /// Any exception yields false.
        /// </summary>
        public static bool checkSwitchValueIsEqual(object value, Dictionary<string, object> details = null)
        {
            try
            {
                var type = (Type)details["type"];
                var detailValue = details["value"];
                var checkValue = false;
                if (type != null && type.Equals(typeof(DateTime)))
                {
                    var typedValue = DateTime.Parse(value.ToString(), null, DateTimeStyles.RoundtripKind);
                    var dValue = (DateTime)detailValue;
                    dValue = dValue.Date;
                    checkValue = dValue.Equals(typedValue.Date);
                }
                else if (type != null && type.Equals(typeof(bool)))
                {
                    var intValue = (int)Convert.ChangeType(detailValue, typeof(int));

                    checkValue = value.Equals(intValue.ToString());
                }
                else if (type != null && type.Equals(typeof(List<String>)))
                {
                    var typedValue1 = value.ToString().Split(',');
                    var detailList = detailValue as List<string>;

                    checkValue= typedValue1.All(item => detailList.Contains(item)) &&
                               detailList.All(item => typedValue1.Contains(item));
                    if (checkValue)
                    {
                        // On a list match the detail value becomes the case string, so the message
                        // in Evaluate shows the matched text.
                        details["value"] = value.ToString();
                    }
                }
                else
                {
                    value = ManagementObjectManager.ConvertValueByType(type, value);
                    detailValue = detailValue.ToString();
                    checkValue = detailValue.Equals(value.ToString());
                }

                return checkValue;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }


    }
}
