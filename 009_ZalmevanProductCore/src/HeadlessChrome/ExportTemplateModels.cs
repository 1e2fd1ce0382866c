/*
 * Data models for Chrome-based exports: the index-page summary for an exported report, a Base64
 * payload wrapper, per-job export data, and a set of PDF permission flags. ChromeExportIndexPage
 * fills itself from the report and filter lookups when it is built, while ExportJobData derives
 * its file name and folder from a single file path.
 */
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    /// <summary>
    /// Shared for Index Template
    /// </summary>
    public class ChromeExportIndexPage
    {
        public int jobId { get; set; }
        public int reportId { get; set; }
        public string reportName { get; set; }
        public string reportDesc { get; set; }
        /// <summary>
        /// Set only when the constructor gets a positive filterId, together with filterViewName and
        /// filterViewDescription.
        /// </summary>
        public int? filterId { get; set; }
        public string? filterViewName { get; set; }
        public string? filterViewDescription { get; set; }
        /// <summary>
        /// Stays null unless the constructor is given non-empty unsavedFilterRules.
        /// </summary>
        public Dictionary<string, string>? unsavedFilters { get; set; }
        public string logo { get; set; } = "";
        public int? exportedCharts { get; set; }

        public int? exportedRows { get; set; }

        public string exportedRowsSuffixLabel { get; set; } = string.Empty;

        public string exportSummary { get; set; }
        public FileExtension exportType { get; set; }
        public DateTime? generatedTime { get; set; }
        public List<int> tenantId { get; set; }
        public string tenantNamesList { get; set; }
        public int? pages { get; set; }

        /// <summary>
        /// Looks up the report name, description and row labels through ReportConfigCache;
        /// generatedTime is the local time at construction.
        /// </summary>
        public ChromeExportIndexPage(int jobId, int reportId, string tenantNamesList, string exportSummary, FileExtension exportType, int Pages = 0, int exportedCharts = 0, int exportedRows = 0, int filterId = 0, string unsavedFilterRules = "")
        {
            generatedTime = DateTime.Now;
            pages = Pages;

            this.jobId = jobId;
            this.reportId = reportId;
            this.exportedRows = exportedRows;
            this.exportSummary = exportSummary;
            this.exportedCharts = exportedCharts;
            this.exportType = exportType;
            this.tenantNamesList = tenantNamesList;

            ReportConfig reportConfig = ReportConfigCache.Get(reportId: reportId);
            reportDesc = reportConfig.reportDescription;
            reportName = reportConfig.reportName;
            // Zero or one row takes the singular name, so exportedRows 1 gives the singular label
            // and 5 the plural.
            exportedRowsSuffixLabel = exportedRows <= 1 ? reportConfig.displayPersistentModelNameSingular : reportConfig.displayPersistentModelName;

            if (filterId > 0)
            {
                this.filterId = filterId;
                ReportsFilter reportsFilter = ReportHelper.GetFilter(filterId);
                filterViewName = reportsFilter.filterName;
                filterViewDescription = reportsFilter.description;
            }

            if (!unsavedFilterRules.IsNullOrEmpty())
            {
                // The rules must be a JSON object with string values, such as {"Status":"Open"};
                // any other shape makes JsonSerializer throw out of the constructor.
                unsavedFilters = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(unsavedFilterRules);
            }

        }
    }

    public class Base64Data
    {
        /// <summary>
        /// Holds a single Base64 string, empty by default.
        /// </summary>
        public string data { get; set; } = string.Empty;
    }

    public class ExportJobData
    {
        public int jobId { get; set; }

        public string fileName { get; set; }

        public string? directoryPath { get; set; }

        public string filePath { get; set; }

        public ExportSettings exportConfig { get; set; } = new ExportSettings();

        public int taskId { get; set; }
        /// <summary>
        /// The PdfSharp document for the job; the constructor leaves it null.
        /// </summary>
        public PdfDocument document { get; set; }

        /// <summary>
        /// filePath is the one required location: for C:\exports\r.pdf, fileName is r.pdf and
        /// directoryPath is C:\exports, while a bare file name gives an empty directoryPath. A null
        /// exportConfig keeps the default ExportSettings.
        /// </summary>
        public ExportJobData(int jobId, string filePath, int taskId, ExportSettings? exportConfig = null)
        {
            this.jobId = jobId;
            this.filePath = filePath; //Required Path
            this.taskId = taskId;
            // Extract the file name without the path
            fileName = System.IO.Path.GetFileName(filePath);

            // Get the directory path
            directoryPath = System.IO.Path.GetDirectoryName(filePath);

            if (exportConfig != null)
            {
                this.exportConfig = exportConfig;
            }
        }
    }

    public class SecurityParams
    {
        /// <summary>
        /// Plain permission flags, all false unless set.
        /// </summary>
        public bool PermitAnnotations { get; set; }
        public bool PermitAssembleDocument { get; set; }
        public bool PermitExtractContent { get; set; }
        public bool PermitFormsFill { get; set; }
        public bool PermitFullQualityPrint { get; set; }
        public bool PermitModifyDocument { get; set; }
        public bool PermitPrint { get; set; }
    }
}
