/*
 * Runs four periodic aggregations for one tenant in a fixed order: file operations at list level,
 * page operations, sharing operations, then site level. Each map gets the same tenantId plus its
 * own scopeKey as scope conditions before its AggregateStats call. When no tenant is passed,
 * tenant 1 is used.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodAggregations
{
    public class AggregationHelper
    {
        public void AggregateStats(int tenantId = 1)
        {
            var con = new AuditFileOperationsAggregationMap();
            con.AddScopeCondition("tenantId", tenantId);
            con.AddScopeCondition("scopeKey", "listLevel");
            con.AggregateStats();

            var conPageOperation = new AuditPageOperationsAggregationMap();
            conPageOperation.AddScopeCondition("tenantId", tenantId);
            conPageOperation.AddScopeCondition("scopeKey", "pageDataListLevel");
            conPageOperation.AggregateStats();


            var sharingOperation = new AuditSharingOperationsAggregationMap();
            sharingOperation.AddScopeCondition("tenantId", tenantId);
            sharingOperation.AddScopeCondition("scopeKey", "sharingData");
            sharingOperation.AggregateStats();



            var con2 = new AuditSiteLevelAggregationMap();
            con2.AddScopeCondition("tenantId", tenantId);
            con2.AddScopeCondition("scopeKey", "siteLevel");
            // For HOUR periods only, scopeKey is named as a scope column that can be skipped when
            // fetching. Other period types are left out of this dictionary. It is set before
            // AggregateStats below so it applies to this run.
            con2.skippableScopeColumnInFetch = new Dictionary<PeriodType, List<string>>
            {
                [PeriodType.HOUR] = new List<string> { "scopeKey" }
            };
            con2.AggregateStats();

        }
    }
}
