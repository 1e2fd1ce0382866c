/*
 * Keeps up to a fixed number of entries and, when full, evicts the least recently used one.
 * keyQueue orders keys from oldest use at First to newest at Last, and each dictionary entry holds
 * its key's node so a use can unlink and re-append it in constant time. Reads, updates and inserts
 * all move the key to Last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
  public class LRUCache<TKey, TValue> : Interface.IEvictableCache<TKey, TValue>
  {
    private Dictionary<TKey, LRUValue> keyValuePairs;
    private LinkedList<TKey> keyQueue;
    private int maxInMemorySize;
    /// <summary>
    /// Counts live entries; every insert and Remove keeps it equal to keyValuePairs.Count.
    /// </summary>
    private int size;
    private int inMemorySize;
    private static readonly int DEFAULT_CAPACITY = 1000;

    public class LRUValue
    {
      public LinkedListNode<TKey> queueReference;
      public TValue value;

      public LRUValue(LinkedListNode<TKey> queueReference, TValue value)
      {
        this.queueReference = queueReference;
        this.value = value;
      }
    }

    ICollection<TKey> IDictionary<TKey, TValue>.Keys => keyValuePairs.Keys;
    ICollection<TValue> IDictionary<TKey, TValue>.Values => keyValuePairs.Values.Select(x => x.value).ToList();

    int ICollection<KeyValuePair<TKey, TValue>>.Count => size;
    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => false;

    TValue IDictionary<TKey, TValue>.this[TKey key]
    {
      // Indexer reads go through get, so a missing key throws KeyNotFoundException and a hit
      // refreshes recency.
      get => get(key);
      set => internalAddOrUpdate(key, value, false);
    }

    public LRUCache(int memorySize)
    {
      keyValuePairs = new Dictionary<TKey, LRUValue>();
      keyQueue = new LinkedList<TKey>();
      inMemorySize = memorySize;
    }

    public LRUCache() : this(DEFAULT_CAPACITY) { }

    public void Add(TKey key, TValue value)
    {
      internalAddOrUpdate(key, value, false);
    }

    /// <summary>
    /// An existing key is re-appended with the new value and nothing is evicted; a new key evicts
    /// first at capacity. Example with capacity 2: add A, add B (queue A, B), get A (queue B, A),
    /// add C: B at First is evicted and the queue becomes A, C.
    /// </summary>
    private KeyValuePair<TKey, TValue> internalAddOrUpdate(TKey key, TValue value, bool returnEvictedValues)
    {
      KeyValuePair<TKey, TValue> kv = default(KeyValuePair<TKey, TValue>);
      if (keyValuePairs.ContainsKey(key))
      {

        keyQueue.Remove(keyValuePairs[key].queueReference);
        LRUValue lRUValue = keyValuePairs[key];
        keyQueue.AddLast(key);
        LinkedListNode<TKey> keyNodeRef = keyQueue.Last;
        keyValuePairs[key] = new LRUValue(keyNodeRef, value);
        return kv;
      }
      else
      {
        if (size >= inMemorySize)
        {
          // Eviction always returns the removed pair, whatever returnEvictedValues says; the
          // Remove inside it already lowers size, so size++ below brings it back to capacity.
          kv = internalRemove(true);
        }

        keyQueue.AddLast(key);
        keyValuePairs[key] = new LRUValue(keyQueue.Last, value);
        size++;
        return kv;
      }
    }

    private KeyValuePair<TKey, TValue> internalRemove(bool returnEvictedValue)
    {
      // Enumerable.First throws InvalidOperationException on an empty queue, so this must only run
      // when at least one entry exists.
      TKey key = keyQueue.First();
      TValue value;
      this.Remove(key, out value);
      return new KeyValuePair<TKey, TValue>(key, value);
    }

    /// <summary>
    /// Unlike TryGetValue, a missing key throws KeyNotFoundException instead of returning default.
    /// </summary>
    public TValue get(TKey key)
    {
      if (internalTryGet(key: key, value: out TValue obj))
      {
        return obj;
      }
      throw new KeyNotFoundException($"Given {key} is not present in the dictionary");
    }
    private bool internalTryGet(TKey key, out TValue value)
    {
      value = default(TValue);
      if (keyValuePairs.ContainsKey(key))
      {
        LRUValue lRUValue = keyValuePairs[key];
        keyQueue.Remove(lRUValue.queueReference);
        keyQueue.AddLast(key);
        LinkedListNode<TKey> node = keyQueue.Last;
        keyValuePairs[key] = new LRUValue(node, lRUValue.value);
        value = lRUValue.value;
        return true;
      }
      else
        return false;
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    /// <summary>
    /// Finding the key counts as a use and moves it to Last, even when the values differ.
    /// </summary>
    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      if (this.TryGetValue(item.Key, out TValue val))
        return val.Equals(item.Value);
      return false;
    }

    public bool ContainsKey(TKey key)
    {
      return keyValuePairs.ContainsKey(key);
    }

    /// <summary>
    /// This writes cache entries into the array, starting at arrayIndex, without changing recency.
    /// </summary>
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      if (array == null)
        throw new ArgumentNullException("array is null");
      if (arrayIndex < 0 || array.Length < arrayIndex)
        throw new ArgumentOutOfRangeException("Index range out bounds of the  array");
      // Room for all size entries is checked before anything is written, so a failed call leaves
      // the array unchanged.
      if (array.Length - arrayIndex < size)
        throw new ArgumentException("array is too small");
      // Entries are written in the same order the enumerator yields them.
      int idx = arrayIndex;
      foreach (KeyValuePair<TKey, LRUValue> kv in keyValuePairs)
      {
        array[idx++] = new KeyValuePair<TKey, TValue>(kv.Key, kv.Value.value);
      }
    }

    public bool Remove(TKey key)
    {
      return this.Remove(key, out TValue value);
    }

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
      return internalTryGet(key, out value);
    }
    /// <summary>
    /// Always returns true; evictedValue is default when the key already existed or no eviction was
    /// needed.
    /// </summary>
    public bool AddOrUpdateAndGetEvitedValue(TKey key, TValue value, out KeyValuePair<TKey, TValue> evictedValue)
    {
      evictedValue = internalAddOrUpdate(key, value, true);
      return true;
    }

    /// <summary>
    /// Unlinks through the stored node before dropping the dictionary entry, so no list search is
    /// needed.
    /// </summary>
    public bool Remove(TKey key, out TValue value)
    {
      value = default(TValue);
      if (keyValuePairs.ContainsKey(key))
      {
        LRUValue lruValueRef = keyValuePairs[key];
        keyQueue.Remove(lruValueRef.queueReference);
        keyValuePairs.Remove(key);
        value = lruValueRef.value;
        size--;
        return true;
      }
      else
        return false;
    }

    public int GetCurrentSize()
    {
      return size;
    }

    public int GetMaxSize()
    {
      return inMemorySize;
    }

    public void Clear()
    {
      keyValuePairs = new Dictionary<TKey, LRUValue>();
      keyQueue = new LinkedList<TKey>();
      size = 0;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return keyValuePairs.GetEnumerator();
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
      if (Contains(item))
      {
        return Remove(item.Key);
      }
      return false;
    }

    /// <summary>
    /// Reads keyValuePairs in dictionary order, not recency order, and does not touch keyQueue.
    /// </summary>
    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
    {
      foreach (KeyValuePair<TKey, LRUValue> kv in keyValuePairs)
      {
        yield return new KeyValuePair<TKey, TValue>(kv.Key, kv.Value.value);
      }
    }
  }
}
