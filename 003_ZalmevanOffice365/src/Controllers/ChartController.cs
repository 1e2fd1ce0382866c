using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Filters.Encode;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// Controller to handle chart-related operations for Office365 application.
    /// This controller manages the generation and retrieval of chart data for dashboards and reports.
    /// </summary>
    [Route("office365/charts")]
    [CancelableQuery]
    [ApiController]
    [SkipResponseTransform]
    public class ChartController : ControllerBase
    {
        /// <summary>
        /// Gets chart configurations and metadata for a specific report, generating charts based on provided parameters.
        /// </summary>
        /// <param name="chartRequestParams">Request parameters containing chart configuration and dashboard metadata</param>
        /// <param name="reportId">ID of the report for which to generate charts</param>
        /// <param name="unSavedFilterId">Identifier for unsaved filters</param>
        /// <param name="usId">User selection identifier</param>
        /// <param name="reportDetailsId">Report details identifier</param>
        /// <param name="dontLimitDefaultCharts">Whether to skip limiting the number of default charts displayed</param>
        /// <returns>Chart configurations and metadata, or HTTP status code if access is denied</returns>
        [AcceptVerbs("GET", "POST")]
        [Route("getCharts")]
        [CancelableQuery]
        public object GetCharts([FromBody] ChartRequestParams chartRequestParams, int reportId, string unSavedFilterId = "", string usId = "", string reportDetailsId = "", bool dontLimitDefaultCharts = false)
        {
            // Any failure is logged and turned into null, so the client cannot tell an error apart
            // from an empty answer.
            try
            {
                // Access is checked by hand here, whereas GetChartData uses the
                // ReportAccessVerifier attribute instead.
                if(ReportAccessVerifier.Verify(reportId))
                {
                    return ReportChartHelper.PrepareCharts(chartRequestParams, reportId, unSavedFilterId, usId, reportDetailsId, dontLimitDefaultCharts);
                }
                // The 403 is sent back as the response body, not as the HTTP status, so the call
                // still completes with success.
                return 403;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }

            return null;
        }

        /// <summary>
        /// Gets the actual chart data values for a specific report, providing the data series needed for rendering charts.
        /// </summary>
        /// <param name="chartRequestParams">Request parameters containing chart configuration and dashboard metadata</param>
        /// <param name="reportId">ID of the report for which to retrieve chart data</param>
        /// <param name="unSavedFilterId">Identifier for unsaved filters</param>
        /// <param name="usId">User selection identifier</param>
        /// <param name="reportDetailsId">Report details identifier</param>
        /// <returns>List of dictionaries containing chart data, or null if error occurs</returns>
        [AcceptVerbs("GET", "POST")]
        [Route("getChartData")]
        [ReportAccessVerifier(Id = "reportId")]
        [CancelableQuery]
        public List<Dictionary<string, object>> GetChartData([FromBody] ChartRequestParams chartRequestParams, int reportId, string unSavedFilterId = "", string usId = "", string reportDetailsId = "")
        {
            try
            {
                // Only the first element of the tuple is returned to the client; the rest of
                // PrepareChartData's result is dropped.
                return ReportChartHelper.PrepareChartData(chartRequestParams, reportId, unSavedFilterId, usId, reportDetailsId).Item1;
            }
            catch(Exception exception)
            {
                // The error is logged and null is returned, so callers must treat null as "no
                // data".
                Log.Exception(exception);
            }

            return null;
        }
    }
}
