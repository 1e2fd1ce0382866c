/*
 * Produces AI suggestions for one report (management actions, a description and sample queries),
 * stores them on the report's ReportConfiguration, and copies them into a spreadsheet. An instance
 * is keyed by a report id and a persistent model name, and getReportInfo re-reads the matching
 * configuration on every call, so each method sees the latest saved state. SuggestedActions and
 * reportDescription build text prompts, send them through GetResponse, save the answers and clear
 * isActionVerified; NaturalLanguageQuery hands the configuration to AIConfigComposer. The Xls*
 * methods and UpdateVerification write stored suggestions into the file found by
 * getReportFileLocation and then set isActionVerified from whether any sheet failed.
 * GetReportDynamicValue builds the plain-text report summary that reportDescription sends.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;
using NPOI.HSSF.UserModel;
using System.Linq;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.Common;
using System;
using System.ComponentModel;

namespace Zalmevan.ProductCore.AI.MgmtActions
{
    /// <summary>
    /// Its IManagementFunction members only return fixed values; the work happens in the public
    /// methods, each of which reloads the configuration selected by reportId and persistentModel.
    /// </summary>
    public class AiActionSuggestionManagement : IManagementFunction<ReportConfiguration>
    {
        /// <summary>
        /// Together with persistentModel this selects the configuration row. SuggestedActions also
        /// uses reportId alone for cache and management-class lookups, and a value of 0 skips those
        /// lookups.
        /// </summary>
        public int reportId;
        public string persistentModel;
        public ReportConfiguration objectToUpdate { get; set; }
        public ReportConfiguration targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object>
                propertiesToBeUpdated { get; set; }
        public ReportConfiguration Get()
        {
            return null;
        }
        public bool Execute()
        {
            return true;
        }
        /// <summary>
        /// Only stores the two keys; no database access happens until a method runs.
        /// </summary>
        public AiActionSuggestionManagement(int reportId, string persistentModel)
        {
            this.reportId = reportId;
            this.persistentModel = persistentModel;
        }
        /// <summary>
        /// Returns the first ReportConfiguration whose reportId and persistentModel both match.
        /// UpdateReportName checks the result for null, while the other callers dereference it
        /// directly, so in them a missing row becomes an exception.
        /// </summary>
        public ReportConfiguration getReportInfo()
        {
            ReportConfiguration ReportInfo = DBService.FetchDatabaseFirstItem<ReportConfiguration>(Restrictions.And(
                Restrictions.Eq("reportId", reportId),
                Restrictions.Eq("persistentModel", persistentModel)
            ));
            return ReportInfo;
        }
        /// <summary>
        /// Returns one ManagementFunctionInfo per key of the stored aiSuggestedActions JSON map, in
        /// the map's enumeration order; the name values in the map are not read. For a stored
        /// {"12":"A","40":"B"} it returns the infos for ids 12 and 40, and a null or empty column
        /// gives an empty list.
        /// </summary>
        public List<ManagementFunctionInfo> GetActionsList()
        {
            List<ManagementFunctionInfo> actionsList = new List<ManagementFunctionInfo>();
            ReportConfiguration reportInfo = getReportInfo();

            // deserialize the suggested actions from the reportInfo
            Dictionary<int, string> AiSuggestedActions = null;
            // Skips deserialization for a null or empty column. The later null check also covers a
            // column holding the JSON literal null, which deserializes to null.
            if (!string.IsNullOrEmpty(reportInfo.aiSuggestedActions))
            {
                AiSuggestedActions = JsonConvert.DeserializeObject<Dictionary<int, string>>(reportInfo.aiSuggestedActions);
            }

            if (AiSuggestedActions != null)
            {
                foreach (KeyValuePair<int, string> action in AiSuggestedActions)
                {
                    actionsList.Add(ManagementFunctionInfo.Get(action.Key));
                }
            }


            return actionsList;
        }
        /// <summary>
        /// Maps a model's table category to a spreadsheet path. A lower-cased category containing
        /// "activedirectory" selects the activedirectory folder and reportConfig.xls; any other
        /// category selects office365 and "&lt;category&gt;ReportConfig.xls". For category
        /// "SharePoint" the result is the DRCODE environment value of the logged-in user followed
        /// by \resources\config\office365\spoReportConfig.xls. The table is dereferenced directly,
        /// so an unknown model throws.
        /// </summary>
        public static string getReportFileLocation(string persistentModel)
        {
            TableConfiguration table = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("fullname", persistentModel));
            // Lower-casing happens before both the folder test and the renames, so "Skype" and
            // "skype" both become lync.
            string reportType = table.category.ToLower();
            string directory = reportType.Contains("activedirectory") ? "activedirectory" : "office365";
            string fileName = "";
            if (directory == "activedirectory") fileName = "reportConfig.xls";
            else
            {
                // if reportType is "sharepoint", change it to "spo"
                if (reportType == "sharepoint")
                {
                    reportType = "spo";
                }
                // if reportType is "skype", change it to "lync" 
                else if (reportType == "skype")
                {
                    reportType = "lync";
                }
                // Only the non-Active Directory branch uses the category in the file name; the
                // Active Directory file name is fixed.
                fileName = reportType + "ReportConfig.xls";
            }
            string relativePath = "\\resources\\config\\" + directory + "\\" + fileName ;
            string absolutePath = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + relativePath;
            return absolutePath;
        }
        /// <summary>
        /// Writes the names of the stored suggested actions as one comma-joined quickActionsName
        /// cell in the row whose reportId matches. Nothing happens unless isActionVerified is true.
        /// After the write, isActionVerified on the configuration is set to whether every sheet
        /// updated, and the configuration is saved.
        /// </summary>
        public void XlsUpdateActions(bool isActionVerified, bool overWriteDescription = false)
        {
            if (isActionVerified)
            {
                ReportConfiguration reportInfo = getReportInfo();
                string reportLocation = getReportFileLocation(persistentModel);
                // Picks the sheet key: the category itself when it contains "ActiveDirectory"
                // (ordinal, case-sensitive), otherwise "reportConfig". A null category also falls
                // back to "reportConfig".
                string reportKey = (reportInfo.category != null && reportInfo.category.Contains("ActiveDirectory")) ? reportInfo.category : "reportConfig";
                Dictionary<string, List<RowColumnData>> reportProps = new Dictionary<string, List<RowColumnData>>();
                // The key always gets a list, even an empty one, so XlsUpdate is still called and
                // the verification flag is still recomputed when there is nothing to write.
                reportProps[reportKey] = new List<RowColumnData>();

                if (!string.IsNullOrEmpty(reportInfo.aiSuggestedActions))
                {
                    Dictionary<int, string> AiSuggestedActions = JsonConvert.DeserializeObject<Dictionary<int, string>>(reportInfo.aiSuggestedActions);
                    List<string> actionNames = new List<string>();

                    foreach (KeyValuePair<int, string> action in AiSuggestedActions)
                    {
                        // The cell holds functionName from ManagementFunctionInfo, not the display
                        // name stored as the map value. Keys 12 and 40 give "<name of 12>,<name of
                        // 40>".
                        ManagementFunctionInfo managementFunction = ManagementFunctionInfo.Get(action.Key);
                        actionNames.Add(managementFunction.functionName);
                    }
                    string actionNamesString = string.Join(",", actionNames);
                    // Matches the row by the reportId column and sets quickActionsName; the final
                    // flag is fixed to true here, while the description write passes
                    // overWriteDescription in that position.
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "quickActionsName", actionNamesString, true);
                    reportProps[reportKey].Add(data);
                }

                // A null or empty list of failed sheets counts as success.
                List<string> failedSheets = ExcelUtil.XlsUpdate(reportLocation, reportProps, null);
                if (failedSheets != null && failedSheets.Any())
                {
                    Log.Info("The following sheets failed to update: " + string.Join(", ", failedSheets));
                    // On failure the sheet names are logged and the configuration is marked
                    // unverified even though the caller passed true.
                    reportInfo.isActionVerified = false;
                }
                else
                {
                    reportInfo.isActionVerified = true;
                }
                // Saved in both branches, so the stored flag always reflects the latest write
                // attempt.
                DBService.Update(reportInfo);
            }
        }
        /// <summary>
        /// Follows the same flow as XlsUpdateActions but writes reportDescriptionFromAi into the
        /// reportDescription column. It passes overWriteDescription as the final RowColumnData
        /// flag, whereas the action and query writes fix that flag to true.
        /// </summary>
        public void XlsUpdateDescription(bool isActionVerified, bool overWriteDescription = false)
        {
            if (isActionVerified)
            {
                ReportConfiguration reportInfo = getReportInfo();
                string reportLocation = getReportFileLocation(persistentModel);
                string reportKey = (reportInfo.category != null && reportInfo.category.Contains("ActiveDirectory")) ? reportInfo.category : "reportConfig";
                Dictionary<string, List<RowColumnData>> reportProps = new Dictionary<string, List<RowColumnData>>();
                reportProps[reportKey] = new List<RowColumnData>();

                if (!string.IsNullOrEmpty(reportInfo.reportDescriptionFromAi))
                {
                    // Added only when the AI description is non-empty; otherwise XlsUpdate runs
                    // with an empty list and still decides the verification flag.
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "reportDescription", reportInfo.reportDescriptionFromAi, overWriteDescription);
                    reportProps[reportKey].Add(data);
                }
                List<string> failedSheets = ExcelUtil.XlsUpdate(reportLocation, reportProps, null);
                if (failedSheets != null && failedSheets.Any())
                {
                    Log.Info("The following sheets failed to update: " + string.Join(", ", failedSheets));
                    reportInfo.isActionVerified = false;
                }
                else
                {
                    reportInfo.isActionVerified = true;
                }
                DBService.Update(reportInfo);
            }
        }
        /// <summary>
        /// Follows the same flow, copying the aiSuggestedQueries text unchanged into the
        /// sampleQueries column with the flag fixed to true.
        /// </summary>
        public void XlsUpdateQueries(bool isActionVerified, bool overWriteDescription = false)
        {
            if (isActionVerified)
            {
                ReportConfiguration reportInfo = getReportInfo();
                string reportLocation = getReportFileLocation(persistentModel);
                string reportKey = (reportInfo.category != null && reportInfo.category.Contains("ActiveDirectory")) ? reportInfo.category : "reportConfig";
                Dictionary<string, List<RowColumnData>> reportProps = new Dictionary<string, List<RowColumnData>>();
                reportProps[reportKey] = new List<RowColumnData>();

                if (!string.IsNullOrEmpty(reportInfo.aiSuggestedQueries))
                {
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "sampleQueries", reportInfo.aiSuggestedQueries, true);
                    reportProps[reportKey].Add(data);
                }
                List<string> failedSheets = ExcelUtil.XlsUpdate(reportLocation, reportProps, null);
                if (failedSheets != null && failedSheets.Any())
                {
                    Log.Info("The following sheets failed to update: " + string.Join(", ", failedSheets));
                    reportInfo.isActionVerified = false;
                }
                else
                {
                    reportInfo.isActionVerified = true;
                }
                DBService.Update(reportInfo);
            }
        }
        /// <summary>
        /// Combines the action, description and query writes into one XlsUpdate call. Each
        /// RowColumnData is added only when its source field is non-empty, so with an empty
        /// description but stored actions and queries, two cells of the same row are written. One
        /// call means one verification outcome covers all three.
        /// </summary>
        public void UpdateVerification(bool isActionVerified, bool overWriteDescription = false)
        {
            if (isActionVerified)
            {
                ReportConfiguration reportInfo = getReportInfo();
                string reportLocation = getReportFileLocation(persistentModel);
                string reportKey = (reportInfo.category != null && reportInfo.category.Contains("ActiveDirectory")) ? reportInfo.category : "reportConfig";
                Dictionary<string, List<RowColumnData>> reportProps = new Dictionary<string, List<RowColumnData>>();
                reportProps[reportKey] = new List<RowColumnData>();

                // The same name lookup as XlsUpdateActions: map keys become functionName values
                // joined by commas.
                if(!string.IsNullOrEmpty(reportInfo.aiSuggestedActions))
                {
                    Dictionary<int, string> AiSuggestedActions = JsonConvert.DeserializeObject<Dictionary<int, string>>(reportInfo.aiSuggestedActions);
                    List<string> actionNames = new List<string>();
                    
                    foreach (KeyValuePair<int, string> action in AiSuggestedActions)
                    {
                        ManagementFunctionInfo managementFunction = ManagementFunctionInfo.Get(action.Key);
                        actionNames.Add(managementFunction.functionName);
                    }
                    string actionNamesString = string.Join(",", actionNames);
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "quickActionsName", actionNamesString, true);
                    reportProps[reportKey].Add(data);
                }

                if(!string.IsNullOrEmpty(reportInfo.reportDescriptionFromAi))
                {
                    // The description is the only cell whose overwrite flag comes from the caller.
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "reportDescription", reportInfo.reportDescriptionFromAi, overWriteDescription);
                    reportProps[reportKey].Add(data);
                }

                if(!string.IsNullOrEmpty(reportInfo.aiSuggestedQueries))
                {
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "sampleQueries", reportInfo.aiSuggestedQueries, true);
                    reportProps[reportKey].Add(data);
                }
                // Any failed sheet marks the whole set unverified, even if some cells were
                // written.
                List<string> failedSheets = ExcelUtil.XlsUpdate(reportLocation, reportProps, null);
                if (failedSheets != null && failedSheets.Any())
                {
                    Log.Info("The following sheets failed to update: " + string.Join(", ", failedSheets));
                    reportInfo.isActionVerified = false;
                }
                else
                {
                    reportInfo.isActionVerified = true;
                }
                DBService.Update(reportInfo);

            }
        }

        /// <summary>
        /// Replaces the stored suggestions with the given ids mapped to their display names and
        /// clears isActionVerified, so the new set has to be written out again. An empty list
        /// stores "{}". A duplicate id makes Dictionary.Add throw before anything is saved.
        /// </summary>
        public void UpdateActions(List<int> actionIds)
        {
            ReportConfiguration reportInfo = getReportInfo();

            // get the action names based on the action ids
            Dictionary<int, string> AiSuggestedActions = new Dictionary<int, string>();
            foreach (int actionId in actionIds)
            {
                // Stores displayName as the map value, matching SuggestedActions; the spreadsheet
                // writers ignore this value and look up functionName by key.
                AiSuggestedActions.Add(actionId, ManagementFunctionInfo.Get(actionId).displayName);
            }

            // serialize to string using Json
            reportInfo.aiSuggestedActions = JsonConvert.SerializeObject(AiSuggestedActions);
            reportInfo.isActionVerified = false;
            DBService.Update(reportInfo);
        }

        /// <summary>
        /// Runs action suggestion, then description, then sample queries, and each step reloads the
        /// configuration, so later steps see the earlier saves. SuggestedActions only catches
        /// errors raised inside its try block, so an exception from its setup or from
        /// reportDescription stops the remaining steps.
        /// </summary>
        public void CombinedAction()
        {
            SuggestedActions();
            reportDescription();
            NaturalLanguageQuery();
        }

        /// <summary>
        /// Asks the AI service, under the code name ActionSuggestionToReports, to choose management
        /// action ids relevant to the report. The prompt combines a reportInfo block (name,
        /// description, attribute display names) with a managementActions block listing every
        /// available non-Get action as text tables. If the answer carries the error marker, the
        /// catalog is sent again in chunks, and the ids collected from the chunks are sent once
        /// more for a final pick. The chosen ids are saved as an id-to-display-name map, with
        /// isActionVerified cleared.
        /// </summary>
        public void SuggestedActions()
        {
            ReportConfiguration reportInfo = getReportInfo();
            ReportConfig Config = ReportConfigCache.Get(reportInfo.reportId, 0L);
            // Reports with hideEditOption set are skipped and nothing is stored.
            if (Config.hideEditOption) return;
            string ReportName = reportInfo.reportName;
            string reportDescription = reportInfo.reportDescription;
            string propertyList = reportInfo.propertyList;
            // propertyList is read here as a JSON array of integer attribute ids; a null column
            // makes this deserialization fail outside the try block.
            List<int> propertyListInt = JsonConvert.DeserializeObject<List<int>>(propertyList);
            List<string> properties = new List<string>();

            List<int> AiSuggestedActions = new List<int>();
            // Each attribute is resolved on its own, so a lookup failure only logs and drops that
            // attribute. Display names that repeat are listed once.
            foreach (int property in propertyListInt)
            {
                try
                {
                    string displayName = AttributesCache.GetAttributeDisplayName(property, reportInfo.reportId);
                    if (!properties.Contains(displayName)) properties.Add(displayName);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Log.Info($"Failed to get display name for item: {property} and reportId: {reportInfo.reportId}");
                }

            }
            string propertyListString = JsonConvert.SerializeObject(properties);
            string CodeName = "ActionSuggestionToReports";
            // Values are quoted inside reportInfo tags, and the attributes appear as a JSON array
            // string, for example "[\"Name\",\"Email\"]".
            string reportInfoString = $"<reportInfo>Report Name: \"{ReportName}\"";
            reportInfoString += $"\nDescription: \"{reportDescription}\"";
            reportInfoString += $"\nAttributes: \"{propertyListString}\"</reportInfo>\n";

            try
            {
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                HashSet<string> reportClasses = null;
                string className = null;

                // With reportId 0, reportClasses and className both stay null when passed to
                // getManagementActions.
                if (reportId != 0)
                {
                    reportClasses = ActionManager.GetManagementClasses(reportId);

                    // className comes from the first quick action of the cached report config when
                    // there is one. Otherwise it comes from the management-class link cached for
                    // the model, and it stays null if no link exists.
                    int functionId = ReportConfigCache.Get(reportId, 0L).quickActions?.FirstOrDefault() ?? 0;
                    if (functionId != 0)
                    {
                        className = ManagementFunctionInfo.Get(functionId).className;
                    }
                    else
                    {
                        // This local hides the persistentModel field and takes its value from the
                        // cache entry for reportId, not from the constructor argument.
                        string persistentModel = ReportConfigCache.Get(reportId, 0L).persistentModel;
                        var mclp = ManagementClassAndPersistentLinkCache.Get(persistentModel);

                        if (mclp != null) className = mclp.managementClassname;

                    }
                }


                Board reportBoard = ActionManager.getManagementActions(className, reportClasses, productId);
                // An empty board throws, and the outer catch only logs, so nothing is stored.
                if (reportBoard.tabs == null || !reportBoard.tabs.Any())
                    throw new InvalidOperationException($"There is no management actions for the report ID : {reportId}");
                // When any tab has boardId 1, only those tabs are kept; otherwise every tab
                // remains.
                if (reportBoard.tabs.Any(t => t.boardId == 1))
                {
                    reportBoard.tabs = reportBoard.tabs.Where(t => t.boardId == 1).ToList();
                }

                // Filter out Get Action from each tab manually
                foreach (var tab in reportBoard.tabs)
                {
                    // Keeps only categories with at least one non-Get item, then trims their
                    // submenus to non-Get items, so no empty category and no Get action reaches
                    // the prompt. The category objects on the board are changed in place.
                    tab.categoryList = tab.categoryList
                        .Where(category => category.subMenu.Any(item =>
                            ManagementFunctionInfo.Get(item.id).functionType != FunctionTypes.Get))
                        .Select(category =>
                        {
                            category.subMenu = category.subMenu
                                .Where(item => ManagementFunctionInfo.Get(item.id).functionType != FunctionTypes.Get)
                                .ToList();
                            return category;
                        })
                        .ToList();
                }

                string managementActionsString = "";

                // Each tab title is underlined with name length plus 7 '=' signs, the length of
                // "Title: ", so "Title: Users" gets 12. Category lines use length plus 10, the
                // length of "Category: ".
                foreach (var tab in reportBoard.tabs)
                {
                    string tabName = tab.name;
                    managementActionsString += "\nTitle: " + tabName + "\n";
                    managementActionsString += new string('=', tabName.Length + 7) + "\n";

                    foreach (var category in tab.categoryList)
                    {
                        string categoryName = category.name;
                        managementActionsString += "\n  Category: " + categoryName + "\n";
                        managementActionsString += "  " + new string('-', categoryName.Length + 10) + "\n";

                        // Table header with separator
                        managementActionsString += "  | ID  | Name                | Description                                           |\n";
                        managementActionsString += "  |-----|---------------------|-------------------------------------------------------|\n";

                        foreach (var item in category.subMenu)
                        {
                            string actionName = item.name;
                            int actionId = item.id;
                            ManagementFunctionInfo actionInfo = ManagementFunctionInfo.Get(actionId);
                            // Rows pad the id to 3, the name to 19 and the description to 55
                            // characters, left-aligned. Longer values are not cut off and push the
                            // later columns out.
                            string actionDescription = actionInfo.description ?? "";

                            // Column formatting for consistent alignment
                            managementActionsString +=
                                $"  | {actionId,-3} | {actionName,-19} | {actionDescription,-55} |\n";
                        }

                        managementActionsString += "\n";
                    }
                }


                string managementActionsStringNew = "<managementActions>" + managementActionsString + "</managementActions>";

                // The first request sends the whole catalog with the third argument true; the
                // chunk and final requests pass false.
                List<string> AiSuggestedActionsList = GetResponse.AsList(CodeName, reportInfoString + managementActionsStringNew, true);
                // convert to List<int> 
                if (AiSuggestedActionsList != null && AiSuggestedActionsList.Any())
                {
                    // If any returned item equals the error marker, the chunked fallback runs
                    // instead of parsing the answer as ids.
                    if (!AiSuggestedActionsList.Contains("error!@#"))
                    {
                        // Items that are not integers are dropped. int.TryParse accepts
                        // surrounding whitespace, so ["12", " 40", "x"] becomes [12, 40].
                        AiSuggestedActions = AiSuggestedActionsList.Select(action =>
                        {
                            if (!int.TryParse(action.ToString(), out int id)) return (int?)null;
                            return id;
                        }).Where(id => id.HasValue).Select(id => id.Value).ToList();
                    }
                    else
                    {
                        // In the fallback the catalog is rebuilt as several smaller texts, each is
                        // asked about separately, and the pooled ids go into one last request.
                        List<string> managementActionsStringNewList = new List<string>();
                        string tempManagementActionsStringNew = "";
                        // count is the number of rows in the current chunk across tabs and
                        // categories. It is checked before each row is added, so a chunk closes
                        // after its 101st row and the next row starts a new one.
                        int count = 0;
                        // Split the management actions into chunks of about 100 items
                        foreach (var tab in reportBoard.tabs)
                        {
                            string tabName = tab.name;
                            tempManagementActionsStringNew += "\nTitle: " + tabName + "\n";
                            tempManagementActionsStringNew += new string('=', tabName.Length + 7) + "\n";


                            foreach (var category in tab.categoryList)
                            {
                                string categoryName = category.name;
                                // The category header is skipped when the chunk is already full,
                                // because the first row of the category will close the chunk and
                                // open a new one with its own tab and category headers.
                                if (count <= 100)
                                {
                                    tempManagementActionsStringNew += "\n  Category: " + categoryName + "\n";
                                    tempManagementActionsStringNew += "  " + new string('-', categoryName.Length + 10) + "\n";

                                    // Table header with separator
                                    tempManagementActionsStringNew += "  | ID  | Name                | Description                                           |\n";
                                    tempManagementActionsStringNew += "  |-----|---------------------|-------------------------------------------------------|\n";
                                }
                                foreach (var item in category.subMenu)
                                {
                                    // A new chunk repeats the current tab title and category
                                    // header, so each chunk reads as a complete table.
                                    if (count > 100)
                                    {
                                        managementActionsStringNewList.Add(tempManagementActionsStringNew);
                                        tempManagementActionsStringNew = "\nTitle: " + tabName + "\n";
                                        tempManagementActionsStringNew += new string('=', tabName.Length + 7) + "\n";
                                        tempManagementActionsStringNew += "\n  Category: " + categoryName + "\n";
                                        tempManagementActionsStringNew += "  " + new string('-', categoryName.Length + 10) + "\n";
                                        tempManagementActionsStringNew += "  | ID  | Name                | Description                                           |\n";
                                        tempManagementActionsStringNew += "  |-----|---------------------|-------------------------------------------------------|\n";
                                        count = 0;
                                    }
                                    string actionName = item.name;
                                    int actionId = item.id;
                                    ManagementFunctionInfo actionInfo = ManagementFunctionInfo.Get(actionId);
                                    string actionDescription = actionInfo.description ?? "";

                                    // Column formatting for consistent alignment
                                    tempManagementActionsStringNew +=
                                        $"  | {actionId,-3} | {actionName,-19} | {actionDescription,-55} |\n";
                                    count += 1;
                                }

                                tempManagementActionsStringNew += "\n";
                            }
                        }
                        // Adds the final partial chunk; it is non-empty whenever there was at
                        // least one tab.
                        if (!string.IsNullOrEmpty(tempManagementActionsStringNew))
                        {
                            managementActionsStringNewList.Add(tempManagementActionsStringNew);
                        }
                        foreach (var managementActionsChunk in managementActionsStringNewList)
                        {
                            string managementActionsChunkString = "<managementActions>" + managementActionsChunk + "</managementActions>";
                            // Each chunk is sent with the same reportInfo text. Chunks that return
                            // nothing or the error marker contribute no ids.
                            List<string> chunkSuggestions = GetResponse.AsList(CodeName, reportInfoString + managementActionsChunkString, false);

                            if (chunkSuggestions != null && chunkSuggestions.Any())
                            {
                                if (!chunkSuggestions.Contains("error!@#"))
                                {
                                    List<int> ids = chunkSuggestions.Select(action =>
                                    {
                                        if (!int.TryParse(action.ToString(), out int id)) return (int?)null;
                                        return id;
                                    }).Where(id => id.HasValue).Select(id => id.Value).ToList();
                                    foreach (int id in ids)
                                    {
                                        // In this branch the list is still the empty one created
                                        // before the try block, so it holds only chunk results.
                                        // Zero ids are skipped, and an id returned by two chunks
                                        // is kept twice.
                                        if (id != 0) AiSuggestedActions.Add(id);
                                    }
                                }

                            }

                        }
                        // The final prompt lists only the candidate rows, without tab or category
                        // headers, using functionId and displayName from ManagementFunctionInfo
                        // rather than the menu item names.
                        tempManagementActionsStringNew = "  | ID  | Name                | Description                                           |\n";
                        tempManagementActionsStringNew += "  |-----|---------------------|-------------------------------------------------------|\n";
                        foreach (var suggestedId in AiSuggestedActions)
                        {
                            ManagementFunctionInfo suggestedInfo = ManagementFunctionInfo.Get(suggestedId);

                            int suggestedActionId = suggestedInfo.functionId;
                            string suggestedActionName = suggestedInfo.displayName;
                            string suggestedActionDescription = suggestedInfo.description ?? "";
                            tempManagementActionsStringNew +=
                                    $"  | {suggestedActionId,-3} | {suggestedActionName,-19} | {suggestedActionDescription,-55} |\n";
                        }
                        tempManagementActionsStringNew = "<managementActions>\n" + tempManagementActionsStringNew + "</managementActions>";
                        List<string> finalSuggestions = GetResponse.AsList(CodeName, reportInfoString + tempManagementActionsStringNew, false);

                        if (finalSuggestions != null && finalSuggestions.Any())
                        {
                            if (!finalSuggestions.Contains("error!@#"))
                            {
                                // The final answer replaces the candidates only when it is
                                // non-empty and free of the error marker; otherwise the pooled
                                // chunk ids are kept.
                                AiSuggestedActions = finalSuggestions.Select(action =>
                                {
                                    if (!int.TryParse(action.ToString(), out int id)) return (int?)null;
                                    return id;
                                }).Where(id => id.HasValue).Select(id => id.Value).ToList();

                            }

                        }

                    }

                }

                Dictionary<int, string> toImplementAiSuggestedActions = new Dictionary<int, string>();
                // Saves unless the list is exactly [0], which means no actions. An empty list
                // passes the check and stores "{}". A duplicate id makes Dictionary.Add throw,
                // which the outer catch logs without saving.
                if (AiSuggestedActions != null && (AiSuggestedActions.Count != 1 || AiSuggestedActions[0] != 0))
                {
                    foreach (int resID in AiSuggestedActions)
                    {
                        string resName = ManagementFunctionInfo.Get(resID).displayName;
                        toImplementAiSuggestedActions.Add(resID, resName);

                    }
                    reportInfo.aiSuggestedActions = JsonConvert.SerializeObject(toImplementAiSuggestedActions);
                    reportInfo.isActionVerified = false;
                    DBService.Update(reportInfo);
                }
                else
                {
                    Log.Info("No relevant actions suggested for the report.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends freshly loaded configuration to AIConfigComposer, which produces the sample
        /// queries.
        /// </summary>
        public void NaturalLanguageQuery()
        {
            ReportConfiguration reportInfo = getReportInfo();
            AIConfigComposer.PrepareSampleQueriesForReport(reportInfo);
        }
        /// <summary>
        /// Builds the plain-text report summary sent as the description prompt: name, optional
        /// description, optional module name, category, the columns not used in conditions with
        /// their descriptions, and a section rendered from the cached report filters. It takes the
        /// configuration as a parameter, so it depends on no instance state.
        /// </summary>
        public static string GetReportDynamicValue(ReportConfiguration ReportInfo)
        {
            List<string> reportProperties = JsonConvert.DeserializeObject<List<string>>(ReportInfo.propertyList);
            List<string> reportPropertiesInConditionString = JsonConvert.DeserializeObject<List<string>>(ReportInfo.propertiesInCondition);

            // Removes each condition property from the column list, so columns used in filters are
            // not described as columns; List.Remove removes only the first matching entry.
            foreach (string propertyInCondition in reportPropertiesInConditionString)
            {
                reportProperties.Remove(propertyInCondition);
            }

            // The session serves three queries and is disposed in finally, even if one of them
            // throws.
            ISession session = DBService.GetSession();
            List<PropertyConfiguration> reportPropertyInfo;
            List<PropertyConfiguration> reportPropertiesInCondition;

            try
            {
                // Fetching the modelId
                int modelId = session.CreateCriteria<TableConfiguration>()
                .Add(Restrictions.Eq("fullname", ReportInfo.persistentModel))
                .SetProjection(Projections.Property("id"))
                .UniqueResult<int>();

                // Fetching reportPropertyInfo
                reportPropertyInfo = session.CreateCriteria<PropertyConfiguration>()
                    .Add(Restrictions.In("propertyId", reportProperties))
                    .Add(Restrictions.Eq("modelId", modelId))
                    .List<PropertyConfiguration>().ToList();

                reportPropertiesInCondition = session.CreateCriteria<PropertyConfiguration>()
                    .Add(Restrictions.In("propertyId", reportPropertiesInConditionString))
                    .Add(Restrictions.Eq("modelId", modelId))
                    .List<PropertyConfiguration>().ToList();
            }
            finally
            {
                session?.Dispose();
            }

            // Retrieving reportName
            string reportInfo = $"Report Name: {ReportInfo.reportName}\n\n";

            // Conditionally retrieving reportDescription if not empty
            if (!string.IsNullOrEmpty(ReportInfo.reportDescription))
            {
                reportInfo += $"Report Description:\n{ReportInfo.reportDescription}\n\n";
            }

            // Retrieving category
            TableConfiguration table = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("fullname", ReportInfo.persistentModel));
            var parts = table.fullname.Split('.');
            // The second dot-separated segment of the table's full name becomes the module name
            // only when it is Office365 or ActiveDirectory; a name such as "X.Office365.Y" gives
            // Office365.
            string moduleName = (parts.Length > 1 && (parts[1] == "Office365" || parts[1] == "ActiveDirectory")) ? parts[1] : null;

            // Conditionally retrieving moduleName if not empty

            if (!string.IsNullOrEmpty(moduleName))
            {
                reportInfo += $"Module Name: {moduleName}\n\n";
            }

            // The interpolated "\n\n" adds a blank line after the category.
            reportInfo += $"Category: {table.category}{"\n\n"}";
             reportInfo += $"Report Columns (Name - Description):\n";
            // Lists one "* name - description" line per column, with no trailing newline after the
            // last one, so the next line adds one.
            reportInfo += string.Join("\n", reportPropertyInfo.Select(pi => $"* {pi.name} - {pi.description}"));
            reportInfo += "\n";
            // Conditional report criteria
 
            ReportConfig Config = ReportConfigCache.Get(ReportInfo.reportId, 0L);
            // Each filter maps a property name to a flat list of alternating operator codes and
            // operands; reports without filters end the text after the columns.
            Dictionary<string, List<object>> conditionForReport = Config?.filters;
            if (conditionForReport != null && conditionForReport.Count > 0)
            {
                // Audit reports get a different heading and list only values without operator
                // names, except for operators that take no value.
                bool isAudit = ReportInfo.category.Contains("Audit", StringComparison.OrdinalIgnoreCase);
                string response = "";

                if (isAudit) response += "Audit Activity Summary: This report provides an overview of the following tracked activities:\n";
                else response += "\nBackground Filters for Viewing This Report:\n";

                foreach (var filter in conditionForReport)
                {
                    string propertyName = filter.Key;
                    PropertyDescriptor propertyInfo = Config.propertyInfo[propertyName];

                    if (propertyInfo != null)
                    {
                        // Unwraps Nullable<T> so TypeDescriptor converts operands to the base
                        // type.
                        Type propertyType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                        Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attributeInfo = AttributesCache.GetAttributeInfo(ReportInfo.reportId, filter.Key);
                        string displayName = attributeInfo.attributeDisplayName ?? propertyName;

                        // Handling conditions
                        var conditions = filter.Value;
                        // Steps through operator/operand pairs; a list [op, a, op, b] produces two
                        // lines for the same column.
                        for (int i = 0; i < conditions.Count; i += 2)
                        {
                            response += "* \"" + displayName + "\" ";
                            // The operator is stored as a number, and its enum name is printed; a
                            // code the enum does not define prints "Unknown".
                            var comparisonOp = (ComparisonOperator)Convert.ToInt32(conditions[i]);

                            // Assuming ComparisonOperator is an enum, we should get its name as string
                            string comparisonOpString = Enum.GetName(typeof(ComparisonOperator), comparisonOp) ?? "Unknown";
                            object conditionValue = conditions[i + 1];
                            // Operators in NonValueOperators print only their name, for audit and
                            // non-audit reports alike.
                            if (!ReportHelper.NonValueOperators.Contains(comparisonOp))
                            {
                                if (comparisonOp == ComparisonOperator.INN || comparisonOp == ComparisonOperator.NIN)
                                {
                                    // For INN and NIN the operand is a collection. Each element is
                                    // converted through its string form to the property type, long
                                    // values are narrowed to int, each value is turned into
                                    // display text with a fallback to its raw text, and "-" or
                                    // empty results are dropped. Operands ["1","2"] on an int
                                    // column print as their two display texts joined by ", ".
                                    List<string> results = ((IEnumerable<object>)conditionValue).Cast<object>()
                                    .Select(x => TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(x.ToString())) // Convert to original type
                                    .Select(val => val is long ? (int)(long)val : val) // Convert `long` to `int`, keep others unchanged
                                    .Select<object, string>(val => ValueTransformer.Transform(ReportInfo.reportId, attributeInfo.attributeId, val)?.ToString() ?? val?.ToString() ?? string.Empty) // Apply transformation
                                    .Select(result => result == "-" ? string.Empty : result) // Remove unwanted results
                                    .Where(result => !string.IsNullOrEmpty(result)) // Remove null/empty values
                                    .ToList(); // Convert back to List<string>
                                    if (isAudit) response += String.Join(", ", results) + "\n";
                                    else response += comparisonOpString + " " + String.Join(", ", results) + "\n";
                                }
                                else
                                {
                                    if (isAudit)
                                    {
                                        // For audit reports an operator 3 followed by an operator
                                        // 5 is expanded into every value from the first operand up
                                        // to, but not including, the second. Each value is
                                        // transformed to its display text. The pair [3, 10, 5, 13]
                                        // lists the transformed values of 10, 11 and 12. This
                                        // reads conditions[i + 2] and conditions[i + 3], so it
                                        // applies only when a second full pair follows the first.
                                        if (Convert.ToInt32(conditions[i]) == 3 && i + 3 < conditions.Count && Convert.ToInt32(conditions[i + 2]) == 5)
                                        {
                                            var matchedValues = new List<string>();
                                            int start = Convert.ToInt32(conditions[i + 1]);
                                            int end = Convert.ToInt32(conditions[i + 3]);

                                            for (int num = start; num < end; num++)
                                            {
                                                object actualvalue = ValueTransformer.Transform(ReportInfo.reportId, attributeInfo.attributeId, num);
                                                string actualvalueString = actualvalue?.ToString();
                                                if (!string.IsNullOrEmpty(actualvalueString) && actualvalueString != "-")
                                                {
                                                    matchedValues.Add(actualvalueString);
                                                }
                                            }
                                            response += String.Join(", ", matchedValues) + "\n";
                                            // Advancing by 2 here plus the loop's own step of 2
                                            // consumes both pairs that were just expanded.
                                            i += 2;
                                            continue;
                                        }
                                    }

                                    // A long operand is narrowed to int before transformation,
                                    // matching the collection branch. If transformation gives
                                    // null, the raw operand text is used, and an empty string if
                                    // that is also null.
                                    object actualConditionOP = conditionValue is long longValue ? (int)longValue : conditionValue;
                                    var result = ValueTransformer.Transform(ReportInfo.reportId, attributeInfo.attributeId, actualConditionOP)?.ToString() ?? conditionValue?.ToString() ?? string.Empty;
                                     if (isAudit) response += result + "\n";
                                        else response += comparisonOpString + " " + result + "\n";
                                }
                            }
                            else
                            {
                                response += comparisonOpString + "\n";

                            }
                        }
                    }
                }
                reportInfo += $"{response}";
            }

            return reportInfo;
        }
        /// <summary>
        /// Changes the report name only when the dictionary holds the reportname key. The new name
        /// is written to the "reportConfig" sheet, which is always used here regardless of
        /// category, and then saved to the database.
        /// </summary>
        public void UpdateReportName(Dictionary<string, object> toUpdate)
        {
            ReportConfiguration reportInfo = getReportInfo();
            if (reportInfo != null)
            {
                if (toUpdate.ContainsKey("droid.reportconfiguration:reportname"))
                {
                    reportInfo.reportName = toUpdate["droid.reportconfiguration:reportname"].ToString();
                    string reportLocation = getReportFileLocation(persistentModel);
                    Dictionary<string, List<RowColumnData>> reportProperties = new();
                    reportProperties["reportConfig"] = new List<RowColumnData>();
                    RowColumnData data = new RowColumnData("reportId", reportInfo.reportId, "reportName", reportInfo.reportName, true);
                    reportProperties["reportConfig"].Add(data);
                    // A failed sheet is logged as an error but does not stop the database update,
                    // and isActionVerified is left unchanged.
                    List<string> failedSheets = ExcelUtil.XlsUpdate(reportLocation, reportProperties);
                    if (failedSheets.Count > 0)
                    {
                        string failedSheetNames = string.Join(",", failedSheets);
                        Log.Error($"XLS file update failed {reportLocation}, Failed failedSheets: {failedSheetNames}");
                    }
                    DBService.Update(reportInfo);
                }
            }
        }

        /// <summary>
        /// Generates a report description under the code name ReportDescription, using the
        /// GetReportDynamicValue text wrapped in reportInfo tags, and keeps only the first returned
        /// item. A non-empty first item becomes reportDescriptionFromAi and clears
        /// isActionVerified. Exceptions from the summary or the request propagate to the caller.
        /// </summary>
        public void reportDescription()
        {
            ReportConfiguration reportInfoForSuggestions = getReportInfo();
            string CodeName = "ReportDescription";
            string reportDynamicValue = GetReportDynamicValue(reportInfoForSuggestions);
            reportDynamicValue = "<reportInfo>\n" + reportDynamicValue + "</reportInfo>";
            List<string> suggestedReportDescription = GetResponse.AsList(CodeName, reportDynamicValue, false);

            if (suggestedReportDescription != null && suggestedReportDescription.Any() && !suggestedReportDescription.Contains("error!@#"))
            {
                // An empty first item leaves the fields unchanged, but the configuration is still
                // saved.
                string SuggestedReportDescription = suggestedReportDescription.First();
                if (!string.IsNullOrEmpty(SuggestedReportDescription))
                {
                    reportInfoForSuggestions.reportDescriptionFromAi = SuggestedReportDescription;
                    reportInfoForSuggestions.isActionVerified = false;
                }
                DBService.Update(reportInfoForSuggestions);
            }
        }
    }
}
