/*
 * Turns successful Office 365 SharePoint audit rows into audit snapshot rows. The controller looks
 * up settings for the row's operation and uses reflection to call a configured public static
 * parser, with the same shape as the methods below. That parser reduces the row to a property
 * dictionary, which is then passed to CreateAuditSnapshotRow. Single-value operations pass the
 * whole dictionary, while multi-value operations pass only an "add" or a "remove" entry.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Zalmevan.Office365.ChangeManagement.AzureAD;
using Zalmevan.Office365.Operations.Activity.Schema;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.Office365.ChangeManagement.SharePoint
{
    public class CMSharePoint
    {
        public static void SharePointController(Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRule puRule, dynamic auditRowObject, Type auditLogRecordType, string attributeName, dynamic modificationDetails = null)
        {
            // Rows whose status is not success are skipped without logging.
            if (auditRowObject.ResultStatusId == (int)OperationStatusEnum.Success)
            {
                try
                {
                    int operationId = (auditRowObject.OperationId);
                    AuditInfo auditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.Office365);
                    string persistentModel = auditInfo.persistentModel;
                    bool IsMultiValueProperty = auditInfo.IsMultiValueProperty;
                    Type TargetClassInstanceType = ExcelLoader.GetBaseTypeFromClassName(auditInfo.CallBackClassName);
                    // If no public static method with this name exists, TargetMethod is null and
                    // the Invoke call throws; the catch below logs that.
                    MethodInfo TargetMethod = TargetClassInstanceType.GetMethod(auditInfo.CallBackMethodName, BindingFlags.Static | BindingFlags.Public);
                    var parameters = new object[] { auditRowObject };
                    Dictionary<string, dynamic> modifiedProperties = (Dictionary<string, dynamic>)TargetMethod.Invoke(null, parameters);

                    CreateAuditSnapshotRow createAuditSnapshotRow = new CreateAuditSnapshotRow(puRule, auditRowObject, persistentModel, ModulesEnum.Office365, auditRowObject.UserId, operationId, auditRowObject.Operation, auditRowObject.CreationTime, auditInfo.CollectionType, auditInfo.PreInsertFunction);
                    // Single-value operations with an empty dictionary create nothing. For
                    // multi-value operations, "add" is checked first, so it wins when both keys
                    // are present, and a dictionary with neither key creates nothing.
                    if (modifiedProperties.Count > 0 && !IsMultiValueProperty)
                    {
                        createAuditSnapshotRow.Create(modifiedProperties);
                    }
                    else if (IsMultiValueProperty)
                    {
                        if (modifiedProperties.ContainsKey("add")) { createAuditSnapshotRow.Create((modifiedProperties["add"].ToString()), null); }
                        else if (modifiedProperties.ContainsKey("remove")) { createAuditSnapshotRow.Create(null, (modifiedProperties["remove"].ToString())); }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in lookup, reflection, parsing or snapshot creation is logged
                    // here and not rethrown, so the caller carries on with the next row.
                    Log.Exception(e, $"Operation Id : {puRule.highLevelConditionValue}");
                }
            }

        }

        public static Dictionary<string, dynamic> ParseKeyValuePairs(dynamic auditRowObject)
        {
            // T_HtmlData must hold a JSON object; each top-level key becomes one entry.
            Dictionary<string, dynamic> keyValuePairs = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(auditRowObject.T_HtmlData);
            return keyValuePairs;
        }
        public static Dictionary<string, dynamic> KeyValuePairs(dynamic auditRowObject)
        {
            // T_ModifiedProperties is a JSON array of objects, which KeyValuePairTransform merges
            // into one flat dictionary.
            var ModifiedProperties = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(auditRowObject.T_ModifiedProperties);
            Dictionary<string, dynamic> keyValuePairs = CMAzureActiveDirectory.KeyValuePairTransform(ModifiedProperties, null, auditRowObject);
            return keyValuePairs;
        }
        public static Dictionary<string, dynamic> AddRemoveGroup(dynamic auditRowObject)
        {
            string OperationType = auditRowObject.Operation;
            Dictionary<string, dynamic> keyValuePairs = KeyValuePairs(auditRowObject);
            Dictionary<string, dynamic> returningValues = new Dictionary<string, dynamic>();
            // For example, Operation "AddedToGroup" lowercases to "addedtogroup", which contains
            // "add", giving {"add": Name}. If there is no "Name" key, the result is empty.
            if (OperationType.ToLower().Contains("add") && keyValuePairs.ContainsKey("Name")) returningValues.Add("add", keyValuePairs["Name"]);
            else if (OperationType.ToLower().Contains("remove") && keyValuePairs.ContainsKey("Name")) returningValues.Add("remove", keyValuePairs["Name"]);
            return returningValues;
        }
        public static Dictionary<string, dynamic> AddRemoveFromGroup(dynamic auditRowObject)
        {
            Dictionary<string, dynamic> returningValues = new();
            // The cast throws at runtime unless the row converts to SharePointSharingOperation,
            // and the controller's catch handles that.
            var parsedJson = (SharePointSharingOperation)(auditRowObject);            
            string OperationType = parsedJson.Operation.ToLower();
            // The "add" check runs first, so an operation name containing both words counts as an
            // add.
            if (OperationType.Contains("add"))
                returningValues["add"] = parsedJson.TargetUserOrGroupName;
            else if (OperationType.ContainsAnyOf("remove"))
                returningValues["remove"] = parsedJson.TargetUserOrGroupName;
            return returningValues;
        }
    }
}
