/*
 * Serves statistics for the admin-center dashboard on routes that accept GET and POST. The main
 * dashboard first reads a cached statistics string, and computes fresh statistics with
 * InitialSyncStatCalculator when that value is missing. Exchange and Azure figures come from two
 * separate collectors. EmberDataModelHelper wraps each result except the audit statistics, which
 * are returned as PeriodicStat builds them.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Helpers;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.License;
using System.Web.Http;
namespace Zalmevan.Office365.Controllers
{
    [RoutePrefix("office365/admincenter")]
    public class DashboardController : ApiController
    {
        [AcceptVerbs("GET", "POST"), Route("dashboards")]
        public object MainData()
        {
            // This is a direct cast, so a cached value that is not a string throws
            // InvalidCastException instead of reaching the fallback below.
            string statHolder = (string)(CacheManager.Get("o365ObjStat"));
            if (statHolder.IsNullOrEmpty())
            {
                // Computes statistics on demand for this request only. Its allStat goes to the
                // same model builder as the cached string, so both paths produce the same response
                // shape.
                InitialSyncStatCalculator stCalc = new InitialSyncStatCalculator(true, false);
                return EmberDataModelHelper.GetDashboardModel(stCalc.allStat);
            }
            return EmberDataModelHelper.GetDashboardModel(statHolder);
        }

        [AcceptVerbs("GET", "POST"), Route("exchangeStats")]
        public object Exchange()
        {
            // The full name selects the reporting web service collector. The unqualified
            // DataCollector on the Azure route is resolved through the using directives instead.
            var dash = Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector.GetData(1);
            return EmberDataModelHelper.GetGenericModel("exchangestats", dash);
        }

        [AcceptVerbs("GET", "POST"), Route("azureStats")]
        public object Azure()
        {
            var azureStat = DataCollector.GetStat(1);
            return EmberDataModelHelper.GetGenericModel("azurestats", azureStat);
        }

        [AcceptVerbs("GET", "POST"), Route("auditStats")]
        public object Audit(int tenantId, AggregatedType aggregatedType, DatePeriod datePeriod)
        {
            // tenantId and both enums are simple types, so Web API binds them from the query
            // string.
            var auditStat = PeriodicStat.GetPeriodicStat(tenantId, aggregatedType, datePeriod);
            return auditStat;
        }
    }
}
