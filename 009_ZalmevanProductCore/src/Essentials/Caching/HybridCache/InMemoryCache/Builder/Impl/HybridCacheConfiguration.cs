/*
 * Carries the serializer, external cache and hash-code storage flag into the builder constructor;
 * the values are fixed once in the constructor and returned exactly as given.
 */
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Builder.Impl
{
  public class HybridCacheConfiguration<TKey, TValue> : Interfaces.IHybridBuilderConfiguration<TKey, TValue>
  {
    private ICustomSerializer _customSerialzer;
    private ExternalCache.Interface.IExternalCache<TKey, TValue> _externalCache;
    private bool _supportsInMemoryKeysHashCodeStorage;

    /// <summary>
    /// No argument is checked here, so a null serializer or external cache reaches the builder
    /// unchanged.
    /// </summary>
    public HybridCacheConfiguration(ICustomSerializer customSerializer, ExternalCache.Interface.IExternalCache<TKey, TValue> externalCache, bool supportsInMemoryKeysHashCodeStorage)
    {
      _customSerialzer = customSerializer;
      _externalCache = externalCache;
      _supportsInMemoryKeysHashCodeStorage = supportsInMemoryKeysHashCodeStorage;
    }

    public ICustomSerializer getCustomSerializer()
    {
      return _customSerialzer;
    }
    public ExternalCache.Interface.IExternalCache<TKey, TValue> getExternalCache()
    {
      return _externalCache;
    }
    public bool supportsInMemoryKeysHashCodeStorage()
    {
      return _supportsInMemoryKeysHashCodeStorage;
    }
  
  }
}
