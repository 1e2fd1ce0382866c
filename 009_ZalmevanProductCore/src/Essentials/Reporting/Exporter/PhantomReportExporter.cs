/*
 * Produces a report file by asking a registered callback for the report's endpoint and passing it,
 * with the output file name, to the raster engine.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Rasterizer;
using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter
{
    public class PhantomReportExporter
    {
        /// <summary>
        /// Must be set through RegisterReportApiEndpointGenerator before Export runs; it is static,
        /// so one registration serves every instance.
        /// </summary>
        static Func<long, ReportConfig, string, bool, string> reportApiEndpointGenerator;

        public static void RegisterReportApiEndpointGenerator(Func<long, ReportConfig, string, bool, string> reportApiEndpoint)
        {
            reportApiEndpointGenerator = reportApiEndpoint;
        }

        public int Export(long profileId, ReportConfig reportInfo, string fileName, string reportDetailsId)
        {
            bool isHtml = fileName.ToLower().EndsWith("html");
            var reportPrint = reportApiEndpointGenerator(profileId, reportInfo, reportDetailsId, isHtml);
            int result = RasterEngine.GeneratePdf(reportPrint, fileName);
            return result;
        }
    }
}
