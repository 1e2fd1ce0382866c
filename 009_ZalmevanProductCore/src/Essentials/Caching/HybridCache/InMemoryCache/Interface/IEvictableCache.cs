using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Interface
{

    /// <summary>
    /// Size-limited dictionary; adding past the maximum size pushes an existing entry out.
    /// </summary>
    public interface IEvictableCache<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// The out parameter carries the entry that was evicted to make room, if the return value
        /// reports one.
        /// </summary>
        bool AddOrUpdateAndGetEvitedValue(TKey key, TValue value, out KeyValuePair<TKey, TValue> evictedValue);


        int GetMaxSize();
    }
}
