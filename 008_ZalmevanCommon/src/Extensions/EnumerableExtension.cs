/*
 * Sequence helpers: null-or-empty checks, splitting a sequence into fixed-size batches, and
 * wrapping one item as a sequence. IsNullOrEmpty calls Any, which starts enumerating, so a
 * one-shot sequence loses its first element. Batch is lazy and reads the source only as batches
 * are requested. Each full batch is a new array, and the last partial batch is trimmed. For
 * example, five items with batchSize 2 give [1,2], [3,4], [5]. batchSize must be positive, or the
 * first item cannot be stored.
 */
namespace Zalmevan.Common.Extensions;

public static class EnumerableExtension
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        => enumerable == null || !enumerable.Any();

    public static bool NotNullAndHasAny<T>(this IEnumerable<T> enumerable)
        => !enumerable.IsNullOrEmpty();

    /// <summary>
    /// Batch an IEnumerable into groups of batchSize items
    /// </summary>
    /// <typeparam name="T">Type of enumerable</typeparam>
    /// <param name="items">Enumerable</param>
    /// <param name="batchSize">Batch size</param>
    /// <returns>An enumerable of Batches</returns>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int batchSize)
    {
        var bucket = (T[]) null;
        var count = 0;

        foreach (var item in items)
        {
            if (bucket == null)
                bucket = new T[batchSize];

            bucket[count++] = item;

            if (count != batchSize)
                continue;

            yield return bucket;

            bucket = null;
            count = 0;
        }

        // Return the last bucket with all remaining elements
        if (bucket != null && count > 0)
        {
            Array.Resize(ref bucket, count);
            yield return bucket;
        }
    }

    /// <summary>
    /// The item as a sequence of one.
    /// </summary>
    public static IEnumerable<T> ToEnumerable<T>(this T item)
    {
        yield return item;
    }
}
