/*
 * Manages service accounts for Office 365 tenants: creating one for a tenant, listing stored
 * accounts with passwords removed, and updating an account's name and password. Creation reports
 * its outcome to an installation log in the background and, when it succeeds, notifies the
 * reporting web service setup for that tenant.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Management;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zalmevan.Office365.Controllers
{
    [RoutePrefix("office365/serviceAccounts")]
    public class ServiceAccountController : ApiController
    {
        [AcceptVerbs("GET")]
        [Route("create")]
        public bool Create(int tenantId)
        {
            var accInfo = ServiceAccountManagement.CreateServiceAccount(tenantId);
            // The installation-log call runs on a background task that is not awaited, so its
            // result or failure never affects the response. The status is "Done" only when an
            // account was created.
            Task.Run(() =>
            {
                HttpUtil.Get(WebSiteLink.installationLogUrl + "setupServiceAcc",
                    new Dictionary<string, string>
                    {
                        ["id"] = Tracker.installationId,
                        ["status"] = accInfo == null ? "Failed" : "Done"
                    });
            });
            if (accInfo != null)
            {
                Office365.Operations.Reporter.ReportingWebService.ReportingWebServiceSetup.PostServiceAccountUpdated(tenantId);
            }
            return accInfo != null;
        }

        [AcceptVerbs("GET")]
        [Route("list")]
        public object List()
        {
            // Passwords are stripped from the cached entries before they reach the client, and
            // only the count is tracked.
            var lists = ServiceAccountInfoCache.GetWithoutPassword();
            Tracker.UpdateAppEvent("ServiceAccounts-List", $"{lists.Count}");
            return lists;
        }

        [AcceptVerbs("POST")]
        [Route("update")]
        public string Update(string accountName, string password)
        {
            var result = ServiceAccountManagement.UpdateServiceAccountInfo(1, accountName, password);
            return result;
        }
    }
}
