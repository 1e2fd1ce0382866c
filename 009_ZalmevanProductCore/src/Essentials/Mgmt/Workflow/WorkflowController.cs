/*
 * Serves the HTTP endpoints under api/workflow that list, load, edit, run and export workflow
 * profiles. Most actions hand off directly to static helpers such as WorkflowManager,
 * ConfigurationProfileInfo, DBService and ReportHelper. ExecuteWorkflow is the main path. It loads
 * the profile, checks that it can run and that the caller has access, reads options from the
 * posted JObject, and then starts a WorkflowExecutor either on one draft row or on a report
 * selection. GetCsvSamples builds a CSV header, and optionally one sample row, from the input
 * report's attributes, then records an audit entry before the file is sent. The only shared state
 * is the two static fields, which only ListTemplates reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.PersistentModels;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Results;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.PersistentModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Results;
using Microsoft.AspNetCore.Http;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using System.Net.Http;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    [Route("api/workflow")]
    [ApiController]
    public class WorkflowController : ControllerBase
    {
        /// <summary>
        /// Seeds the record count that ListTemplates passes by reference to ReportHelper.GetReport.
        /// Being static, it is the same for every request.
        /// </summary>
        private static long pageSize = 5000;

        /// <summary>
        /// Fixed report configuration behind the template list. It supplies both the model class
        /// type for the filter rule and the report that is run.
        /// </summary>
        private static int reportId = 110010;


        [AcceptVerbs("GET", "POST")]
        [Route("templates/list")]
        [CancelableQuery]
        public object ListTemplates(string searchStr, List<ReportRule> reportRules)
        {
            // Any failure while building or running the report is logged together with the search
            // string, and the method returns null instead of throwing.
            try
            {
                var rptDetails = new ReportDetails();              
                rptDetails.searchStr = searchStr;
                rptDetails.unSavedFilterRules = reportRules;
                rptDetails.easyFilterForServer = new List<ReportRule>();
                // ReportRule.Create is generic, and its type argument is known only at runtime
                // from the report's classType. It is therefore resolved by reflection and invoked
                // through GenericUtil with the arguments "id", 0 and the current user's id.
                var createMethod = typeof(ReportRule).GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
                var reportRule = (ReportRule)GenericUtil.InvokeGenericMethod(createMethod, ReportConfigCache.Get(reportId, 0).classType, null, new object[] { "id", 0, DelegationContext.GetCurrentContext().userId });
                rptDetails.easyFilterForServer.Add(reportRule);
                // A local copy is passed by ref, so whatever GetReport writes back never changes
                // the static pageSize.
                var totalRecordCount = pageSize;
                var ctxt = DelegationContext.GetCurrentContext();
                var acc = ctxt.user;
                return ReportHelper.GetReport(default(int), ref totalRecordCount, reportId, null, acc.id, rptDetails);                
            }
            catch (Exception e)
            {
                Log.Exception(e, "searchStr:" + searchStr);
                return null;
            }
        }

        [AcceptVerbs("GET")]
        [Route("get/{workflowId}")]
        [CancelableQuery]
        public object GetWorkflow(int workflowId)
        {
            // Returns the profile as ConfigurationProfileInfo provides it, with no draft flag
            // passed.
            return ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId);
        }

        [AcceptVerbs("GET")]
        [Route("getWorkflowForm")]
        public object GetWorkflowForm(int workflowId, bool includeDraft = false, int versionId = 1, int draftId = 0)
        {
            var viewForWorkflow = new Dictionary<string, object>();
            var workflow = new WorkflowProfile();
            // Without includeDraft, the published profile is read and versionId and draftId are
            // ignored. With it, GetSelected picks the given version and draft.
            if(!includeDraft)
            {
                workflow = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId, includeDraft);
            }
            else
            {
                workflow = ConfigurationProfileInfo.GetSelected<WorkflowProfile>(workflowId, versionId, draftId);
            }
            // The license mask is recomputed only for draft profiles, so licenseMask in the
            // response reflects any premium features the draft uses.
            if (workflow.isDraft) workflow.ValidateLicenseMask(workflow);
            viewForWorkflow["templateInfo"] = workflow?.layoutInfo;
            viewForWorkflow["templateDetails"] = workflow?.layoutDetail;
            // The response has three keys: layout info, layout detail, and a licenseData
            // dictionary holding the mask and usage data.
            viewForWorkflow["licenseData"] = new Dictionary<string, object>() { { "licenseMask", workflow.licenseMask }, { "LicenseUsageData", workflow?.LicenseUsageData } };
            return viewForWorkflow;
        }

        [AcceptVerbs("GET")]
        [Route("inputDrafts/view")]
        public object GetInputDrafts(int workflowId, int mode)
        {
            // Mode 0 returns metadata rows at every stage. Other modes must equal an EtlDataStages
            // value, which selects both the entity type and the stage filter; for example,
            // Scheduled queries BatchPlusTimerInfo. Each query is capped at 1000 rows, and any
            // other mode returns null.
            if (mode == 0)
            {
                return DBService.FetchDatabaseItems<EtlTableMetaDataInfo>(Restrictions.Eq("workFlowId", workflowId), null, 1000);
            }
            else if (mode == (int)EtlDataStages.Draft)
            {
                return DBService.FetchDatabaseItems<EtlTableMetaDataInfo>(Restrictions.And(Restrictions.Eq("workFlowId", workflowId), Restrictions.Eq("currentStage", mode)), null, 1000);
            }
            else if (mode == (int)EtlDataStages.Scheduled)
            {
                return DBService.FetchDatabaseItems<BatchPlusTimerInfo>(Restrictions.And(Restrictions.Eq("workFlowId", workflowId), Restrictions.Eq("currentStage", mode)), null, 1000);
            }
            else if (mode == (int)EtlDataStages.Executed)
            {
                return DBService.FetchDatabaseItems<BatchPlusExecutedInfo>(Restrictions.And(Restrictions.Eq("workFlowId", workflowId), Restrictions.Eq("currentStage", mode)), null, 1000);
            }

            return null;
        }

        [AcceptVerbs("GET")]
        [Route("inputDrafts/Delete")]
        public void DeleteDraft(long batchId)
        {
            // The batch's metadata row names the persistent model whose table holds the batch
            // rows. Those rows are deleted by batchId first, and only then the metadata row
            // itself, because the model name comes from that row.
            var eachBatch = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
            DBService.DeleteTableData(ReportConfigCache.GetPersistentModelType(eachBatch.persistentModel), $"batchId = {batchId}");
            DBService.Delete(eachBatch);
        }

        [AcceptVerbs("GET")]
        [Route("{workflowId}/params")]
        [CancelableQuery]
        public object GetInputParams(int workflowId)
        {
            // Parameter lookup is entirely delegated to WorkflowManager.
            return WorkflowManager.GetInputParams(workflowId);
        }

        [AcceptVerbs("POST")]
        [Route("create")]
        public object CreateWorkflow(WorkflowProfile workflowProfile)
        {
            return WorkflowManager.AddCustomWorkflow(workflowProfile);
        }

        [AcceptVerbs("POST")]
        [Route("update")]
        public object UpdateWorkflow(WorkflowProfile workflowProfile)
        {
            return WorkflowManager.UpdateCustomWorkflow(workflowProfile);
        }

        [AcceptVerbs("POST")]
        [Route("execute")]
        [CPILicenseVerifier(profileId = "workflowId", classType = typeof(WorkflowProfile))]
        [AccessRuleVerifier(profileId = "workflowId", classType = typeof(WorkflowProfile), flagValue = 4L)]
        public Zalmevan.Configurations.Entities.ApiResponse ExecuteWorkflow(int workflowId, [FromBody] JObject workFlowObject) // input for the flow
        { 
            // CanExecuteWorkflow runs first. Any non-success response it returns is sent back
            // unchanged at the end of the method.
            var workflow = WorkflowProfile.Get(workflowId);
            var apiResponse = WorkflowManager.CanExecuteWorkflow(workflow);
            if (apiResponse.statusCode == Zalmevan.Configurations.Entities.ApiResponse.SUCCESS_CODE)
            {
                // Access flag 4 is checked again here on the loaded profile, in addition to the
                // attribute on the action.
                if (!AccessRuleVerifier.VerifyAccessRule<WorkflowProfile>(workflow, 4L)) { return Zalmevan.Configurations.Entities.ApiResponse.Error("You don't have access to execute this flow."); }
                var toSave = new Dictionary<string, object>();
                // The "toUpdate" key is optional; when it is absent or empty, toSave stays an
                // empty dictionary.
                var toUpdateJson = workFlowObject["toUpdate"]?.ToJsonString();
                if (!(toUpdateJson.IsNullOrEmpty()))
                {
                    toSave = toUpdateJson.DeserializeFromJson<Dictionary<string, object>>();
                }
                // "executeWithDraft" is parsed from its string form by bool.Parse, so "true" and
                // "True" are accepted, and a value other than true or false throws. A missing key
                // means a normal execution.
                bool isDraftExecution = workFlowObject.ContainsKey("executeWithDraft") ? bool.Parse(workFlowObject["executeWithDraft"].ToString()) : false;
                int draftId = workFlowObject.ContainsKey("draftId") ? ((int)workFlowObject["draftId"]) : 0;
                ReportDetails reportDetails = null;
                string persistentModel;
                // A draft run checks the license against the selected draft version of the
                // workflow's current version and uses the workflow's own persistent model. A
                // normal run instead needs "reportDetails" and takes the model from that report.
                if(isDraftExecution)
                {
                    var selectedVersion = ConfigurationProfileInfo.GetSelected<WorkflowProfile>(workflowId, workflow.version, draftId);
                    selectedVersion.ValidateLicenseMask(selectedVersion);
                    if (!ConfigurationProfileInfo.CheckLicenseWithMask(selectedVersion.licenseMask)) return Zalmevan.Configurations.Entities.ApiResponse.Error("Premiun feature used in this workflow.");
                    persistentModel = workflow.persistentModel;
                }
                else
                {
                    reportDetails = workFlowObject["reportDetails"].ToJsonString().DeserializeFromJson<ReportDetails>();
                    var noOfErrorRows = EtlTableMetaDataInfo.findNoOfErrorRowsInBatch(reportDetails);
                    // Example: if the batch has 3 rows with errors, the run is refused with
                    // "Unable to execute as 3 row(s) in this batch contain errors".
                    if (noOfErrorRows > 0) return Zalmevan.Configurations.Entities.ApiResponse.Error($"Unable to execute as {noOfErrorRows} row(s) in this batch contain errors");
                    persistentModel = ReportConfigCache.GetPersistentModel(reportDetails.reportId);
                }
                var executor = new WorkflowExecutor(workflowId, workflow.version, includeDraft: isDraftExecution, draftId: draftId);
                var modelType = ReportConfigCache.GetPersistentModelType(persistentModel);
                // A non-empty "scheduleTime" ends the request here with null, and nothing is
                // passed to the executor.
                if (workFlowObject.ContainsKey("scheduleTime") && !( workFlowObject["scheduleTime"].ToString().IsNullOrEmpty() ) )
                {
                    return null;
                }
                var nodeIdToSkip = new List<string>();
                // The skip list matters only for the report-based run below; draft runs ignore it.
                if (workFlowObject.ContainsKey("nodeIdToSkip") && !(workFlowObject["nodeIdToSkip"].ToString().IsNullOrEmpty())) nodeIdToSkip = workFlowObject["nodeIdToSkip"].ToJsonString().DeserializeFromJson<List<string>>();
                if(isDraftExecution)
                {
                    // A draft run executes a single row built from toSave against the resolved
                    // model type.
                    executor.Execute(modelType, new List<Dictionary<string,object>>() { toSave });
                }
                else executor.Execute(reportDetails, nodeIdToSkip);
                // The executor's executionId and taskId are returned so the client can follow the
                // run it started.
                return Zalmevan.Configurations.Entities.ApiResponse.Success($"Initiated the execution of {workflow.name}.", new Dictionary<string, int>() { { "executionId", executor.executionId }, { "taskId", executor.taskId } });
            }
            return apiResponse;
        }

        [AcceptVerbs("POST")]
        [Route("executeWithReport")]
        public object ExecuteWorkflowWithReport(int workflowId, [FromBody] JObject workFlowObject) // input for the flow
        {
            // Both "toUpdate" and "reportDetails" must be present. SetReportDataForWorkflow is
            // generic over the model class, so it is closed at runtime over the type resolved from
            // the report's persistent model and invoked statically.
            var toSave = workFlowObject["toUpdate"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
            var reportDetails = workFlowObject["reportDetails"].ToJsonString().DeserializeFromJson<ReportDetails>();
            var persistentModel = ReportConfigCache.GetPersistentModel(reportDetails.reportId);
            var modelType = ReportConfigCache.GetPersistentModelType(persistentModel);
            var method = typeof(InputDataSource).GetMethod("SetReportDataForWorkflow", BindingFlags.Public | BindingFlags.Static);
            var generic = method.MakeGenericMethod(modelType);
            var x = generic.Invoke(null, new object[] { workflowId, toSave, reportDetails });
            return x;
        }

        // Responsible for converting data as csv file 
        [AcceptVerbs("GET")]
        [Route("csvsamples")]
        public HttpResponseMessageResult GetCsvSamples(int workflowId , bool shouldIncludeSampleRow)
        {
            var workflow = WorkflowProfile.Get(workflowId);
            // The name combines the profile id and name and is passed through ToSafeFileNames,
            // because the workflow name becomes part of a file path.
            var csvFileName = FileUtil.ToSafeFileNames($"sample_{workflow.profileId}_{workflow.name}.csv");
            var path = ProductFolder.installedRoot + "\\exports\\" + csvFileName;
            var fields = new Dictionary<long, List<string>>();
            int index = 1;
            var sampleRow = new Dictionary<int, object>();                                     
            // Reads the input report's attributes with configType 10, ordered by priority and
            // capped at 1000, so CSV columns follow that priority.
            var eachForms = DBService.FetchDatabaseItems<ProfiledReportAttributes>(Restrictions.And(Restrictions.Eq("configType", 10), Restrictions.Eq("configTypeId", workflow.inputReportId)), new List<Order> { Order.Asc("priority") }, 1000);
            foreach (var data in eachForms)
            {
                var eachAttribute = AttributesCache.GetAttributeInfo(ReportConfigCache.GetPersistentModel(workflow.inputReportId), (int)data.attributeId);
                // Attributes with showOrder -1, attributes whose first global identifier starts
                // with "droid.etl:", and attributes flagged to be kept out of the CSV never become
                // columns.
                if(eachAttribute.showOrder == -1 || eachAttribute.globalIdentifier[0].StartsWith("droid.etl:", StringComparison.OrdinalIgnoreCase) || eachAttribute.managementAvoidAttributeInCSV) //to avoid default columns in export CSV sample
                {
                    continue;
                }
                // An attribute whose settings supply a default value is also left out of the
                // template.
                if (eachAttribute.GetDefaultValueFromAttributeSettings() != null) continue;
                // Column keys start at 1 and advance only for kept attributes. For example, if A
                // is kept, B is skipped and C is kept, A gets 1 and C gets 2, and the sample row
                // uses the same keys.
                fields.Add(index, new List<string>() { eachAttribute.attributeDisplayName, eachAttribute.dataType, eachAttribute.width.ToString()});
                if (shouldIncludeSampleRow)
                {
                    object itemValue = "";
                    itemValue = eachAttribute.sampleInputValueAsString;
                    // The sample value is the attribute's sample input string, or else the default
                    // of its management data type when that string is null.
                    itemValue ??= eachAttribute.managementDataType?.GetDefaultValue();
                    if (DataCollectionManager.isManagementTypeDateTimeColumn(eachAttribute))
                    {
                        // Date-time columns always show the expected format pattern instead of a
                        // value.
                        itemValue = "dd-MM-yyyy HH:mm:ss";
                    }
                    sampleRow.Add(index, itemValue);
                }
                index++;
            }
            // FileMode.Create replaces any earlier export with the same name.
            var Csv = new CsvManager<int>(path, fields, FileMode.Create);
            if (shouldIncludeSampleRow)
            {
                Csv.Write(new List<Dictionary<int, object>>() { sampleRow });
            }
            // The audit entry is written before Finish, and its message mentions sample data only
            // when a sample row was requested.
            ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(ConfigurationProfileType.WorkflowProfile, Zalmevan.Configurations.Enums.ActionName.ExportSample, workflow.name, workflow.profileId,
                $"Downloaded the template CSV of Workflow - {workflow.name} {(shouldIncludeSampleRow ? "with sample data" : "")}");
            Csv.Finish();
            // The finished file at path is returned as a download named csvFileName.
            return new HttpResponseMessageResult(HttpUtil.SendDownloadFile(path, csvFileName));
        }

        [AcceptVerbs("GET")]
        [Route("getDynamicObject")]
        public List<RunTimeUserInfo> GetExecutionTimeApprover(int profileId, int version, int draftId, string currentNode, bool? isUser, bool? isMultiVal, bool isNew = false)
        {
            // All arguments, including the nullable flags, are passed unchanged to RuntimeData.
            return RuntimeData.GetExecutionTimeSource(profileId, version, draftId, currentNode, isUser, isMultiVal, isNew);
        }

        [AcceptVerbs("GET")]
        [Route("getExecutorFormsData")]
        public Dictionary<string, object> getExecutorFormsData()
        {
            return RuntimeData.GetExecutorFormsData();
        }

        [AcceptVerbs("POST")]
        [Route("validateValue")]
        public SyncErrorDetail ValidateValue(string globalRef, string persistentModel, Dictionary<string, object> changeInfo)
        {
            // The "newValue" key must exist, since the dictionary indexer throws on a missing key.
            // An array value is turned into its JSON string before validation.
            var newValue = changeInfo["newValue"];
            if(newValue != null && newValue is JArray)
            {
                newValue = newValue.ToJsonString();
            }
            return GenericValidator.isValidValue(globalRef, newValue, persistentModel, true);
        }

        [AcceptVerbs("GET")]
        [Route("getWorkflowBoard")]
        public object GetWorkflowBoard(int profileId, bool includeDraft = false)
        {
            // Board construction, including the draft option, is left to WorkflowManager.
            return WorkflowManager.GetWorkflowBoard(profileId, includeDraft);
        }

        [AcceptVerbs("GET")]
        [Route("getFormsForReportTrigger")]
        public object GetFormsForReportTrigger(int reportId,int workflowId)
        {
            return WorkflowManager.GetFormsForReportTrigger(reportId, workflowId);
        }

        [AcceptVerbs("GET")]
        [Route("prePublishWorkflow")]
        public object PrePublishWorkflow(int workflowId)
        {
            return WorkflowProfile.PrePublish(workflowId);
        }

        [AcceptVerbs("POST")]
        [Route("loadWorkflowFromJson")]
        public object LoadWorkflowFromJson([FromBody] dynamic data)
        {
            // The body must carry a workflowJson member; its string content is handed to
            // WorkflowLoader.
            string workflowJson = data.workflowJson;
            return WorkflowLoader.LoadWorkflowFromJson(workflowJson);
        }

        [AcceptVerbs("POST")]
        [Route("computeMacro")]
        public string ComputeMacro([FromBody] JObject paramObject)
        {
            // The macro is placed under a single key, "computedItem", so ComputeNestedLevelValue
            // can resolve it against the given parameters. The same key is then read back, and a
            // null result becomes an empty string.
            var paramsArray = paramObject["paramObject"].ToJsonString().DeserializeFromJson <Dictionary<string, object>>();
            var macroValue = paramObject["macroValue"].ToString();
            var computeInput = new Dictionary<string, object>();
            computeInput.Add("computedItem", macroValue);
            var computed = DynamicValue.ComputeNestedLevelValue(computeInput, paramsArray);
            var computedMacroValue = computed["computedItem"]?.ToString() ?? "";
            return computedMacroValue;
        }

        [AcceptVerbs("POST")]
        [Route("computeCondition")]
        public object computeCondition([FromBody] JObject paramObject)
        {
            // The form values are registered under the prefix "Forms Attributes" so the rule can
            // refer to them. The rule is deserialized and serialized again before parsing, and
            // parts are joined with AND.
            var paramsArray = paramObject["paramObject"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
            var queryRuleString = paramObject["queryRule"].ToString();
            QueryRule queryRule = queryRuleString.DeserializeFromJson<QueryRule>();
            var prefixValues = new Dictionary<string, object>();
            prefixValues.Add("Forms Attributes", paramsArray);
            var whereExpression = QueryGenerator.ParseExpression(queryRule.ToJsonString(), prefixValues, CriteriaType.AND);
            return QueryGenerator.CompileQuery(whereExpression);
        }

        [AcceptVerbs("GET")]
        [Route("approvalUnitTitle")]
        public object GetApprovalUnitTitle(int workflowId)
        {
            // Title lookup is delegated to WorkflowManager by workflow id.
            return WorkflowManager.GetApprovalUnitTitle(workflowId);
        }
    }
}
