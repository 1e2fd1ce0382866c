/*
 * Exposes the api/download endpoints that the headless browser page and local tooling call during
 * an export. They cover websocket info, switching the engine command or binary path, relaying
 * progress and log lines, uploading rendered PDF chunks to ChromeExporter.GeneratePDF, rendering
 * the index-page template, and reading settings or setting the page limit. Each action is a thin
 * pass-through, and the engine and websocket actions carry the localhost attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using Zalmevan.Common.Extensions;

using Zalmevan.ProductCore.Essentials.Security;

using Zalmevan.ProductCore.DataBase.Pgsql.Performance;

using Zalmevan.ProductCore.HeadlessChrome.HelperClass;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;

namespace Zalmevan.ProductCore.HeadlessChrome.Controller;


[Route("api/download")]
[ApiController]
public class ChromeExportController : ControllerBase
{
    /// <summary>
    /// Returns the raw response text, or the stack trace on failure, from
    /// ChromeExporter.GetWebsocketInfo.
    /// </summary>
    [HttpGet]
    [Route("getWebsocketInfo")]
    [AllowLocalHostApp]
    public dynamic getWebsocketInfo(string url)
    {
        string websocketInfo = ChromeExporter.GetWebsocketInfo(url);

        return websocketInfo;
    }

    [HttpGet]
    [Route("switchOldCommand")]
    [AllowLocalhostOnly]
    public string SwitchOldCommand()
    {
        ChromeEngine.SwitchOldExeCommand();

        return "OK";
    }

    [HttpGet]
    [Route("updateBinaryPath")]
    [AllowLocalhostOnly]
    public string UpdateBinaryPath(string path = "")
    {
        return ChromeEngine.UpdateBinaryPath(path);
    }

    /// <summary>
    /// The -1 and empty defaults tell ChromeExporter.UpdateTaskStatus to skip each kind of update.
    /// </summary>
    [HttpGet]
    [Route("updateTaskStatus")]
    public string UpdateTaskStatus(string reportDetailsId, string message = "", int taskStatus = -1, int exportedCount = -1, bool isForceUpdate = false)
    {
        return ChromeExporter.UpdateTaskStatus(reportDetailsId, message, taskStatus, exportedCount, isForceUpdate);
    }

    /// <summary>
    /// Logs a line tagged with the export job id: type 3 goes to Error, 2 to Dev, 1 to Troubleshoot
    /// and anything else to Info, with the body appended as JSON.
    /// </summary>
    [HttpGet, HttpPost]
    [Route("progressUpdate")]
    public dynamic ProgressUpdate(int id, string progressInfo, [FromBody] dynamic data, int type = 0)
    {
        var jsonData = JsonConvert.SerializeObject(data);
        var dataString = jsonData != null ? jsonData.ToString() : "";

        if (type == 3) // Error
            ChromeExportLog.HeadlessChromeLog.Error($"ExportJobId {id},  {progressInfo} {dataString}");
        else if (type == 2) // DEV
            ChromeExportLog.HeadlessChromeLog.Dev($"ExportJobId {id},  {progressInfo} {dataString}");
        else if (type == 1) // Troubleshoot
            ChromeExportLog.HeadlessChromeLog.Troubleshoot($"ExportJobId {id}, {progressInfo} {dataString}");
        else // INFO
            ChromeExportLog.HeadlessChromeLog.Info($"ExportJobId {id}, {progressInfo} {dataString}");

        return "OK";
    }

    /// <summary>
    /// Returns the merged page count, or -1 if the job is unknown or the chunk fails to merge.
    /// </summary>
    [HttpPost]
    [Route("generatePdf")]
    public int GeneratePdf(int jobId, [FromBody] Base64Data bodyObject, bool isIndexPage = false)
    {
        int result = ChromeExporter.GeneratePDF(jobId, bodyObject.data, isIndexPage);
        return result;
    }

    [HttpGet]
    [Route("success")]
    public void UpdateSuccessInfo(string fileName = "")
    {
        ChromeExportLog.HeadlessChromeLog.Info("ExportEngine Exported " + fileName + " successfully.");
    }

    /// <summary>
    /// Renders the index-page template for a job still in ExportJobs after setting data.pages to
    /// the pages merged so far; returns an empty string when data is missing or the job is unknown.
    /// </summary>
    [HttpGet, HttpPost]
    [Route("getDynamicContent")]
    [AllowLocalHostApp]
    public string? GetDynamicContent(int templateId, [FromBody] ChromeExportIndexPage data)
    {
        if (data != null)
        {
            if (ChromeExporter.isJobExist(data.jobId))
            {
                data.pages = ChromeExporter.GetPageCount(data.jobId);

                // The model reaches the template under the name registered for
                // ChromeExportIndexPage, alongside filtersAppliedCount, which is 0 when
                // unsavedFilters is null.
                var variables = new Dictionary<string, object>
                    {
                        { PersistentModelInfo.Items[typeof(ChromeExportIndexPage).FullName].name , data }
                    };

                variables["filtersAppliedCount"] = data.unsavedFilters != null ? data.unsavedFilters.Count() : 0;

                return EmailTemplateHandler.getTemplateBody(templateId, variables);
            }
            else
            {
                ChromeExportLog.HeadlessChromeLog.Error($"Job id ${data.jobId} is not exist in the jobs");
            }
        }
        else
        {
            ChromeExportLog.HeadlessChromeLog.Error($"No data sent to get dynamic content for index page.");
        }

        return "";
    }


    [HttpGet, HttpPost]
    [Route("getExportSettings")]
    public object? GetExportSettings()
    {
        return ChromeExporter.GetMaskedUserExportSettings();
    }

    /// <summary>
    /// isGlobal defaults to true, so a call without it writes the global limit, which
    /// GetRenderingLimit prefers over any user's limit.
    /// </summary>
    [HttpGet]
    [Route("updateRenderPagesLimit")]
    public object updateRenderPagesLimit(int limit, bool isGlobal = true)
    {
        return ChromeExporter.updateRenderPagesLimit(limit, isGlobal);
    }
}
