/*
 * Dictionary helpers: filtering values by key text, merging, adding many values under one key, and
 * estimating memory use.
 */
using System.Collections.Concurrent;
using Log = Zalmevan.Common.Utils.Log;

namespace Zalmevan.Common.Extensions;

public static class DictionaryExtension
{
    /// <summary>
    /// Extension method to use on dictionary, fetches all the values matching the key as partial match
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="dictionary"></param>
    /// <param name="partialKey"></param>
    /// <returns></returns>
    public static IEnumerable<T> PartialMatch<T>(this Dictionary<string, T> dictionary, string partialKey)
    {
        // string.Contains matches case-sensitively; results follow the dictionary's enumeration
        // order, and no match gives an empty list.
        var allKeys = dictionary.Keys.Where(currentKey => currentKey.Contains(partialKey));
        var list = new List<T>();

        foreach (var key in allKeys)
        {
            list.Add(dictionary[key]);
        }

        return list;
    }

    public static IEnumerable<T> StartsWithMatch<T>(this IDictionary<string, T> dictionary, string partialKey)
    {
        // Uses StartsWith(string), which compares by the current culture, unlike the Contains used
        // in PartialMatch.
        var allKeys = dictionary.Keys.Where(currentKey => currentKey.StartsWith(partialKey));
        var list = new List<T>();

        foreach (var key in allKeys)
        {
            list.Add(dictionary[key]);
        }

        return list;
    }

    public static bool NotContainsKey<T, S>(this IDictionary<T, S> dictionary, T key)
    {
        return !dictionary.ContainsKey(key);
    }


    /// <summary>
    /// Extends add method of dictionary
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="toDictionary"></param>
    /// <param name="dictionary"></param>
    public static void Add<T, S>(this Dictionary<T, S> toDictionary, Dictionary<T, S> dictionary)
    {
        // Dictionary.Add throws on a key that already exists, and any pairs added before that
        // point stay in toDictionary.
        foreach (var keyValue in dictionary)
            toDictionary.Add(keyValue.Key, keyValue.Value);
    }

    /// <summary>
    /// Returns a new dictionary and leaves me and others unchanged; later dictionaries overwrite
    /// earlier keys. For example, me {a:1} with {a:2, b:3} gives {a:2, b:3}.
    /// </summary>
    public static Dictionary<Key, Value> AddRange<Key, Value>(
        this IDictionary<Key, Value> me,
        params IDictionary<Key, Value>[] others
    )
    {
        var r = new Dictionary<Key, Value>();

        foreach (var other in new List<IDictionary<Key, Value>> { me }.Concat(others))
            foreach (var item in other)
            {
                r[item.Key] = item.Value;
            }

        return r;
    }

    internal static long CalculateDictionarySizeInternal<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
    {
        return dictionary.CalculateDictionarySize();
    }

    /// <summary>
    /// Gives a rough estimate: 12 bytes of header, plus one pointer per entry, plus a
    /// pointer+4+pointer entry slot, plus GetObjectSize for each key and value. With 2 entries on a
    /// 64-bit process that is 12 + 16 + 40 = 68 bytes before the key and value sizes.
    /// </summary>
    public static long CalculateDictionarySize<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
    {
        long size = 0;
        try
        {
            size += 12;
            size += (IntPtr.Size * dictionary.Count);
            size += (IntPtr.Size + 4 + IntPtr.Size) * dictionary.Count;

            foreach (var keyValue in dictionary)
            {
                size += keyValue.Key.GetObjectSize();
                size += keyValue.Value.GetObjectSize();
            }
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the size counted so far is returned.
            Log.Exception(ex);
        }

        return size;
    }

    public static void AddManyValues<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key,
        params TValue[] values)
    {
        // The list is created on first use, so calling with no values still leaves an empty list
        // under the key.
        if (dictionary.NotContainsKey(key))
            dictionary[key] = new List<TValue>();

        dictionary[key].AddRange(values);
    }
}
