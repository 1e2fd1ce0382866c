/*
 * Serializes values to JSON with Newtonsoft.Json using each value's runtime type, and reads the
 * JSON back into the type the caller asks for.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public class DefaultValueSerializer : ICustomSerializer
    {

        public T deserialize<T>(string value, Type type)
        {
            return (T)JsonConvert.DeserializeObject(value,type);
        }

        public string serialize(object value)
        {
            // GetType is called on the value, so a null value throws before any JSON is written.
            return JsonConvert.SerializeObject(value,value.GetType(), null);
        }
        
        public T deserialize<T>(string value)
        {
            return deserialize<T>(value, typeof(T));
        }
    }
}
