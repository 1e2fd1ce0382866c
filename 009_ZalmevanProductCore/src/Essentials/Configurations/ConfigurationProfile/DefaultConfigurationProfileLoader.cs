/*
 * Loads the default configuration profiles of one type from a spreadsheet and matches each row
 * against the stored profile. Load gives ExcelLoader a callback for each row and uses the type's
 * name as the sheet name. Each row is marked as a default, versioned profile and compared with the
 * stored profile that has the same id and profile type. It is stored only if it is new or has a
 * higher version. The row is then put in the cache and passed to the optional callback. For
 * management profiles during a patch, it also starts role expansion.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    public class DefaultConfigurationProfileLoader
    {
        public static void Load<T>(string configFile, Dictionary<int, T> configCacheRef = null, Func<T, bool> callBack = null, Func<T, T> CPICallBack = null, bool isPatch = false) where T : ConfigurationProfileInfo
        {
            var pureType = typeof(T);
            // If the caller gives no cache, a local dictionary is used. Rows are still processed,
            // but the caller cannot see the cached results.
            configCacheRef = configCacheRef ?? new Dictionary<int, T>();

            Log.Info($"Initializing from {configFile} for loading defaultProfiles for {pureType.Name}...");
            Zalmevan.ProductCore.Essentials.ExcelToTable.ExcelLoader.LoadExcelSheet1<T>(configFile, pureType.Name, configProfileLoaded =>
            {
                configProfileLoaded.isDefault = true;
                configProfileLoaded.isVersionNeeded = true;
                // The UTC update time is also used as the creation time for new rows.
                configProfileLoaded.updateTime = DateTime.UtcNow;

                var configProfilePreserved = ConfigurationProfileInfo.Get<T>(configProfileLoaded.profileId, profileType: configProfileLoaded.profileType);
                if (configProfilePreserved == null)
                {
                    Log.Info($"Adding new profile definition: {configProfileLoaded.name}");
                    configProfileLoaded.creationTime = configProfileLoaded.updateTime;
                    // CPICallBack may return a different object. The returned object is the one
                    // stored and cached.
                    if (CPICallBack != null)
                        configProfileLoaded = CPICallBack.Invoke(configProfileLoaded);
                    ConfigurationProfileInfo.PreserveObject(configProfileLoaded);
                }
                else if (configProfilePreserved.version < configProfileLoaded.version)
                {
                    // Keeps the original creation time when an older version is replaced.
                    configProfileLoaded.creationTime = configProfilePreserved.creationTime;
                    Log.Info($"Updating existing profile definition: {configProfileLoaded.name}");
                    if (CPICallBack != null)
                        configProfileLoaded = CPICallBack.Invoke(configProfileLoaded);
                    ConfigurationProfileInfo.PreserveObject(configProfileLoaded);
                }

                // Runs even when the stored version is equal or higher. The cache then holds the
                // spreadsheet row, not the stored profile.
                configCacheRef[configProfileLoaded.profileId] = configProfileLoaded;


                if (callBack != null)
                {
                    // The callback's boolean result is not used.
                    callBack?.Invoke(configProfileLoaded);
                }

                if (configProfileLoaded.profileType == (int)ConfigurationProfileType.ManagementProfile && isPatch)
                {
                    Log.Info($"Patch: Role Expand : {configProfileLoaded.name}");
                    // Only rows of the management profile type reach this point, and only when
                    // isPatch is true.
                    RoleExpand.Begin(configProfileLoaded);
                }
                return true;
            });
        }
    }
}
