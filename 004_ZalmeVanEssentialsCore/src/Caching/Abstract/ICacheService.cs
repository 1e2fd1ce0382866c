/*
 * Declares a key-based cache service that receives its connection by injection, stores and reads
 * strings or typed values, and supports removal and flushing.
 */
using System;

namespace ZalmeVan.Essentials.Core.Caching.Abstract
{
    public interface ICacheService
    {
        void InjectConnection(ICacheConnection connection);
        /// <summary>
        /// An omitted expiry is default(TimeSpan), which is TimeSpan.Zero, and SetCache shares that
        /// default.
        /// </summary>
        bool SetStringCache(string key, string value, TimeSpan expiryTime = default(TimeSpan));
        string GetStringCache(string key);
        bool SetCache<T>(string key, T value, TimeSpan expiryTime = default(TimeSpan));
        T GetCache<T>(string key);
        object GetCache(string key, Type type);
        bool Remove(string key);
        void Flush();
    }
}
