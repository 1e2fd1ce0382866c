/*
 * Runs a report for an internal caller. It first checks access to the report, then sets up query
 * cancellation for the request, and calls ReportsController.reports with the same arguments only
 * when both steps pass. Either step's error response is returned as it is, and the report's
 * result, whatever it is, becomes the data of a success response.
 */
using System.Diagnostics.CodeAnalysis;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Http;

namespace Zalmevan.ProductCore.Essentials.Reporting.Controllers;

public class InternalReportController
{
    public static ApiResponse internalReportsApi([NotNull] HttpContext httpContext, int reportId, int pageIndex, long pageSize, ReportDetails reportDetails, 
                                                        string filterId = "", string unSavedFilterId = "", string usId = "", string sortOptions = null, 
                                                        bool getCount = false, bool sendCountInResponse = false, string reportDetailsId = "",
                                                        bool transform = true, string source = "", bool skipIntermediateView = false)
    {
        var verifyResponse = ReportAccessVerifier.internalVerify(httpContext, reportId);

        if (verifyResponse.statusCode == ApiResponse.ERROR_CODE)
        {
            return verifyResponse;
        }

        // Runs only after the access check passes; an error here also ends the call before the
        // report is built.
        verifyResponse = CancelableQuery.internalCancelableQuery(httpContext);

        if (verifyResponse.statusCode == ApiResponse.ERROR_CODE) return verifyResponse;

        object reponse = new ReportsController().reports(reportId, pageIndex, pageSize, reportDetails, filterId, unSavedFilterId, usId, sortOptions, getCount,
                                                            sendCountInResponse, reportDetailsId, transform, source, skipIntermediateView);
        
        return new ApiResponse { statusCode = ApiResponse.SUCCESS_CODE, data = reponse };
    }
}
