namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{

    /// <summary>
    /// Abstraction over a key and value pair, exposed through getter methods instead of properties.
    /// </summary>
    public interface IKeyValuePair<TKey, TValue>
    {
        TKey getKey();
        TValue getValue();
    }
}
