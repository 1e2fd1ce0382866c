/*
 * Turns licensing records into default ResourceInfo configuration profiles and passes feature-pack
 * limits on to usage tracking. Load checks the record's version against the stored ResourceInfo
 * with the same id. It then notes the class type in a static cache and builds and stores a
 * ResourceInfo from the record. CreateUpdateUsageTracker hands a limit to ResourceManager.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    public class CpiLicensing
    {
        /// <summary>
        /// Created on the first Load. Its entries are empty CpiLicenseInfo objects keyed by class
        /// type, not the loaded records.
        /// </summary>
        public static Dictionary<string, CpiLicenseInfo> cacheByClassType { get; set; }
        public static bool Load(CpiLicenseInfo cpiLicenseInfo)
        {
            try
            {
                // Rejects records newer than the stored version. If nothing is stored, comparing
                // with null gives false, so loading goes on.
                if (cpiLicenseInfo.version > ConfigurationProfileInfo.Get<ResourceInfo>(cpiLicenseInfo.id)?.version) return false;
                if (cacheByClassType == null) cacheByClassType = new();
                // An existing entry for the class type is left as it is.
                if (!cacheByClassType.ContainsKey(cpiLicenseInfo.classType))
                    cacheByClassType[cpiLicenseInfo.classType] = new CpiLicenseInfo();
                PrepareResourceInfo(cpiLicenseInfo);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, cacheByClassType?.ToJsonString() ?? "");
                return false;
            }
            return true;
        }
        private static void PrepareResourceInfo(CpiLicenseInfo cpiLicenseInfo)
        {
            // The record's limit becomes limitUsage. The profile is flagged as default and
            // versioned.
            ResourceInfo resourceInfo = new ResourceInfo
            {
                profileId = cpiLicenseInfo.id,
                name = cpiLicenseInfo.name,
                profileClassType = cpiLicenseInfo.classType,
                resourceType = cpiLicenseInfo.resourceType,
                version = cpiLicenseInfo.version,
                limitUsage = cpiLicenseInfo.limit,
                isDefault = true,
                isVersionNeeded = true,
            };

            ConfigurationProfileInfo.PreserveObject(resourceInfo);
        }

        public static void CreateUpdateUsageTracker<T>(int? FeaturePackLimit, int serviceId = 0, int resourceType = 0)
        {
            var classType = typeof(T).FullName;
            // A null feature-pack limit is passed on as 0.
            int limit = FeaturePackLimit != null ? FeaturePackLimit.Value : 0;

            ResourceManager.CreateUpdateUsageTracker<T>(limit, serviceId, resourceType);
        }
    }
}
