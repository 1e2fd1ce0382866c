/*
 * Manages one batch record loaded by id. It can cancel the batch's scheduled run, run its workflow
 * at once, or delete the batch together with its rows. Each of these operations changes the shared
 * objectToUpdate and sets action, and Execute later acts on action. Only "cancel" leads to a save,
 * so CancelScheduledExecution must run before Execute for the cleared trigger and the Draft stage
 * to be stored. CheckAccessAndDelegation is a separate gate that reports failures through the
 * current task context instead of throwing, and convertToUTC is a standalone static helper.
 */
#nullable enable
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Entities;
using static Zalmevan.ProductCore.Essentials.Reporting.Scheduler.JobScheduler;
using static Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.EtlTableMetaDataInfo;
using Quartz;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class BatchLevelManagement : IManagementFunction<EtlTableMetaDataInfo>
    {
        public String action;

        public EtlTableMetaDataInfo? objectToUpdate { get; set; }

        public EtlTableMetaDataInfo? targetObject { get; set; }

        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public BatchLevelManagement(int id)
        {
            // Loads the first stored batch whose id matches. Every other method dereferences
            // objectToUpdate, so they all rely on this lookup finding a row.
            objectToUpdate = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("id", id));
        }

        public bool Execute()
        {
            // Only "cancel" persists changes here. For "immediateExecution" and "delete" the work
            // was already done when those methods ran, so the switch does nothing and the method
            // still returns true.
            switch (action)
            {
                case "cancel":
                    DBService.TryInsertOrUpdate(objectToUpdate);
                    break;
            }
            return true;
        }

        public EtlTableMetaDataInfo? Get()
        {
            throw new NotSupportedException();
        }

        public void CancelScheduledExecution()
        {
            // A trigger id of 0 means nothing is scheduled, so schedule cleanup and unscheduling
            // happen only when a trigger is set. Resetting the id to 0 afterwards makes a repeated
            // cancel skip this block.
            if (objectToUpdate.associatedTriggerId != 0)
            {
                RemoveScheduleRelatedStuff(objectToUpdate.batchId, objectToUpdate.workFlowId);
                UnscheduleJob(objectToUpdate.associatedTriggerId);
                objectToUpdate.associatedTriggerId = 0;
            }
            // The stage returns to Draft whether or not a trigger existed, and the change stays in
            // memory until Execute saves it.
            objectToUpdate.currentStage = (int)EtlDataStages.Draft;
            action = "cancel";
        }
        public static DateTime convertToUTC(DateTime scheduleTime)
        {
            DateTime kindSpecifiedScheduleTime;
            // A time with Unspecified kind is rebuilt as Local before conversion. For example,
            // 10:00 Unspecified on a UTC+2 machine becomes 08:00 UTC, Utc values pass through
            // unchanged, and Local values are converted.
            if (scheduleTime.Kind.Equals(DateTimeKind.Unspecified))
            {
                kindSpecifiedScheduleTime = new DateTime(scheduleTime.Year, scheduleTime.Month, scheduleTime.Day, scheduleTime.Hour, scheduleTime.Minute, scheduleTime.Second, scheduleTime.Millisecond, DateTimeKind.Local);
            }
            else
            {
                kindSpecifiedScheduleTime = scheduleTime;
            }
            return kindSpecifiedScheduleTime.ToUniversalTime();
        }

        public bool CheckAccessAndDelegation()
        {
            WorkflowProfile wf = WorkflowProfile.Get(objectToUpdate.workFlowId);
            // Batches with error rows are rejected before any workflow check, and the error count
            // goes into the task message.
            if(objectToUpdate.errorItems > 0)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage($"Unable to execute as {objectToUpdate.errorItems} row(s) in this batch contain errors");
                return false;
            }
            ApiResponse response = WorkflowManager.CanExecuteWorkflow(wf);
            // A non-success workflow status marks the task as failed and passes the response text
            // on as the message.
            if (response.statusCode != ApiResponse.SUCCESS_CODE)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateFailedTask(true);
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage(response.text);
                return false;
            }
            else if (!AccessRuleVerifier.VerifyAccessRule<WorkflowProfile>(wf, 4L))
            {
                // Like the calls above, this one tolerates a missing context.
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("You don't have access to execute this flow.");
                return false;
            }
            return true;
        }

        public void ImmediateExecution()
        {
            var wf = WorkflowProfile.Get(objectToUpdate.workFlowId);
            ReportDetails rd = new ReportDetails();
            rd.reportId = wf.inputReportId;
            rd.mandatoryFilterRule = new List<ReportRule>();
            // Restricts the workflow's input report to rows whose batchId equals this batch's id.
            rd.mandatoryFilterRule.Add(ReportRule.CreateWithType(ReportConfigCache.Get(rd.reportId, 0).classType, "batchId", Common.Constants.ComparisonOperator.EQUAL_TO, objectToUpdate.batchId));
            long noOfErroredRows = findNoOfErrorRowsInBatch(rd);
            // Returns without running the workflow or setting action if any row in the filtered
            // report has errors, and writes no message.
            if (noOfErroredRows > 0)
            {
                return;
            }
            string persistentModel = ReportConfigCache.GetPersistentModel(rd.reportId);
            WorkflowExecutor wfe = new WorkflowExecutor(wf.profileId, wf.version);
            // Runs the workflow over this batch's report rows; action is set only after Execute
            // returns.
            wfe.Execute(rd, null);
            action = "immediateExecution";
        }


        public void DeleteEntireBatch()
        {
            // Cancelling first unschedules any trigger and clears schedule data while the batch
            // record still exists.
            CancelScheduledExecution();
            // Removes the batch's rows from its persistent model table by batchId, then deletes
            // the batch record itself.
            DBService.DeleteTableData(ReportConfigCache.GetPersistentModelType(objectToUpdate.persistentModel, true), $"batchId = {objectToUpdate.batchId}");
            DBService.Delete(objectToUpdate);
            action = "delete";
        }
    }
}
