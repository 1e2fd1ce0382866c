using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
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
    public class BatchPlusTimerInfo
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
        /// Total items in the upload
        /// </summary>
        public virtual long totalItems { get; set; }


        /// <summary>
        /// Whether the trigger is periodic or not.
        /// </summary>
        public virtual bool isPeriodic { get; set; }


        /// <summary>
        /// Associated date of the trigger id
        /// </summary>
        public virtual DateTime dateTime { get; set; }



        /// <summary>
        /// Periodic cron expression
        /// </summary>
        public virtual string cronExpression { get; set; }
    }

    /// <summary>
    /// View for <c>BatchPlusTimerInfo</c>
    /// </summary>
    public class BatchPlusTimerInfoMap : ClassMapping<BatchPlusTimerInfo>
    {
        /// <summary>
        /// The mapping and CreateView both use this name, so they always point at the same view.
        /// </summary>
        public static string viewName = "product_core_" + StringUtil.CamelCaseToUnderscroreCase(nameof(BatchPlusTimerInfo));

        public BatchPlusTimerInfoMap()
        {
            Table(viewName);
            // Backed by a view made in CreateView, so schema tooling must skip it.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None); /* Tells NH not to automatically create this table */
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
            Property(x => x.otherInputs, map =>
            {
                map.Type<JsonType<Dictionary<string, string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.message);
            Property(x => x.totalItems);
            Property(x => x.isPeriodic);
            Property(x => x.dateTime);
            Property(x => x.cronExpression);
        }

        /// <summary>
        /// Drops and recreates the view; returns false and logs on error. Uploads with no matching
        /// schedule row are left out by the inner join.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                Log.Info($"Creating View \'{viewName}\'...");
                DBService.DropView(viewName);
                using var session = Persistence.DBService.GetSession();
                // Selecting meta_data_info.* means new columns in that table reach the view only
                // after it is rebuilt.
                var viewQ =
                    $@"CREATE OR REPLACE VIEW {viewName} AS SELECT productcore_etl_table_meta_data_info.*, 
                            productcore_job_schedule_info.is_periodic,productcore_job_schedule_info.date_time,productcore_job_schedule_info.cron_expression from productcore_etl_table_meta_data_info inner join productcore_job_schedule_info on productcore_etl_table_meta_data_info.associated_trigger_id = productcore_job_schedule_info.id";
                var query = session.CreateSQLQuery(viewQ);
                query.ExecuteUpdate();
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
