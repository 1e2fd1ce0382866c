using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.Configurations.Enums;
using static Zalmevan.ProductCore.Essentials.Mgmt.Input.DynamicValue;
using NHibernate.Criterion;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Configurations;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    // Objects which user going to manage
    [HasDocumented]
    internal class InputDataSource : InputDataSourceState
    {
        /// <summary>
        /// Maps a report column (property) name to the management global reference used as the key
        /// in emitted items.
        /// </summary>
        private Dictionary<string, string> attributeNameToGlobalReference = new Dictionary<string, string>();
        private Dictionary<int, string> attributeIdToGlobalReference = new Dictionary<int, string>();

        /// <summary>
        /// Union of main display properties, primary key global ids, caller-requested props and
        /// management class required params; only these keys are emitted per item.
        /// </summary>
        private HashSet<string> requiredProps;
        private PropertyDescriptorCollection propCollection;
        /// <summary>
        /// Unique keys of sub-tasks already stored for this execution; each one is removed when
        /// matched, so a key skips at most one item.
        /// </summary>
        private HashSet<string> processedItems = new HashSet<string>();

        private bool isInternal;

        public int totalItems = 0;
        public InputDataSource(ReportDetails reportDetails)
        {
            Init(reportDetails);
        }

        private void Init(ReportDetails reportDetails)
        {
            this.reportDetails = reportDetails;
            // Total comes from a separate count query, so it can differ from the rows actually
            // enumerated; skipped rows are still counted.
            this.totalItems = (int)ReportHelper.GetCount(reportDetails);
        }

        public InputDataSource(List<Dictionary<string, object>> objectDetails, bool isInternal = false)
        {
            Init(objectDetails);
            this.isInternal = isInternal;
        }

        private void Init(List<Dictionary<string, object>> objectDetails)
        {
            this.objectDetails = objectDetails;
            this.totalItems = objectDetails.Count;
        }

        /// <summary>
        /// Restores a resumed run: reloads the source and collects every sub-task key already
        /// stored under this execution id.
        /// </summary>
        public InputDataSource(InputDataSourceState state)
        {
            if (state.reportDetails != null)
                Init(state.reportDetails);

            if (state.objectDetails != null)
                Init(state.objectDetails);

            executionId = state.executionId;

            var executionIdCriteria = Restrictions.Eq(nameof(executionId), executionId);
            // Fetches sub-tasks in pages of 1000 until none remain.
            foreach (var managementSubTask in DBService.FetchDatabaseItems<ManagementSubTask>(executionIdCriteria, null, 1000))
            {
                processedItems.Add(managementSubTask.uniqueKey);
            }
            Log.Info($"Loaded Processed Items: {processedItems.Count}");
        }

        public InputDataSource()
        {
        }

        /// <summary>
        /// Must run before Enumerate, which unions into requiredProps and would fail on the null
        /// set otherwise.
        /// </summary>
        public void Initialize<T>()
        {
            var type = typeof(T);
            propCollection = PropertyDescriptorCollectionCache.Get(type);

            var persistentModel = type.FullName;
            requiredProps = new HashSet<string>();

            if (PersistentModelInfo.Items.ContainsKey(persistentModel))
            {
                requiredProps.UnionWith(PersistentModelInfo.GetMainDisplayProperty(persistentModel));
                requiredProps.UnionWith(AttributesCache
                    .GetPrimaryKeyAttributeList(persistentModel)
                    .Select(primaryKey => primaryKey.globalIdentifier?.FirstOrDefault())
                    .Where(globalid => globalid != null));

            }

            // Throws if the model has no entry in the global id map, even though the
            // required-props block above tolerated it.
            var attributeInformation = GlobalAttributeReference.persistentModelToGlobalId[persistentModel];
            foreach (var kvp in attributeInformation)
            {
                try
                {
                    var attributeInfo = AttributesCache.GetAttributeInfo(persistentModel, kvp.Value);
                    if (attributeInfo != null)
                    {
                        // The first sighting of an id stores the map key; any later sighting
                        // overwrites it with the management global identifier, so that identifier
                        // wins on duplicates.
                        attributeIdToGlobalReference[attributeInfo.attributeId] = attributeIdToGlobalReference.ContainsKey(attributeInfo.attributeId) ? attributeInfo.managementGlobalIdentifier : kvp.Key;
                        attributeNameToGlobalReference[attributeInfo.attributeName] = attributeNameToGlobalReference.ContainsKey(attributeInfo.attributeName) ? attributeInfo.managementGlobalIdentifier : kvp.Key;
                    }
                }
                catch (Exception exception)
                {
                    // A failing attribute is logged and skipped so the other mappings still load.
                    Zalmevan.Common.Utils.Log.Exception(exception, $"GlobalReferenceInfo: {kvp.ToJsonString(false)}");
                }
            }

        }

        /// <summary>
        /// Lazy iterator: nothing, including TotalItem, runs until the caller starts enumerating,
        /// and CompleteExecution runs only if the caller reads to the end.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Enumerate<T>(HashSet<string> _requiredProps)
            where T : class
        {
            requiredProps.UnionWith(_requiredProps);
            SetManagementClassRequiredProps(_requiredProps);
            // Internal sources report no progress to the task context.
            ManagementTaskContext taskContext = isInternal ? null:ManagementTaskContext.GetCurrentContext();
            
            if (taskContext != null)
            {
                taskContext.TotalItem(totalItems);
            }

            if (reportDetails != null)
            {
                foreach (T obj in ReportHelper.GetReportRawData<T>(reportDetails))
                {
                    Dictionary<string, object> sourceDataItem = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, string> globalRefInfo in attributeNameToGlobalReference)
                    {
                        var globalRef = globalRefInfo.Value;
                        // Strips a "node|...|" prefix so conversion looks up the bare global id.
                        var globalRefWithoutNodeId = ManagementGlobalReference.Get(globalRef).normalGlobalReference;
                        // Matches either the global reference or the raw column name, so callers
                        // may request by either.
                        if (requiredProps.Contains(globalRefInfo.Value) || requiredProps.Contains(globalRefInfo.Key))
                        {
                            // Assumes the mapped column name is a property of T; an unknown name
                            // returns a null descriptor.
                            var value = propCollection[globalRefInfo.Key].GetValue(obj);
                            if (ManagementObjectManager.GeneralIdentifiers.ContainsKey(globalRefWithoutNodeId) || ManagementObjectManager.ItemsByGlobalId.ContainsKey(globalRefWithoutNodeId))
                            {
                                sourceDataItem.Add(globalRefInfo.Value, ManagementObjectManager.ConvertPropertyToType(globalRefWithoutNodeId, value));
                            }
                            else
                            {
                                sourceDataItem.Add(globalRefInfo.Value, value);
                            }
                        }
                    }
                    // The skip check runs after mapping, because the unique key is built from the
                    // mapped values.
                    if (IsProcessedItem<T>(sourceDataItem))
                        continue;


                    if (taskContext != null)
                    {
                        taskContext.NewItem<T>(sourceDataItem, new Dictionary<string, object>());
                    }

                    yield return sourceDataItem;
                }
            }
            else if (objectDetails != null)
            {
                // Cache of key to global id for this enumeration; a null result is cached too, so
                // an unmappable key is resolved only once.
                Dictionary<string, string> convertedKeys = new Dictionary<string, string>();
                foreach (var item in objectDetails)
                {
                    Dictionary<string, object> sourceDataItem = new Dictionary<string, object>();
                    foreach (var itemInfo in item)
                    {
                        var itemKey = itemInfo.Key;
                        // For a key like "node|scope|123" only the last segment is resolved; the
                        // prefix is put back afterwards so the node scope survives.
                        if (itemKey.Contains("|"))
                        {
                            itemKey = itemKey.Split('|').Last();
                        }

                        string globalRefId;
                        if (convertedKeys.NotContainsKey(itemKey))
                        {
                            globalRefId = GetGlobalRefId<T>(itemKey);
                            convertedKeys[itemKey] = globalRefId;
                        }
                        else
                            globalRefId = convertedKeys[itemKey];

                        // Keys that resolve to no attribute are dropped from the item.
                        if (globalRefId == null)
                            continue;

                        var updatedKey = globalRefId;
                        if (itemInfo.Key.Contains("|"))
                        {
                            var separatedKey = itemInfo.Key.Split('|');
                            separatedKey[separatedKey.Length - 1] = globalRefId;
                            updatedKey = string.Join("|", separatedKey);
                        }

                        // Filtering uses the prefixed key, so a prefixed entry is kept only if
                        // that exact prefixed form was requested.
                        if (requiredProps.Contains(updatedKey))
                        {
                            if (ManagementObjectManager.GeneralIdentifiers.ContainsKey(globalRefId) || ManagementObjectManager.ItemsByGlobalId.ContainsKey(globalRefId))
                            {
                                sourceDataItem.Add(updatedKey, ManagementObjectManager.ConvertPropertyToType(globalRefId, itemInfo.Value));
                            }
                            else
                            {
                                sourceDataItem.Add(updatedKey, itemInfo.Value);
                            }
                            
                        }
                    }
                    if (IsProcessedItem<T>(sourceDataItem))
                        continue;

                    if (taskContext != null)
                    {
                        taskContext.NewItem<T>(sourceDataItem, new Dictionary<string, object>());
                    }

                    yield return sourceDataItem;
                }
            }
            
            if (taskContext != null)
            {
                taskContext.CompleteExecution();
            }
        }

        private bool IsProcessedItem<T>(Dictionary<string, object> sourceDataItem)
        {
            // Skips key computation when nothing was processed, as on a fresh run.
            if (processedItems.Any())
            {
                var uniqueKey = ManagementSubTask.GetUniqueKey(typeof(T).FullName, sourceDataItem, new Dictionary<string, object>(), null);
                if (processedItems.Contains(uniqueKey))
                {
                    processedItems.Remove(uniqueKey);
                    return true;
                }
            }
            return false;
        }

        // to load all the attributes instead of only managedAttributes
        public static Dictionary<string, object> MgmtConvertToType(Dictionary<string, object> data)
        {
            // Converts by the last "|" segment but keeps the full key in the result.
            return data
                .ToDictionary(k => k.Key,
                v => ManagementObjectManager.MgmtConvertPropertyToType(v.Key.Contains("|") ? v.Key.Split('|').Last() : v.Key, v.Value));

        }

        // to load all the attributes instead of only managedAttributes
        public static Dictionary<string, object> ConvertToType(Dictionary<string, object> data)
        {
            return data
                .ToDictionary(k => k.Key,
                v => ManagementObjectManager.ConvertPropertyToType(v.Key.Contains("|") ? v.Key.Split('|').Last() : v.Key, v.Value));

        }

        // Convert globalId to the Management objects needed    //
        public string GetGlobalRefId<T>(string key)
        {
            // Keys with ":" are already global ids; any other key must parse as an integer or
            // int.Parse throws.
            string keyId;
            if (key.Contains(":"))
            {
                keyId = key;
            }
            else if(int.Parse(key) < 0)
            {
                int id = int.Parse(key);
                keyId = ManagementObjectManager.GetInfo(id).managementGlobalIdentifier;
            }
            else
            {
                int id = int.Parse(key);
                if (attributeIdToGlobalReference.ContainsKey(id))
                    keyId = attributeIdToGlobalReference[id];
                else
                {
                    var attributeInfo = AttributesCache.GetAttributeInfo<T>(id);
                    if (attributeInfo != null)
                    {
                        keyId = attributeInfo.managementGlobalIdentifier;
                    }
                    else
                        return null;
                }
            }
            return keyId;
        }

        /// <summary>
        /// Prop names without ":" are looked up as management classes, and their required params
        /// are added recursively; a cycle between classes would recurse without end.
        /// </summary>
        private void SetManagementClassRequiredProps(HashSet<string> _requiredProps)
        {
            var attrIds = new HashSet<string>(_requiredProps.Where(prop => !prop.Contains(":")));

            if (attrIds.Count == 0)
                return;
            
            foreach (string globalId in attrIds)
            {
                var managementClassInfo = ManagementClassInfo.Get(globalId);
                foreach(List<string> param in managementClassInfo.requiredParams) {

                    SetManagementClassRequiredProps(new HashSet<string>(param));
                    
                    requiredProps.UnionWith(param);
                }
            }

        }

        [HasDocumented]
        public static long SetReportDataForWorkflow<T>(int workflowId, Dictionary<string, object> toUpdate, ReportDetails reportDetails)
            where T : class
        {
            try
            {
                EtlDataUploaderForWorkflow etlDataUploaderForWorkflow = new EtlDataUploaderForWorkflow(workflowId);

                PagedList<T> reportResult = (PagedList<T>)ReportHelper.GetReportResult<T>(reportDetails, null, 0);

                etlDataUploaderForWorkflow.batchMessage = "Report Trigger with " + reportResult.CompactItems.Count + " records ";

                for (int i = 0; i < reportResult.CompactItems.Count; i++)
                {
                    // The template is cloned per row so computed values never leak into the next
                    // row.
                    var dynamicData = toUpdate.CloneByJson();
                    // Compact and raw values are merged per row; on a duplicate key the raw value
                    // wins because it comes last. Both lists are assumed to align by index.
                    var input = reportResult.CompactItems[i].Concat(reportResult.RawCompactItems[i]).GroupBy(kvp => kvp.Key).ToDictionary(g => g.Key, g => g.Last().Value);
                    // A JSON round trip turns the values into plain JSON-shaped objects before
                    // dynamic values are computed.
                    var fromInput = input.ToJsonString().DeserializeFromJson<Dictionary<string, object>>(throwExceptionOnError:false);

                    var dynamicDataComputed = DynamicValue.ComputeNestedLevelValue(dynamicData, fromInput);

                    etlDataUploaderForWorkflow.insertRecord(dynamicDataComputed);

                }
                ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(ConfigurationProfile.ConfigurationProfileType.WorkflowProfile, ActionName.Exexcute, "workflow name", workflowId, "Created Report Draft " + etlDataUploaderForWorkflow.batchMessage + " for execution");
                etlDataUploaderForWorkflow.finish(false);

                return etlDataUploaderForWorkflow.batchId;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // -1 signals failure in place of a batch id; the error is only logged.
                return -1;
            }
        }

        public static Type GetAttributeTypeIfEnum(string attributeKey, string persistentModel)
        {
            try
            {
                var attribute = AttributesCache.GetAttributeInfoByName(persistentModel, attributeKey);

                // Bool-typed enum inputs are excluded, so only named enum types are resolved.
                if (attribute.inputType.ToLower() == "ps-enums")
                {
                    if(attribute.dataType .ToLower() != "bool")
                    {
                        Type type = Type.GetType(getTypeString(attribute.clientTransformer));
                        if (type != null)
                            return type;
                    }
                   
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
        /// "Enum:Some.Type" yields "Some.Type"; any other value is returned unchanged.
        /// </summary>
        public static string getTypeString(string value)
        {
            if (value.StartsWith("Enum:"))
            {
                value = value.Split(':').Last();
            }
            return value;
        }
    }

    public class InputDataSourceState
    {
        public ReportDetails reportDetails;
        public List<Dictionary<string, object>> objectDetails;
        public int executionId;

        public InputDataSourceState GetState()
        {
            // Captures the current task's execution id at first save so a restored source can find
            // its processed sub-tasks.
            if (executionId == 0)
                executionId = ManagementTaskContext.GetCurrentContext().executionId;
            return this;
        }
    }
}
