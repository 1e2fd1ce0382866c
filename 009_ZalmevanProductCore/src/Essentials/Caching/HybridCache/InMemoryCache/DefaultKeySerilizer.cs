/*
 * Turns keys into text with ToString, and on the way back returns the stored string unchanged
 * while ignoring the requested type.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public class DefaultKeySerilizer : ICustomSerializer
    {

        public T deserialize<T>(string value, Type type)
        {
            // The double cast succeeds only when T is string or object; any other T throws
            // InvalidCastException.
            return (T)(object)value;
        }

        public string serialize(object value)
        {
            return value.ToString();
        }
        
        public T deserialize<T>(string value)
        {
            return deserialize<T>(value, typeof(T));
        }
    }
}
