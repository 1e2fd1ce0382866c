/*
 * Loads uploaded rows for one workflow's persistent model into the database as a single batch,
 * then records one metadata entry for that batch. The constructor fetches the workflow profile,
 * reserves a new batch id from a sequence and builds the attribute mapping. Call insertRecord once
 * per row, then call finish once to write the EtlTableMetaDataInfo row. insertRecord first expands
 * any ":context" entries through ExtractContextParam. It then keeps only the keys found in the
 * mapping and tags each row with the batch id.
 */
using ContextParam = Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units.ActionUnit.ContextParam;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Constants;
using System;
using System.Collections.Generic;
using System.Transactions;
using System.Linq;
using Zalmevan.ProductCore.DataBase;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    public class EtlDataUploaderForWorkflow
    {
        private WorkflowProfile workflowProfile;
        public long batchId;
        /// <summary>
        /// Looked up with the lowercased input key in insertRecord; the matching value becomes the
        /// property name on the stored record.
        /// </summary>
        private Dictionary<string, string> mapping;
        public virtual string batchMessage { get; set; } = null;
        /// <summary>
        /// Counts rows inserted by this instance; finish passes it on, but refresh then recounts
        /// rows from the table by batchId.
        /// </summary>
        private long totalItems = 0;

        public EtlDataUploaderForWorkflow(int workflowId)
        {
            this.workflowProfile = WorkflowProfile.Get(workflowId);
            this.batchId = SequenceIdGenerator.GetNext<WorkflowTableConfigs>();
            mapping = WorkflowManager.GetAttributeIdtoNameMapping(this.workflowProfile.persistentModel);
        }


        public void finish(Boolean isFromBulkFlow)
        {
            // The entry starts in the Draft stage and records the current delegated user as
            // uploader.
            EtlTableMetaDataInfo entry = new EtlTableMetaDataInfo { persistentModel = workflowProfile.persistentModel, workFlowId = workflowProfile.profileId, batchId = this.batchId, totalItems = totalItems, uploadedBy = DelegationContext.GetCurrentContext().userId, uploadedTime = DateTime.UtcNow, currentStage = (int)EtlDataStages.Draft, message = batchMessage, isFromBulkFlow = isFromBulkFlow};
            // refresh replaces totalItems and fills errorItems by counting stored rows that carry
            // this batchId, before the entry itself is inserted.
            entry.refresh();
            DBService.Insert(entry);
        }

        /// <summary>
        /// Copies values from a serialized context into sourceData. The context JSON sits under
        /// "&lt;uniqueId&gt;:context" and is merged into nestedData, so inner contexts also see
        /// outer values; Concat followed by ToDictionary throws on a duplicate key.
        /// </summary>
        public static void ExtractContextParam(ContextParam contextParams, Dictionary<string, object> sourceData, Dictionary<string, object> nestedData = null)
        {
            string uniqueId = contextParams.uniqueId + ":context";
            Dictionary<string, object> extractedData = sourceData.ContainsKey(uniqueId) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(sourceData[uniqueId].ToString()) : new Dictionary<string, object>();
            nestedData = (nestedData == null) ? extractedData : nestedData.Concat(extractedData).ToDictionary(kv => kv.Key, kv => kv.Value);

            foreach (var template in contextParams.paramsList)
            {
                // Keys without ':' hold a nested ContextParam and are handled recursively with the
                // accumulated nestedData. Other keys are split on '|', and the last segment names
                // the value to copy; for example, key "n1|a:b" receives nestedData["a:b"] when it
                // is present.
                if (!template.Key.Contains(':'))
                {
                    //Current Context is processed
                    ContextParam newContext = JsonConvert.DeserializeObject<ContextParam>(template.Value.ToJsonString());
                    ExtractContextParam(newContext, sourceData, nestedData);
                }
                else
                {
                    string[] template_exploded = template.Key.Split('|');

                    string templateValue = template_exploded.Last();
                    if (nestedData.ContainsKey(templateValue))
                    {
                        sourceData[template.Key] = nestedData[templateValue];
                    }
                }
            }
        }

        public bool insertRecord(Dictionary<string, object> normalPropertiesParam)
        {
            // Keys are copied with ToList because ExtractContextParam writes new entries into
            // normalPropertiesParam while this loop runs.
            foreach (var inputKeyName in normalPropertiesParam.Keys.ToList())
            {
                if(inputKeyName.EndsWith(":context"))
                {
                    // The segment before the first '|' is the workflow node id whose action unit
                    // holds the context template.
                    string nodeId = inputKeyName.Split('|').First();
                    ExtractContextParam(workflowProfile.nodes[nodeId].actionUnit.contextParams, normalPropertiesParam);
                }
            }

            //defining properties for current EtlTable Record
            Dictionary<string, object> normalProperties = new Dictionary<string, object>();
            normalProperties.Add("batchId", batchId.ToString());

            foreach (KeyValuePair<string, object> normalDictpair in normalPropertiesParam)
            {
                string normalPropertiesName = normalDictpair.Key.ToLower();
                // Input keys missing from the mapping are dropped without notice.
                if (mapping.ContainsKey(normalPropertiesName))
                {
                    normalProperties.Add(mapping[normalPropertiesName], normalDictpair.Value);
                }
                else
                {
                }
            }

            
            // Builds the model object from the mapped values; its batchId property ties the row to
            // this upload for the counts in refresh.
            object resolvedObj = DataCollectionManager.GetToBeUpdatedRecords(workflowProfile.persistentModel, null, normalProperties, true);
            DBService.Insert(resolvedObj);
            this.totalItems++;
            return true;
        }
    }
}
