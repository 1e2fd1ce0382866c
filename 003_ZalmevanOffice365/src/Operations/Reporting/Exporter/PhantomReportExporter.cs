/*
 * Exports a report as a rendered document. A URL for the report is built, and the rasterizer
 * renders that URL into the target file.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Rasterizer;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Extensions;
using System.Web;
using Zalmevan.ProductCore.Essentials.Configurations;
using log4net;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Operations.Reporting.Exporter {
    public class PhantomReportExporter {
        /// <summary>
        /// Set once through RegisterReportApiEndpointGenerator. Export calls it directly, so the
        /// generator must be registered before any export, or the call throws on the null delegate.
        /// </summary>
        private static Func<ReportConfig, List<PersistentObjects.ReportRule>, string, string, string, string, long, string> reportApiEndpointGenerator;
        public static void RegisterReportApiEndpointGenerator(Func<ReportConfig, List<PersistentObjects.ReportRule>, string, string, string, string, long, string> reportApiEndpoint) {
            reportApiEndpointGenerator = reportApiEndpoint;
        }
        public void Export(long profileId, ReportConfig reportInfo, string fileName, List<PersistentObjects.ReportRule> customFilters, string filterId, string tabGUID, string searchStr, string sortOptions) {
            // profileId is passed as the generator's last argument, even though it comes first in
            // Export's own parameter list.
            var reportInfoEndpoint = reportApiEndpointGenerator(reportInfo, customFilters, filterId, tabGUID, searchStr , sortOptions , profileId); 
            RasterEngine.GeneratePdf(reportInfoEndpoint, fileName);
        }
    }
}
