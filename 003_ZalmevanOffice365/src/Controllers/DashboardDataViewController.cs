/*
 * Serves dashboard data-view requests by passing the posted dashboard metadata or group-by request
 * to DataViewModelGenerator. The group-by endpoint checks report access first and, in dev mode,
 * adds performance stats to a non-null result.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.NewDbperformace;
using Microsoft.AspNetCore.Mvc;
using System;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.Office365.Controllers;

[Route("dashboard")]
[ApiController]
public class DashboardDataViewController : ControllerBase
{

    [AcceptVerbs("POST")]
    [Route("dataView/getDataView")]
    [CancelableQuery]
    public Object GetDataView([FromBody] DashboardMetadataModelObject dashboardMetadataModelObject, int dashboardId)
    {
        return DataViewModelGenerator.GetDataViewModel(dashboardMetadataModelObject, dashboardId);
    }

    [AcceptVerbs("POST", "GET")]
    [Route("dataView/getGroupByData")]
    [CancelableQuery]
    public Object GetGroupByData([FromBody] GroupByAggregationRequestBodyFormat body, int reportId, int dashboardId)
    {
        // Without report access the method returns null before any aggregation query runs.
        if (!DataViewModelGenerator.DoWeHaveGivenReportAccess(reportId))
        {
            return null;
        }
        var chartAPIResponseToClient = DataViewModelGenerator.GetGroupByAggregationData(body, reportId, dashboardId);
        // Stats are set only when a result exists, because assigning the field on null would
        // throw.
        if(chartAPIResponseToClient != null  && AppConfig.IsDevMode)
            chartAPIResponseToClient.performanceStats = DbPerformance.getDashBoardPerformanceScore(body);
        return chartAPIResponseToClient;
    }
}
