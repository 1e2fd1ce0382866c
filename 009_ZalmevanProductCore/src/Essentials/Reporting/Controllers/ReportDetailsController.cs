/*
 * Exposes three POST endpoints under api/ReportDetails. Each builds a fresh ExtendedReportDetails
 * and returns its ApiResponse unchanged, so requests share no state through this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Reporting.Controllers
{
    [Route("api/ReportDetails")]
    [ApiController]
    public class ReportDetailsController : ControllerBase
    {
        // /api/ReportDetails/AddReportDetails
        [HttpPost]
        [Route("AddReportDetails")]
        public ApiResponse AddReportDetails(ReportDetails reportDetails)
        {
            ExtendedReportDetails extendedReportDetails = new ExtendedReportDetails();
            return extendedReportDetails.AddReportDetails(reportDetails);
        }

        //api/ReportDetails/GetReportDetails
        [HttpPost]
        [Route("GetReportDetails")]
        public ApiResponse GetReportDetails(int Id)
        {
            ExtendedReportDetails extendedReportDetails = new ExtendedReportDetails();
            return extendedReportDetails.GetReportDetails(Id);
        }

        //api/ReportDetails/DeleteReportDetails
        [HttpPost]
        [Route("DeleteReportDetails")]
        public ApiResponse DeleteReportDetails(int Id)
        {
            ExtendedReportDetails extendedReportDetails = new ExtendedReportDetails();
            return extendedReportDetails.DeleteReportDetails(Id);
        }
    }
}
