/*
 * Keeps up to a fixed number of entries and, when full, evicts the least frequently used one,
 * taking the oldest among ties. cache maps each key to its value, use count and node in
 * frequencyList, which holds one insertion-ordered key list per count. Each hit or update moves
 * the key up one count, and minimunFrequency tracks the lowest count so eviction needs no scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
  public class LFUCache<TKey, TValue> : Interface.IEvictableCache<TKey, TValue>
  {
    /// <summary>
    /// The node reference lets a key leave its frequency list in constant time instead of searching
    /// the list.
    /// </summary>
    public class LFUValue
    {
      public TValue value;
      public LinkedListNode<TKey> node;
      public int frequency;
      public LFUValue(TValue value, int frequency, LinkedListNode<TKey> node)
      {
        this.value = value;
        this.node = node;
        this.frequency = frequency;
      }

    }
    private static readonly int DEFAULT_CAPACITY = 1000;
    private int size;
    /// <summary>
    /// Zero means there is nothing to evict; every insert of a new key sets it to 1, because new
    /// keys always start at count 1.
    /// </summary>
    private int minimunFrequency = 0;
    private int inMemorySize = DEFAULT_CAPACITY;

    private IDictionary<int, LinkedList<TKey>> frequencyList = new Dictionary<int, LinkedList<TKey>>();
    private IDictionary<TKey, LFUValue> cache = new Dictionary<TKey, LFUValue>();

    
    public LFUCache(int capcity)
    {
      inMemorySize = capcity;
    }

    public void Add(TKey key, TValue value)
    {
      internalAddOrUpdate(key, value, false);
    }

    /// <summary>
    /// A missing key returns default(TValue) rather than throwing, and a found key counts as one
    /// more use.
    /// </summary>
    public TValue Get(TKey key)
    {
      TValue value = default(TValue);
      internalTryGet(key, out value);
      return value;
    }
    /// <summary>
    /// An existing key counts as a use and moves up one level with the new value; a new key may
    /// first evict, then joins level 1. Example with capacity 2: add A and B (both at 1), get A (A
    /// at 2, level 1 holds B), add C: size reaches capacity, B is evicted as the first node of
    /// level 1, and C joins level 1.
    /// </summary>
    private KeyValuePair<TKey, TValue> internalAddOrUpdate(TKey key, TValue value, bool returnEvictedValue)
    {
      KeyValuePair<TKey, TValue> evictedValue = default(KeyValuePair<TKey, TValue>);

      if (cache.ContainsKey(key))
      {
        LFUValue lfuValue = cache[key];
        int frequency = lfuValue.frequency;
        // The minimum rises only when this key was the sole entry at the minimum level, and then
        // it rises to this key's new count.
        if (frequency == minimunFrequency && frequencyList[frequency].Count == 1) minimunFrequency++;
        frequencyList[frequency].Remove(lfuValue.node);
        if (!frequencyList.ContainsKey(frequency + 1)) frequencyList[frequency + 1] = new LinkedList<TKey>();
        frequencyList[frequency + 1].AddLast(key);
        LinkedListNode<TKey> node = frequencyList[frequency + 1].Last;
        cache[key] = new LFUValue(value, frequency + 1, node);
        return evictedValue;
      }
      else
      {
        if (size >= inMemorySize)
        {
          evictedValue = internalRemove(returnEvictedValue);
          // internalRemove drops the entry from cache but leaves size alone, so the count is
          // corrected here.
          size--;
        }

        if (!frequencyList.ContainsKey(1)) frequencyList[1] = new LinkedList<TKey>();
        frequencyList[1].AddLast(key);
        LinkedListNode<TKey> listNode = frequencyList[1].Last;
        minimunFrequency = 1;
        cache[key] = new LFUValue(value, 1, listNode);
        size++;
        return evictedValue;
      }
    }

    /// <summary>
    /// Always returns true; evictedValue is default when nothing was evicted or the key already
    /// existed.
    /// </summary>
    public bool AddOrUpdateAndGetEvitedValue(TKey key, TValue value, out KeyValuePair<TKey, TValue> evictedValue)
    {
      evictedValue = internalAddOrUpdate(key, value, true);
      return true;
    }
    private KeyValuePair<TKey, TValue> internalRemove(bool returnEvictedValue = false)
    {
      if (minimunFrequency != 0)
      {
        // First is the oldest key at the lowest count, so ties keep the newer keys.
        LinkedListNode<TKey> node = frequencyList[minimunFrequency].First;
        frequencyList[minimunFrequency].Remove(node);
        LFUValue lfuValue = cache[node.Value];
        cache.Remove(node.Value);
        if (returnEvictedValue)
          return new KeyValuePair<TKey, TValue>(node.Value, lfuValue.value);
      }
      return default(KeyValuePair<TKey, TValue>);
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      if (TryGetValue(key: item.Key, value: out TValue val))
        return val.Equals(item.Value);
      return false;
    }

    public bool ContainsKey(TKey key)
    {
      return cache.ContainsKey(key);
    }

    public bool Remove(TKey key, out TValue value)
    {
      value = default(TValue);
      if (cache.ContainsKey(key))
      {
        LFUValue lfuValue = cache[key];
        value = lfuValue.value;
        cache.Remove(key);
        frequencyList[lfuValue.frequency].Remove(lfuValue.node);
        size--;
        // Sets the minimum to 1 while entries remain and to 0 once the cache is empty.
        minimunFrequency = Math.Min(size, 1);
        return true;
      }
      else
        return false;
    }

    private bool internalTryGet(TKey key, out TValue value)
    {
      value = default(TValue);
      if (cache.ContainsKey(key))
      {
        LFUValue lfuValue = cache[key];
        if (lfuValue.frequency == minimunFrequency && frequencyList[minimunFrequency].Count == 1) minimunFrequency++;
        frequencyList[lfuValue.frequency].Remove(lfuValue.node);
        if (!frequencyList.ContainsKey(lfuValue.frequency + 1)) frequencyList[lfuValue.frequency + 1] = new LinkedList<TKey>();
        frequencyList[lfuValue.frequency + 1].AddLast(key);
        LinkedListNode<TKey> node = frequencyList[lfuValue.frequency + 1].Last;
        cache[key] = new LFUValue(lfuValue.value, lfuValue.frequency + 1, node);
        value = lfuValue.value;
        return true;
      }
      else
        return false;
    }

    public void Clear()
    {
      cache = new Dictionary<TKey, LFUValue>();
      frequencyList = new Dictionary<int, LinkedList<TKey>>();
      size = 0;
      minimunFrequency = 0;
    }

    public int GetCurrentSize()
    {
      return size;
    }

    public int GetMaxSize()
    {
      return inMemorySize;
    }

    public bool Remove(TKey key)
    {
      return Remove(key, out TValue val);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      return internalTryGet(key, out value);
    }
    public ICollection<TKey> Keys => cache.Keys;

    public ICollection<TValue> Values => cache.Values.Select(x => x.value).ToList();

    public int Count => size;

    public bool IsReadOnly => false;

    public TValue this[TKey key]
    {
      get => Get(key);
      set => Add(key, value);
    }

    /// <summary>
    /// Reads cache directly, so enumerating does not count as a use or change any frequency.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      foreach (KeyValuePair<TKey, LFUValue> kv in cache)
      {
        yield return new KeyValuePair<TKey, TValue>(kv.Key, kv.Value.value);
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return cache.GetEnumerator();
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      internalAddOrUpdate(item.Key, item.Value, false);
    }

    /// <summary>
    /// Writes in enumeration order; an array too small stops the copy with IndexOutOfRangeException
    /// after the earlier slots are filled.
    /// </summary>
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      foreach (KeyValuePair<TKey, TValue> kv in this)
      {
        array[arrayIndex++] = kv;
      }
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      if (Contains(item))
      {
        return Remove(item.Key);
      }
      return false;
    }
  }
}
