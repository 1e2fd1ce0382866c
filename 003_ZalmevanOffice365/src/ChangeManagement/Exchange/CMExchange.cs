/*
 * Turns successful Office 365 audit records into audit snapshot rows. ExchangeAdminController
 * reads the operation's audit metadata and finds a public static callback by class and method name
 * through reflection. It calls that callback with the record's deserialized parameter list, the
 * persistent model name and the record itself. The callback's dictionary is then written either as
 * property values or as add/remove entries for multi-value properties. KeyValuePairs and
 * DelegationTransform match that callback signature, and GetMailbox looks up a Mailbox by user id
 * or principal name.
 */
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using Microsoft.SharePoint.Client;
using NHibernate.Criterion;
using File = System.IO.File;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ChangeManagement.AzureAD;
using System.IO;
using Newtonsoft.Json;

namespace Zalmevan.Office365.ChangeManagement.Exchange
{
    public class CMExchange
    {
        public static void ExchangeAdminController(PuRule puRule, dynamic auditRowObject, Type auditLogRecordType, string attributeName, object modificationDetails = null)
        {
            // Records without a success status are ignored without any logging.
            if ((dynamic)(auditRowObject.ResultStatusId == (int)OperationStatusEnum.Success))
            {
                try
                {
                    int operationId = auditRowObject.OperationId;
                    // The metadata for this operation id sets the persistent model, the callback,
                    // the collection type and whether the property is multi-valued.
                    AuditInfo currentAuditInfo = AuditInfo.GetAuditInfo(operationId, ModulesEnum.Office365);
                    bool isMultivalue = currentAuditInfo.IsMultiValueProperty;
                    string persistentModel = currentAuditInfo.persistentModel;

                    if (persistentModel == typeof(Mailbox).FullName)
                    {
                        var objectId = auditRowObject.ObjectId;
                        // A Mailbox record whose object id maps to no mailbox (Guid.Empty) is
                        // skipped before the callback runs.
                        Guid guid = PrimaryKeyParse.GetMailboxGuidFromUPN(objectId, auditRowObject);
                        if (guid == Guid.Empty) return;
                    }

                    Type baseTypeForClassName = ExcelLoader.GetBaseTypeFromClassName(currentAuditInfo.CallBackClassName);
                    // GetMethod returns null when the callback is not public static, so the Invoke
                    // below throws into the catch block.
                    MethodInfo callBackMethod = baseTypeForClassName.GetMethod(currentAuditInfo.CallBackMethodName, BindingFlags.Static | BindingFlags.Public);
                    // The order of these arguments must match the callback's parameters: parameter
                    // list, model name, record.
                    object[] args = { JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(auditRowObject.T_Parameters), persistentModel, auditRowObject };

                    var modifiedParams = (Dictionary<string, object>)callBackMethod.Invoke(null, args);

                    CreateAuditSnapshotRow createAuditSnapshotRow =
                        new CreateAuditSnapshotRow(puRule,auditRowObject, persistentModel, ModulesEnum.Office365, auditRowObject.UserId, operationId, auditRowObject.Operation,
                                                    auditRowObject.CreationTime, currentAuditInfo.CollectionType, currentAuditInfo.PreInsertFunction);

                    // For single-value properties the whole dictionary is written, and a null or
                    // empty result writes nothing.
                    if (modifiedParams?.Count > 0 && !isMultivalue)
                    {
                        createAuditSnapshotRow.Create(modifiedParams);
                    }
                    else if (isMultivalue)
                    {
                        // When a result holds both "add" and "remove", only "add" is applied.
                        if (modifiedParams.ContainsKey("add"))
                            createAuditSnapshotRow.Create(modifiedParams["add"].ToString(), null);
                        else if (modifiedParams.ContainsKey("remove"))
                            createAuditSnapshotRow.Create(null, modifiedParams["remove"].ToString());
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so the caller continues with later
                    // records.
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// Flattens Name/Value entries, e.g. [{Name:"Identity",Value:"x"}] becomes
        /// {"Identity":"x"}; a repeated Name makes Add throw, and an entry without Name or Value
        /// throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, object> KeyValuePairs(List<Dictionary<string, object>> modifiedParams, string nameSpace, Object auditRowObject)
        {
            Dictionary<string, object> attr_propertyName = new Dictionary<string, object>();
            foreach (Dictionary<string, object> ParamDetails in modifiedParams)
            {
                attr_propertyName.Add(ParamDetails["Name"].ToString(), ParamDetails["Value"]);
            }
            return attr_propertyName;
        }

        public static Dictionary<string, object> DelegationTransform(List<Dictionary<string, object>> modifiedParams, string nameSpace, dynamic auditRowObject)
        {
            Dictionary<string, object> attr_propertyName = new Dictionary<string, object>();
            Dictionary<string, object> paramValues = CMExchange.KeyValuePairs(modifiedParams, nameSpace, auditRowObject);

            string trusteeValue;
            // User wins over Trustee, and with neither the result is null.
            if (paramValues.ContainsKey("User")) trusteeValue = paramValues["User"].ToString();
            else if (paramValues.ContainsKey("Trustee")) trusteeValue = paramValues["Trustee"].ToString();
            else return null;

            string operationType = auditRowObject.Operation;
            // The check is case-insensitive, so an operation named "Add-MailboxPermission" gives
            // {"add": trustee}; a name with neither word gives an empty dictionary.
            if (operationType.ToLower().Contains("add")) attr_propertyName.Add("add", trusteeValue);
            else if (operationType.ToLower().Contains("remove")) attr_propertyName.Add("remove", trusteeValue);

            return attr_propertyName;
        }
        public static object GetMailbox(string upn)
        {
            object mailbox = null;
            Type baseType = ExcelLoader.GetBaseTypeFromClassName("Zalmevan.Office365.Exchange.PersistentObjects.Mailbox");
            try
            {
                // Guid.Parse throws on a non-GUID value, which switches the lookup to principal
                // name; the result is null when nothing matches.
                mailbox = DBService.FetchDatabaseItemsForType(baseType, Restrictions.Eq("UserId", Guid.Parse(upn))).FirstOrDefault();
            }
            catch
            {
                mailbox = DBService.FetchDatabaseItemsForType(baseType, Restrictions.Eq("UserPrincipalName", upn)).FirstOrDefault();
            }
            return mailbox;
        }
    }
}
