/*
 * Holds the parts a hybrid cache is assembled from: an external store, an evictable in-memory
 * cache, a serializer and a flag for keeping key hash codes in memory. The configuration
 * constructor seeds these, the fluent setters then override single parts, and a subclass's build
 * turns them into a HybridCache.
 */
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Builder.Impl
{

  public abstract class HybridCacheBuilder<TKey, TValue> : Interfaces.IHyBridCacheBuilder<TKey, TValue>
  {
    /// <summary>
    /// Static in a generic class, so one default is created per TKey/TValue pair and shared by
    /// every builder of that pair.
    /// </summary>
    private static readonly Interfaces.IHybridBuilderConfiguration<TKey, TValue> defaultConfiguration =
    new HybridCacheConfiguration<TKey, TValue>(new DefaultValueSerializer(), new ExternalCache.NhibernateExternalCache.NhibernateExternalCache<TKey, TValue>(), true);

    private ExternalCache.Interface.IExternalCache<TKey, TValue> _externalCache;
    private Interface.IEvictableCache<TKey, TValue> _evictableCache;
    private ICustomSerializer _customSerialzer;
    private bool _supportsInMemoryKeysHashCodeStorage;

    public abstract HybridCache<TKey, TValue> build();

    /// <summary>
    /// Leaves every part null and the flag false, so callers must set whatever build needs.
    /// </summary>
    public HybridCacheBuilder() { }

    public HybridCacheBuilder(Interfaces.IHybridBuilderConfiguration<TKey, TValue> defaultConfiguratoin)
    {
      // A null configuration falls back to the shared default; the evictable cache is never taken
      // from a configuration and comes only from setEvictableCache.
      Interfaces.IHybridBuilderConfiguration<TKey, TValue> configuration = defaultConfiguratoin ?? defaultConfiguration;
      this._externalCache = configuration.getExternalCache();
      this._customSerialzer = configuration.getCustomSerializer();
      this._supportsInMemoryKeysHashCodeStorage = configuration.supportsInMemoryKeysHashCodeStorage();
    }

    public Interfaces.IHyBridCacheBuilder<TKey, TValue> setExternalCache(ExternalCache.Interface.IExternalCache<TKey, TValue> externalCahce)
    {
      this._externalCache = externalCahce;
      return this;
    }

    public Interfaces.IHyBridCacheBuilder<TKey, TValue> supportsInMemoryKeysHashCodeStorage(bool value)
    {
      _supportsInMemoryKeysHashCodeStorage = value;
      return this;
    }

    public Interfaces.IHyBridCacheBuilder<TKey, TValue> setEvictableCache(Interface.IEvictableCache<TKey, TValue> evictableCache)
    {
      _evictableCache = evictableCache;
      return this;
    }
  }
}
