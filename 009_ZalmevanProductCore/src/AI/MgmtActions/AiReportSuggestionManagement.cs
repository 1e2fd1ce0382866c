/*
 * Finds every report whose JSON managementActions map contains this function's id, saves that set
 * on the function's MgmtActionConfiguration row, and then asks a language model, through
 * GetResponse.AsList, which of those reports suit the action. The model's answer is stored as
 * suggested reports, and verification is reset. UpdateVerification(true) then takes the first
 * suggested report as the default. It writes that default into a spreadsheet chosen by the
 * function's ServiceId and marks the row verified. Both flows read the configuration row through
 * the same functionId filter, so SuggestedReports must run first for UpdateVerification to find
 * suggestions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.Streaming;

namespace Zalmevan.ProductCore.AI.MgmtActions
{
    public class AiReportSuggestionManagement : IManagementFunction<MgmtActionConfiguration>
    {
        /// <summary>
        /// Used both as the key looked up in each report's managementActions map and as the filter
        /// value for the MgmtActionConfiguration row.
        /// </summary>
        public int functionId;
        public MgmtActionConfiguration objectToUpdate { get; set; }
        public MgmtActionConfiguration targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }



        /// <summary>
        /// Returns null and reads nothing.
        /// </summary>
        public MgmtActionConfiguration Get()
        {
            return null;
        }

        /// <summary>
        /// Returns true and does no work.
        /// </summary>
        public bool Execute()
        {
            return true;
        }
        public AiReportSuggestionManagement(int functionId)
        {
            this.functionId = functionId;
        }
        /// <summary>
        /// The result is written to the database, not returned: detectedReports always, and
        /// suggestedReports only when the model gives usable ids.
        /// </summary>
        public void SuggestedReports()
        {
            Dictionary<int, string> detectedReports = new Dictionary<int, string>();

            using (var session = DBService.GetSession())
            {
                // Every ReportConfiguration row is loaded and filtered in memory, because the
                // match depends on JSON content.
                var report = session.CreateCriteria<ReportConfiguration>().List<ReportConfiguration>().ToList();
                foreach (var item in report)
                {
                    if (!string.IsNullOrEmpty(item.managementActions))
                    {
                        // Only the presence of the key matters; its value is ignored. For example,
                        // managementActions {"12":"x"} with functionId 12 adds that report.
                        Dictionary<int, string> managementActions = JsonConvert.DeserializeObject<Dictionary<int, string>>(item.managementActions);
                        if (managementActions.ContainsKey(functionId))
                        {
                            detectedReports.Add(item.reportId, item.reportName);
                        }
                    }
                }
            }
            MgmtActionConfiguration target;
            // nameof(functionId) evaluates to "functionId", which is the property name the
            // criteria query matches on.
            target = DBService.FetchDatabaseFirstItem<MgmtActionConfiguration>(Restrictions.Eq(nameof(functionId), functionId));
            // The detected set is saved before the model call, so it persists even when the call
            // fails.
            target.detectedReports = JsonConvert.SerializeObject(detectedReports);
            DBService.Update(target);

            // gptKey selects a template in prompts.adi; the prompt built below becomes the dynamic
            // value formatted into that template.
            var gptKey = "ReportSuggestionToActions";
            string prompt = $"\n<managementActionInfo>\nAction Name: {target.displayName}";
            prompt += $"\nAction Function Name: {target.functionName}";
            prompt += $"\nAction Description: {target.description}\n</managementActionInfo>";

            // The table columns are left-aligned by padding, so a longer value still prints in
            // full. For example, id 7 with width -3 becomes "7  ".
            prompt += "\n\n<reports>\nAvailable Reports : \n";
            prompt += "  | ID  | Name                | Description                                           |\n";
            prompt += "  |-----|---------------------|-------------------------------------------------------|\n";

            foreach (var kvp in detectedReports)
            {
                // Each detected report is fetched again to get its description; a null description
                // prints as an empty cell.
                ReportConfiguration? reportConfig = DBService.FetchDatabaseFirstItem<ReportConfiguration>(Restrictions.Eq(nameof(ReportConfiguration.reportId), kvp.Key));
                string description = reportConfig.reportDescription ?? "";
                prompt += $"  | {reportConfig.reportId,-3} | {reportConfig.reportName,-19} | {description,-55} |\n";
            }

            prompt += "\n</reports>";
            // The result is null, a parsed list, or a single "error!@#" entry when an exception
            // occurred.
            var response = GetResponse.AsList(gptKey, prompt);

            if (response != null && response.Any() && !response.Contains("error!@#"))
            {
                // Entries that are not integers are dropped, so ["4","abc","9"] becomes [4, 9].
                List<int> responseValues = response.Select(report => int.TryParse(report.ToString(), out var reportId) ? reportId : -1)
                                                .Where(id => id != -1)
                                                .ToList();
                Dictionary<int, string> reportsUpdate = new Dictionary<int, string>();
                if (responseValues != null && responseValues.Any())
                {
                    // An answer of just 0 means no report fits. suggestedReports is cleared and
                    // isVerified is left unchanged.
                    if (responseValues.Count == 1 && responseValues[0] == 0)
                    {
                        target.suggestedReports = null;
                    }
                    else
                    {
                        foreach (var report in responseValues)
                        {
                            // Ids that match no stored report are skipped, so only real reports
                            // reach suggestedReports.
                            var reportConfig = DBService.FetchDatabaseFirstItem<ReportConfiguration>(Restrictions.Eq(nameof(ReportConfiguration.reportId), report));
                            if (reportConfig != null)
                            {
                                reportsUpdate.Add(reportConfig.reportId, reportConfig.reportName);
                            }
                        }
                        target.suggestedReports = JsonConvert.SerializeObject(reportsUpdate);
                        // New suggestions must be confirmed again through UpdateVerification.
                        target.isVerified = false;
                    }
                    // When the answer is null, empty, an error, or has no integers, nothing is
                    // written and earlier suggestions stay.
                    DBService.Update(target);
                }
            }
        }
        /// <summary>
        /// Only true triggers any work; false leaves the row and the spreadsheet untouched.
        /// </summary>
        public void UpdateVerification(bool value)
        {
            if (value)
            {
                MgmtActionConfiguration target;
                target = DBService.FetchDatabaseFirstItem<MgmtActionConfiguration>(Restrictions.Eq(nameof(functionId), functionId));
                Dictionary<int, string>? suggestedReports = null;
                // Invalid JSON is logged and suggestedReports stays null.
                if (!string.IsNullOrEmpty(target.suggestedReports))
                {
                    try
                    {
                        suggestedReports = JsonConvert.DeserializeObject<Dictionary<int, string>>(target.suggestedReports);
                    }
                    catch (JsonException ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // The first entry of the deserialized suggestions becomes the default report.
                KeyValuePair<int, string> defaultReport = suggestedReports.First();

                ManagementFunctionInfo target1;
                target1 = ManagementFunctionInfo.Get(functionId);
                string filePath = "";
                // ServiceId selects the workbook under the logged-in user's DRCODE directory; any
                // other id leaves filePath empty.
                if (target1.ServiceId == 1)
                    filePath = $"{WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE")}\\resources\\config\\office365\\management\\managementFunctions.xls";
                if (target1.ServiceId == 101)
                    filePath = $"{WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE")}\\resources\\config\\activedirectory\\management\\managementFunctions.xls";

                // Maps the "ManagementFunctionInfo" sheet to one row update: in the row whose
                // functionId column matches, defaultReport is set to the chosen report id.
                var rowsToUpdate = new Dictionary<string, List<RowColumnData>>()
                {
                    {
                        "ManagementFunctionInfo",
                        new List<RowColumnData>
                        {
                            // Update `defaultReport` where `functionId` matches
                            new RowColumnData("functionId", functionId, "defaultReport", defaultReport.Key, true)
                        }
                    }
                };
                // Sheets that fail to update are only logged; verification is still saved
                // afterwards.
                var failedSheets = ExcelUtil.XlsUpdate(filePath, rowsToUpdate);
                if (failedSheets != null && failedSheets.Any())
                {
                    Log.Info($"The following sheets failed to update: {string.Join(", ", failedSheets)}");
                }
                target.isVerified = value;
                DBService.Update(target);
            }
        }
    }
}
