/*
 * Exposes two GET endpoints that return the scopes available for a feature. The first reads the
 * scopeType stored on the feature's cached config and passes it to the second. The second reads
 * the scope cache and leaves out scopes marked for deletion.
 */
using System;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Explorer;

namespace Zalmevan.ProductCore.Essentials.Reporting.Controllers;

[Route("api/scope")]
[ApiController]
public class ScopeController : ControllerBase
{
    [AcceptVerbs("GET")]
    [Route("getScopeDataByFeatureType")]
    public object GetScopeDataByFeatureType(int featureId, FeatureType featureType)
    {
        try
        {
            // Report, CustomReport and ReportWithDrillDown all read the report config; any feature
            // type not listed gives null.
            int? scopeType = featureType switch
            {
                FeatureType.Report or FeatureType.CustomReport => ReportConfigCache.Get(reportId: featureId).scopeType,
                FeatureType.Dashboard or FeatureType.AnomalyDashboard => DashboardConfigCache.Get(featureId).scopeType,
                FeatureType.Board => ReportBoard.ReportBoard.GetBoardFromCache(featureId).scopeType,
                FeatureType.Explorer => Explorer.Explorer.GetExplorer(featureId).scopeType,
                FeatureType.MonitoringActivityConfig => MonitoringEntityConfig.Get(featureId).scopeType,
                FeatureType.ReportWithDrillDown => ReportConfigCache.Get(reportId: featureId).scopeType,
                _ => null
            };
            
            // A null scopeType is only logged and is still passed on.
            if (!scopeType.HasValue)
            {
                Log.Warn($"Unknown feature type: {featureType} for featureId: {featureId}");
            }
                
            return GetScopeData(scopeType);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return Zalmevan.Configurations.Entities.ApiResponse.Error(ex.Message);
        }
    }

    [AcceptVerbs("GET")]
    [Route("getScopeData")]
    public object GetScopeData(int? scopeType)
    {
        // 0 returns an empty object, but null goes on and reads scope type 0 from the cache. So
        // GetScopeData(0) gives {}, while GetScopeData(null) gives the listed scopes of type 0.
        if (scopeType == 0) return new object();

        try
        {
            return ScopeInfoCache.GetEnumerator(scopeType ?? 0).Where(x => !x.IsDeleteScheduled).ToList();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return Zalmevan.Configurations.Entities.ApiResponse.Error(ex.Message);
        }
    }
}
