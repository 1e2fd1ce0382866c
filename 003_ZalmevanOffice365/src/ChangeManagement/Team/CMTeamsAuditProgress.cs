/*
 * Turns successful Microsoft Teams audit log rows into audit snapshot rows. Each controller looks
 * up the AuditInfo for the row's operation and invokes the static callback named there by
 * reflection to get a dictionary of changed parameters. It passes that dictionary to
 * CreateAuditSnapshotRow either as column values or as add/remove lists for multi-value
 * properties. The other public static methods parse members, settings or name/value lists into
 * dictionaries, with signatures that fit those callbacks. The static currentObj is set by a
 * controller before its callback runs and is read by KeyValuePairTransformKP, so that method
 * relies on a controller having set it for the current row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.ChangeManagement.AzureAD;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.ChangeManagement.Team
{
    public class CMTeamsAuditProgress
    {
        /// <summary>
        /// Keys use the same "&lt;audit record type name&gt;:&lt;operation&gt;" form as currentObj;
        /// the listed parameter names are left out by KeyValuePairTransformKP for that record type
        /// and operation.
        /// </summary>
        public static Dictionary<string, List<string>> attributesNotTotrack = new Dictionary<string, List<string>>()
        {
            { "MicrosoftTeamsAdmin:TeamsAdminAction", new List<string>(){"Identity" } }
        };

        /// <summary>
        /// Shared by every caller and overwritten by each controller call, so a callback sees the
        /// value from the most recent controller call.
        /// </summary>
        public static string currentObj;

        /// <summary>
        /// Only rows with a Success status are processed; any exception in the body is logged and
        /// the row produces no snapshot.
        /// </summary>
        public static void MicrosoftTeamsController(PuRule puRule, dynamic rowObject, Type auditLogRecordType, string attributeName, dynamic modificationDetails = null)
        {
            if (rowObject.ResultStatusId == (int)OperationStatusEnum.Success)
            {
                try
                {
                    MicrosoftTeams microsoftTeamsObj = (MicrosoftTeams)rowObject;
                    int operationId = microsoftTeamsObj.OperationId;
                    AuditInfo auditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.Teams);
                    string preInsertFunction = auditInfo.PreInsertFunction;
                    bool isMultiValueProperty = auditInfo.IsMultiValueProperty;
                    currentObj = auditLogRecordType.Name + ":" + microsoftTeamsObj.Operation;

                    string calculationModelNameManual = auditInfo.persistentModel;
                    // Works on a copy so the destination table override below does not change the
                    // caller's puRule for later rows.
                    puRule = puRule.DeepCopy();

                    // A Teams-model operation that carries a channel GUID is redirected to the
                    // TeamsChannels attribute history table and calculation model.
                    if (microsoftTeamsObj.ChannelGuid != null && auditInfo.persistentModel == typeof(Zalmevan.Office365.MicrosoftTeam.PersistentObjects.Teams).FullName)
                    { // As per the requirement need to store the value in both team's and team's channel table, so we are assigning the destination table name as Team's channel. 
                        puRule.destinationTableNameManual = SnapshotConfig.GetSnapshotTableName(typeof(TeamsChannels).FullName, SnapshotTable.AttributeHistory);
                        calculationModelNameManual = typeof(TeamsChannels).FullName;
                    }

                    // Stays empty when no callback is configured or when its class or static
                    // public method cannot be resolved.
                    Dictionary<string, dynamic> modifiedParams = new Dictionary<string, dynamic>();

                    // Call the already developed deserialize functionalities.
                    if (!auditInfo.CallBackClassName.IsNullOrEmpty() && !auditInfo.CallBackMethodName.IsNullOrEmpty())
                    {
                        Type type = ExcelLoader.GetBaseTypeFromClassName(auditInfo.CallBackClassName);
                        if (type != null)
                        {
                            MethodInfo methodInfo = type.GetMethod(auditInfo.CallBackMethodName, BindingFlags.Static | BindingFlags.Public);
                            if (methodInfo != null)
                            {
                                // The callback gets the typed row and must return
                                // Dictionary<string, dynamic>; any other return type throws
                                // InvalidCastException, which the catch below logs.
                                modifiedParams = (Dictionary<string, dynamic>)methodInfo.Invoke(null, new object[] { microsoftTeamsObj });
                            }
                        }
                    }

                    // Configured defaults overwrite callback values that have the same key. A
                    // string starting with "*" names a MicrosoftTeams property to copy, e.g.
                    // "*UserId" stores the row's UserId; every "*" is removed, and an unknown
                    // property name is ignored.
                    if (auditInfo.defaultValueCM?.Count > 0)
                    {
                        foreach (var item in auditInfo.defaultValueCM)
                        {
                            if(!(item.Value.GetType() == typeof(string) && item.Value.ToString().StartsWith("*"))) modifiedParams[item.Key] = item.Value;
                            else
                            {
                                string paramKey = item.Value.ToString().Replace("*", "");
                                PropertyInfo propForDefaultValue = typeof(MicrosoftTeams).GetProperty(paramKey);
                                if(propForDefaultValue != null) modifiedParams[item.Key] = propForDefaultValue.GetValue(microsoftTeamsObj);
                            }
                        }
                    }

                    // Create audit snapshot row
                    CreateAuditSnapshotRow calculationModel = new CreateAuditSnapshotRow(puRule, microsoftTeamsObj, calculationModelNameManual, ModulesEnum.Teams, microsoftTeamsObj.UserId, operationId, microsoftTeamsObj.Operation, microsoftTeamsObj.CreationTime, auditInfo.CollectionType, auditInfo.PreInsertFunction);

                    // Insert to the table if any column index has value,
                    if (modifiedParams.Count > 0 && !isMultiValueProperty)
                        calculationModel.Create(modifiedParams);

                    // Do add/remove operation for users array
                    if (isMultiValueProperty)
                    {
                        // When both keys are present, only "add" is applied; each list is passed
                        // as its string form.
                        if (modifiedParams.ContainsKey("add"))
                            calculationModel.Create(modifiedParams["add"].ToString(), null);
                        else if (modifiedParams.ContainsKey("remove"))
                            calculationModel.Create(null, modifiedParams["remove"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }            
        }

        /// <summary>
        /// Differs from MicrosoftTeamsController: the callback receives T_ModifiedProperties parsed
        /// as a list of dictionaries, and there is no copy of puRule, no channel redirect and no
        /// defaults; Create also gets an extra false argument.
        /// </summary>
        public static void MicrosoftTeamsAdminController(PuRule puRule, dynamic auditRowObject, Type auditLogRecordType, string attributeName, dynamic modificationDetails = null)
        {
            if (auditRowObject.ResultStatusId == (int)OperationStatusEnum.Success)
            {
                try
                {
                    int operationId = auditRowObject.OperationId;
                    // Kept dynamic, so the member accesses below are bound at run time.
                    dynamic auditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.Teams);

                    string namespaceName = auditInfo.ManagementNameSpace;
                    bool isMultiValueProperty = auditInfo.IsMultiValueProperty;
                    string calculationModelNameManual = auditInfo.persistentModel;

                    currentObj = auditLogRecordType.Name + ":" + auditRowObject.Operation;

                    // No null checks here, so an unknown class or method name raises an exception
                    // that the catch below logs.
                    Type classType = ExcelLoader.GetBaseTypeFromClassName(auditInfo.CallBackClassName);
                    MethodInfo methodInfo = classType.GetMethod(auditInfo.CallBackMethodName, BindingFlags.Static | BindingFlags.Public);
                    Dictionary<string, dynamic> modifiedParams =
                        (Dictionary<string, dynamic>)methodInfo.Invoke(null, new object[] { JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(auditRowObject.T_ModifiedProperties.ToString()) });

                    // Create audit snapshot row
                    CreateAuditSnapshotRow calculationModel = new CreateAuditSnapshotRow(puRule, auditRowObject, calculationModelNameManual, ModulesEnum.Teams, auditRowObject.UserId, operationId, auditRowObject.Operation, auditRowObject.CreationTime, auditInfo.CollectionType, auditInfo.PreInsertFunction);

                    //Insert to the table if any column index has value,
                    if (modifiedParams.Count > 0 && !isMultiValueProperty)
                        calculationModel.Create(modifiedParams, false);
                    // Do add/remove operation for users array
                    if (isMultiValueProperty)
                    {
                        if (modifiedParams.ContainsKey("add"))
                            calculationModel.Create(modifiedParams["add"].ToString(), null);
                        else if (modifiedParams.ContainsKey("remove"))
                            calculationModel.Create(null, modifiedParams["remove"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }          
        }

        /// <summary>
        /// Builds a single "add" or "remove" entry holding the UPN values as a JSON string. The
        /// operation name is checked case-insensitively for "add" first, so "MemberAdded" gives add
        /// and "MemberRemoved" gives remove. The result is empty when there are no UPNs or neither
        /// word appears.
        /// </summary>
        public static Dictionary<string, dynamic> MemberChangeParse(dynamic auditRowObject)
        {
            Dictionary<string, dynamic> modifiedParams = new Dictionary<string, dynamic>();

            Dictionary<string, List<dynamic>> members = DeserializeMemberChanges(auditRowObject);
            string operation = auditRowObject.Operation;

            // Member operation.
            if (members.ContainsKey("UPN"))
            {
                if (operation.ToLower().Contains("add"))
                    modifiedParams.Add("add", members["UPN"].ToJsonString(false));
                else if (operation.ToLower().Contains("remove"))
                    modifiedParams.Add("remove", members["UPN"].ToJsonString(false));
            }

            return modifiedParams;
        }

        /// <summary>
        /// Reads the T_Members property by exact name and parses it as a JSON array of objects,
        /// grouping values by key. For example [{"UPN":"a"},{"UPN":"b","Role":1}] becomes UPN:[a,b]
        /// and Role:[1]. A null T_Members gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<dynamic>> DeserializeMemberChanges(object auditRowObject)
        {
            Dictionary<string, List<dynamic>> memberChanges = new Dictionary<string, List<dynamic>>();
            PropertyInfo property = auditRowObject.GetType().GetProperties().FirstOrDefault(p => p.Name.Equals("T_Members"));
            object memberChangesValue = property.GetValue(auditRowObject);

            if (memberChangesValue != null)
            {
                List<Dictionary<string, dynamic>> valuesList = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(memberChangesValue.ToString());
                foreach (Dictionary<string, dynamic> value in valuesList)
                {
                    foreach (var item in value)
                    {
                        if (memberChanges.NotContainsKey(item.Key)) memberChanges.Add(item.Key, new List<dynamic>());
                        memberChanges[item.Key].Add(item.Value);
                    }
                }
            }

            return memberChanges;
        }

        /// <summary>
        /// Flattens the T_Members JSON array into one dictionary where the first occurrence of a
        /// key wins. For example [{"A":1},{"A":2,"B":3}] gives A:1, B:3.
        /// </summary>
        public static Dictionary<string, dynamic> KeyValuePairTransform(object auditRowObject)
        {
            Dictionary<string, dynamic> modifiedParams = new Dictionary<string, dynamic>();

            PropertyInfo property = auditRowObject.GetType().GetProperties().FirstOrDefault(p => p.Name.Equals("T_Members"));
            object memberChangesValue = property.GetValue(auditRowObject);

            if (memberChangesValue != null)
            {
                List<Dictionary<string, dynamic>> valuesList = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(memberChangesValue.ToString());
                foreach (Dictionary<string, dynamic> value in valuesList)
                {
                    foreach (var item in value)
                        if (modifiedParams.NotContainsKey(item.Key)) modifiedParams.Add(item.Key, item.Value);
                }
            }

            return modifiedParams;
        }

        /// <summary>
        /// Returns one entry keyed by the string form of the row's Name property, with the NewValue
        /// property as its value, or null when the type has no NewValue. If the type has no Name
        /// property, the result is empty.
        /// </summary>
        public static Dictionary<string, dynamic> ParseSettingChanges(object auditRowObject)
        {
            Dictionary<string, dynamic> modifiedParams = new Dictionary<string, dynamic>();

            Type type = auditRowObject.GetType();
            PropertyInfo propParamName = type.GetProperty("Name");
            PropertyInfo propParamValue = type.GetProperty("NewValue");

            if (propParamName != null)
            {
                modifiedParams.Add(propParamName.GetValue(auditRowObject).ToString(), propParamValue?.GetValue(auditRowObject));
            }
            return modifiedParams;
        }

        // Modified the key value pairs, because the audit log gives always list.
        public static Dictionary<string, dynamic> KeyValuePairTransformKP(List<Dictionary<string, dynamic>> modifiedParams)
        {
            Dictionary<string, dynamic> modifyParams = new Dictionary<string, dynamic>();
            foreach (Dictionary<string, dynamic> param in modifiedParams)
            {
                string paramObj = param["Name"].ToString();
                // Parameters listed in attributesNotTotrack for the current record type and
                // operation are skipped.
                if (attributesNotTotrack.ContainsKey(currentObj) && attributesNotTotrack[currentObj].Contains(paramObj))
                { }
                else
                {
                    try
                    {
                        // NewValue is parsed as a JSON array. A single element is unwrapped, so
                        // "[\"x\"]" stores x. Several elements keep the original NewValue. Text
                        // that is not an array fails to parse, and the catch stores the raw value.
                        List<dynamic> sample = JsonConvert.DeserializeObject<List<dynamic>>(param["NewValue"].ToString());
                        modifyParams.Add(paramObj, sample.Count == 1 ? sample[0] : param["NewValue"]);
                    }
                    catch
                    {
                        // If a Name repeats, Add throws here as well, and the exception goes up to
                        // the controller's catch, so that row is not stored.
                        modifyParams.Add(paramObj, param["NewValue"]);
                    }
                }
            }
            // Keys are the entries' Name values; this is the dictionary
            // MicrosoftTeamsAdminController passes to CreateAuditSnapshotRow.
            return modifyParams;
        }
    }
}
