/*
 * Endpoints for bulk-loading workflow data as a draft ETL batch. ValidateCsv reads an uploaded CSV
 * and checks its header names against the workflow's persistent model attributes without storing
 * anything. UploadCsvData stores the rows under a freshly generated batchId, counts the rows saved
 * with that id and records an EtlTableMetaDataInfo in the Draft stage. UploadSingleRecordAsDraft
 * stores one record through EtlDataUploaderForWorkflow. UpdateBatchName later renames a batch. The
 * batchId links stored rows to their metadata, and the metadata's message field doubles as the
 * batch name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using System.IO;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.AutomatedDataCollection.Controllers
{
    [Route("api/EtlTest")]
    [ApiController]
    public class EtlTestController : ControllerBase
    {

        [HttpGet]
        [Route("UpdateBatchName")]
        public bool UpdateBatchName(long batchId, string newBatchName)
        {
            try
            {
                EtlTableMetaDataInfo etlTableMetaDataInfo = DBService.FetchDatabaseFirstItem<EtlTableMetaDataInfo>(Restrictions.Eq("batchId", batchId));
                etlTableMetaDataInfo.message = newBatchName;

                return DBService.Update(etlTableMetaDataInfo, true);
            }
            catch (Exception)
            {
                return false;
            }
        }
        [HttpPost]
        [Route("ValidateCsv")]
        public Dictionary<string, object> ValidateCsv(int workflowId)
        {
            Dictionary<string, object> toReturn = new Dictionary<string, object>();
            // Only a request with exactly one file is checked; otherwise the dictionary comes back
            // empty, with no isValidCsv key.
            if (HttpContext.Request.Form.Files.Count == 1)
            {
                IFormFile formFile = HttpContext.Request.Form.Files[0];
                // Empty special properties are enough here, since nothing is stored, only headers
                // and rows read.
                CsvFileSource etlDataSourceUploadedFromWorkflow = new CsvFileSource(formFile, new Dictionary<string, object>());
                long noOfRows = 0;

                // Rows are counted by enumerating GetData to the end.
                foreach (Dictionary<string, string> rowData in etlDataSourceUploadedFromWorkflow.GetData())
                {
                    noOfRows++;
                }
                toReturn["noOfRows"] = noOfRows;
                WorkflowProfile wfProfile = WorkflowProfile.Get(workflowId);

                int noOfMatchedColumnNames = 0;

                List<string> missedColumnsGlobalRef = new List<string>();

                // Expected columns are attributes with showOrder 1 whose first global identifier
                // does not start with "droid.etl:" and that have no default value in their
                // settings; globalIdentifier must have at least one element.
                foreach (Attributes attribute in AttributesCache.GetAttributesesByNameMap(wfProfile.persistentModel).Values)
                {
                    if ((attribute.showOrder != 1) || attribute.globalIdentifier[0].StartsWith("droid.etl:", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (attribute.GetDefaultValueFromAttributeSettings() != null)
                    {
                        continue;
                    }
                    // Header names are matched against the attribute display name, not the
                    // attribute name.
                    if (etlDataSourceUploadedFromWorkflow.propertyNames.Contains(attribute.attributeDisplayName))
                    {
                        // An expected-looking column whose attribute is flagged
                        // managementAvoidAttributeInCSV makes the file invalid. All such names go
                        // into one message, e.g. flagged A then B gives "Unknown column name(s)
                        // found A, B".
                        if (attribute.managementAvoidAttributeInCSV)
                        {
                            if (toReturn.ContainsKey("isValidCsv"))
                            {
                                toReturn["validationMessage"] = (string)toReturn["validationMessage"] + ", "+attribute.attributeDisplayName;
                            }
                            else
                            {
                                toReturn["isValidCsv"] = false;
                                toReturn["validationMessage"] = "Unknown column name(s) found "+attribute.attributeDisplayName;
                            }
                            
                        }
                        else
                        noOfMatchedColumnNames += 1;

                    }
                    else
                    {
                        // Missing expected columns are only reported, as lowercased global
                        // identifiers; by themselves they do not make the file invalid.
                        missedColumnsGlobalRef.Add(attribute.globalIdentifier[0].ToLower());
                    }
                }
                toReturn["missedColumnsGlobalRef"] = missedColumnsGlobalRef;
                toReturn["noOfMatchedColumn"] = noOfMatchedColumnNames;
                // A flagged-column failure is returned at once and takes precedence over the
                // checks below.
                if (toReturn.ContainsKey("isValidCsv") && !(bool)toReturn["isValidCsv"])
                {
                    return toReturn;
                }
                // The checks run in a fixed order (no match, duplicate headers, no rows, malformed
                // rows), so only the first failure's message is reported.
                if (noOfMatchedColumnNames < 1)
                {
                    toReturn["isValidCsv"] = false;
                    toReturn["validationMessage"] = "None of the column in CSV file match with required";
                }
                else if (etlDataSourceUploadedFromWorkflow.hasDuplicateHeaderColumns)
                {
                    toReturn["isValidCsv"] = false;
                    toReturn["validationMessage"] = "Duplicate column names present";
                }
                else if (noOfRows < 1)
                {
                    toReturn["isValidCsv"] = false;
                    toReturn["validationMessage"] = "No rows present";
                }
                else if (etlDataSourceUploadedFromWorkflow.unableToProcessRowNos.Count > 0)
                {
                    toReturn["isValidCsv"] = false;
                    toReturn["validationMessage"] = "The uploaded CSV file contains missing or extra values that don't match the expected format.";
                    Dictionary<string, string> detailedValidationMessage = new Dictionary<string, string>();
                    // Row numbers are grouped under lessColsPresentInRow and moreColsPresentInRow
                    // and joined with commas, e.g. rows 3 and 7 become "3,7".
                    if (etlDataSourceUploadedFromWorkflow.unableToProcessRowNos.ContainsKey("lessColsPresentInRow") && etlDataSourceUploadedFromWorkflow.unableToProcessRowNos["lessColsPresentInRow"].LongCount() > 0)
                    {
                        detailedValidationMessage["Rows with missing value(s):"] = string.Join(',', etlDataSourceUploadedFromWorkflow.unableToProcessRowNos["lessColsPresentInRow"]);
                    }
                    if (etlDataSourceUploadedFromWorkflow.unableToProcessRowNos.ContainsKey("moreColsPresentInRow") && etlDataSourceUploadedFromWorkflow.unableToProcessRowNos["moreColsPresentInRow"].LongCount() > 0)
                    {
                        detailedValidationMessage["Rows with extra value(s):"] = string.Join(',', etlDataSourceUploadedFromWorkflow.unableToProcessRowNos["moreColsPresentInRow"]);
                    }
                    toReturn["detailedValidationMessage"] = detailedValidationMessage;
                }
                else
                {
                    // isValidCsv is set to true only on this branch, after every check has passed.
                    toReturn["isValidCsv"] = true;
                }


            }
            return toReturn;
        }
        [HttpPost]
        [Route("UploadCsvData")]
        public Dictionary<string, object> UploadCsvData(int workflowId, string filePath, string message)
        {
            WorkflowProfile wfProfile = WorkflowProfile.Get(workflowId);

            // The specialPropertiesJson form field is keyed by global id and converted to property
            // names before being handed to CsvFileSource with the file. This and the next steps
            // run outside the try, so a failure here propagates instead of returning
            // unExpectedException.
            Dictionary<string, object> specialProperties = StringExtensions.DeserializeFromJson<Dictionary<string, object>>((string)HttpContext.Request.Form["specialPropertiesJson"], true, false);
            Dictionary<string, object> specialPropertiesWithValues = WorkflowManager.ConvertGlobalIdValue_To_PropNameValue(specialProperties, wfProfile.persistentModel);
            // A new batchId is drawn for every call and added as a string; the count below finds
            // the stored rows by this value.
            long batchId = SequenceIdGenerator.GetNext<WorkflowTableConfigs>();
            specialPropertiesWithValues.Add("batchId", batchId.ToString());

            Dictionary<string, object> toReturn = new Dictionary<string, object>();

            try
            {

                // Files[0] is read without checking the file count; any exception from here on is
                // logged and ends in the generic unExpectedException entry.
                string fileName = Path.GetFileNameWithoutExtension(HttpContext.Request.Form.Files[0].FileName);

                // Maps CSV header names to model property names; batchId and tenantId map to
                // themselves. A repeated display name makes Add throw, which lands in the catch.
                Dictionary<string, string> csvHeadersToPMmapping = new Dictionary<string, string>();

                csvHeadersToPMmapping.Add("batchId", "batchId");
                csvHeadersToPMmapping.Add("tenantId", "tenantId");

                foreach (Attributes attribute in AttributesCache.GetAttributesesByNameMap(wfProfile.persistentModel).Values)
                {
                    // This uses the same filter as ValidateCsv, but flagged attributes are left
                    // out of the mapping instead of rejected. Attributes with a default value are
                    // mapped and also given that value as a special property.
                    if ((attribute.showOrder != 1 || attribute.globalIdentifier[0].StartsWith("droid.etl:", StringComparison.OrdinalIgnoreCase)) || attribute.managementAvoidAttributeInCSV)
                    {
                        continue;
                    }
                    csvHeadersToPMmapping.Add(attribute.attributeDisplayName, attribute.attributeName);

                    var tmpDefaultValue = attribute.GetDefaultValueFromAttributeSettings();
                    if (tmpDefaultValue != null)
                    {
                        // Add throws if the special properties already hold this attribute name.
                        specialPropertiesWithValues.Add(attribute.attributeName, tmpDefaultValue);
                    }
                }

                CsvFileSource etlDataSourceUploadedFromWorkflow = new CsvFileSource(HttpContext.Request.Form.Files[0], specialPropertiesWithValues);
                // The header mapping is supplied through init before SyncData writes the rows into
                // the persistent model.
                etlDataSourceUploadedFromWorkflow.init(csvHeadersToPMmapping);
                etlDataSourceUploadedFromWorkflow.SyncData(wfProfile.persistentModel);

                Type persistentModelType = ReportConfigCache.GetPersistentModelType(wfProfile.persistentModel);
                // The model type is only known at run time, so ReportRule.CreateMethodInfo is made
                // generic on it and invoked statically with (property, operator, value) to build a
                // batchId == batchId rule.
                MethodInfo generateReportRuleMethodGeneric = ReportRule.CreateMethodInfo.MakeGenericMethod(persistentModelType);
                object[] parameters = { "batchId", ComparisonOperator.EqualTo, batchId };
                ReportRule queryReportRuleMap = (ReportRule)generateReportRuleMethodGeneric.Invoke(null, parameters);
                long totalItems = DBService.GetCount(persistentModelType, new List<ReportRule>() { queryReportRuleMap });

                // fileName comes from the filePath argument, while message, the batch name, is the
                // uploaded file's name without extension, e.g. "orders.csv" becomes "orders".
                EtlTableMetaDataInfo etlTableMetaDataInfo = new EtlTableMetaDataInfo()
                {
                    persistentModel = wfProfile.persistentModel,
                    fileName = filePath,
                    workFlowId = workflowId,
                    batchId = batchId,
                    uploadedBy = DelegationContext.GetCurrentContext().userId,
                    uploadedTime = DateTime.UtcNow,
                    currentStage = (int)EtlDataStages.Draft,
                    message = fileName,
                    totalItems = totalItems,
                    propertiesGivenInFile = etlDataSourceUploadedFromWorkflow.propertyNames,
                    isFromBulkFlow = true

                };
                etlTableMetaDataInfo.refresh();
                DBService.Insert(etlTableMetaDataInfo, false);
                toReturn.Add("reportId", wfProfile.inputReportId);
                toReturn.Add("batchId", etlTableMetaDataInfo.batchId);
                toReturn.Add("batchName", etlTableMetaDataInfo.message);
            }
            catch (Exception e)
            {
                // Only a generic message reaches the client; the batchId drawn above stays
                // consumed.
                Log.Error("error in etl controller");
                Log.Exception(e);
                toReturn.Add("unExpectedException", "Unable to upload the CSV data");
            }
            return toReturn;

        }
        [HttpPost]
        [Route("UploadSingleRecordAsDraft")]
        public long UploadSingleRecordAsDraft(int workflowId , Dictionary<string , object > normalPropertiesParam)
        {
            try
            {
                EtlDataUploaderForWorkflow etlDataUploaderForWorkflow = new EtlDataUploaderForWorkflow(workflowId);
                etlDataUploaderForWorkflow.insertRecord(normalPropertiesParam);
                etlDataUploaderForWorkflow.finish(false);
                return etlDataUploaderForWorkflow.batchId;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return 0;
            }
        }
        
    }
}
