using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using NHibernate.Criterion;
using NPOI.HSSF.UserModel;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ReportExportTests
    {
        public ReportExportTests(ProductStart start) { }

        // A signed-in super admin sends the admin actions report, filtered to two stored rows, as a download link
        // through api/reports/notify/async, as CSV and as XLS: the export runs in the background and stores the file's
        // row, and the link's route api/fileDownload/scheduledReports hands out the file. A report id that doesn't
        // exist gets no task from api/reports/download/async.
        [Fact]
        public void StoredRowsExportedAsCsvAndXlsAreDownloadedThroughTheirLink()
        {
            AdminAuditReport.Define();
            var target = "export-" + Guid.NewGuid().ToString("N");
            var admin = new Account
            {
                id = 7261, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Export Admin", loginName = "export.admin@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Disable", targetName = target, whatTime = DateTime.UtcNow }));
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-1) }));
            }

            foreach (var format in new[] { FileExtension.CSV, FileExtension.XLS })
            {
                var file = Download(admin.id, AdminAuditReport.ReportId, format, target);
                Assert.EndsWith("." + format.ToString().ToLower(), file.Key);
                var rows = format == FileExtension.CSV
                    ? System.Text.Encoding.UTF8.GetString(file.Value).Split('\n').Select(line => line.Trim('\r', '\uFEFF')).Where(line => line != "").ToList()
                    : SheetRows(file.Value);
                // The names of the report's columns (config/essentials/reportAttributesConfig.xls), then one line a stored
                // row; with no licence pack (the licence stays in force) every column of the report is premium and its
                // values are masked, in the file as in the report view.
                var masked = "******,******,******,******,******";
                Assert.Equal(new[] { "Time,Action,Target,Done by,Details", masked, masked }, rows);
            }

            using (new SignedInRequest(admin.id))
            using (MicroserviceContext.ForProduct(1))
            {
                var answer = (Dictionary<string, object>)new ReportsController().DownloadReportAsync(Info(880199, FileExtension.CSV, target));
                Assert.Equal(0, answer["taskId"]);
            }
        }

        // A scheduled export that overwrites its file (the same report name in the schedule's folder) writes a workbook
        // smaller than the earlier run's: the file then holds the new workbook alone, which opens with its one row.
        [Fact]
        public void XlsxWrittenOverALongerEarlierExportOpensWithTheNewRowsAlone()
        {
            AdminAuditReport.Define();
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            var columns = new Dictionary<long, List<string>> { { AdminAuditReport.ActionName, new List<string> { "Action", "string", "0" } } };
            foreach (var count in new[] { 500, 1 })
            {
                var sheet = new ExcelSheetManager();
                sheet.Create(path, columns);
                Assert.True(sheet.WriteXlsx(Enumerable.Range(0, count).Select(i => new Dictionary<int, object> { { AdminAuditReport.ActionName, "Disable " + i } }).ToList()));
            }
            var package = NPOI.OpenXml4Net.OPC.OPCPackage.Open(path, NPOI.OpenXml4Net.OPC.PackageAccess.READ);
            var rows = new NPOI.XSSF.UserModel.XSSFWorkbook(package).GetSheetAt(0);
            var cells = Enumerable.Range(0, rows.LastRowNum + 1).Select(i => rows.GetRow(i).GetCell(0).ToString()).ToList();
            package.Revert();
            System.IO.File.Delete(path);
            Assert.Equal(new[] { "Action", "Disable 0" }, cells);
        }

        private static ScheduledReportInfo Info(int reportId, FileExtension format, string target) => new ScheduledReportInfo
        {
            exportFormat = (int)format, mailReportAs = MailReportAs.DownloadableLink,
            reportsDetailsObject = new Dictionary<int, ReportDetails>
            {
                { reportId, new ReportDetails { reportId = reportId, easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) } } }
            }
        };

        // The route answers at once with the task id; the file's row is stored when the background export ends.
        private static KeyValuePair<string, byte[]> Download(long accountId, int reportId, FileExtension format, string target)
        {
            int before;
            using (DelegationContext.App)
                before = DBService.FetchDatabaseItems<ScheduledReportFileInfo>(Restrictions.Gt("fileId", 0)).Select(f => f.fileId).DefaultIfEmpty(0).Max();
            using (new SignedInRequest(accountId))
            using (MicroserviceContext.ForProduct(1))
            {
                var answer = (Dictionary<string, object>)new ReportsController().NotifyReportAsync(Info(reportId, format, target));
                Assert.NotEqual(0, answer["taskId"]);
            }
            ScheduledReportFileInfo stored = null;
            for (var wait = Stopwatch.StartNew(); stored == null && wait.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(500))
                using (DelegationContext.App)
                    stored = DBService.FetchDatabaseItems<ScheduledReportFileInfo>(Restrictions.Gt("fileId", before)).FirstOrDefault();
            Assert.NotNull(stored);
            using (new SignedInRequest(accountId))
            {
                var response = new FileDownloadController().DownloadScheduledReport(stored.fileId, stored.sign);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return new KeyValuePair<string, byte[]>(response.Content.Headers.ContentDisposition.FileName, response.Content.ReadAsByteArrayAsync().Result);
            }
        }

        private static List<string> SheetRows(byte[] workbook)
        {
            var sheet = new HSSFWorkbook(new System.IO.MemoryStream(workbook)).GetSheetAt(0);
            return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(row => row != null)
                .Select(row => string.Join(",", row.Cells.Select(cell => cell.ToString()))).ToList();
        }
    }
}
