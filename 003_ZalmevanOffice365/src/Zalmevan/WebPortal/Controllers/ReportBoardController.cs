/*
 * Offers two report-board actions under office365/reportBoard, each accepting GET or POST. One
 * returns a board when ReportAccessVerifier allows it and null otherwise. The other records that
 * the logged-in user viewed a board at a given URL and returns "OK".
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("office365/reportBoard")]
    [ApiController]
    public class ReportBoardController : ControllerBase
    {
        [AcceptVerbs("GET", "POST")]
        [Route("list")]
        public object ReportBoardList(int boardId)
        {
            // When the check fails, the null result is sent by ASP.NET Core's default formatters
            // as 204 No Content.
            return (ReportAccessVerifier.VerifyReportBoard(boardId) ? ReportBoardHelper.GetReportBoard(boardId): null);

        }

        [AcceptVerbs("GET", "POST")]
        [Route("auditReportBoardAccess")]
        public string auditReportBoardAccess(int boardId, string url)
        {
            long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
            AccountAuditTracker.AddReportBoardOperationAuditTrack(loggedInUserId, ModulesEnum.SITE, SubModulesEnum.REPORT_BOARD, ActionName.VIEW_REPORT_BOARD, boardId, url);
            return "OK";
        }

    }
}
