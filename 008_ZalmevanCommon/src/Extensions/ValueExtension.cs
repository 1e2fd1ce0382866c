namespace Zalmevan.Common.Extensions
{
    /// <summary>
    /// Small value helpers the reporting code calls in extension form.
    /// </summary>
    public static class ValueExtension
    {
        public static bool IsFalse(this bool value) => !value;

        /// <summary>
        /// True when the collection is not null and holds at least one item.
        /// </summary>
        public static bool IsPopulated<T>(this ICollection<T> items) => items != null && items.Count > 0;

        /// <summary>
        /// A sequence holding the one item.
        /// </summary>
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }
    }
}
