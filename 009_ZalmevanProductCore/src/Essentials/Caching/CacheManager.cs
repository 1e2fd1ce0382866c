/*
 * Holds an application-wide key/value cache in memory, some of whose entries are also stored as
 * PersistentCache database rows and reloaded on initialization. The static methods are a
 * synchronized facade that forwards every call to whichever IPersistentCacheService was
 * registered. CacheManager itself implements that interface with the ByService methods, which work
 * over shared static state: the cache dictionary, the set of keys that have database rows, and an
 * alias-to-key map. RegisterPersistentCacheService must run before any other static member is
 * used, since each one dereferences PersistentCacheService. Reads initialize the cache from the
 * database on first use while IsInitialized is false.
 */
using ZalmeVan.Essentials.Core.DI;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class CacheManager : IPersistentCacheService
    {
        /// <summary>
        /// Backing store for all entries, replaced with a new dictionary on every initialization
        /// and filled with the persistent rows.
        /// </summary>
        public static Dictionary<string, object> cache;
        private static readonly string aliasStoreKey = "config-cache-manager-alias";

        /// <summary>
        /// Maps an alias to its real key. GetByService resolves through it, and
        /// RegisterAliasByService saves the whole map as a persistent entry under aliasStoreKey.
        /// </summary>
        private static Dictionary<string, string> aliasVsKeyValues;
        private static bool IsInitialized = false;
        /// <summary>
        /// Keys that have a database row. PutByService uses it to choose between update and insert,
        /// and DeleteByService trims it.
        /// </summary>
        private static HashSet<string> persistentObjKeySet;
        public static IPersistentCacheService PersistentCacheService { get; private set; }
        public static void RegisterPersistentCacheService(IPersistentCacheService persistentCacheService) => PersistentCacheService = persistentCacheService;
        public static bool GetInitializationStatus() => PersistentCacheService.GetInitializationStatusByService();

        /// <summary>
        /// On a static method, Synchronized locks on the CacheManager type, so facade calls are
        /// serialized. The lock is reentrant, so the ByService methods can call back into the
        /// facade on the same thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize(bool forceInitialize = false) => PersistentCacheService.InitializeByService(forceInitialize);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Put(string key, object value, bool isPersistent = false) => PersistentCacheService.PutByService(key, value, isPersistent);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static object Get(string key) => PersistentCacheService.GetByService(key);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<T> GetMatching<T>(string key) => PersistentCacheService.GetMatchingByService<T>(key);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<string> GetMatchingKeys(string key) => PersistentCacheService.GetMatchingKeysByService(key);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool DeleteMatching(string partialKey) => PersistentCacheService.DeleteMatchingByService(partialKey, false);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool Delete(string key, bool isPersistent = false) => PersistentCacheService.DeleteByService(key, isPersistent);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool HasKey(string key) => PersistentCacheService.HasKeyByService(key);
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static T Get<T>(string key) => PersistentCacheService.GetByService<T>(key);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static T GetNewIfNotFound<T>(string key) where T : new() => PersistentCacheService.GetNewIfNotFoundByService<T>(key);

        /// <summary>
        /// This is not synchronized; RegisterAliasByService takes its own lock instead.
        /// </summary>
        public static void RegisterAlias(string key, string alias) => PersistentCacheService.RegisterAliasByService(key, alias);
        
        private static void InitializeKeyAliasFromDb() => PersistentCacheService.InitializeKeyAliasFromDbByService();

        public void InitializeByService(bool forceInitialize = false)
        {
            try
            {
                // A forced call skips this check and rebuilds the cache even when it is already
                // initialized.
                if (!forceInitialize && IsInitialized)
                {
                    Log.Info("Already Initialized");
                    return;
                }

                if (forceInitialize)
                    Log.Info("Warning: Reinitializing Cache Manager...");
                else
                    Log.Info("Initializing Cache Manager...");

                // Both collections are replaced before the database read, so a failed read leaves
                // them empty.
                cache = new Dictionary<string, object>();
                persistentObjKeySet = new HashSet<string>();
                IList<PersistentCache> allPersistentCache = null;
                try
                {
                    using var session = DBService.GetSession();
                    using var transaction = session.BeginTransaction();
                    allPersistentCache = session.CreateCriteria<PersistentCache>().List<PersistentCache>();
                    transaction.Commit();
                }
                catch (Exception es)
                {
                    Log.Exception(es, null, true);
                }

                // IsInitialized is not set on this path, so after a failed first initialization
                // the next Get, HasKey or alias registration tries again.
                if(allPersistentCache == null)
                {
                    Log.Info(" Failed to initialize. There may be database is not ready to accept new connection and execute the query");
                    return;
                }

                MethodInfo deserializeMethodInfo = typeof(JsonConvert).GetMethod(nameof(JsonConvert.DeserializeObject), true);
                foreach (var currentCache in allPersistentCache)
                    try
                    {
                        // The key is recorded before its value is parsed. A row whose value fails
                        // to load still counts as existing in the database, so a later persistent
                        // Put updates it rather than inserting it.
                        persistentObjKeySet.Add(currentCache.key);
                        // Type.GetType returns null for a type name it cannot resolve, and such
                        // rows keep their stored string as is. All other rows are
                        // JSON-deserialized into the named type.
                        var cacheValueType = Type.GetType(currentCache.type);
                        if(cacheValueType is null){ //for the case of the type is not a class. eg: string, number, bool etc
                            cache.Add(currentCache.key, currentCache.value);
                        } else{
                            var desObj = JsonConvert.DeserializeObject(currentCache.value, cacheValueType);
                            cache.Add(currentCache.key, desObj);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing row, including a duplicate key rejected by Add, is logged and
                        // skipped without stopping the load.
                        Log.Exception(e, currentCache.key, true);
                    }

                // This must run after all rows are loaded, because the alias map is itself one of
                // the persistent entries.
                InitializeKeyAliasFromDb();
                IsInitialized = true;
                // The count covers all database rows read, including any that failed to load.
                Log.Info($"CacheManager Initialized with {allPersistentCache.Count} Items");
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
            }
        }

        public void PutByService(string key, object value, bool isPersistent = false)
        {
            try
            {
                // Memory is updated first, and the database write follows only when isPersistent
                // is true. Any exception is logged rather than thrown.
                cache[key] = value;
                if (isPersistent)
                {
                    var persistentCacheObj = new PersistentCache(key, value);
                    // Example: the first persistent Put of "k" inserts a row and adds "k" to the
                    // set, and a second persistent Put of "k" updates that row.
                    if (persistentObjKeySet.Contains(key))
                        DBService.Update(persistentCacheObj, true);
                    else
                    {
                        persistentObjKeySet.Add(key);
                        DBService.Insert(persistentCacheObj);
                    }
                }
            } catch (Exception e) { 
               Log.Exception(e, Log.GetParamInfo(key, value, isPersistent), true);
            }
        
        }

        public bool GetInitializationStatusByService()
        {
            return IsInitialized;
        }

        public object GetByService( string key) {
            try
            {
                if (!IsInitialized)
                    Initialize();
                // An alias is replaced by its target, so Get("a") returns the entry of the key
                // that "a" was registered for.
                if (aliasVsKeyValues.ContainsKey(key))
                {
                    key = aliasVsKeyValues[key];
                }

                return cache[key];
            }
            catch (KeyNotFoundException)
            {
                // A missing key only logs a warning, and the method returns null.
                Log.Warn($"Key not found - {key}");
            }
            catch (Exception e)
            {
                Log.Exception(e, key, true);
            }

            return null;
        }

        public List<T> GetMatchingByService<T>(string key) {
            try
            {
                if (!IsInitialized)
                    Initialize();
                // The PartialMatch result is cast through object to List<T>. If that cast fails,
                // the exception is logged and null is returned.
                return (List<T>) (object) cache.PartialMatch(key);
            }
            catch (Exception e)
            {
                Log.Exception(e, key, true);
            }

            return null;
        }

        public List<string> GetMatchingKeysByService(string key)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                // string.Contains is an ordinal, case-sensitive substring test, so "rep" matches
                // "report-1" and "x-rep" but not "Report-1". Aliases are not applied.
                return cache.Keys.Where(currentKey => currentKey.Contains(key)).ToList<string>();
            }
            catch (Exception e)
            {
                Log.Exception(e, key, true);
            }

            return null;
        }

        public bool DeleteMatchingByService( string partialKey, bool isPersistent = false)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                // The matching keys are copied with ToList first, because Delete removes from
                // cache, which cannot change while it is being enumerated.
                var keys = cache.Keys.Where(currentKey => currentKey.Contains(partialKey)).ToList();
                foreach (var key in keys)
                {
                    // Each match is deleted with isPersistent true, so its database row is removed
                    // as well.
                    Delete(key, true);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, partialKey, true);
            }

            return false;
        }

        public bool DeleteByService( string key, bool isPersistent = false) {
            bool result = false;
            try
            {
                // This is true when the key was in memory. A successful database delete below also
                // makes it true, even if the key existed only in the database.
                result = cache.Remove(key);
                if (isPersistent)
                {
                    // Only the key is filled in, and that is what DBService.Delete is given to
                    // identify the row.
                    var persistentCache = new PersistentCache();
                    persistentCache.key = key;
                    if (DBService.Delete(persistentCache))
                    {
                        persistentObjKeySet.Remove(key);
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Key " + key + " does not exist in CacheManager", true);
            }
            return result;
        }

        public bool HasKeyByService( string key) {
            if (!IsInitialized)
                Initialize();
            // Unlike Get, this checks the raw key and does not resolve aliases.
            return cache.ContainsKey(key);
        }

        public T GetByService<T>( string key) {
            object valueToCheck = Get(key);
            // A missing key and a stored null both give default. A value of another type throws
            // InvalidCastException to the caller, since nothing here catches it.
            return valueToCheck == null ? default : (T) valueToCheck;
        }

        public T GetNewIfNotFoundByService<T>( string key) where T : new() {
            object valueToCheck = Get(key);
            // The new T is returned but not stored, so each miss yields a fresh instance.
            return valueToCheck == null ? new T() : (T) valueToCheck;
        }

        public void RegisterAliasByService(string key, string alias) {
            lock (LockUtil.GetLockObject(nameof(aliasVsKeyValues))) {
                if (!IsInitialized)
                    Initialize();
                // An existing alias that points elsewhere is overwritten after logging.
                // Registering the same pair again just saves the map again.
                if (aliasVsKeyValues.ContainsKey(alias) && !aliasVsKeyValues[alias].Equals(key))
                {
                    Log.Info(
                        $"The Alias ({alias}) is already registered with the key: {aliasVsKeyValues[alias]}. Overwriting the alias to the given key: {key}");
                }

                aliasVsKeyValues[alias] = key;
                // The whole map is saved as one persistent entry, which
                // InitializeKeyAliasFromDbByService reads back after the next load.
                Put(aliasStoreKey, aliasVsKeyValues, true);
            }
        }

        public void InitializeKeyAliasFromDbByService()
        {
            // With no saved map the aliases start empty. Otherwise the map is the object
            // InitializeByService loaded into the cache.
            aliasVsKeyValues = cache.ContainsKey(aliasStoreKey)
                ? (Dictionary<string, string>)cache[aliasStoreKey]
                : new Dictionary<string, string>();
        }
    }
}
