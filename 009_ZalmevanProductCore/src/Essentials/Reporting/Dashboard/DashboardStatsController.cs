/*
 * Exposes the dashboard stats HTTP endpoints under api/dashboardStats. One endpoint returns the
 * crunched-stats config from the statically imported Get(), and another starts recomputation;
 * attributes limit the recompute endpoint to localhost callers and super admins.
 */
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Common;
using static Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource.CrunchedStatSourceMapperProvider;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard {
    [Route("api/dashboardStats")]
    [ApiController]
    public class DashboardStatsController : ControllerBase {
        [HttpGet]
        [Route("get/{type}")]
        public object Pull(string type) {
            return "";
        }

        [HttpGet]
        [Route("getCrunchedStatsConfig")]
        public object GetCrunchedStatsConfig() {
            return Get();
        }

        [HttpGet]
        [Route("RecomputeCrunchedStat")]
        [AllowLocalhostOnly, AllowSuperAdminOnly]
        public string RecomputeCrunchedStat(string statTypes, int userId, int scopeType, int tenantId = 1) {
            // tenantId becomes the scope id and userId the profile id. Recompute's boolean result
            // is turned into a status message.
            if (DashboardStatsCache.Recompute(statTypes, scopeType, tenantId, userId))
                return "Started Recompute Job Successfully";
            else
                return "Error while starting the Recompute job!";
        }
    }
}
