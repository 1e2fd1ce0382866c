/*
 * Callback for a crunched user stat. It reads scopeId, profileId and licensed from the stat by
 * reflection. For a scope-level row, it calls UpdateLicensedUsers on a type resolved by full name,
 * passing the scope id and the licensed count. A missing property or a null value throws here;
 * when reached through PostCollectionConfig.CallBackService, that exception is logged.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class PostCollectionProgress
    {
        public static void AADUserStatsCallBack(ICrunchedStat crunchedStat)
        {
            var statObjType = crunchedStat.GetType();
            int scopeId = int.Parse(statObjType.GetProperty("scopeId").GetValue(crunchedStat).ToString());
            int profileId = int.Parse(statObjType.GetProperty("profileId").GetValue(crunchedStat).ToString());

            // Only rows with profileId 0 and a non-zero scopeId are forwarded; if the type or
            // method cannot be found, nothing happens.
            if(profileId == 0 && scopeId != 0)
            {
                int licensedUserCount = int.Parse(statObjType.GetProperty("licensed").GetValue(crunchedStat).ToString());

                var tenantInfoType = ReportConfigCache.GetPersistentModelTypeForFullName("Zalmevan.Office365.Operations.LocalCache.TenantInfoCache");
                var  updateLicensedUserCount = tenantInfoType?.GetMethod("UpdateLicensedUsers");
                if(updateLicensedUserCount != null)
                {
                    updateLicensedUserCount.Invoke(null, new object[]{scopeId, licensedUserCount});
                }
            }
        }
    }
}
