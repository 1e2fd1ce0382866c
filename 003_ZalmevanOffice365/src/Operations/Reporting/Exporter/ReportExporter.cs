/*
 * Exports one or more configured reports to files in a chosen format. Do looks up each report,
 * builds its file name and calls the format's generic export method, closed over the report's row
 * type. CSV and Excel exports page through ReportHelper.GetReport 2000 rows at a time and stream
 * each page to a writer. PDF and HTML go through PhantomReportExporter instead. Columns come from
 * GetReportColumns, which keeps only the profile's attributes with positive priority, ordered by
 * that priority.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.Operations.Reporting.Exporter {
    public class ReportExporter {
        private static readonly MethodInfo ExportPdforHtmlMethod;
        private static readonly MethodInfo ExportCsvMethod;
        private static readonly MethodInfo ExportXlsMethod;
        private static readonly Dictionary<FileExtension, MethodInfo> ExportMap;
        /// <summary>
        /// The methods are found by name and must stay public static. Both Pdf and Html map to
        /// ExportPdfOrHtml, and both Xls and Xlsx map to ExportXls, which picks the Excel format
        /// from the file name.
        /// </summary>
        static ReportExporter() {
            ExportCsvMethod =       typeof(ReportExporter).GetMethod("ExportCsv", BindingFlags.Public | BindingFlags.Static);
            ExportXlsMethod =       typeof(ReportExporter).GetMethod("ExportXls", BindingFlags.Public | BindingFlags.Static);
            ExportPdforHtmlMethod = typeof(ReportExporter).GetMethod("ExportPdfOrHtml", BindingFlags.Public | BindingFlags.Static);

            ExportMap = new Dictionary<FileExtension, MethodInfo>();
            ExportMap[FileExtension.Pdf] = ExportMap[FileExtension.Html] = ExportPdforHtmlMethod;
            ExportMap[FileExtension.Xls] = ExportMap[FileExtension.Xlsx] =ExportXlsMethod ;
            ExportMap[FileExtension.Csv] = ExportCsvMethod;
        }

        private static readonly long pageSize = 2000;
        /// <summary>
        /// Returns one file name per report id, in input order. A name is added even when its
        /// export failed, because the export methods log their errors instead of throwing. A format
        /// missing from ExportMap throws KeyNotFoundException out of Do.
        /// </summary>
        public static List<string> Do(List<int> reportIds, FileExtension exportFormat, string fileNameTemplate, List<PersistentObjects.ReportRule> customFilters, string filterId, string tabGUID = "", string searchStr = "", string sortOptions = null, long profileId = 0) {
            var fileNames = new List<string>();
            foreach (var reportId in reportIds) {
                var reportInfo = ReportConfigCache.Get(reportId);
                // The template gets the sanitized report name as {0} and the lower-cased format as
                // {1}. For example, with "out/{0}.{1}" and Csv, the result ends in ".csv".
                var fileName = fileNameTemplate.FormatWith(reportInfo.reportName.ToSafeFileNames(), exportFormat.ToString().ToLower());
                // A null target is passed because the methods are static. The argument array must
                // match the eight parameters in order, sortOptions included. The report's
                // classType becomes T.
                GenericUtil.InvokeGenericMethod(ExportMap[exportFormat], reportInfo.classType, null, new object[] { profileId, reportInfo, fileName, customFilters, filterId, tabGUID, searchStr , sortOptions});
                fileNames.Add(fileName);
            }
            return fileNames;
        }

        public static void ExportCsv<T>(long profileId, ReportConfig reportInfo, string filePath, List<PersistentObjects.ReportRule> customFilters, string filterId, string tabGUID, string searchStr,string sortOptions = null) where T : class {
            try {
                // Starting at -1 lets the pre-increment in the loop ask for page 0 first.
                var pageIndex = -1;
                PagedList<T> reportResult;

                var dataFieldsMap = GetReportColumns(profileId, reportInfo.reportId);
                var csvManager = new CsvManager<T>(filePath, dataFieldsMap);
                do {
                    pageIndex++;
                    var sortInfo = new Dictionary<string, int>();
                    // Caller sort options, as JSON of field name to direction, replace the
                    // report's default sortBy. They are parsed again on every page.
                    if (sortOptions == null) {
                        sortInfo = reportInfo.sortBy;
                    } else {
                        sortInfo = sortOptions.DeserializeFromJson<Dictionary<string, int>>();
                    }
                    // GetReport takes the size by ref and may change it, so each page starts from
                    // a fresh copy of 2000.
                    long localPageSize = pageSize;
                    reportResult = (PagedList<T>)ReportHelper.GetReport(reportInfo.reportId, pageIndex, ref localPageSize, sortInfo,
                        reportInfo.isAscending, customFilters, filterId, tabGUID, searchStr, true, true, profileId);

                    csvManager.Write(reportResult.CompactItems);
                } while (reportResult.HasNextPage);
                // Runs only when every page was written; on an exception the catch logs and skips
                // it.
                csvManager.Finish();
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex, "{0}  {1} {2} {3}".FormatWith(reportInfo.reportId, filePath, customFilters, searchStr));
            }
        }

        public static void ExportXls<T>(long profileId, ReportConfig reportInfo, string filePath, List<PersistentObjects.ReportRule> customFilters, string filterId, string tabGUID, string searchStr,string sortOptions = null) where T : class {
            try {
                var pageIndex = -1;
                PagedList<T> reportResult;
                var excelSheet = new ExcelSheetManager();
                var dataFieldsMap = GetReportColumns(profileId, reportInfo.reportId);
                excelSheet.Create(filePath, dataFieldsMap, "Sheet1");
                do {
                    pageIndex++;
                    var sortInfo = new Dictionary<string, int>();
                    if (sortOptions == null) {
                        sortInfo = reportInfo.sortBy;
                    } else {
                        sortInfo = sortOptions.DeserializeFromJson<Dictionary<string, int>>();
                    }
                    long localPageSize = pageSize;
                    reportResult = (PagedList<T>)ReportHelper.GetReport(reportInfo.reportId, pageIndex, ref localPageSize, sortInfo,
                        reportInfo.isAscending, customFilters, filterId, tabGUID, searchStr, true, true, profileId);
                    // Unlike CSV, there is no finishing call here: each Write has already saved
                    // the complete file.
                    excelSheet.Write(reportResult.CompactItems);
                } while (reportResult.HasNextPage);
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex, "{0}  {1} {2} {3}".FormatWith(reportInfo.reportId, filePath, customFilters, searchStr));
            }
        }

        public static void ExportPdfOrHtml<T>(long profileId, ReportConfig reportInfo, string filePath, List<PersistentObjects.ReportRule> customFilters, string filterId, string tabGUID, string searchStr,string sortOptions = null)  where T : class {
            try {
                var phantomReportExporter = new PhantomReportExporter();
                phantomReportExporter.Export(profileId, reportInfo, filePath, customFilters, filterId, tabGUID, searchStr , sortOptions);
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex, LogUtil.GetParamInfo(reportInfo.reportId, filePath, customFilters, searchStr));
            }
        }

        private static Dictionary<long, string> GetReportColumns(long profileId, int reportId) {
            // Attributes are always looked up for user 1 under the given profile.
            var userId = 1;
            var profiledReportAttributes = ProfiledReportAttributesCache.TryGetForUser(profileId, userId, reportId);
            SortedList<int, Dictionary<string, object>> filteredProfiledReportAttributes = new SortedList<int, Dictionary<string, object>>();
            var attributesMap = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributesesIdMap();
            Dictionary<long, string> dataFieldsMap = new Dictionary<long, string>();
            foreach (var attribute in profiledReportAttributes) {
                object value;
                attribute.TryGetValue("priority", out value);
                // Fails if the attribute has no boxed int "priority".
                int priority = (int)value;
                if (priority > 0) {
                    // A SortedList keyed by priority orders the columns by ascending priority.
                    // Zero or negative priorities are dropped. For example, priorities 3, 1 and 0
                    // give the priority-1 column, then priority-3. Two attributes with the same
                    // priority make Add throw, which the calling export method catches.
                    filteredProfiledReportAttributes.Add(priority, attribute);
                }
            }
            foreach (var attribute in filteredProfiledReportAttributes) {
                var isNotMandatory = attribute.Value;
                object dataField;
                isNotMandatory.TryGetValue("attributeId", out dataField);
                // "attributeId" must be a boxed long, and it must exist in the attributes map for
                // the display-name lookup below.
                var dataFieldLong = (long)dataField;
                object dataPriority;
                isNotMandatory.TryGetValue("priority", out dataPriority);
                if ((int)dataPriority > 0) {
                    dataFieldsMap[dataFieldLong] = attributesMap[dataFieldLong].attributeDisplayName;
                }
            }
            return dataFieldsMap;
        }
    }
}
