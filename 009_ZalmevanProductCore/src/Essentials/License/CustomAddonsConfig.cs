/*
 * Loads a cached add-on configuration with per-key token pricing, per-key trial limits and a list
 * of revertible names. Get reads the entry under persistentCacheKey from CacheManager and
 * deserializes it, and callers read pricing or limits through the two getters.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ProductCore.Essentials.License;

public class CustomAddonsConfig {
    public Dictionary<string, float> tokensConfig = new Dictionary<string, float>();
    public Dictionary<string, int> trialLimits = new Dictionary<string, int>();
    public List<string> revertibles = new List<string>();

    public CustomAddonsConfig() { }

    public static string persistentCacheKey = "custom-addons-config";

    /// <summary>
    /// Returns null when the cache is not yet initialized, or when the read or the deserialization
    /// throws; the exception is logged, not rethrown.
    /// </summary>
    public static CustomAddonsConfig? Get() {
        try {
            if (!CacheManager.GetInitializationStatus()) {
                Log.Error($"CacheManager is not yet initialized");
                return null;
            }
            return CacheManager.Get(persistentCacheKey).Deserialize<CustomAddonsConfig>();
        }
        catch (Exception ex) {
            Log.Exception(ex);
        } 
        return null;
    }

    public Dictionary<string, float> GetCustomizedPricing() => tokensConfig;

    public Dictionary<string, int> GetCustomizedTrialLimit() => trialLimits;
}
