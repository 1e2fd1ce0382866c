/*
 * Decides whether a cache loader instance may load, using per-plugin rules and the current service
 * status. ProcessConfig fills the static index, grouped by plugin name and then by trimmed
 * instance key. VerifyAccessForCacheLoaderInstance reads that index together with
 * ServiceStatus.CurrentStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class MicroserviceCacheLoaderConfig : IMicroserviceId
    {
        internal static Dictionary<string, Dictionary<string, List<MicroserviceCacheLoaderConfig>>> configByCacheLoaderUniqueInstanceKey = new Dictionary<string, Dictionary<string, List<MicroserviceCacheLoaderConfig>>>();
        public int ServiceId { get; set; }

        public string CacheLoaderType { get; set; }
        public string CacheLoaderInstanceUniqueKey { get; set; }
        public bool IsAllowedToLoad { get; set; }

        /// <summary>
        /// Returns true at once if an enabled root or preload-enabled service's plugin has rules
        /// for the key. If the key has rules elsewhere, it returns true only when a rule for an
        /// enabled service allows loading. Unknown keys return true. Example: rules only under
        /// plugin A, one row for enabled, non-root service 5 with IsAllowedToLoad false, gives
        /// false.
        /// </summary>
        public static bool VerifyAccessForCacheLoaderInstance(string cacheLoaderUniqueKey)
        {
            try
            {
                var licenses = ServiceStatus.CurrentStatus().Where(x => x.isEnabled);
                foreach (var ln in licenses.Where(x => x.isRootProduct || x.isPreLoadEnabled))
                {
                    //license is occupied now verify permission
                    if (configByCacheLoaderUniqueInstanceKey.ContainsKey(ln.pluginName) && configByCacheLoaderUniqueInstanceKey[ln.pluginName].ContainsKey(cacheLoaderUniqueKey))
                    {
                        return true;
                    }
                }

                //verify block first
                if (configByCacheLoaderUniqueInstanceKey.Any(x => x.Value.ContainsKey(cacheLoaderUniqueKey)))
                {
                    // The rows are ORed, and rows whose service is not enabled are ignored.
                    bool resultRaw = false;
                    foreach (var item in configByCacheLoaderUniqueInstanceKey.Values)
                    {
                        if (item.ContainsKey(cacheLoaderUniqueKey))
                        {
                            foreach (var configItem in item[cacheLoaderUniqueKey])
                            {
                                if (licenses.Any(x => x.ServiceId == configItem.ServiceId))
                                {
                                    resultRaw |= configItem.IsAllowedToLoad;
                                }
                            }
                        }
                    }

                    if (!resultRaw)
                    {
                        //block is checked under config rule
                        return false;
                    }
                    return true;
                }

                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Any exception is logged and loading is allowed.
                return true;
            }
        }

        internal static void ProcessConfig(string loadingPluginName, MicroserviceCacheLoaderConfig config)
        {
            if (!configByCacheLoaderUniqueInstanceKey.ContainsKey(loadingPluginName)) configByCacheLoaderUniqueInstanceKey[loadingPluginName] = new Dictionary<string, List<MicroserviceCacheLoaderConfig>>();

            // Keys are stored trimmed, but the lookup key is not trimmed, so callers must pass it
            // trimmed. A null key throws here.
            config.CacheLoaderInstanceUniqueKey = config.CacheLoaderInstanceUniqueKey.Trim(); //for sanity

            if (!configByCacheLoaderUniqueInstanceKey[loadingPluginName].ContainsKey(config.CacheLoaderInstanceUniqueKey)) configByCacheLoaderUniqueInstanceKey[loadingPluginName][config.CacheLoaderInstanceUniqueKey] = new List<MicroserviceCacheLoaderConfig>();

            // A repeated key adds another row rather than replacing the existing one.
            configByCacheLoaderUniqueInstanceKey[loadingPluginName][config.CacheLoaderInstanceUniqueKey].Add(config);
        }
    }
}
