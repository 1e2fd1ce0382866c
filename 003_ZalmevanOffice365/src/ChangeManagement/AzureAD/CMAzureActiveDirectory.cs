/*
 * Turns a successful Azure AD audit row into change-management snapshot rows. The controller looks
 * up the audit settings for the row's operation id. It can call a static public method named in
 * those settings, through reflection, to turn the row's modified-properties JSON into a
 * dictionary. It then merges configured default values and passes the result to
 * CreateAuditSnapshotRow, either as a property map or as one add/remove value for multi-valued
 * properties. The other public methods all take the (list, string, row) arguments that this
 * reflective call supplies.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.Office365.Operations.Activity.Schema;
using Newtonsoft.Json;
using System.Reflection;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.Office365.ChangeManagement.AzureAD
{
    public class CMAzureActiveDirectory
    {
        public static List<int> createdOperationId = new List<int> { (int)OperationEnum.O365AzureADUserCreation, (int)OperationEnum.O365AzureADGroupCreation };
        /// <summary>
        /// Keys are matched only after KeyValuePairTransform removes spaces and lowercases them, so
        /// entries must be lowercase with no spaces; for example "Target Id.UserType" matches
        /// "targetid.usertype".
        /// </summary>
        public static List<string> attributesNottoTrack = new List<string>() { "targetid.usertype", "includedupdatedproperties", "actorid.serviceprincipalnames", "targetid.grouptype", "spn", "userstatechangedon", "acceptedon", "acceptedas" };
        /// <summary>
        /// The cast on the next line is outside the try, so a row that is not an
        /// AzureActiveDirectory throws to the caller instead of being logged.
        /// </summary>
        public static void AzureActiveDirectoryController(PuRule puRule, object auditRow, Type auditLogRecordType, string attributeName, object modificationDetails = null)
        {
            AzureActiveDirectory auditRowObject = (AzureActiveDirectory)auditRow;
            // Rows with any other status are ignored without a log entry.
            if (auditRowObject.ResultStatusId == (int)OperationStatusEnum.Success)
            {
                try
                {
                    int operationId = auditRowObject.OperationId;
                    var auditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.O365AzureActiveDirectory);
                    string preInsertFunction = auditInfo.PreInsertFunction;
                    string persistentModel = auditInfo.persistentModel;
                    Dictionary<string, object> modifiedProperties = new Dictionary<string, object>();
                    var isMultiValuedProperty = auditInfo.IsMultiValueProperty;

                    // When either name is missing, modifiedProperties stays empty, and only the
                    // default values below can fill it.
                    if (!auditInfo.CallBackClassName.IsNullOrEmpty() && !auditInfo.CallBackMethodName.IsNullOrEmpty())
                    {
                        Type opTypes = ExcelLoader.GetBaseTypeFromClassName(auditInfo.CallBackClassName);
                        if (opTypes != null)
                        {
                            MethodInfo pri = opTypes.GetMethod(auditInfo.CallBackMethodName, BindingFlags.Static | BindingFlags.Public);
                            if (pri != null)
                            {
                                // The argument order must match the callback's parameters: the
                                // parsed T_ModifiedProperties list, PreInsertFunction passed as
                                // nameSpace, then the row. The null target on Invoke works because
                                // the method was looked up as static.
                                object[] x1 = { JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(auditRowObject.T_ModifiedProperties.ToString()), auditInfo.PreInsertFunction, auditRowObject };
                                modifiedProperties = (Dictionary<string, object>)pri.Invoke(null, x1);
                            }
                            else
                            {
                                Log.DebugConsole($"Method ({auditInfo.CallBackMethodName}) not found in the class {opTypes}");
                            }
                        }
                        else
                        {
                            Log.DebugConsole($"CallBackClassName ({auditInfo.CallBackClassName}) is invalid");
                        }
                    }

                    CreateAuditSnapshotRow createAuditSnapshotRow = new CreateAuditSnapshotRow(puRule: puRule, auditRowObject: auditRowObject, persistent: persistentModel, modulesEnum: ModulesEnum.O365AzureActiveDirectory, auditRowObject.UserId, operationId, auditRowObject.Operation, auditRowObject.CreationTime, auditInfo.CollectionType, auditInfo.PreInsertFunction);
                    if (auditInfo.defaultValueCM?.Count > 0)
                    {
                        foreach (var kvPair in auditInfo.defaultValueCM)
                        {
                            // A non-string value, or a string without a leading "*", is copied as
                            // a literal. A value such as "*CreationTime" has every "*" removed and
                            // reads that property from the row, and an unknown property name is
                            // skipped. Defaults overwrite callback values that have the same key,
                            // and a null default throws here and is logged by the catch.
                            if (kvPair.Value.GetType() != typeof(string) || !kvPair.Value.ToString().StartsWith("*"))
                                modifiedProperties[kvPair.Key] = kvPair.Value;
                            else
                            {
                                string property = kvPair.Value.ToString().Replace("*", "");
                                PropertyInfo p = typeof(AzureActiveDirectory).GetProperty(property);
                                if (p != null)
                                    modifiedProperties[kvPair.Key] = p.GetValue(auditRowObject);
                            }
                        }
                    }
                    // A single-valued operation with no properties creates no snapshot. For
                    // multi-valued operations "add" is checked before "remove", so only one of
                    // them is written.
                    if (modifiedProperties.Count > 0 && !isMultiValuedProperty)
                        createAuditSnapshotRow.Create(modifiedProperties);
                    else if (isMultiValuedProperty)
                    {
                        if (modifiedProperties.ContainsKey("add"))
                            createAuditSnapshotRow.Create(modifiedProperties["add"].ToString(), null);
                        else if (modifiedProperties.ContainsKey("remove"))
                            createAuditSnapshotRow.Create(null, modifiedProperties["remove"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    // This also catches TargetInvocationException from the reflective callback, so
                    // a failing callback only produces a log entry.
                    Log.Exception(ex);
                }
            }

        }

        /// <summary>
        /// Each entry needs "Name" and "NewValue" keys. NewValue is parsed as a JSON array, and a
        /// one-element array is unwrapped; for example "[\"Member\"]" becomes "Member". A longer
        /// array, or text that is not an array, is stored as the original value.
        /// </summary>
        public static Dictionary<string, object> KeyValuePairTransform(List<Dictionary<string, object>> modifiedParams, string nameSpace, dynamic auditRowObject)
        {
            Dictionary<string, object> modifiedProperties = new Dictionary<string, object>();
            foreach (var property in modifiedParams)
            {
                string key = property["Name"].ToString();
                if (!attributesNottoTrack.Contains(key.Replace(" ", "").ToLower()))
                {
                    try
                    {
                        var value = JsonConvert.DeserializeObject<List<object>>(property["NewValue"].ToString());
                        modifiedProperties.Add(key, value.Count == 1 ? value[0] : property["NewValue"]);
                    }
                    catch
                    {
                        modifiedProperties.Add(key, property["NewValue"]);
                    }

                    // This check runs after each property is added, so the key is converted and
                    // removed as soon as it appears. State "0" maps to MFAStatus 2, state "1" to
                    // 1, and an empty array "[]" to 0. Any other state leaves no MFAStatus.
                    if (modifiedProperties.ContainsKey("StrongAuthenticationRequirement"))
                    {
                        if (modifiedProperties["StrongAuthenticationRequirement"].ToString() != "[]")
                        {
                            var mfaState = JsonConvert.DeserializeObject<Dictionary<string,object>>(modifiedProperties["StrongAuthenticationRequirement"].ToString());
                            if (mfaState.ContainsKey("State"))
                            {
                                if (mfaState["State"].ToString() == "0")
                                    modifiedProperties["MFAStatus"] = 2;
                                else if (mfaState["State"].ToString() == "1")
                                    modifiedProperties["MFAStatus"] = 1;
                            }
                        }else
                            modifiedProperties["MFAStatus"] = 0;
                        modifiedProperties.Remove("StrongAuthenticationRequirement");
                    }
                    if (modifiedProperties.ContainsKey("KeyDescription"))
                    {
                        if (modifiedProperties["KeyDescription"] != null && modifiedProperties["KeyDescription"].ToString() != "[]")
                        {
                            // Counts credentials by how often "KeyIdentifier" occurs in the text.
                            // Two occurrences split the text into three pieces, giving 3 - 1 = 2.
                            var count = modifiedProperties["KeyDescription"].ToString().Split(new string[] { "KeyIdentifier" }, StringSplitOptions.None).Length - 1;
                            modifiedProperties["keyCredentials"] = count;
                        }
                        else
                            modifiedProperties["keyCredentials"] = 0;
                        modifiedProperties.Remove("KeyDescription");
                    }
                }
            }
            return modifiedProperties;
        }

        /// <summary>
        /// Runs the base transform, then replaces a "New Manager" entry with managerUpn and
        /// managerId. The "New Manager" key is removed even when its value is "None" and nothing is
        /// parsed.
        /// </summary>
        public static Dictionary<string, object> ValueTransformManager(List<Dictionary<string, object>> modifiedParams, string nameSpace, dynamic auditRowObject)
        {
            var dictionary = KeyValuePairTransform(modifiedParams, nameSpace, auditRowObject);
            if (dictionary.ContainsKey("New Manager") && dictionary["New Manager"].ToString() != "None")
            {
                // Quotes and brackets are removed, then the text is split on commas and each piece
                // on "=". For example ["User.UPN=x","User.ObjectID=7"] yields managerUpn "x" and
                // managerId "7". The prefix is compared case-insensitively, and only the text
                // between the first and second "=" is kept.
                string[] newManager = dictionary["New Manager"].ToString().Replace("\"", "").Replace("[", "").Replace("]", "").Split(',');
                foreach (var value in newManager)
                {
                    var values = value.Trim().Split('=');
                    if (values[0].ToLower() == "user.upn")
                    {
                        dictionary["managerUpn"] = values[1];
                    }
                    else if (values[0].ToLower() == "user.objectid")
                    {
                        dictionary["managerId"] = values[1];
                    }
                }
            }
            if (dictionary.ContainsKey("New Manager"))
                dictionary.Remove("New Manager");
            return dictionary;

        }

        /// <summary>
        /// Ignores the modified properties. It decides add or remove from the Operation text,
        /// case-insensitively, and stores the row's ObjectId under that key. This feeds the
        /// controller's multi-valued branch, and "add" wins when the text contains both words.
        /// </summary>
        public static Dictionary<string, object> MemberChange(List<Dictionary<string, object>> modifiedParams, string nameSpace, dynamic auditRowObject)
        {
            var dictionary = new Dictionary<string, object>();
            try
            {
                int operationId = auditRowObject.OperationId;
                string activity = auditRowObject.Operation;
                var auditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.O365AzureActiveDirectory);
                string persistentModel = auditInfo.persistentModel;
                if (activity.ToLower().Contains("add"))
                {
                    dictionary.Add("add", auditRowObject.ObjectId);
                }
                else if (activity.ToLower().Contains("remove"))
                {
                    dictionary.Add("remove", auditRowObject.ObjectId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            return dictionary;
        }

        /// <summary>
        /// When the audit row carries no modified properties, they are taken from the extended
        /// properties instead. The first "additionalDetails" entry whose Value JSON object has
        /// "targetUpdatedProperties" supplies that list. If none is found, the empty list goes
        /// through the transform and produces an empty result.
        /// </summary>
        public static Dictionary<string, object> LicenseChanges(List<Dictionary<string, object>> modifiedParams, string nameSpace, dynamic auditRowObject)
        {
            Dictionary<string, object> modifiedProperties = new Dictionary<string, object>();
            if (modifiedParams.Count == 0)
            {
                var jsonValue = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(auditRowObject.T_ExtendedProperties.ToString());
                foreach (var value in jsonValue)
                {
                    if (value.ContainsKey("Name") && value["Name"].ToString() == "additionalDetails" && value.ContainsKey("Value"))
                    {
                        modifiedProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(value["Value"].ToString());
                        if (modifiedProperties.ContainsKey("targetUpdatedProperties"))
                        {
                            modifiedParams = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(modifiedProperties["targetUpdatedProperties"].ToString());
                            break;
                        }
                    }
                }
            }
            // This replaces the additionalDetails dictionary assigned in the loop; that dictionary
            // was only used to find the property list.
            modifiedProperties = KeyValuePairTransform(modifiedParams, nameSpace, auditRowObject);
            return modifiedProperties;
        }
    }
}
