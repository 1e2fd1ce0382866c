/*
 * Drives PDF export through a headless Chrome instance. DownloadWebPage resolves the export
 * settings, adds a printInfo query parameter and an optional signed login wrapper to the page URL,
 * registers an ExportJobData in the static ExportJobs map and starts the browser. The page then
 * posts rendered PDF chunks back, and GeneratePDF merges them into the job's growing document,
 * saving to disk after every call. An index-page call inserts its pages at the front, then closes
 * the document and removes the job, so it must be the last call for that job. ExportReport builds
 * the report URL from the current delegation and microservice context before handing off to
 * DownloadWebPage, while UpdateTaskStatus and the limit and settings methods keep task and profile
 * storage in step.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.Web;
using System.Net;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;

using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.HeadlessChrome.HelperClass;
using static Zalmevan.ProductCore.HeadlessChrome.HelperClass.ChromeExportLog;

using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using PdfSharp.Pdf.Security;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Configurations.Serializers;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.DataBase.Pgsql.Performance;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.ProductCore.HeadlessChrome;
public class ChromeExporter
{
    /// <summary>
    /// File name UpdateDefaultArguments uses when the caller gives an empty or null one.
    /// </summary>
    private static string DefaultFileName = "ExportedFile";
    /// <summary>
    /// Filled by ExportReport: {0} local app endpoint, {1} product short name, {2} scope id, {3}
    /// scope filter value, {4} report id.
    /// </summary>
    private static string ReportEndPoint = "{0}/#/{1}/{2}/{3}/reports/{4}/1/20";
    private static string documentUserPassword = "";
    private static string documentOwnerPassword = "";
    private static SecurityParams securityParams = null;
    /// <summary>
    /// Last issued export job id; DownloadWebPage bumps it with Interlocked.Increment, so the first
    /// job is 1 and ids are unique within the process.
    /// </summary>
    private static int MAX_ExportJob_Id = 0;

    /// <summary>
    /// Jobs in flight keyed by export job id: DownloadWebPage adds an entry, GeneratePDF grows its
    /// document on each callback and removes it after the index page, and isJobExist and
    /// GetPageCount read it for the index-page template.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<long, ExportJobData> ExportJobs = new System.Collections.Concurrent.ConcurrentDictionary<long, ExportJobData>();

    /// <summary>
    /// The int id widens to the long key; an empty map short-circuits to false.
    /// </summary>
    public static bool isJobExist(int jobId)
    {
        return (ExportJobs.Count > 0) && ExportJobs.ContainsKey(jobId);
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for an unknown id, so callers check isJobExist
    /// first.
    /// </summary>
    private static ExportJobData GetExportJob(int jobId)
    {
        return ExportJobs[jobId];
    }

    /// <summary>
    /// Pages merged so far for the job, or 0 while the job has no document yet.
    /// </summary>
    public static int GetPageCount(int jobId)
    {
        ExportJobData exportJob = GetExportJob(jobId);

        if (exportJob != null && exportJob.document != null) {
            return (int)exportJob.document.PageCount;
        }

        return 0;
    }

    /// <summary>
    /// Only stores settings in the static securityParams; the password argument is not used and a
    /// fixed notice string is returned.
    /// </summary>
    public static string updatePdfPassword(string password, SecurityParams settings = null)
    {
        securityParams = settings;

        return "This option removed Contact JaneD";
    }

    /// <summary>
    /// Stores {"limit": limit} under the rendering key for the logged-in profile or, when isGlobal,
    /// for profile 0, which GetRenderingLimit reads as the global entry.
    /// </summary>
    public static object updateRenderPagesLimit(int limit, bool isGlobal)
    {
        var info = new Dictionary<string, int> { { "limit", limit } };
        int profileId = AppAuthenticator.GetLoggedInUserId();

        if (isGlobal)
        {
            profileId = 0;
        }

        return ProfileTypeAccountManager.Put(info, ChromeEngineHelpers.ExportRendringKey, ModulesEnum.Reporting, profileId);
    }

    /// <summary>
    /// A positive global limit wins, then a positive user limit, then 10: global 0 with user 25
    /// gives 25, global 50 with user 25 gives 50.
    /// </summary>
    private static int GetRenderingLimit()
    {
        var globalLimit = (Dictionary<string, int>)ProfileTypeAccountManager.Get(ChromeEngineHelpers.ExportRendringKey, ModulesEnum.Reporting, 0);

        var userLimit = (Dictionary<string, int>)ProfileTypeAccountManager.Get(ChromeEngineHelpers.ExportRendringKey, ModulesEnum.Reporting, AppAuthenticator.GetLoggedInUserId());

        if (globalLimit != null && (globalLimit["limit"] > 0))
        {
            return globalLimit["limit"];
        }
        else if (userLimit != null && (userLimit["limit"] > 0))
        {
            return userLimit["limit"];
        }

        return Convert.ToInt32(10);
    }

    /// <summary>
    /// Plain GET returning the response body as text; on any failure it logs and returns the stack
    /// trace, or a fixed message if that is null, so callers always get a string.
    /// </summary>
    public static string GetWebsocketInfo(string url)
    {

        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // A WebProxy with no address makes the request go direct instead of through the system
            // default proxy.
            request.Proxy = new WebProxy();

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            HeadlessChromeLog.Info("Error: " + ex.StackTrace);
            HeadlessChromeLog.Exception(ex);

            return ex.StackTrace ?? "Error while reading the request - Websocket";
        }
    }

    /// <summary>
    /// Wraps redirectUrl in the local app's verifySignaure route with a signature for profileId;
    /// URL-encoding keeps the target's own query string together as one redirectTo value.
    /// </summary>
    private static string GetProductUrlWithSignature(long profileId, string redirectUrl)
    {
        string signature = SignatureVerifier.GetSignature(profileId);
        string localAppEndPoint = ChromeEngineHelpers.GetLocalAppEndPoint();
        string url = "{0}/office365/authorize/verifySignaure?signature={1}&redirectTo={2}".FormatWith(localAppEndPoint, signature, HttpUtility.UrlEncode(redirectUrl));
        return url;
    }

    /// <summary>
    /// Profile 0 means the logged-in user; returns the stored ExportSettings passed through Get(),
    /// or null when nothing is stored.
    /// </summary>
    public static object GetMaskedUserExportSettings(long profileId = 0)
    {
        if (profileId == 0)
        {
            profileId = AppAuthenticator.GetLoggedInUserId();
        }

        object settings = ProfileTypeAccountManager.Get(
            ChromeEngineHelpers.ExportConfigKey,
            ModulesEnum.Reporting,
            profileId
        );

        if (settings != null)
        {
            var exportSettings = (ExportSettings)settings;
            var maskedSettings = exportSettings.Get();

            return maskedSettings;
        }

        return null;
    }

    /// <summary>
    /// Returns the value from ChromeEngine.StartRemoteInstance, or 0 after finishing the current
    /// task with an error when anything throws.
    /// </summary>
    public static int DownloadWebPage(string url, string filePath, int profileId = 0, ExportSettings? exportConfig = null, bool includeSignaure = true)
    {
        HeadlessChromeLog.Info("Downloading Web Page " + url + " -- " + filePath);
        // Needs an active task context: its taskId is stored on the job, and the task is the one
        // failed in the catch block.
        TaskInfo? taskInfo = TaskContext.GetCurrent();

        try
        {
            int taskId = taskInfo.taskId;

            // The same port goes to the browser launch and, inside printInfo, to the page itself.
            int port = NetworkUtil.GetFancyUnoccupiedPortNumber();
            // Key for ExportJobs and the printJobId the page sends back with each GeneratePDF
            // call.
            int currentExportJobId = System.Threading.Interlocked.Increment(ref MAX_ExportJob_Id);

            var queryString = HttpUtility.ParseQueryString(string.Empty);
            bool overrideConfigFromUrl = true;

            if (profileId == 0)
            {
                profileId = AppAuthenticator.GetLoggedInUserId();
            }

            var profileLevelConfig = (ExportSettings)ProfileTypeAccountManager.Get(
                ChromeEngineHelpers.ExportConfigKey,
                ModulesEnum.Reporting,
                profileId
            );

            // With no explicit config the profile's stored settings are used, or defaults; an
            // explicit config is instead written back as the profile's settings, because
            // overrideConfigFromUrl is still true in that branch.
            if (exportConfig == null)
            {
                if (profileLevelConfig != null)
                {
                    exportConfig = profileLevelConfig;
                    exportConfig.SecurePassword();
                }
                else
                {
                    exportConfig = new ExportSettings();
                }

                overrideConfigFromUrl = false;
            }
            else
            {

                exportConfig.SecurePassword();

                if (overrideConfigFromUrl)
                {
                    var config = exportConfig.GetSettings();

                    ProfileTypeAccountManager.Put(
                    config, ChromeEngineHelpers.ExportConfigKey,
                   ModulesEnum.Reporting, profileId
               );
                }
            }

            // size and orientation are cast straight to the enums, so the stored numbers must
            // match PaperSize and PaperOrientation members.
            PaperSize paperSize = (PaperSize)exportConfig.size;
            PaperOrientation orientation = (PaperOrientation)exportConfig.orientation;

            // printInfo carries what the page needs to render and call back, output path, port,
            // page limit, job id and paper layout, as one JSON value.
            queryString["printInfo"] = JsonConvert.SerializeObject(new Dictionary<string, dynamic> {
                { "path", filePath },
                { "port", port },
                { "renderPagesLimit", GetRenderingLimit() },
                { "printJobId", currentExportJobId },
                { "paperSize", paperSize },
                { "orientation", orientation },
        });

            // Joins with & when the URL already has a query, else with ?: a/b?x=1 becomes
            // a/b?x=1&printInfo=..., and a/b becomes a/b?printInfo=....
            url += url.IndexOf("?") > -1 ? "&" + queryString.ToString() :
                                                                                "?" + queryString.ToString();

            // When signed, the whole URL including printInfo becomes the encoded redirectTo of the
            // signature route.
            if (includeSignaure)
            {
                url = GetProductUrlWithSignature(profileId, url);
            }

            // Registered before the browser starts, so the first GeneratePDF callback finds the
            // job.
            ExportJobs.TryAdd(currentExportJobId, new ExportJobData(currentExportJobId, filePath, taskId, exportConfig));
            HeadlessChromeLog.Info($"Starting export {paperSize}, Orientation {orientation}, ${exportConfig.Get().ToJsonString(false)}");

            int jobId = ChromeEngine.StartRemoteInstance(url, port);

            HeadlessChromeLog.Info("Downloading Web Page Completed");

            return jobId;
        }
        catch (Exception e)
        {
            taskInfo.Finish(TaskResult.Error);
            HeadlessChromeLog.Exception(e);
        }

        return 0;
    }

    /// <summary>
    /// Returns -1 when there is no delegation context or no product short name is cached, otherwise
    /// DownloadWebPage's result.
    /// </summary>
    public static int ExportReport(long profileId, ReportConfig reportInfo, string filePath, string reportDetailsId, ReportDetails reportDetails, ExportSettings? settings = null)
    {
        int scopeId;
        string scopeFilterValue = "0";

        var endPoint = ReportEndPoint;
        DelegationContext delegationContext = DelegationContext.GetCurrentContext();

        if (delegationContext != null)
        {
            if (delegationContext.scopeData != null)
            {
                // A comma means several scope values, and the first and last characters are
                // stripped, so [3,5] becomes 3,5; a single value is used as is.
                if (delegationContext.scopeData.filter.value.Contains(",")) // multiple
                {
                    scopeFilterValue = delegationContext.scopeData.filter.value.Substring(1, delegationContext.scopeData.filter.value.Length - 2);
                }
                else
                {
                    scopeFilterValue = delegationContext.scopeData.filter.value;
                }
            }

            int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            scopeId = MicroserviceContext.GetCurrentContext().GetCurrentProductInfo().scopeId;

            string? productNameFromCache = MicroserviceConfigCache.GetMicroserviceById(productId)?.ShortName;

            if (productNameFromCache == null || productNameFromCache.IsNullOrEmpty())
            {
                HeadlessChromeLog.Error("Not able to find Product App");
                return -1;
            }

            string localAppEndPoint = ChromeEngineHelpers.GetLocalAppEndPoint();

            // With endpoint E, product P, scope 2, filter 3,5 and report 17 this gives
            // E/#/P/2/3,5/reports/17/1/20.
            endPoint = endPoint.FormatWith(localAppEndPoint, productNameFromCache, scopeId, scopeFilterValue, reportInfo.reportId);

            NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);

            // reportDetailsId is also the key UpdateTaskStatus uses to find the cached task and
            // report details.
            queryString["reportDetailsId"] = reportDetailsId;
            queryString["reportViewMode"] = reportDetails.reportViewMode.ToString();
            endPoint = endPoint + "?" + queryString.ToString();
        }
        else
        {
            HeadlessChromeLog.Error("Current Context not found");
            return -1;
        }

        // profileId is narrowed to int for DownloadWebPage.
        return DownloadWebPage(endPoint, filePath, (int)profileId, settings);
    }

    /// <summary>
    /// Draws a divider line, the footer text on the left and a page label on the right along the
    /// bottom of page, and returns the same page.
    /// </summary>
    private static PdfPage AddFooter(PdfPage page, int totalPageCount = 0, string footer = "")
    {
        XGraphics gfx = XGraphics.FromPdfPage(page);


        // Font size is 1% of the shorter side, so a 595 by 842 point page gets 5.95 point text.
        double minDimension = Math.Min((double)page.Width, (double)page.Height);
        double pointDimension = minDimension * 0.01;
        XFont font = new XFont("Calibri", pointDimension);
        XBrush grayBrush = XBrushes.Gray;

        XBrush brush = XBrushes.Gray;
        // An explicit footer wins; otherwise the branding tagline, or nothing when the tagline is
        // turned off.
        string footerText = footer.IsNullOrEmpty() ? (ProductConfig.brandingControl.showFooterTagline ? "Generated by ZalmeVan." : "") : footer;
        // GeneratePDF passes the page count right after appending, which equals this page's
        // 1-based number.
        string pageText = $"Page - {totalPageCount}";

        XSize footerSize = gfx.MeasureString(footerText, font);
        XSize pageSize = gfx.MeasureString(pageText, font);

        // The divider lands 10 points above the top of the footer text box (5 here plus 5 below),
        // and the text is drawn at page height minus half the text height minus 3.
        var centerYAxis = (page.Height - footerSize.Height - 5);
        var textCenterYAxis = (page.Height - footerSize.Height / 2 - 3);

        var pointX = 5;
        // pointY holds the x position that right-aligns the page label with a 5 point margin.
        var pointY = (page.Width - pageSize.Width - 5);

        XColor lineColor = XColors.Silver;
        double rectWidth = (double)page.Width - (pointX * 2);
        double lineThickness = 0.3;

        var adjustedLineWidth = centerYAxis - 5;
        gfx.DrawRectangle(new XSolidBrush(lineColor), pointX, adjustedLineWidth, rectWidth, lineThickness);

        gfx.DrawString(footerText, font, brush, pointX, textCenterYAxis);
        gfx.DrawString(pageText, font, brush, pointY, textCenterYAxis);

        return page;
    }

    /// <summary>
    /// Merges one base64 PDF chunk into the job's document, saves the whole document to filePath
    /// and returns its page count, or -1 on any failure, including an unknown jobId.
    /// </summary>
    public static int GeneratePDF(int jobId, string base64String, bool isIndexPage = false)
    {
        try
        {
            ExportJobData exportJob = ExportJobs[jobId];

            string fileName = exportJob.fileName;
            string filePath = exportJob.filePath;
            ExportSettings exportConfig = exportJob.exportConfig;

            // Protection needs both the flag and a non-empty password.
            bool isPasswordProtected = exportConfig.isPasswordProtected == true && exportConfig.password != null && !exportConfig.password.IsNullOrEmpty();

            // Installs a fallback font resolver once per process when none is set, so the footer
            // XFont can be built.
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new FailsafeFontResolver();
            }

            PdfDocument outPdf = exportJob.document;

            // The first chunk starts a fresh document. Later chunks of a protected export reopen
            // the file from disk with the password, since each save leaves it encrypted;
            // unprotected exports keep using the in-memory document.
            if (outPdf == null || outPdf.PageCount == 0)
            {
                outPdf = new PdfDocument
                {
                    PageMode = PdfPageMode.FullScreen, // Set fullscreen mode
                    ViewerPreferences = { FitWindow = true },
                    Info = { Author = ProductConfig.productName, Creator = ProductConfig.productName }
                };
            }
            else if (isPasswordProtected)
            {
                outPdf = PdfReader.Open(filePath, exportConfig.password, PdfDocumentOpenMode.Modify);
            }

            // Convert Base64 to bytes
            byte[] pdfBytes = Convert.FromBase64String(base64String);

            int newIndex = 0;

            // Load the PDF from a stream
            // Import all pages from the current PDF
            using (MemoryStream ms = new MemoryStream(pdfBytes))
            {
                // Import mode is what allows copying pages into outPdf; protected exports add
                // Modify.
                PdfDocument pdfDocumentToMerge = PdfReader.Open(ms, exportConfig.password, (isPasswordProtected) ? PdfDocumentOpenMode.Import | PdfDocumentOpenMode.Modify : PdfDocumentOpenMode.Import);

                foreach (PdfPage page in pdfDocumentToMerge.Pages)
                {
                    PdfPage addedPage;

                    // Index pages go to the front in order, positions 0, 1, 2, and get no footer;
                    // content pages are appended and footered with their page number.
                    if (isIndexPage)
                    {
                        addedPage = outPdf.InsertPage(newIndex, page);
                        newIndex++;
                    }
                    else
                    {
                        addedPage = outPdf.AddPage(page);
                    }

                    if (isIndexPage == false)
                    {
                        addedPage = AddFooter(addedPage, outPdf.PageCount, exportConfig.footer);
                    }
                }
            }

            PdfSecuritySettings securitySettings = outPdf.SecuritySettings;

            // Encryption is reapplied on every save: the owner password is the configured one,
            // which the reopen above uses, and the user password is the same text with a User-
            // prefix.
            if (isPasswordProtected)
            {
                PdfStandardSecurityHandler securityHandler = outPdf.SecurityHandler;
                securityHandler.SetEncryption(PdfStandardSecurityHandler.DefaultEncryption.V5);


                securitySettings.UserPassword = "User-" + exportConfig.password;
                securitySettings.OwnerPassword = exportConfig.password;
            }

            outPdf.Options.CompressContentStreams = true;
            outPdf.Options.NoCompression = false;
            // Saving after every chunk means the file on disk always holds all pages received so
            // far.
            outPdf.Save(filePath);
            exportJob.document = outPdf;

            // The index page ends the job: the document is closed and the entry removed, so later
            // chunks for this id fail with -1.
            if (isIndexPage)
            {
                outPdf.Close();
                ExportJobs.TryRemove(jobId, out _);

                using (SystemResourceChecker sysResourceChecker = new())
                {
                    sysResourceChecker.PrintChromeEngineMetrics();
                }
            }

            HeadlessChromeLog.Info($"{fileName} updated {outPdf.FileSize} - {outPdf.PageCount}");

            return (int)outPdf.PageCount;
        }
        catch (Exception e)
        {
            HeadlessChromeLog.Exception(e);

            using (SystemResourceChecker sysResourceChecker = new())
            {
                sysResourceChecker.PrintChromeEngineMetrics();

                return -1;
            }
        }
    }

    /// <summary>
    /// Pushes progress from the page into the task cached under reportDetailsId. It always returns
    /// OK and does nothing when no task is cached for that id.
    /// </summary>
    public static string UpdateTaskStatus(string reportDetailsId, string message = "", int taskStatus = -1, int exportedCount = -1, bool isForceUpdate = false)
    {
        TaskInfo? taskInfo = BrowserTabCache.Get<TaskInfo>(reportDetailsId, "TaskInfo");

        if (taskInfo != null)
        {
            // Setting the task context lets ReportExportLog.GetCurrentLog find this task's log.
            using (TaskContext.SetTaskContext(taskInfo))
            {
                ReportExportLog exportLog = ReportExportLog.GetCurrentLog();

                if (exportLog != null)
                {
                    var details = BrowserTabCache.Get<ReportDetails>(reportDetailsId, "ReportDetails");

                    int reportId = (int)details.reportId;
                    bool updateDomain = false;

                    // The message is updated when non-empty or forced, the count when positive,
                    // and clients are notified once, only if either happened.
                    if (!message.IsNullOrEmpty() | isForceUpdate)
                    {
                        ReportExportLog.UpdateStatusMessageOnCurrentRunningLog(message);
                        updateDomain = true;
                    }

                    if (exportedCount > 0)
                    {
                        ReportExportLog.UpdateExportDataCountOnCurrentlyRunningLog(exportedCount);
                        updateDomain = true;
                    }

                    if (updateDomain)
                    {
                        taskInfo.UpdateClients(exportLog.ToString());
                    }
                }

                // -1 leaves the status alone; any other number is cast to TaskStatus.
                if (taskStatus != -1)
                {
                    TaskStatus taskStatusToChange = (TaskStatus)taskStatus;
                    taskInfo.UpdateStatus(taskStatusToChange);
                }
            }
        }

        return "OK";
    }

    /// <summary>
    /// Fills an empty file name and location; the default location is a new GUID folder under
    /// tempRoot with a timestamp subfolder on a 12-hour clock with AM/PM. The folder is then
    /// created.
    /// </summary>
    private static void UpdateDefaultArguments(ExportArguments arguments)
    {
        if (arguments.fileName == "" || arguments.fileName == null)
        {
            arguments.fileName = DefaultFileName;
        }

        if (arguments.exportLocation == "" || arguments.exportLocation == null)
        {
            arguments.exportLocation = ProductFolder.tempRoot + $"\\{Guid.NewGuid()}" + "\\" + DateTime.Now.ToString("dd-MM-yy-hh-mm-ss-tt");
        }

        InitailizeContainer(arguments.exportLocation);
    }

    private static void InitailizeContainer(string exportLocation)
    {
        DirectoryUtil.CreateDirectoryIfNotExist(exportLocation);

        HeadlessChromeLog.Info("Directory initialized for " + exportLocation);
    }

    /// <summary>
    /// Marks the task Preparation, fills defaults, starts the browser export to location\fileName,
    /// records that path as a scheduled report file and returns its download URL. The record is
    /// written right after the browser starts, not after the PDF chunks arrive.
    /// </summary>
    public static string DownloadWebPage(ExportArguments exportArguments, int profileId = 0)
    {
        TaskInfo? taskInfo = TaskContext.GetCurrent();
        taskInfo.UpdateStatus(TaskStatus.Preparation);

        HeadlessChromeLog.Info("Downloading Web Page...." + "$" + exportArguments.ToJsonString(false));

        UpdateDefaultArguments(exportArguments);
        DownloadWebPage(exportArguments.sourceUrl, exportArguments.exportLocation + "\\" + exportArguments.fileName, profileId);

        string downloadPath = exportArguments.exportLocation + "\\" + exportArguments.fileName;
        ScheduledReportFileInfo fileInfo = new(downloadPath, DateTime.Now, false);

        return SaveFile(fileInfo);

    }

    /// <summary>
    /// Inserts the file record and returns the download URL computed from it.
    /// </summary>
    private static string SaveFile(ScheduledReportFileInfo fileInfo)
    {
        DBService.Insert(fileInfo);
        return fileInfo.ComputeDownloadUrl();
    }

    /// <summary>
    /// Downloads url and writes the bytes to a timestamped PDF under tempRoot; a failed download is
    /// logged at Dev level and leaves no file.
    /// </summary>
    public static void ExportPdfByBlob(string url)
    {
        byte[] blobData = null;

        try
        {
            using (WebClient client = new WebClient())
            {
                blobData = client.DownloadData(url);
            }
        }
        catch (Exception ex)
        {
            HeadlessChromeLog.Dev("Error downloading blob data: " + ex.Message);
        }

        if (blobData != null)
        {
            // Names have one-second resolution, so two calls in the same second target the same
            // file and File.Create overwrites it.
            string fileName = "\\Sample-Stream-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";

            string filePath = ProductFolder.tempRoot + fileName;

            // Create a FileStream to write the binary data to the PDF file
            using (FileStream fileStream = File.Create(filePath))
            {
                // Write the binary data to the file
                BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(blobData, 0, blobData.Length);
                binaryWriter.Close();

                HeadlessChromeLog.Dev("PDF created successfully.");
            }
        }
    }

    /// <summary>
    /// Writes blobData to a timestamped PDF under tempRoot; null input does nothing.
    /// </summary>
    public static void ExportPdfByBlob(byte[] blobData)
    {
        if (blobData != null)
        {
            string fileName = "\\Sample-Stream-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";

            string filePath = ProductFolder.tempRoot + fileName;
            string pdfPath = ProductFolder.tempRoot + fileName;

            string tempFolderPath = Path.GetTempPath();
            string file = "Sample-Stream-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
            string getPdfPath = Path.Combine(tempFolderPath, file);

            HeadlessChromeLog.Dev("Inside PDF path created successfully. " + getPdfPath);

            File.WriteAllBytes(pdfPath, blobData);

            // Create a FileStream to write the binary data to the PDF file
            using (FileStream fileStream = File.Create(pdfPath))
            {
                // Write the binary data to the file
                BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(blobData, 0, blobData.Length);
                binaryWriter.Close();

                HeadlessChromeLog.Dev("PDF created successfully.");
            }
        }
    }
}
