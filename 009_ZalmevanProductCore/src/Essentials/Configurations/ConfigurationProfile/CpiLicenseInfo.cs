/*
 * Holds one licensing record from configuration and works out how much of a resource's usage limit
 * is left. CheckResourceLimit finds the resource by class type, service and resource type, then
 * reads its usage tracker by profile, source and resource type.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using System;

namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    public class CpiLicenseInfo
    {
        public int id { get; set; }
        public string classType { get; set; }
        public int resourceType { get; set; }
        public string name { get; set; }
        public long licenseMask { get; set; }
        public int limit { get; set; }
        public int version { get; set; }
        internal static object CheckResourceLimit(string classTypeInfo, int resourceType = 0, int serviceId = 0, int sourceId = 0)
        {
            try
            {
                ResourceInfo resourceInfo = ResourceManager.Get(classTypeInfo, serviceId, resourceType);
                ResourceUsageTracker resourceUsageTracker = ResourceUsageTracker.Get(resourceInfo.profileId, sourceId, resourceType);
                // A limit of zero means unlimited and is returned as -1.
                if (resourceUsageTracker.limitUsage == 0) return -1;     // Unlimited usage
                // Example: a limit of 10 with 7 used returns 3.
                return (resourceUsageTracker.limitUsage - resourceUsageTracker.usageCount);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, classTypeInfo?.ToJsonString() ?? "");
                // Any failure in either lookup is logged, and zero remaining is returned.
                return 0;
            }
        }
    }
}
