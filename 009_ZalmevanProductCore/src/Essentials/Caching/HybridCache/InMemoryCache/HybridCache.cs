/*
 * Combines a bounded in-memory cache with an external store behind both a dictionary interface and
 * an async cache interface. In normal mode, writes land only in memory. When memory evicts an
 * entry, that entry is written to the external store if the store never had it or if it changed
 * after being read from there. When the external store reports itself permanent, every write goes
 * straight to it and memory keeps a copy. A count of written-out keys per hash code lets lookups
 * skip the external store when no stored key shares the key's hash.
 */
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    /// <summary>
    /// Keys need a stable GetHashCode, because the external-lookup shortcut is keyed on it.
    /// </summary>
    public class HybridCache<TKey, TValue> : IDictionary<TKey, TValue>, IAsyncCache<TKey, TValue>
    {

        private static ICustomSerializer defaultValueSerializer = new DefaultValueSerializer();
        private static ICustomSerializer defaultKeySerializer = new DefaultKeySerilizer();
        protected static readonly int DEFAULT_CAPACITY = 1000;
        /// <summary>
        /// Stores wrapped values, so each entry remembers whether the external store has the key
        /// and whether the value has changed since.
        /// </summary>
        private IEvictableCache<TKey, HybridCacheValue<TValue>> inMemoryCache;
        private IExternalCache<TKey, TValue> externalCache;
        private ICustomSerializer valueSerialzer;
        private ICustomSerializer keySerialzer;
        /// <summary>
        /// Number of entries that exist only in memory; it is not touched in permanent mode.
        /// </summary>
        private int uniqueValueInMemoryCount = 0;
        protected long maxSize;
        protected int size;
        private int externalCacheSize;
        protected long missCount = 0;
        protected long hitCount = 0;
        protected Guid objectIdenfier;
        private Object LOCK_OBJECT = new Object();
        private Boolean storeKeyHashCode;
        protected bool containDataInExternalCache => externalCache.Count() > 0;


        public ICollection<TKey> Keys => GetKeys();

        public ICollection<TValue> Values => GetValues();

        /// <summary>
        /// In normal mode, keys held in both tiers are counted once. For example, 3 memory-only
        /// entries, 2 cached copies of external entries and 10 external entries give 3 + 10 = 13.
        /// </summary>
        public int Count => externalCache.IsPermentantCache() ? externalCache.Count() : uniqueValueInMemoryCount + externalCache.Count();

        public bool IsReadOnly => false;

        public TValue this[TKey key]
        {
            get => Get(key);
            set => Add(key, value);
        }
        /// <summary>
        /// Maps a key hash code to the number of keys with that hash that this instance wrote to
        /// the external store; a missing hash means no external lookup is needed.
        /// </summary>
        protected Dictionary<int, int> keysHashCode = new Dictionary<int, int>();

        /// <summary>
        /// Uses the default serializers and an NHibernate-based external store.
        /// </summary>
        public HybridCache() : this(defaultKeySerializer, defaultValueSerializer, new ExternalCache.NhibernateExternalCache.NhibernateExternalCache<TKey, TValue>())
        {

        }

        /// <summary>
        /// The caller supplies both tiers; hash tracking stays off in permanent mode even when the
        /// flag is set.
        /// </summary>
        public HybridCache(IExternalCache<TKey, TValue> externalCache, IEvictableCache<TKey, HybridCacheValue<TValue>> evitableCache, bool storeKeyHashCode)
        {

            this.externalCache = externalCache;
            this.inMemoryCache = evitableCache;
            this.storeKeyHashCode = storeKeyHashCode;
        }

        /// <summary>
        /// Lists in-memory keys first, then the external keys that are not in memory, reading the
        /// whole external store on every call.
        /// </summary>
        public IList<TKey> GetKeys()
        {
            List<TKey> keys = new List<TKey>();

            foreach (TKey key in inMemoryCache.Keys)
            {
                keys.Add(key);
            }
            foreach (TKey key in externalCache.GetKeyValuePairs().Select(x => x.Key))
            {
                if (!inMemoryCache.ContainsKey(key))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// When a key is in both tiers, only the in-memory value is listed.
        /// </summary>
        public IList<TValue> GetValues()
        {
            List<TValue> values = new List<TValue>();
            foreach (TValue value in inMemoryCache.Values.Select(x => x.value))
            {
                values.Add(value);
            }
            foreach (KeyValuePair<TKey, TValue> keyValuePair in externalCache.GetKeyValuePairs())
            {
                if (!inMemoryCache.ContainsKey(keyValuePair.Key))
                {
                    values.Add(keyValuePair.Value);
                }
            }
            return values;
        }
        /// <summary>
        /// Moves the hash's count up or down by one without going below zero. For example, a hash
        /// counted 1 drops to 0 on removal and is deleted, so ContainsHash then reports it absent.
        /// </summary>
        private void updateCollisionCountForKey(TKey key, Boolean isAdd = true)
        {
            if (canStoreKeyHashCode())
            {
                int addValidator = isAdd ? 1 : -1;
                int hashCode = key.GetHashCode();
                int keyHashCode = 0;
                Boolean hashCodeExists = keysHashCode.TryGetValue(hashCode, out keyHashCode);
                keyHashCode = Math.Max(keyHashCode + addValidator, 0);
                if (keyHashCode != 0) keysHashCode[hashCode] = keyHashCode;
                else if (hashCodeExists) keysHashCode.Remove(hashCode);
            }

        }

        /// <summary>
        /// Tracking applies only in normal mode, because in permanent mode every write already
        /// reaches the external store.
        /// </summary>
        public Boolean canStoreKeyHashCode()
        {
            return storeKeyHashCode && !externalCache.IsPermentantCache();
        }

        public Boolean ContainsHash(TKey key)
        {
            // With tracking off, any key may be external, so callers must do the real lookup.
            if (!canStoreKeyHashCode()) return true;
            int hashCode = key.GetHashCode();
            int value;
            if (keysHashCode.TryGetValue(hashCode, out value) && value > 0)
                return true;
            return false;
        }

        private void updateUniqueValueInMemory(int count)
        {
            if (!externalCache.IsPermentantCache())
                uniqueValueInMemoryCount += count;
        }
        /// <summary>
        /// Stores the value in memory, returns the evicted pair through the out parameter, and
        /// reports whether that pair must be written to the external store.
        /// </summary>
        private bool NeedToAddExternalCache(TKey key, HybridCacheValue<TValue> value, out KeyValuePair<TKey, HybridCacheValue<TValue>> evictedValue)
        {
            evictedValue = new KeyValuePair<TKey, HybridCacheValue<TValue>>();
            inMemoryCache.AddOrUpdateAndGetEvitedValue(key, value, out evictedValue);
            // An eviction is detected by the returned pair differing from an empty default pair.
            bool isEvictionHappen = !evictedValue.Equals(new KeyValuePair<TKey, HybridCacheValue<TValue>>());
            // A memory-only entry leaving memory stops being counted here; once written out, it is
            // counted through the external store instead.
            if (isEvictionHappen && !evictedValue.Value.isFromExternalCache) updateUniqueValueInMemory(-1);

            // In permanent mode the store already holds every entry, so evicted entries are simply
            // dropped.
            return isEvictionHappen && !externalCache.IsPermentantCache();

        }

        public void Add(TKey key, TValue value)
        {
            // The wrapper starts as memory-only and unchanged; the branches below mark it as
            // external when the store already holds the key.
            HybridCacheValue<TValue> hybridCacheValue = new HybridCacheValue<TValue>(value);
            bool isNewValue = false;
            if (externalCache.IsPermentantCache())
            {
                externalCache.Put(key, value);
            }
            else
            {
                HybridCacheValue<TValue> tempCacheValue;
                if (inMemoryCache.TryGetValue(key, out tempCacheValue))
                {
                    if (tempCacheValue.isFromExternalCache)
                    {
                        hybridCacheValue.isFromExternalCache = true;
                        // An entry read from external keeps its update flag once any write has
                        // changed it, so the store is refreshed when the entry is evicted.
                        hybridCacheValue.update = tempCacheValue.update || !hybridCacheValue.value.Equals(tempCacheValue.value);
                    }
                }
                else
                {
                    // The external lookup runs only when the hash may be stored there and the
                    // store is not empty; otherwise the key is treated as new.
                    if (ContainsHash(key) && externalCache.Count() > 0)
                    {
                        TValue tempValue;
                        if (externalCache.TryGetValue(key, out tempValue))
                        {
                            hybridCacheValue.isFromExternalCache = true;
                            hybridCacheValue.update = !tempValue.Equals(value);
                        }
                        else
                        {
                            isNewValue = true;
                        }
                    }
                    else
                    {
                        isNewValue = true;
                    }
                }
            }
            // For example, with memory full, a new key adds one here and the evicted memory-only
            // entry subtracts one, but that entry's write-out adds one to the external count, so
            // Count grows by one overall.
            if (isNewValue) updateUniqueValueInMemory(1);
            KeyValuePair<TKey, HybridCacheValue<TValue>> evictedKeyValuePair;
            if (NeedToAddExternalCache(key, hybridCacheValue, out evictedKeyValuePair))
            {
                HybridCacheValue<TValue> evitedValue = evictedKeyValuePair.Value;
                TKey evictedKey = evictedKeyValuePair.Key;
                // An entry read from external and never changed is dropped on eviction, because
                // the store already holds that value.
                if (!evitedValue.isFromExternalCache || evitedValue.update)
                {
                    // Records the hash so that later lookups for this key reach the external
                    // store.
                    updateCollisionCountForKey(evictedKey);
                    externalCache.Put(evictedKey, evitedValue.value);
                }
            }


        }

        /// <summary>
        /// Unlike TryGetValue, this asks the external store directly, without the hash shortcut.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            return inMemoryCache.ContainsKey(key) || externalCache.ContainsKey(key);
        }

        /// <summary>
        /// A missing key yields default(TValue), so a miss and a stored default look the same to
        /// the caller and to the indexer.
        /// </summary>
        public TValue Get(TKey key)
        {
            TryGetValue(key, out TValue value);
            return value;
        }

        public bool Remove(TKey key)
        {
            HybridCacheValue<TValue> value = null;
            if (inMemoryCache.TryGetValue(key, out value))
            {
                inMemoryCache.Remove(key);
                if (!value.isFromExternalCache) updateUniqueValueInMemory(-1);
                // if this value is from external cache then only remove it
                if (value.isFromExternalCache || externalCache.IsPermentantCache())
                {
                    updateCollisionCountForKey(key, false);
                    return externalCache.Remove(key);
                }
                return true;
            }
            else
            {
                // externalcache doesn't contain key and no keys for hash code then we don't need to lookup to remove
                if (ContainsHash(key) && externalCache.Count() > 0)
                {
                    bool externalRemoved = externalCache.Remove(key);
                    if (externalRemoved) updateCollisionCountForKey(key, false);
                    return externalRemoved;
                }

            }
            return false;
        }

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {

            value = default(TValue);

            HybridCacheValue<TValue> hybridCacheValue;
            // A hit in the external store is returned without being copied into memory, so
            // repeated reads of that key keep going to the store.
            if (inMemoryCache.TryGetValue(key, out hybridCacheValue))
            {
                value = hybridCacheValue.value;
                return true;
            }
            else if (ContainsHash(key))
            {
                return externalCache.TryGetValue(key, out value);
            }

            return false;
        }
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Resets both tiers, the counter and the hash counts together; otherwise Count and the
        /// hash shortcut would drift out of step with the data.
        /// </summary>
        public void Clear()
        {
            uniqueValueInMemoryCount = 0;
            inMemoryCache.Clear();
            keysHashCode.Clear();
            externalCache.Clear();
        }
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // A null stored value never matches, even when item.Value is null too.
            return TryGetValue(item.Key, out TValue value) && value != null && value.Equals(item.Value);

        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null) throw new ArgumentNullException("array is null");
            if (array.Length == 0) throw new ArgumentException("array is Empty");
            // These checks cover only null, empty and the start index; if more entries remain than
            // the array has room for after arrayIndex, the write runs past the end.
            if (arrayIndex < 0 || !(array.Length > arrayIndex)) throw new ArgumentOutOfRangeException("Index range out bounds");
            // Entries of this cache are copied into the array starting at arrayIndex.
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }


        public bool Remove(KeyValuePair<TKey, TValue> item)
        {

            // The key is removed only when its current value equals item.Value, under the same
            // null rule as Contains.
            if (TryGetValue(item.Key, out TValue value) && value != null && value.Equals(item.Value)) return Remove(item.Key);
            return false;
        }


        #region Syn IEnumerable
        /// <summary>
        /// In-memory entries come first, then external entries whose key is not in memory, so each
        /// key appears once and the in-memory value wins.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {

            foreach (KeyValuePair<TKey, HybridCacheValue<TValue>> keyValuePair in inMemoryCache)
            {
                yield return new KeyValuePair<TKey, TValue>(keyValuePair.Key, keyValuePair.Value.value);
            }
            foreach (KeyValuePair<TKey, TValue> keyValuePair in externalCache.GetKeyValuePairs())
            {
                if (!inMemoryCache.ContainsKey(keyValuePair.Key))
                    yield return new KeyValuePair<TKey, TValue>(keyValuePair.Key, keyValuePair.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion


        #region ASync IEnumerable

        public async Task<TValue> GetAsync(TKey key)
        {
            HybridCacheValue<TValue> hybridCacheValue = null;
            if (inMemoryCache.TryGetValue(key, out hybridCacheValue))
                return hybridCacheValue.value;
            // On a memory miss this goes straight to the external store, with no hash shortcut.
            return await externalCache.GetAsync(key);

        }


        /// <summary>
        /// Follows the same steps as Add, awaiting each external call, and always returns true.
        /// </summary>
        public async Task<bool> PutAsync(TKey key, TValue value)
        {

            var hybridCachevalue = new HybridCacheValue<TValue>(value);
            Boolean isNewValue = false;
            if (externalCache.IsPermentantCache())
            {
                await externalCache.PutAsync(key, value);
            }
            else
            {

                HybridCacheValue<TValue> tempCacheValue;
                if (inMemoryCache.TryGetValue(key, out tempCacheValue))
                {
                    if (tempCacheValue.isFromExternalCache)
                    {
                        hybridCachevalue.isFromExternalCache = true;
                        // HybridCacheValue.Equals delegates to the wrapped value, so this compares
                        // the old value with the new one, as Add does.
                        hybridCachevalue.update = tempCacheValue.update || !tempCacheValue.Equals(hybridCachevalue.value);
                    }
                }
                else
                {
                    // The async count is fetched only when the hash may be stored, which saves an
                    // external call for keys known to be absent.
                    Boolean keyExist = ContainsHash(key);
                    if (keyExist)
                        keyExist = await externalCache.CountAsync() > 0;
                    if (keyExist)
                    {
                        var tempValue = await externalCache.TryGetValueAsync(key);
                        if (tempValue.Item1)
                        {
                            hybridCachevalue.isFromExternalCache = true;
                            hybridCachevalue.update = !tempValue.Item2.Equals(value);
                        }
                        else
                        {
                            isNewValue = true;
                        }
                    }
                    else
                    {
                        isNewValue = true;
                    }
                }
            }
            if (isNewValue) updateUniqueValueInMemory(1);
            KeyValuePair<TKey, HybridCacheValue<TValue>> evictedKeyValuePair;
            if (NeedToAddExternalCache(key, hybridCachevalue, out evictedKeyValuePair))
            {

                HybridCacheValue<TValue> evitedValue = evictedKeyValuePair.Value;
                TKey evictedKey = evictedKeyValuePair.Key;
                if (!evitedValue.isFromExternalCache || evitedValue.update)
                {
                    updateCollisionCountForKey(evictedKey);
                    await externalCache.PutAsync(evictedKey, evitedValue.value);
                }

            }
            return true;
        }

        /// <summary>
        /// Follows the same steps as Remove, awaiting the external calls.
        /// </summary>
        public async Task<bool> RemoveAsync(TKey key)
        {

            HybridCacheValue<TValue> value = null;
            if (inMemoryCache.TryGetValue(key, out value))
            {
                inMemoryCache.Remove(key);
                if (!value.isFromExternalCache) updateUniqueValueInMemory(-1);
                // if this value is from external cache then only remove it
                if (value.isFromExternalCache || externalCache.IsPermentantCache())
                {
                    updateCollisionCountForKey(key, false);
                    return await externalCache.RemoveAsync(key);
                }
                return true;
            }
            else
            {
                // externalcache doesn't contain key and no keys for hash code then we don't need to lookup to remove
                Boolean keyExist = ContainsHash(key);
                if (keyExist)
                    keyExist = await externalCache.CountAsync() > 0;
                if (keyExist)
                {
                    bool externalRemoved = await externalCache.RemoveAsync(key);
                    if (externalRemoved) updateCollisionCountForKey(key, false);
                    return externalRemoved;
                }

            }

            return false;

        }

        /// <summary>
        /// Performs the same reset as Clear, with the external store cleared asynchronously.
        /// </summary>
        public async Task<bool> ClearAsync()
        {
            uniqueValueInMemoryCount = 0;
            inMemoryCache.Clear();
            keysHashCode.Clear();
            await externalCache.ClearAsync();
            return true;
        }
        public async Task<bool> ContainsKeyAsync(TKey key)
        {
            bool keyExist = inMemoryCache.ContainsKey(key);
            if (!keyExist)
                keyExist = await externalCache.ContainsKeyAsync(key);

            return keyExist;
        }
        public async IAsyncEnumerable<KeyValuePair<TKey, TValue>> GetKeyValuePairsAsync()
        {

            foreach (KeyValuePair<TKey, HybridCacheValue<TValue>> keyValuePair in inMemoryCache)
            {

                yield return new KeyValuePair<TKey, TValue>(keyValuePair.Key, keyValuePair.Value.value);
            }
            // The external sequence is read lazily and its enumerator is disposed when the loop
            // ends or the caller stops enumerating.
            await using (var _enumerator = externalCache.GetKeyValuePairsAsync().GetAsyncEnumerator())
            {

                while (await _enumerator.MoveNextAsync())
                {
                    KeyValuePair<TKey, TValue> keyValuePair = _enumerator.Current;
                    if (!inMemoryCache.ContainsKey(keyValuePair.Key))
                        yield return new KeyValuePair<TKey, TValue>(keyValuePair.Key, keyValuePair.Value);
                }
            }
        }

        public async Task<int> CountAsync()
        {
            // In normal mode this falls back to the synchronous Count, which still calls the
            // external store's Count.
            if (!externalCache.IsPermentantCache()) return Count;
            return await externalCache.CountAsync();
        }
        public async Task<(bool, TValue)> TryGetValueAsync(TKey key)
        {
            HybridCacheValue<TValue> inMemoryValue;

            if (inMemoryCache.TryGetValue(key, out inMemoryValue))
                return (true, inMemoryValue.value);
            // There is no hash shortcut here; a memory miss always asks the external store.
            return await externalCache.TryGetValueAsync(key);
        }
        #endregion

        #region Temp Area
        public HybridCache(ICustomSerializer keySerializer, ICustomSerializer valueSerializer, IExternalCache<TKey, TValue> externalCache)
        {
            objectIdenfier = Zalmevan.Common.Utils.RandomUtil.Guid();
            this.valueSerialzer = valueSerializer;
            this.externalCache = externalCache;
            // Builds the default LRU in-memory tier holding DEFAULT_CAPACITY entries.
            this.inMemoryCache = new LRUCache<TKey, HybridCacheValue<TValue>>(DEFAULT_CAPACITY);
            // Hash tracking is on exactly when the external store is not permanent.
            this.storeKeyHashCode = !externalCache.IsPermentantCache();

        }
        #endregion
    }

    /// <summary>
    /// Entry kept in the in-memory tier. isFromExternalCache means the external store has this key,
    /// and update means the in-memory value has differed from the stored one and must be written
    /// back on eviction.
    /// </summary>
    public class HybridCacheValue<TValue>
    {
        public TValue value;
        public bool isFromExternalCache;
        public bool update;
        public HybridCacheValue(TValue value)
        {
            this.value = value;
        }
        public HybridCacheValue(bool isFromExternalCache, bool isUpdate, TValue value)
        {
            this.isFromExternalCache = isFromExternalCache;
            this.update = isUpdate;
            this.value = value;
        }

        /// <summary>
        /// Hash code and equality delegate to the wrapped value, so a wrapper compares equal to a
        /// plain value with the same content.
        /// </summary>
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return value.Equals(obj);
        }
    }
}
