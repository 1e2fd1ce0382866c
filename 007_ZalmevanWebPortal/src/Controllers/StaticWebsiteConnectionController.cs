/*
 * Serves anonymous, demo-only endpoints that give a static site the enabled-service status, report
 * configs, product links and selected report columns. Most actions forward straight to static
 * wrappers on other controllers or to config caches. GetStaticData builds a JSON map from each
 * enabled service's product identifier to its root product's reports, and uses GetAllReports for
 * each lookup. Every action carries AllowDemoOnly, so outside demo mode each one returns Forbid
 * before its body runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.ProductSearch.Controllers;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Zalmevan.ProductCore.Filters.Encode;
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

using System.Linq;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/staticWebsiteConnection")]
    [ApiController]
    public class StaticWebsiteConnectionController : ControllerBase
    {
        [Route("staticData")]
        [AllowAnonymous]
        [SkipResponseTransform]
        [AllowDemoOnly]
        public IActionResult GetEnumData(string appname)
        {

            string statisEnum = GetStaticData();

            // The text is returned with status 200 even when GetStaticData fell back to an
            // exception message.
            return new ObjectResult(statisEnum)
            {
                StatusCode = 200
            };
        }

        /// <summary>
        /// Builds a map shaped like { productNameIdentifier: { "reports": { id: ReportConfig } } }
        /// for each enabled service. On any exception it logs the exception and returns its message
        /// instead of JSON.
        /// </summary>
        public static string GetStaticData()
        {
            try
            {
                Log.Info("Preparing Static Data...");

                // Only enabled services contribute entries.
                List<MicroserviceInfo> list = ServiceStatus.CurrentStatus().Where(x => x.isEnabled).ToList();

                Dictionary<string, object> staticData = new Dictionary<string, object>();

                foreach (MicroserviceInfo status in list )
                {
                    int productId = status.isRootProduct ? status.ServiceId : status.RootProductId;
                    // Reports are keyed by the root product's identifier, so a sub-service gets
                    // the same reports as its root product.
                    var newDic = new Dictionary<string, object>
                    {
                        { "reports", GetAllReports(status.RootProductNameIdentifier) }
                    };
                    // The indexer is used rather than Add, so a later service with the same
                    // identifier overwrites the earlier entry instead of throwing.
                    staticData[status.productNameIdentifier] = newDic;
                }

                return ("{0}").FormatWith(staticData.ToJsonString());
            }
            catch ( Exception ex )
            {
                Log.Exception(ex);
                return ex.Message;
            }
        }

        [Route("getProductLinks")]
        [AcceptVerbs("POST")]
        [CancelableQuery]
        [AllowAnonymous]
        [SkipResponseTransform]
        [AllowDemoOnly]
        public List<PSLinkClient> GetProductLinks(SearchQueryParams searchQueryParams, string productname, bool loadDataWithIndex = false)
        {
            // Passes true as the final argument on every call from this route.
            return ProductSearchController.GetProductLinksWrap(searchQueryParams, productname, loadDataWithIndex, true);
        }

        [Route("getSelectedColumnsList")]
        [AcceptVerbs("GET", "POST")]
        [AllowAnonymous]
        [SkipResponseTransform]
        [AllowDemoOnly]
        public Dictionary<string, object> GetSelectedColumnsList(int reportId, [FromBody] List<int> filterIdList, int filterId = 0,
            int scheduledReportId = 0, string usId = "", string unSavedFilterId = "", string tempPersistentModel = "", Guid customId = default, bool includeReportAllConfigs = false, string reportDetailsId = "")
        {
            // Forwards every argument unchanged: filterIdList is bound from the request body, and
            // the simple parameters from the query string.
            return ReportsController.GetSelectedColumnsListWrap(reportId, filterIdList, filterId, scheduledReportId, usId, unSavedFilterId, tempPersistentModel, customId, includeReportAllConfigs, reportDetailsId);
        }

        /// <summary>
        /// Always returns a new dictionary, which is empty when the app name has no cached reports.
        /// </summary>
        public static Dictionary<int, ReportConfig> GetAllReports(string appName)
        {
            Dictionary<int, ReportConfig> result = new Dictionary<int, ReportConfig>();
            if (ReportConfigCache.reportsByAppName.ContainsKey(appName))
            {
                // The one-argument Add is not a Dictionary member, so it resolves to an extension
                // method.
                result.Add(ReportConfigCache.reportsByAppName[appName]);
            }
            return result;
        }

        [AcceptVerbs("GET")]
        [Route("getServiceStatus")]
        [AllowAnonymous]
        [SkipResponseTransform]
        [AllowDemoOnly]
        public List<MicroserviceInfo> GetServiceStatus()
        {
            // Uses the same enabled-only filter as GetStaticData but returns the raw list.
            return ServiceStatus.CurrentStatus().Where(x => x.isEnabled).ToList();
        }

        [AcceptVerbs("GET", "POST")]
        [Route("reportConfigLoaderSettings")]
        [AllowAnonymous]
        [SkipResponseTransform]
        [AllowDemoOnly]        
        public object reportConfigLoaderSettings([FromBody] Dictionary<string, object> requiredParams)
        {
            // The loader's result is cast to Dictionary<string, object>, and the cast throws at
            // runtime if the result is any other type.
            return (Dictionary<string, object>)ReportConfigLoader.GetAllConfigs(requiredParams);
        }
    }
}
