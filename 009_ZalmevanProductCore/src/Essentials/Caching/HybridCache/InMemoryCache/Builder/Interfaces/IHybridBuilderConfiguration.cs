using Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Builder.Interfaces
{
    /// <summary>
    /// Read-only view of the settings a hybrid cache builder has collected.
    /// </summary>
    public interface IHybridBuilderConfiguration<TKey, TValue>
    {
        IExternalCache<TKey,TValue> getExternalCache();

        ICustomSerializer getCustomSerializer();

        bool supportsInMemoryKeysHashCodeStorage();
    }
}
