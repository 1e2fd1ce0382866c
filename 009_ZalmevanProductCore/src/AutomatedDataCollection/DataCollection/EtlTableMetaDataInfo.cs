/*
 * Persists one metadata row per ETL upload batch, found by its batchId, and updates it as the
 * batch moves through stages. The static helpers find a batch through a report's mandatory filter
 * rule on the "droid.etl:batchid" attribute. They then mark the batch Scheduled or Executed,
 * adjust its counts, or remove its schedule data. Scheduling also writes one row per input item
 * into the workflow's output model, keyed by inputId and triggerId. EtlTableMetaDataInfoMap maps
 * the properties, storing otherInputs and propertiesGivenInFile as json columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using System.Collections;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using System.Reflection;
using Zalmevan.ProductCore.DataBase;
using System.Linq;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using System.Data.Common;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// Properties are virtual so NHibernate can create proxies for this entity.
    /// </summary>
    public class EtlTableMetaDataInfo
    {
        public virtual string persistentModel { get; set; }

        public virtual string fileName { get; set; }

        public virtual int workFlowId { get; set; }

        public virtual long batchId { get; set; }

        public virtual int id { get; set; }


        public virtual long uploadedBy { get; set; }


        public virtual DateTime uploadedTime { get; set; }

        /// <summary>
        /// Holds an EtlDataStages value cast to int: Draft when created, then Scheduled or Executed
        /// through the helpers below.
        /// </summary>
        public virtual int currentStage { get; set; }

        /// <summary>
        /// Set when the batch is scheduled and reset to 0 by RemoveScheduleRelatedStuff;
        /// output-model rows carry the same id under Constants.triggerId.
        /// </summary>
        public virtual long associatedTriggerId { get; set; }

        public virtual long executionId { get; set; }

        public virtual string message { get; set; }

        public virtual long totalItems { get; set; }

        public virtual long errorItems { get; set; }

        public virtual List<string> propertiesGivenInFile { get; set; }

        public virtual Dictionary<string, string> otherInputs { get; set; }

        public virtual bool isFromBulkFlow { get; set;}

        public EtlTableMetaDataInfo()
        {
        }

        /// <summary>
        /// Returns the batch message, or null when no row matches the batch id, which includes the
        /// -1 returned when the report has no batch filter.
        /// </summary>
        public static string ConvertBatchToExecuted(ReportDetails reportDetails, long executionId)
        {
            long batchId = FindBatchId(reportDetails);
            EtlTableMetaDataInfo entryToBeUpdated = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            if (entryToBeUpdated == null) return null;
            entryToBeUpdated.currentStage = (int)EtlDataStages.Executed;
            entryToBeUpdated.executionId = executionId;
            DBService.Update(entryToBeUpdated);
            return entryToBeUpdated.message;
        }

        public static int FindAttributeIdofBatchID(string persistentModel)
        {
            int attributeId = GlobalAttributeReference.GetAttributeId(persistentModel, "droid.etl:batchid");
            return attributeId;
        }
 
        /// <summary>
        /// Returns -1 when no mandatory rule has the batch-id attribute; long.Parse throws if the
        /// matched rule's value is not an integer.
        /// </summary>
        public static long FindBatchId(ReportDetails reportDetails)
        {
            int attributeId = FindAttributeIdofBatchID(ReportConfigCache.GetPersistentModel(reportDetails.reportId));

            //searching in the mandatory filter rules to find the batchId, ex. batchId=1
            foreach(ReportRule rule in reportDetails.mandatoryFilterRule)
            {
                if (rule.id == attributeId) return long.Parse(rule.value);
            }
            return -1;
        }

        /// <summary>
        /// Returns 0 when no batch row exists.
        /// </summary>
        public static long findNoOfErrorRowsInBatch(ReportDetails reportDetails)
        {
            long batchId = FindBatchId(reportDetails);
            EtlTableMetaDataInfo entry = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            if (entry == null) return 0;
            return entry.errorItems;
        }

        public static string ConvertBatchToScheduled(ReportDetails reportDetails, long triggerId, int workflowProfileId)
        {
            long batchId = FindBatchId(reportDetails);
            EtlTableMetaDataInfo entryToBeUpdated = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            entryToBeUpdated.currentStage = (int)EtlDataStages.Scheduled;
            entryToBeUpdated.associatedTriggerId = triggerId;
            DBService.Update(entryToBeUpdated);
            System.Type type = ReportConfigCache.Get(reportDetails.reportId).classType;
            // PopulateScheduleEntryToOutputTable is generic over the report's model type, which is
            // known only at runtime, so it is closed with MakeGenericMethod and invoked by
            // reflection. The lookup uses its exact name and NonPublic | Static flags, so renaming
            // it or changing its visibility breaks this call.
            typeof(EtlTableMetaDataInfo).GetMethod("PopulateScheduleEntryToOutputTable", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type).Invoke(null, new object[] { reportDetails, triggerId, workflowProfileId });
            return entryToBeUpdated.message;
        }

        /// <summary>
        /// Clears the stored trigger id first, then deletes every output-model row tagged with the
        /// old trigger id; returns without changes when the batch is unknown.
        /// </summary>
        public static void RemoveScheduleRelatedStuff(long batchId, int workflowProfileId)
        {
            EtlTableMetaDataInfo entryToBeUpdated = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            if (entryToBeUpdated == null) return;
            long TriggerId = entryToBeUpdated.associatedTriggerId;
            entryToBeUpdated.associatedTriggerId = 0;
            DBService.Update(entryToBeUpdated);
            System.Type OutputType = ReportConfigCache.GetPersistentModelTypeForFullName(WorkflowProfile.GetOutputDPM(workflowProfileId));
            DBService.DeleteDatabaseItemsUsingType(OutputType, Restrictions.Eq(Constants.triggerId, TriggerId));
        }

        /// <summary>
        /// Reads every raw report row of type T and adds one output row per input row. T must
        /// expose an int "id" property, because the unboxing cast throws otherwise.
        /// </summary>
        private static void PopulateScheduleEntryToOutputTable<T>(ReportDetails reportDetails, long triggerId, int profileId) where T : class 
        {
            IEnumerable<T> inputItems = ReportHelper.GetReportRawData<T>(reportDetails);
            foreach (T inputItem in inputItems)
            {
                //find Input Id
                int inputId = (int)typeof(T).GetProperty("id").GetValue(inputItem, null);
                Dictionary<string, object> paramList = new Dictionary<string, object>();
                paramList.Add(Constants.triggerId, triggerId);
                PopulateOutputTable(profileId, inputId, paramList);
            }
        }

        public static void PopulateOutputTable(int workflowId, int inputId, Dictionary<string, object> propertyNameToValue)
        {
            // Mutates the caller's dictionary, and Add throws if it already holds "inputId".
            propertyNameToValue.Add("inputId", inputId);
            var DPM = WorkflowProfile.GetOutputDPM(workflowId);
            object resolvedObj = DataCollectionManager.prepareObjectsFromValues(DPM, propertyNameToValue);
            DBService.Insert(resolvedObj);

        }

        /// <summary>
        /// Loads the output rows for inputId and updates the first one. It passes that row to
        /// prepareObjectsFromValues together with its id as a string, so the existing record is
        /// reused.
        /// </summary>
        public static void UpdateOutputTable(int workflowId, int inputId, Dictionary<string, object> propertyNameToValue)
        {
            propertyNameToValue.Add("inputId", inputId);
            var DPM = WorkflowProfile.GetOutputDPM(workflowId);
            System.Type type = ReportConfigCache.GetPersistentModelType(DPM);
            var rows = DBService.FetchDatabaseItemsForType(type, Restrictions.Eq("inputId", inputId)).ToList();
            long id = (int)(rows[0].ObjectToDictionary())["id"];
            propertyNameToValue.Add("id", id.ToString());

            object resolvedObj = DataCollectionManager.prepareObjectsFromValues(DPM, propertyNameToValue, rows[0]);
            DBService.Update(resolvedObj);

        }

        

        /// <summary>
        /// Applies a signed delta without recounting; for example, a stored total of 10 with change
        /// -2 becomes 8.
        /// </summary>
        public static void UpdateItemsCount(long batchId, int change)
        {

            EtlTableMetaDataInfo entryToBeUpdated = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            entryToBeUpdated.totalItems = entryToBeUpdated.totalItems + change;
            DBService.Update(entryToBeUpdated);          
        }

        /// <summary>
        /// Recomputes both counts from the model table instead of keeping the stored values.
        /// </summary>
        public static void UpdateStats(long batchId)
        {
            EtlTableMetaDataInfo entryToBeUpdated = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            entryToBeUpdated.refresh();
            DBService.Update(entryToBeUpdated);
        }

        /// <summary>
        /// totalItems counts rows with this batchId. errorItems counts those same rows where
        /// doesRowHasError is true, so it is at most totalItems.
        /// </summary>
        public virtual void refresh()
        {
            Type persistentType = ReportConfigCache.GetPersistentModelType(this.persistentModel);
            this.totalItems = DBService.GetCount(persistentType, new List<ReportRule> { ReportRule.CreateWithType(persistentType, "batchId", ComparisonOperator.Equal, this.batchId) });
            this.errorItems = DBService.GetCount(persistentType, new List<ReportRule> { ReportRule.CreateWithType(persistentType, "batchId", ComparisonOperator.Equal, this.batchId), ReportRule.CreateWithType(persistentType, "doesRowHasError", ComparisonOperator.Equal , true) });
        }
    }

    public class EtlTableMetaDataInfoMap : ClassMapping<EtlTableMetaDataInfo>
    {
        public EtlTableMetaDataInfoMap()
        {
            Id(x => x.id, map =>
            {
                // The Identity generator lets the database assign id on insert.
                map.Generator(NHibernate.Mapping.ByCode.Generators.Identity);
            });

            Property(x => x.persistentModel);
            Property(x => x.fileName);
            Property(x => x.workFlowId);
            Property(x => x.batchId);
            Property(x => x.uploadedBy);
            Property(x => x.uploadedTime);
            Property(x => x.currentStage);
            Property(x => x.associatedTriggerId);
            Property(x => x.executionId);
            Property(x => x.message);
            Property(x => x.totalItems);
            Property(x => x.errorItems);
            Property(x => x.otherInputs, map =>
            {
                // JsonType serializes the whole dictionary into one json SQL column and restores
                // it on load.
                map.Type<JsonType<Dictionary<string, string>>>();
                map.Column(a => a.SqlType("json"));

            });
            Property(x => x.propertiesGivenInFile, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(a => a.SqlType("json"));

            });
            Property(x => x.isFromBulkFlow);
        }
    }

}
