/*
 * Maps an entity onto a database view that joins ETL upload metadata with management task progress
 * and task detail rows, keeping only bulk-flow uploads. The mapping class names the view and tells
 * NHibernate not to create it, so the view exists only after CreateView has run; queries through
 * the mapping before that target a missing object. CreateView builds the SQL from the table names
 * reported by the persistence manager, so the join follows whatever names those three entities are
 * mapped to. The view selects some columns, such as total_items, error_items and
 * properties_given_in_file, that the entity does not map; NHibernate only reads the mapped ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.PersistentModels
{
    /// <summary>
    /// Batch Upload Execution View persistent class.
    /// </summary>
    public class BatchPlusExecutedInfo
    {
        /// <summary>
        /// Record id
        /// </summary>
        public virtual int id { get; set; }


        /// <summary>
        /// Related PersistentModel name
        /// </summary>
        public virtual string persistentModel { get; set; }



        /// <summary>
        /// Uploaded filename
        /// </summary>
        public virtual string fileName { get; set; }

        /// <summary>
        /// Workflow id
        /// </summary>
        public virtual int workFlowId { get; set; }

        /// <summary>
        /// Batch id for grouping items uploaded at same time.
        /// </summary>
        public virtual long batchId { get; set; }

        /// <summary>
        /// Who initiated the batch execution
        /// </summary>
        public virtual long uploadedBy { get; set; }

        /// <summary>
        /// Initiated date
        /// </summary>
        public virtual DateTime uploadedTime { get; set; }

        /// <summary>
        /// Batch stage
        /// </summary>
        public virtual int currentStage { get; set; }

        /// <summary>
        /// Associated Batch's Trigger id
        /// </summary>
        public virtual long associatedTriggerId { get; set; }


        /// <summary>
        /// Associated Batch execution id
        /// </summary>
        public virtual long executionId { get; set; }

        /// <summary>
        /// Column names given in uploaded file
        /// </summary>
        public virtual Dictionary<string, string> otherInputs { get; set; }
        
        /// <summary>
        /// Message about the upload
        /// </summary>
        public virtual string message { get; set; }


        /// <summary>
        /// Who Initiated the execution
        /// </summary>
        public virtual long initiator { get; set; }


        /// <summary>
        /// Total sub tasks e.g. ensureCreateUsers = 2, moveUsers = 2, enableUsers = 2 then total will be 6 and remaining info will be summed over all.
        /// </summary>
        public virtual int totalSubTasks { get; set; }

        /// <summary>
        /// Finished sub tasks
        /// </summary>
        public virtual int finishedSubTasks { get; set; }

        /// <summary>
        /// Succeeded sub tasks
        /// </summary>
        public virtual int succeededSubTasks { get; set; }

        /// <summary>
        /// Partially succeeded sub tasks
        /// </summary>
        public virtual int partiallySucceededSubTasks { get; set; }

        /// <summary>
        /// Failed sub tasks
        /// </summary>
        public virtual int failedSubTasks { get; set; }

        /// <summary>
        /// Ongoing sub task id
        /// </summary>
        public virtual int ongoingSubTaskId { get; set; }

        /// <summary>
        /// Waiting for approval sub tasks
        /// </summary>
        public virtual int waitingForApproval { get; set; }

        /// <summary>
        /// Waiting for dependency sub tasks
        /// </summary>
        public virtual int waitingForDependency { get; set; }

        /// <summary>
        /// Total saved time over all sub tasks
        /// </summary>
        public virtual int totalTimeSaved { get; set; }

        /// <summary>
        /// Task execution message
        /// </summary>
        public virtual string executionMessage { get; set; }

        /// <summary>
        /// Task start time
        /// </summary>
        public virtual DateTime startTime { get; set; }

        /// <summary>
        /// Task end time
        /// </summary>
        public virtual DateTime endTime { get; set; }

        /// <summary>
        /// Used time for this task
        /// </summary>
        public virtual double timeTaken { get; set; }
    }


    /// <summary>
    /// View for <c>BatchPlusExecutedInfo</c>
    /// </summary>
    public class BatchPlusExecutedInfoMap : ClassMapping<BatchPlusExecutedInfo>
    {
        /// <summary>
        /// Built once from a fixed prefix and the underscore form of the class name; Table and
        /// CreateView both read this field, so the mapped name and the created view name stay the
        /// same.
        /// </summary>
        public static string viewName = "product_core_" +
                                        StringUtil.CamelCaseToUnderscroreCase(nameof(BatchPlusExecutedInfo));

        /// <summary>
        /// Every mapped property must resolve to a column name the view's SELECT produces, e.g.
        /// executionId reads execution_id, which the view gets by aliasing TaskDetail's
        /// executionid.
        /// </summary>
        public BatchPlusExecutedInfoMap()
        {
            // The mapped object is the view, not a table, so rows are read through the joins
            // defined in CreateView.
            Table(viewName);
            // Schema export and update leave this name alone, which is why CreateView has to build
            // the view itself.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None); /* Tells NH not to automatically create this table */
            // The id is the ETL metadata row's id as selected first in the view.
            Id(x => x.id);
            Property(x => x.persistentModel);
            Property(x => x.fileName);
            Property(x => x.workFlowId);
            Property(x => x.batchId);
            Property(x => x.uploadedBy);
            Property(x => x.uploadedTime);
            Property(x => x.currentStage);
            Property(x => x.associatedTriggerId);
            Property(x => x.executionId);
            // otherInputs is stored as a json column and turned into a string-to-string dictionary
            // on read.
            Property(x => x.otherInputs, map =>
            {
                // JsonType converts between the json text and Dictionary<string, string>; entries
                // with other value shapes would not fit this type.
                map.Type<JsonType<Dictionary<string, string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.message);
            Property(x => x.initiator);
            Property(x => x.totalSubTasks);
            Property(x => x.finishedSubTasks);
            Property(x => x.succeededSubTasks);
            Property(x => x.partiallySucceededSubTasks);
            Property(x => x.failedSubTasks);
            Property(x => x.ongoingSubTaskId);
            Property(x => x.waitingForApproval);
            Property(x => x.waitingForDependency);
            Property(x => x.totalTimeSaved);
            Property(x => x.executionMessage);
            Property(x => x.startTime);
            Property(x => x.endTime);
            Property(x => x.timeTaken);
        }

        /// <summary>
        /// Drops and recreates the view in one session, returning true once the statement has run
        /// and false after logging any exception; nothing is thrown to the caller.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                Log.Info($"Creating View \'{viewName}\'...");
                // Dropping first means the CREATE below starts with no existing view, so its
                // column list does not have to match an earlier definition.
                DBService.DropView(viewName);
                // The using declaration disposes the session when the try block ends, on both the
                // return and the exception path.
                using var session = Persistence.DBService.GetSession();
                // Three inner joins: metadata.execution_id = progress.executionid, then
                // progress.task_detail_id = detail.executionid, filtered to is_from_bulk_flow =
                // true. An upload without a matching progress row or task detail row does not
                // appear in the view. TaskDetail's message is aliased execution_message so it does
                // not clash with the metadata's own message column, and its executionid becomes
                // execution_id.
                var viewQ =
                    $@"CREATE OR REPLACE VIEW {viewName} AS SELECT {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.id,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.persistent_model,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.file_name,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.work_flow_id,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.batch_id,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.uploaded_by,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.uploaded_time,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.current_stage,
                        {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.associated_trigger_id,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.message,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.total_items,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.error_items,  {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.properties_given_in_file,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.other_inputs,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.is_from_bulk_flow, 
                            {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.initiator,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.total_sub_tasks,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.finished_sub_tasks,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.succeeded_sub_tasks,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.partially_succeeded_sub_tasks,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.failed_sub_tasks,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.ongoing_sub_task_id,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.waiting_for_approval,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.waiting_for_dependency,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.total_time_saved,
                            {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.message as execution_message,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.start_time,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.end_time,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.time_taken,{PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.executionid as execution_id
                            from {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))} inner join {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))} on {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.execution_id = {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.executionid
                                     inner join {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))} on {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementTaskProgress))}.task_detail_id = {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TaskDetail))}.executionid where {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(EtlTableMetaDataInfo))}.is_from_bulk_flow = true;";
                // The statement is raw SQL, so it goes through a SQL query rather than HQL, since
                // it names tables and columns directly.
                var query = session.CreateSQLQuery(viewQ);
                // ExecuteUpdate is used to run the DDL statement; its row count is not used.
                query.ExecuteUpdate();
                return true;

            }
            catch (Exception ex)
            {
                // Any failure, including the drop or a missing column in one of the joined tables,
                // ends here and the method reports it only through the false result.
                Log.Exception(ex);
                return false;
            }
        }
    }
}
