/*
 * Thread-safe set stored as the keys of a ConcurrentDictionary whose byte values go unused; Add
 * returns false for an item already present, Remove returns false for one absent, and enumeration
 * walks the key collection.
 */
using System.Collections.Concurrent;
using System.Collections;

namespace Zalmevan.Common.CustomDataStructures;

public class ConcurrentHashSet<T> : IEnumerable<T>
{
    private readonly ConcurrentDictionary<T, byte> _dict = new ConcurrentDictionary<T, byte>();

    public bool Add(T item) => _dict.TryAdd(item, default(byte));

    public bool Remove(T item) => _dict.TryRemove(item, out _);

    public bool Contains(T item) => _dict.ContainsKey(item);

    public int Count => _dict.Count;

    public void Clear() => _dict.Clear();

    public IEnumerator<T> GetEnumerator() => _dict.Keys.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
