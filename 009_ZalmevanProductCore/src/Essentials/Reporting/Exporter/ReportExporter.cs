/*
 * Exports a batch of reports to files in one chosen format, dispatching each report to a
 * format-specific static method found through a reflection map and supplied with the report's row
 * class. Do walks the reports: it checks access, builds each file path from a template, attaches
 * the global filter and calls the exporter. It then reads the outcome from the currently running
 * ReportExportLog, not from the exporter's return value, and tallies successes and failures. The
 * CSV and spreadsheet exporters page through report data and write rows as they go. The PDF/HTML
 * exporters store the report details, profile id and task info in BrowserTabCache under a fresh
 * tab id, then hand that id to a browser-based exporter.
 */
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Reflection.Metadata;
using Newtonsoft.Json;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.HeadlessChrome;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter
{
    public class ReportExporter
    {
        /// <summary>
        /// Handles to the open generic exporter methods, resolved once by name in the static
        /// constructor. They are invoked only through ExportMap.
        /// </summary>
        private static readonly MethodInfo ExportPdforHtmlMethod;
        private static readonly MethodInfo ExportCsvMethod;
        private static readonly MethodInfo ExportXlsMethod;
        private static readonly MethodInfo ExportXlsxRawMethod;
        private static readonly MethodInfo ChromeExportPdfMethod;

        /// <summary>
        /// Maps each supported format to its exporter: PDF and HTML share one method, and XLS and
        /// XLSX share another. In Do, a format with no entry makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<FileExtension, MethodInfo> ExportMap = new Dictionary<FileExtension, MethodInfo>();
        /// <summary>
        /// Copied into curPageSize before every page request, so whatever GetReport writes back
        /// through its ref parameter never carries over to the next page.
        /// </summary>
        private static readonly long pageSize = -1;

        /// <summary>
        /// Runs once before first use of the class. Each string must match a public static method
        /// name exactly, including case, or GetMethod returns null and that format's map entry is
        /// null.
        /// </summary>
        static ReportExporter()
        {
            ExportCsvMethod = typeof(ReportExporter).GetMethod("ExportCsv", BindingFlags.Static | BindingFlags.Public);
            ExportXlsMethod = typeof(ReportExporter).GetMethod("ExportXls", BindingFlags.Static | BindingFlags.Public);
            ExportXlsxRawMethod = typeof(ReportExporter).GetMethod("ExportXlsxRaw", BindingFlags.Static | BindingFlags.Public);
            ExportPdforHtmlMethod = typeof(ReportExporter).GetMethod("ExportPdfOrHtml", BindingFlags.Static | BindingFlags.Public);
            ChromeExportPdfMethod = typeof(ReportExporter).GetMethod("ChromeExportPdf", BindingFlags.Static | BindingFlags.Public);
            ExportMap[FileExtension.PDF] = ExportMap[FileExtension.HTML] = ExportPdforHtmlMethod;
            ExportMap[FileExtension.CSV] = ExportCsvMethod;
            ExportMap[FileExtension.XLS] = ExportMap[FileExtension.XLSX] = ExportXlsMethod;
            ExportMap[FileExtension.XLSXRAW] = ExportXlsxRawMethod;
            ExportMap[FileExtension.PDFV2] = ChromeExportPdfMethod;
        }

        /// <summary>
        /// Returns one log per exported file, keyed by file path. Reports denied access, and all
        /// reports when the template is null, get no entry and are not counted. The three name
        /// lists are appended to, so a caller that passes its own lists sees which reports were
        /// denied, intel-filtered or custom-filtered. Two reports whose paths come out identical
        /// make exportLogs.Add throw.
        /// </summary>
        public static Dictionary<string, ReportExportLog> Do(Dictionary<string, ReportDetails> reportDetailsDict, ExportConfiguration exportConfig, string fileNameTemplate, long profileId = 0, string globalFilter = "", List<string> noAccessReports = null,List<string> intelFilteringReports = null, List<string> customFilteringReports = null, InternalTaskExecutionLogInfo internalTaskExecutionLogInfo=null)
        {
            FileExtension exportFormatType = exportConfig.exportFormat;
            int successExportCount = 0, failedExportCount = 0;

            // The task-level log wraps the whole batch. With no info given it uses
            // InternalTaskExecutionLogInfo(false, false), and it is ended at the bottom with the
            // success/failure summary.
            InternalTaskExecutionLog internalTaskExecutionLog = new InternalTaskExecutionLog(ExecutionLogType.ReportExport, internalTaskExecutionLogInfo ?? new InternalTaskExecutionLogInfo(false, false));
            internalTaskExecutionLog.Start();
            Log.Preview($"Reports Count : {reportDetailsDict.Count}");
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            // A system-scope context with a real profile id is replaced by a user context for that
            // profile; otherwise the current context is kept.
            delegationContext = delegationContext.isSystemScope && profileId != 0 ? DelegationContext.User(profileId, true, true) : delegationContext;
            // Missing portal data is only logged and the export continues.
            if (!CallContext.MicroserviceContext.GetCurrentContext().IsSet) Log.Error("Portal data is not available");

            // Null lists are replaced so the Add calls below cannot fail; in that case the caller
            // does not see the additions.
            if (noAccessReports == null) noAccessReports = new List<string>();
            if (intelFilteringReports == null) intelFilteringReports = new List<string>();
            if (customFilteringReports == null) customFilteringReports = new List<string>();

            Dictionary<string, ReportExportLog> exportLogs = new Dictionary<string, ReportExportLog>();
            TaskInfo task = TaskContext.GetCurrent();
            foreach (var (displayName, reportDetails) in reportDetailsDict)
            {

                int reportId = reportDetails.reportId, filterId = reportDetails.filterId;

                ReportConfig reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, reportId);
                ReportExportLog reportExportLog = new ReportExportLog(reportId, reportInfo.reportName);
                reportExportLog.Start();
                // A denied report is recorded by name and skipped: no file, no result entry, and
                // neither counter changes.
                if (!ReportAccessVerifier.Verify(reportId))
                {
                    Log.Preview($"User don't have access to the report - {reportId}:{reportInfo.reportName}");
                    noAccessReports.Add(reportInfo.reportName);
                    continue;
                }
                // The extension is the lowercased enum name, e.g. FileExtension.CSV gives "csv".
                // The two variant formats are mapped back to their real file types.
                string fileExt = exportFormatType.ToString().ToLower();
                if (exportFormatType == FileExtension.XLSXRAW)
                    fileExt = "xlsx";
                else if (exportFormatType == FileExtension.PDFV2)
                    fileExt = "pdf";

                // E.g. the template "{FileName}.{FileExtension}" with CSV becomes the safe form of
                // displayName followed by ".csv". A null template gives a null path, and the
                // report is then skipped silently.
                var filePath = fileNameTemplate?.Replace("{FileName}", FileUtil.ToSafeFileNames(displayName))
                        .Replace("{FileExtension}", fileExt);
                if (filePath != null)
                {
                    reportExportLog.UpdateFileInfo(filePath, exportFormatType);
                    reportExportLog.Update($"Exporting {reportInfo.reportName} report");
                    var curReportDetailsCpy = reportDetails;
                    // Names are recorded for the final log lines only; they do not change how the
                    // report is exported.
                    if (curReportDetailsCpy.HasIF()) intelFilteringReports.Add(reportInfo.reportName);
                    if (curReportDetailsCpy.HasAnyFilter()) customFilteringReports.Add(reportInfo.reportName);
                    // A null or empty globalFilter clears globalFilters; otherwise the JSON must
                    // parse as a list of ReportRule, and malformed JSON throws out of Do.
                    curReportDetailsCpy.globalFilters = globalFilter != "" && globalFilter != null ? JsonConvert.DeserializeObject<List<ReportRule>>(globalFilter)
                        : null;

                    // Only the Chrome PDF exporter takes the extra settings argument. Each object
                    // array must match its target method's parameter order exactly.
                    if (exportFormatType == FileExtension.PDFV2)
                    {
                        // reportInfo.classType is passed alongside the open generic method handle
                        // so the generic argument T can be supplied.
                        GenericUtil.InvokeGenericMethod(ExportMap[exportFormatType], reportInfo.classType, null,
                        new object[] { profileId, reportInfo, filePath, curReportDetailsCpy, exportConfig.settings });
                    }
                    else
                    {
                        GenericUtil.InvokeGenericMethod(ExportMap[exportFormatType], reportInfo.classType, null,
                        new object[] { profileId, reportInfo, filePath, curReportDetailsCpy });
                    }
                    // The log stored is whatever log is current after the exporter ran, which is
                    // the one exporters update through the static helpers.
                    exportLogs.Add(filePath, ReportExportLog.GetCurrentLog());
                    // Any status other than Failed counts as success. The PDF/HTML exporters
                    // swallow their own exceptions without marking the log failed, so those count
                    // as successes.
                    var isSucceeded = ReportExportLog.GetCurrentLog().Status != ExecutionLogStatus.Failed;
                    if (isSucceeded)
                    {
                        reportExportLog.End(isSucceeded, $"'{reportExportLog.ReportName}' report exported successfully");
                        successExportCount++;
                    }
                    else
                    {
                        reportExportLog.End(isSucceeded, $"'{reportExportLog.ReportName}' report export failed");
                        failedExportCount++;
                    }
                }
            }

            Log.Info("NoAccessReports: " + noAccessReports.ToJsonString());
            Log.Info("IFReports: " + intelFilteringReports.ToJsonString());
            Log.Info("CustomFilteredReports: " + customFilteringReports.ToJsonString());
            // See GetStatusMessageByExportCounts for how the two counts become the summary text.
            internalTaskExecutionLog.End(GetStatusMessageByExportCounts(successExportCount, failedExportCount));
            return exportLogs;
        }

        /// <summary>
        /// Pages are fetched from index 0 upward and written as they arrive. The loop stops on the
        /// first short or empty page. E.g. with 500-row pages, 1200 rows are read as 500, 500 and
        /// 200 (three requests), while exactly 1000 rows need a fourth, empty request to stop.
        /// Returns the number of rows written.
        /// </summary>
        public static int ExportCsv<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails) where T : class
        {
            int totalFetchedCount = 0;

            try
            {
                int page = -1;
                Dictionary<long, List<string>> reportColumns = GetReportColumns(profileId, reportInfo.reportId, reportDetails);
                // The selected columns are narrowed to the attribute ids GetReportColumns kept,
                // the same keys the CSV writer is built with, so the data and the headers line up.
                reportDetails.selectedColumns = reportColumns.Keys.ToHashSet();
                var csvManager = new CsvManager<T>(filePath, reportColumns);
                TaskInfo task = TaskContext.GetCurrent();
                // Must run before the first page request; its return value is ignored here.
                setCursorContext(reportInfo);
                PagedList<T> pagedList;
                do
                {
                    page++;
                    long curPageSize = pageSize;
                    // For CSV, GetReport's result is read as a ReportsResult wrapping the paged
                    // list; ExportXlsMain instead casts the result directly to PagedList<T>.
                    var result = (ReportsResult)ReportHelper.GetReport(page, ref curPageSize, reportInfo.reportId, profileId: profileId, reportDetails: reportDetails);
                    pagedList = (PagedList<T>)result.pagedList;

                    csvManager.Write(pagedList.CompactItems);

                    totalFetchedCount += pagedList.CompactItems.Count;
                    ReportExportLog.UpdateExportDataCountOnCurrentlyRunningLog(pagedList.CompactItems.Count);
                } while (pagedList.CurrentItemsSize == pagedList.PageSize && pagedList.CurrentItemsSize != 0);

                csvManager.Finish();
                return totalFetchedCount;
            }
            catch (Exception e)
            {
                // Any failure is logged and marks the running log as failed, and the rows counted
                // so far are still returned. Finish is skipped in that case.
                Log.Exception(e, $"{reportInfo.reportId}  {filePath} {reportDetails.easyFilterForServer} {reportDetails.searchStr} {reportDetails.filterId} {reportDetails.unSavedFilterRules}");
                ReportExportLog.UpdateStatusOnCurrentRunningLog(false, "Error while exporting");
            }

            return totalFetchedCount;
        }

        /// <summary>
        /// Uses the default result formatting, because ExportXlsMain replaces the null settings
        /// with ResultFormatSettings.Default before the first page.
        /// </summary>
        public static int ExportXls<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails) where T : class
        {
            return ExportXlsMain<T>(profileId, reportInfo, filePath, reportDetails);
        }

        public static int ExportXlsxRaw<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails) where T : class
        {
            // transform = false reaches both GetReportColumns, which switches headers to raw
            // attribute names, and every GetReport call.
            ResultFormatSettings resultFormatSettings = new ResultFormatSettings
            {
                transform = false
            };
            return ExportXlsMain<T>(profileId, reportInfo, filePath, reportDetails, resultFormatSettings);
        }

        /// <summary>
        /// Same paging loop as ExportCsv, except that a false return from Write marks the running
        /// log failed and stops paging. Exceptions are logged and also mark the log failed. No
        /// finishing call follows the loop, and the rows counted so far are returned in every case.
        /// </summary>
        private static int ExportXlsMain<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails, ResultFormatSettings? resultFormatSettings=null ) where T : class
        {
            int totalFetchedCount = 0;

            try
            {
                int page = -1;
                ExcelSheetManager xlsManager = new ExcelSheetManager();
                // The settings are passed before the null-to-Default replacement below, so plain
                // XLS/XLSX headers take the display-name branch of GetReportColumns.
                Dictionary<long, List<string>> reportColumns = GetReportColumns(profileId, reportInfo.reportId, reportDetails, resultFormatSettings);
                reportDetails.selectedColumns = reportColumns.Keys.ToHashSet();
                xlsManager.Create(filePath, reportColumns);
                TaskInfo task = TaskContext.GetCurrent();
                setCursorContext(reportInfo);
                PagedList<T> pagedList;
                do
                {
                    page++;
                    long curPageSize = pageSize;
                    // Only true on the first page when no settings were given; from then on
                    // Default stays in use.
                    if (resultFormatSettings == null)
                    {
                        resultFormatSettings = ResultFormatSettings.Default;
                    }
                    pagedList = (PagedList<T>)ReportHelper.GetReport(page, ref curPageSize, reportInfo.reportId, profileId: profileId, reportDetails: reportDetails, resultFormatSettings:resultFormatSettings);


                    var succeeded=xlsManager.Write(pagedList.CompactItems);
                    if (!succeeded)
                    {
                        Log.Info("Error while exporting " + filePath);
                        ReportExportLog.UpdateStatusOnCurrentRunningLog(false, "Error while exporting");
                        break;
                    }

                    totalFetchedCount += pagedList.CompactItems.Count;
                    ReportExportLog.UpdateExportDataCountOnCurrentlyRunningLog(pagedList.CompactItems.Count);
                } while (pagedList.CurrentItemsSize == pagedList.PageSize && pagedList.CurrentItemsSize != 0);
         
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{reportInfo?.reportId}  {filePath} {reportDetails?.easyFilterForServer} {reportDetails?.searchStr}");
                ReportExportLog.UpdateStatusOnCurrentRunningLog(false, "Error while exporting");
            }

            return totalFetchedCount;
        }

        /// <summary>
        /// Shares state with the PhantomReportExporter through BrowserTabCache, keyed by a new GUID
        /// tab id per call. The row count is read back from the current log's ExportedDataCount. On
        /// an exception it returns -1 but does not mark the log failed.
        /// </summary>
        public static int ExportPdfOrHtml<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails) where T : class
        {
            int totalRowsExported = 0;

            try
            {
                PhantomReportExporter exporter = new PhantomReportExporter();
                var tabId = RandomUtil.GuidAsString();
                var taskInfo = TaskContext.GetCurrent();
                reportDetails.selectedColumns = GetReportColumns(profileId, reportInfo.reportId, reportDetails).Keys.ToHashSet();
                BrowserTabCache.Put(tabId, "ReportDetails", reportDetails);
                BrowserTabCache.Put(tabId, "ProfileId", profileId);
                BrowserTabCache.Put(tabId, "TaskInfo", taskInfo);
                Log.Info("Exporting: " + reportDetails.ToJsonString());
                // The Cursor key is stored, with a null value, only when a cursor context was
                // actually set.
                if (setCursorContext(reportInfo)) BrowserTabCache.Put(tabId, "Cursor", null);
                exporter.Export(profileId, reportInfo, filePath, tabId);
                totalRowsExported = ReportExportLog.GetCurrentLog().ExportedDataCount;
                Log.Info($"TotalRows Exported: {totalRowsExported}");
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(reportInfo.reportId, filePath, reportDetails));
                totalRowsExported = -1;
            }
            return totalRowsExported;
        }

        /// <summary>
        /// Like ExportPdfOrHtml, but it sets the task status to Preparation first, adds thumbnail
        /// attribute ids to the selected columns, sets no cursor context and passes the optional
        /// settings on to ChromeExporter. An exception gives -1 without marking the log failed.
        /// </summary>
        public static int ChromeExportPdf<T>(long profileId, ReportConfig reportInfo, string filePath, ReportDetails reportDetails, ExportSettings? settings = null) where T : class
        {
            int totalRowsExported = 0;

            try
            {
                var tabId = RandomUtil.GuidAsString();
                var taskInfo = TaskContext.GetCurrent();
                taskInfo.UpdateStatus(TaskStatus.Preparation);

                reportDetails.selectedColumns = GetReportColumns(profileId, reportInfo.reportId, reportDetails).Keys.ToHashSet();
                // Must come after the column assignment above, since it adds to that same set.
                AddDependentColumnAttributesIds(reportDetails.selectedColumns, reportDetails);
                BrowserTabCache.Put(tabId, "ReportDetails", reportDetails);
                BrowserTabCache.Put(tabId, "ProfileId", profileId);
                BrowserTabCache.Put(tabId, "TaskInfo", taskInfo);
                Log.Info("Exporting PdfOrHTML: " + reportDetails.ToJsonString());
                ChromeExporter.ExportReport(profileId, reportInfo, filePath, tabId, reportDetails, settings);
                totalRowsExported = ReportExportLog.GetCurrentLog().ExportedDataCount;
                Log.Info($"TotalRows Exported: {totalRowsExported}");
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(reportInfo.reportId, filePath, reportDetails));
                totalRowsExported = -1;
            }
            return totalRowsExported;
        }
        /// <summary>
        /// Returns true only when all three hold: the database is pgSql, the report has a group-by
        /// or a sub-query, and the cursor warning percentage is not reached. E.g. pgSql with an
        /// empty groupBy, one sub-query and no warning sets the context and returns true.
        /// </summary>
        public static bool setCursorContext(ReportConfig reportInfo)
        {
            if (DbConfig.currentDbType != Zalmevan.ProductCore.DataBase.DbType.pgSql) return false;
            var subQry = reportInfo.subQuery;
            if(((reportInfo.groupBy == null || reportInfo.groupBy.Count <= 0) && (subQry == null || subQry.Count <= 0))) return false;
            if (CursorContext.isWarningPercentageReached()) return false;
            CursorContext.SetContext();
            return true;
        }

        #region Helper

        /// <summary>
        /// Builds the exported columns in ascending priority order, keyed by attribute id. Each
        /// value is [header name, data type, width]. An exception at any point is logged, and the
        /// columns built so far are returned.
        /// </summary>
        private static Dictionary<long, List<string>> GetReportColumns(long profileId, int reportId, ReportDetails reportDetails, ResultFormatSettings? resultFormatSettings = null)
        {
            List<Dictionary<string, dynamic>> profiledAttributes = ProfiledReportAttributesCache.GetProfiledAttributes(profileId, (int)DefaultModules.Reports,
                reportId, reportDetails);

            // SortedList keeps the entries ordered by priority. E.g. priorities 3, 1, 3, 0 give
            // the order 1, 3: the 0 is dropped, and the second 3 makes Add throw, which is
            // ignored, so the first entry with priority 3 wins.
            var hashlDict = new SortedList<int, Dictionary<string, dynamic>>();
            var columns = new Dictionary<long, List<string>>();
            try
            {
                foreach (var profaAttrib in profiledAttributes)
                {
                    profaAttrib.TryGetValue("priority", out var val);
                    int priority = Convert.ToInt32(val);
                    if (priority > 0)
                    {
                        try
                        {
                            hashlDict.Add(priority, profaAttrib);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                foreach (var profaAttrib in hashlDict)
                {
                    var profaAttribList = profaAttrib.Value;
                    profaAttribList.TryGetValue("attributeId", out var attributeIdStr);
                    // The dynamic attributeId value is converted to long implicitly here, and a
                    // value that cannot convert throws into the outer catch.
                    long attributeId = attributeIdStr;
                    profaAttribList.TryGetValue("priority", out var colVal);
                    profaAttribList.TryGetValue("customAttributeName", out var customColVal);
                    string customAttributeName = Convert.ToString(customColVal);
                    int priority = Convert.ToInt32(colVal);
                    if (priority > 0)
                    {
                        string persistentModel = ReportConfigCache.GetByReportDetails(reportDetails).persistentModel;
                        Attributes? attInfo = AttributesCache.GetAttributeInfo(persistentModel, (int)attributeId);

                        int viewId = reportId;
                        var viewType = ProfiledAttributesConfigTypes.Report;
                        // A non-null first filter id picks the view from the cache (index 0 is the
                        // view type, index 1 the id). A view id of zero or below falls back to the
                        // report itself.
                        if (!reportDetails.filterIdList.IsNullOrEmpty() && reportDetails.filterIdList.FirstOrDefault() != null)
                        {
                            var selectedViewDetails = AttributesCache.GetValidViewIdAndTypeForDisplayName(reportDetails);
                            viewId = selectedViewDetails[1];
                            viewType = (ProfiledAttributesConfigTypes)selectedViewDetails[0];
                            if (!(viewId > 0))
                            {
                                viewId = reportId;
                                viewType = ProfiledAttributesConfigTypes.Report;
                            }
                        }
                        string sourcePersistentModelDisplayName = null;
                        string? attDispName;
                        // Raw mode uses the attribute's own name. When the attribute comes from a
                        // different persistent model than the report and source separation is on,
                        // the source model's display name is appended in parentheses. Otherwise
                        // the view-specific display name is used.
                        if (resultFormatSettings != null && resultFormatSettings.transform == false && attInfo != null)
                        {
                            attDispName = attInfo.attributeName;
                            sourcePersistentModelDisplayName = PersistentModelInfo.Get(attInfo.persistentModel).displayName;
                            if (attInfo.persistentModel != ReportConfigCache.GetPersistentModel(reportId) && PersistentModelRelationCache.GetShowSourceSeparationForPersistentModel(persistentModel) )
                            {
                                if (!sourcePersistentModelDisplayName.IsNullOrEmpty())
                                {
                                    attDispName = AttributesCache.GetAttributeInfo(attInfo.persistentModel, (int)attInfo.attributeId).attributeName + $"({sourcePersistentModelDisplayName})";

                                }
                            }
                        }
                        else
                        {
                            attDispName = AttributesCache.GetAttributeDisplayName(attInfo, viewId, viewType);
                        }
                        // Applies in both naming modes, before any custom name replaces the
                        // header.
                        if (attInfo?.isDeprecated == true)
                            attDispName += " (Deprecated)";

                        // Attributes with no info, or with no width or a null width, get no column
                        // at all, even though they had a positive priority.
                        if (attInfo != null && profaAttrib.Value.ContainsKey("width") && profaAttrib.Value["width"] != null)
                        {
                                columns[attributeId] = new List<string>
                                {
                                    attDispName,
                                    attInfo.dataType,
                                    profaAttrib.Value["width"].ToString()
                                };
                            // A non-empty custom name replaces the computed header, which also
                            // discards any " (Deprecated)" suffix.
                            if (!customAttributeName.IsNullOrEmpty())
                            {
                                columns[attributeId] = new List<string>
                                {
                                    customAttributeName,
                                    attInfo.dataType,
                                    profaAttrib.Value["width"].ToString()
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e,"");
            }
            return columns;
        }

        /// <summary>
        /// Adds the id of every "thumbnail" attribute in each prop group of the report's persistent
        /// model to the selected columns. The HashSet ignores ids already present. On an exception,
        /// ids already added stay and the error is only logged.
        /// </summary>
        private static void AddDependentColumnAttributesIds(HashSet<long> selectedColumns, ReportDetails reportDetails) 
        {
            try
            {
                string? persistentModel = ReportConfigCache.GetByReportDetails(reportDetails)?.persistentModel;
                if (persistentModel == null) return;
                var propGroupsAndPropGroupDispNameDict =
                    AttributesCache.GetPropGroupListforPersistentModel(GroupClassificationType.PropGroup, persistentModel);
                if (propGroupsAndPropGroupDispNameDict != null)
                {
                    foreach (var k in propGroupsAndPropGroupDispNameDict)
                    {
                        List<Attributes>? attributesInPropGroup = AttributesCache.GetPropGroupAttributesList(GroupClassificationType.PropGroup,
                            persistentModel,
                            k.Key);
                        attributesInPropGroup?.ForEach(attribute =>
                        {
                            if (attribute.inputType == "thumbnail")
                            {
                                selectedColumns.Add((long)attribute.attributeId);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
        }
        
        /// <summary>
        /// Joins the non-zero parts with ", ", e.g. (1, 0) gives "1 report exported successfully."
        /// and (2, 3) gives "2 reports exported successfully., 3 reports failed to export.". (0, 0)
        /// gives an empty string.
        /// </summary>
        private static string GetStatusMessageByExportCounts(int succeedExport, int failedExport)
        {
            List<string> reportExportResults = new List<string>();
            if (succeedExport > 0) reportExportResults.Add($"{succeedExport} report{(succeedExport == 1 ? "" : "s")} exported successfully.");
            if (failedExport > 0) reportExportResults.Add($"{failedExport} report{(failedExport == 1 ? "" : "s")} failed to export.");
            return string.Join(", ", reportExportResults);
        }
        #endregion
    }
}
