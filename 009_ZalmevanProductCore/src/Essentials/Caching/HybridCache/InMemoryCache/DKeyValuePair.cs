/*
 * Holds a key and a value that are set once in the constructor and read back only through the two
 * getter methods.
 */
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public class DKeyValuePair<TKey, TValue> : IKeyValuePair<TKey, TValue>
    {
       
        private TKey key { get; set; }
        private TValue value { get; set; }

        public DKeyValuePair(TKey key, TValue value)
        {
            this.key = key;
            this.value = value;
        }

        public TKey getKey()
        {
            return this.key;
        }

        public TValue getValue()
        {
            return this.value;
        }
    }
}
