using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Interface;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Builder.Interfaces
{
    public interface IHyBridCacheBuilder<TKey, TValue>
    {
        /// <summary>
        /// Each setter returns the builder itself, so calls can be chained before build.
        /// </summary>
        IHyBridCacheBuilder<TKey, TValue> setEvictableCache(IEvictableCache<TKey,TValue> evictableCache);

        IHyBridCacheBuilder<TKey, TValue> setExternalCache(IExternalCache<TKey, TValue> externalCahce);

        /// <summary>
        /// When true, the built cache is asked to keep hash codes of the keys held in memory.
        /// </summary>
        IHyBridCacheBuilder<TKey, TValue> supportsInMemoryKeysHashCodeStorage(bool value);

        HybridCache<TKey, TValue> build();
    }

}
