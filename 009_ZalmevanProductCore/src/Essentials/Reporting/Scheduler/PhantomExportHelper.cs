/*
 * Gives the report exporter the page URL it loads to render a report. The URL is a
 * reportExport.html address with report, time and profile values, wrapped in a
 * signature-verification URL that redirects to it. Initialize registers UrlGenerator with
 * PhantomReportExporter.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using System;
using System.Globalization;
using System.Web;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

public class PhantomExportHelper
{
    private static string UrlGenerator(long profileId, ReportConfig info, string reportDetailsId, bool isHtml = false)
    {
        string signature = SignatureVerifier.GetSignature(profileId);
        string siteName = WebServerUtil.GetLocalHostEndPoint(InstallationConfig.siteName);

        string url = $"{siteName}/reportExport.html?reportId={info.reportId}&name={HttpUtility.UrlEncode(info.reportName)}&time={DateTime.UtcNow.ToString("F", CultureInfo.InvariantCulture)}&profileId={profileId}&reportDetailsId={reportDetailsId}";

        if (!isHtml)
        {
            // Exports that are not HTML get a fixed page width of 1920.
            url += "&width=1920";
        }

        // The whole inner URL is encoded, so its own query stays inside the redirectTo value.
        url = $"{siteName}/office365/authorize/verifySignaure?signature={signature}" +
                       $"&redirectTo=" + HttpUtility.UrlEncode($"{url}");
        return url;
    }

    public static void Initialize()
    {
        PhantomReportExporter.RegisterReportApiEndpointGenerator(UrlGenerator);
    }
}
