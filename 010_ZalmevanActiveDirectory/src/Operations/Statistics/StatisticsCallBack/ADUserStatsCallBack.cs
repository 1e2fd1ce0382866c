/*
 * Dashboard statistic callback that copies an enabled count into the tenant record as its licensed
 * user count. The stat's concrete type is read by reflection, so it must expose scopeId, profileId
 * and enabled properties whose string forms parse as integers.
 */
using System.Reflection;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using System;




    // Updates the Licensed user count
namespace Zalmevan.ActiveDirectory.Operations.Statistics.StatisticsCallBack
{
    public class ADUserStatsCallBack
    {
        public static void FinalCallBack(ICrunchedStat crunchedStat)
        {
            try
            {
                var type = crunchedStat.GetType();
                // A missing property or null value makes int.Parse throw, and the empty catch ends
                // the callback without updating anything.
                var scopeId = int.Parse(type.GetProperty("scopeId")?.GetValue(crunchedStat)?.ToString());
                var profileId = int.Parse(type.GetProperty("profileId")?.GetValue(crunchedStat)?.ToString());
                // Only the tenant-wide row is used, meaning profileId 0 with a nonzero scopeId.
                // For example, scopeId 5, profileId 0 and enabled 120 set tenant 5's licensed
                // users to 120.
                if (profileId == 0 && scopeId != 0)
                {
                    int licensedUserCount = int.Parse(type.GetProperty("enabled").GetValue(crunchedStat)?.ToString());
                    AdTenantInfo.UpdateLicensedUsers(scopeId, licensedUserCount);
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
