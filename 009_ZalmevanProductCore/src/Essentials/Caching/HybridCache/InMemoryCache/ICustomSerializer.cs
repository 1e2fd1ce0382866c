using System;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    /// <summary>
    /// Serializer contract used by the in-memory cache to turn values into strings and back.
    /// </summary>
    public interface ICustomSerializer
    {
        string serialize(object value);

        T deserialize<T>(string value, Type type);
        T deserialize<T>(string value);
    }
}
