/*
 * Declares a key-value cache service in which every member ends in ByService. It covers
 * initialization with an optional force flag and a status query, puts and deletes that can be
 * flagged persistent, and lookups by exact key or by match. Keys can also be given aliases,
 * including aliases loaded from a database.
 */
using System.Collections.Generic;

namespace ZalmeVan.Essentials.Core.DI {
    public interface IPersistentCacheService {
        void InitializeByService(bool forceInitialize = false);

        void PutByService(string key, object value, bool isPersistent = false);

        bool GetInitializationStatusByService();

        object GetByService(string key);

        bool DeleteMatchingByService(string key, bool isPersistent = false);

        List<T> GetMatchingByService<T>(string key);

        List<string> GetMatchingKeysByService(string key);

        bool DeleteByService(string key, bool isPersistent = false);
        bool HasKeyByService(string key);

        T GetByService<T>(string key);

        /// <summary>
        /// The new() constraint means T has a parameterless constructor, so an implementation can
        /// build a fresh T for an absent key.
        /// </summary>
        T GetNewIfNotFoundByService<T>(string key) where T : new();

        void RegisterAliasByService(string key, string alias);

        void InitializeKeyAliasFromDbByService();
    }
}
