/*
 * Adds blocking counterparts of the IAsyncCache operations so one implementation serves both kinds
 * of caller, along with a Remove overload that also takes the value and a check for whether the
 * cache is permanent.
 */
#region namespace
using System.Collections.Generic;
#endregion

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface
{
    public interface IExternalCache<TKey, TValue>: IAsyncCache<TKey, TValue>
    {
        bool IsPermentantCache();
        TValue Get(TKey key);
        bool TryGetValue(TKey key, out TValue value);
        bool Put(TKey key, TValue value);
        bool Remove(TKey key, TValue value);
        bool Remove(TKey key);
        bool Clear();
        bool ContainsKey(TKey key);
        IEnumerable<KeyValuePair<TKey, TValue>> GetKeyValuePairs();
        int Count();
    }
}
