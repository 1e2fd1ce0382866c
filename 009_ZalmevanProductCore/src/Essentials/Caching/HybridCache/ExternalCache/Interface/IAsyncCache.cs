/*
 * Task-based contract for a key-value cache: reading, writing, try-get, removal, clearing,
 * membership checks and counting are all awaitable, and entries are streamed through an
 * IAsyncEnumerable for use with await foreach.
 */
#region namespace
using System.Collections.Generic;
using System.Threading.Tasks;
#endregion

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface
{
    public interface IAsyncCache<TKey, TValue>
    {
        Task<TValue> GetAsync(TKey key);
        Task<bool> PutAsync(TKey key, TValue value);
        Task<(bool success, TValue value)> TryGetValueAsync(TKey key);
        Task<bool> RemoveAsync(TKey key);
        Task<bool> ClearAsync();
        Task<bool> ContainsKeyAsync(TKey key);
        IAsyncEnumerable<KeyValuePair<TKey, TValue>> GetKeyValuePairsAsync();
        Task<int> CountAsync();
    }
}
