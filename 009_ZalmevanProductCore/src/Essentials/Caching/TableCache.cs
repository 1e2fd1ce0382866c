/*
 * Keeps an in-memory, process-wide cache of database rows per entity type, keyed by each row's id
 * string, and writes changes through to the database when asked. The static methods forward to the
 * ITableCacheService registered with RegisterTableCacheService, so that registration must happen
 * first; the instance methods do the work on the shared static dictionaries. A type is loaded from
 * the database on first use by Get, GetAll, GetMatching, Put or Delete, and it stays cached until
 * ClearType drops it. Put, Delete and the bulk methods report each change to the callback
 * registered for that type, if there is one.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using ZalmeVan.Essentials.Core.DI;
using NHibernate.Criterion;
using System.Collections.Concurrent;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Caching
{

    public class TableCache : ITableCacheService
    {
        /// <summary>
        /// Holds the cached rows for each entity type, keyed by id. A type with an entry here
        /// counts as loaded, even if its dictionary is empty.
        /// </summary>
        private static ConcurrentDictionary<System.Type, ConcurrentDictionary<string, ITableCache>> Items = new ConcurrentDictionary<System.Type, ConcurrentDictionary<string, ITableCache>>();
        /// <summary>
        /// Holds at most one callback per type. It is called with the changed object and true for a
        /// removal, or false for an insert or update.
        /// </summary>
        private static ConcurrentDictionary<System.Type, System.Func<object, bool, ITableCache>> Callbacks = new ConcurrentDictionary<System.Type, System.Func<object, bool, ITableCache>>();
        /// <summary>
        /// Resolves to the instance Initialize&lt;T&gt;(bool), the only public instance method of
        /// that name, so InitializeForType can close it over a runtime type.
        /// </summary>
        private static MethodInfo InitializeMethodInfo = typeof(TableCache).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Lists the types whose objects Put stores as passed, instead of storing the result of
        /// DeepCopy.
        /// </summary>
        private static HashSet<System.Type> _keepReference = new HashSet<System.Type>();
        /// <summary>
        /// Resolves to the instance Put&lt;T&gt;(T, bool, bool), which PutForType closes over a
        /// runtime type.
        /// </summary>
        private static MethodInfo PutMethodInfo = typeof(TableCache).GetMethod("Put", BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Every static method below calls through this. It stays null until
        /// RegisterTableCacheService runs, so a static call made before that throws
        /// NullReferenceException.
        /// </summary>
        private static ITableCacheService TableCacheService { get; set; }

        public static void RegisterTableCacheService(ITableCacheService tableCacheService) => TableCacheService = tableCacheService;

        /// <summary>
        /// Each static wrapper below passes isService as true. None of the instance methods reads
        /// that flag.
        /// </summary>
        public static void InitializeForType(System.Type type)
        {

            TableCacheService.InitializeForType(type, true);
        }

        public static void Initialize<T>() where T : class, ITableCache
        {

            TableCacheService.Initialize<T>(true);
        }

        public static void InitializeOnly<T>(ICriterion Criteria) where T : class, ITableCache
        {

            TableCacheService.InitializeOnly<T>(Criteria, true);
        }

        public static void KeepReference<T>() where T : class, ITableCache
        {

            TableCacheService.KeepReference<T>(true);
        }

        public static bool HasType(System.Type type)
        {
            return TableCacheService.HasType(type, true);
        }

        public static bool HasItem<T>(string id) where T : class, ITableCache
        {
            return TableCacheService.HasItem<T>(id, true);
        }


        public static T Get<T>(string id) where T : class, ITableCache
        {

            return TableCacheService.Get<T>(id, true);
        }


        public static List<T> GetByTenant<T>(int tenantId) where T : class, ITableCache
        {

            return TableCacheService.GetByTenant<T>(tenantId, true);
        }

        public static T Delete<T>(string id, bool cacheOnly = false) where T : class, ITableCache
        {

            return TableCacheService.Delete<T>(id, true, cacheOnly);
        }


        public static bool BulkUpdate<T>(IEnumerable<T> Items, bool persist = false) where T : class, ITableCache
        {

            return TableCacheService.BulkUpdate<T>(Items, true, persist);
        }

        public static bool BulkDelete<T>(List<T> deletedItems) where T : class, ITableCache
        {

            return TableCacheService.BulkDelete<T>(deletedItems, true);
        }

        public static bool BulkDeleteAndUpdate<T>(string prefix, List<T> toUpdate) where T : class, ITableCache
        {

            return TableCacheService.BulkDeleteAndUpdate<T>(prefix, toUpdate, true);
        }


        public static IEnumerable<T> Get<T>() where T : class, ITableCache
        {

            return TableCacheService.Get<T>(true);
        }

        public static List<T> GetMatching<T>(string key) where T : class, ITableCache
        {

            return TableCacheService.GetMatching<T>(key, true);
        }



        public static List<T> GetAll<T>() where T : class, ITableCache
        {

            return TableCacheService.GetAll<T>(true);
        }


        public static bool PutForType(System.Type type, object data, bool persist = true)
        {

            return TableCacheService.PutForType(type, data, true, persist);
        }
        public static bool Put<T>(T data, bool persist = true) where T : class, ITableCache
        {

            return TableCacheService.Put<T>(data, true, persist);
        }

        public static bool RegisterCallback<T>(System.Func<object, bool, T> function) where T : class, ITableCache
        {

            return TableCacheService.RegisterCallback<T>(function, true);
        }

        public static bool NotifyCallback<T>(T data, bool toDelete = false) where T : class, ITableCache
        {

            return TableCacheService.NotifyCallback<T>(data, true, toDelete);
        }

        public static bool clearCache<T>() where T : class, ITableCache
        {

            return TableCacheService.clearCache<T>(true);
        }

        public static bool ClearType<T>() where T : class, ITableCache
        {

            return TableCacheService.ClearType<T>(true);
        }


        public void InitializeForType(System.Type type, bool isService)
        {

            // Closes Initialize<T> over the given runtime type and passes isService through.
            Common.Utils.GenericUtil.InvokeGenericMethod(InitializeMethodInfo, type, this, isService);
        }


        /// <summary>
        /// Loads the rows from an unfiltered fetch into a new dictionary and only then swaps it in.
        /// Readers therefore see either the old set or the new one. A row whose id is already
        /// loaded is logged and skipped, so the first row wins. A failed fetch is logged, and the
        /// cache is still replaced with the rows read so far, possibly none. After that, Get and
        /// GetAll do not reload the type.
        /// </summary>
        public void Initialize<T>(bool isService) where T : class, ITableCache
        {
            var loaded = new ConcurrentDictionary<string, ITableCache>();
            try
            {
                System.Type type = typeof(T);

                // The fetch runs inside the DelegationContext.App scope, which is disposed when
                // the loop ends or throws.
                using (DelegationContext.App)
                {


                    foreach (var item in DBService.FetchDatabaseItems<T>(null, null, 1000))
                    {
                        if (loaded.NotContainsKey(item.id))
                        {
                            loaded.TryAdd(item.id, item);
                        }
                        else
                        {
                            Log.Info($"Already key found {type}:{item.id}");
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
            Items[typeof(T)] = loaded;
        }

        public void InitializeOnly<T>(ICriterion Criteria, bool isService) where T : class, ITableCache
        {


            System.Type type = typeof(T);

            // The dictionary is replaced after the fetch. If the query throws, the type keeps
            // the rows read so far, and the exception is swallowed without logging.
            var loaded = new ConcurrentDictionary<string, ITableCache>();

            try
            {
                foreach (var item in DBService.FetchDatabaseItems<T>(Criteria, null, 1000))
                {

                    // Indexer assignment lets a later row with a repeated id replace the earlier
                    // one, whereas Initialize keeps the first.
                    loaded[item.id] = item;
                }
            }
            catch
            {
            }
            Items[type] = loaded;
        }
        public void KeepReference<T>(bool isService) where T : class, ITableCache
        {
            _keepReference.Add(typeof(T));
        }


        public bool HasType(System.Type type, bool isService)
        {
            // Returns true only when the type has been loaded into memory. The database is not
            // consulted.
            return Items.ContainsKey(type);
        }

        /// <summary>
        /// Checks the cache first, then queries the database for a row whose id, cast to a string,
        /// equals the given id. A database hit reloads the whole type through Initialize, so that
        /// row becomes cached. For example, a row present in the table but not yet in memory makes
        /// this return true and refreshes all of T.
        /// </summary>
        public bool HasItem<T>(string id, bool isService) where T : class, ITableCache
        {
            System.Type type = typeof(T);
            if (Items.ContainsKey(type) && Items[type].ContainsKey(id))
            {
                return true;
            }

            IEnumerable<T> itemList = DBService.FetchDatabaseItems<T>(Restrictions.Eq(Projections.Cast(NHibernate.NHibernateUtil.String, Projections.Property("id")), id), null, 1000);
            if (itemList != null && itemList.Any())
            {
                Initialize<T>();
                return true;
            }
            return false;
        }

        public T Get<T>(string id, bool isService) where T : class, ITableCache
        {
            try
            {
                System.Type type = typeof(T);


                if (Items.NotContainsKey(type))
                    Initialize<T>();

                // On a miss, control falls through to the indexer below. Its KeyNotFoundException
                // is caught, so an unknown id yields null.
                if (Items[type].TryGetValue(id, out var obj)) return (T)obj;
                return (T)Items[type][id];
            }
            catch (KeyNotFoundException)
            {
                return default;
            }
        }

        public List<T> GetByTenant<T>(int tenantId, bool isService) where T : class, ITableCache
        {
            // Builds the prefix from the tenant id and a colon; for example, tenant 7 searches
            // with "7:".
            return GetMatching<T>(tenantId + ":");
        }

        public T Delete<T>(string id, bool isService, bool cacheOnly) where T : class, ITableCache
        {
            try
            {
                System.Type type = typeof(T);

                if (Items.NotContainsKey(type))
                    Initialize<T>();
                // The row is looked up before anything is deleted. An id that is not in the cache
                // raises KeyNotFoundException, which returns null without touching the database.
                T t = (T)Items[type][id];
                // With cacheOnly, the || short-circuits and the database row is left alone.
                // Otherwise the cache entry is removed only when DBService.Delete reports success;
                // a false result returns null and leaves the cache unchanged.
                if (cacheOnly || DBService.Delete(t))
                {
                    Items[type].Remove(id, out _);
                    // Calls the static NotifyCallback with toDelete true, which goes through the
                    // registered service.
                    NotifyCallback(t, true);
                    return t;
                }
                else
                {
                    return default;
                }

            }
            catch (KeyNotFoundException)
            {
                return default;
            }

        }
        /// <summary>
        /// Here Items is the parameter, which hides the static field. Each element goes through the
        /// static Put, so each one is checked, persisted when persist is true, and announced. An
        /// exception stops the loop, leaves earlier elements applied, and returns false.
        /// </summary>
        public bool BulkUpdate<T>(IEnumerable<T> Items, bool isService, bool persist) where T : class, ITableCache
        {
            try
            {
                foreach (var item in Items)
                {
                    Put(item, persist);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Removes entries from the cache only; database rows are never deleted here. If T has
        /// never been loaded, the dictionary lookup throws, which is logged and returns false, and
        /// items removed before that stay removed.
        /// </summary>
        public bool BulkDelete<T>(List<T> deletedItems, bool isService) where T : class, ITableCache
        {
            try
            {
                foreach (var t in deletedItems)
                {
                    TableCache.Items[typeof(T)].Remove(t.id, out _);
                    NotifyCallback(t, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces the cached rows whose ids match the prefix with toUpdate, both in the database
        /// and in memory. The deletions run before the inserts, so an item whose id appears in both
        /// sets ends up present. An exception is logged with the prefix and returns false. Steps
        /// already done are not reversed here.
        /// </summary>
        public bool BulkDeleteAndUpdate<T>(string prefix, List<T> toUpdate, bool isService) where T : class, ITableCache
        {
            try
            {
                System.Type type = typeof(T);
                List<T> matches = GetMatching<T>(prefix);

                DBService.BulkDelete(matches, false);

                foreach (var t in matches)
                {
                    TableCache.Items[type].Remove(t.id, out _);
                    NotifyCallback(t, true);
                }

                DBService.BulkInsert(toUpdate, false);
                foreach (var t in toUpdate)
                {
                    // Stored as passed, without the KeepReference check or the DeepCopy that Put
                    // applies.
                    TableCache.Items[type][t.id] = t;
                    NotifyCallback(t);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "prefix:" + prefix);
                return false;
            }
        }

        /// <summary>
        /// This is an iterator: the type is loaded and the values are read only when enumeration
        /// starts, not when the method is called.
        /// </summary>
        public IEnumerable<T> Get<T>(bool isService) where T : class, ITableCache
        {

            System.Type type = typeof(T);

            if (Items.NotContainsKey(type))
                Initialize<T>();
            foreach (var item in Items[type].Values)
            {
                yield return (T)item;
            }
        }

        /// <summary>
        /// Explicit interface implementation, so code in this class reaches it only through the
        /// static GetMatching. Returns the cached rows that StartsWithMatch selects for the key, or
        /// null after logging if anything throws.
        /// </summary>
        List<T> ITableCacheService.GetMatching<T>(string key, bool isService)
        {
            try
            {
                System.Type type = typeof(T);

                if (Items.NotContainsKey(type))
                    Initialize<T>();
                return Items[type].StartsWithMatch(key).Cast<T>().ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, key);
            }
            return null;
        }



        /// <summary>
        /// Copies the values into a new list, so callers can change the list without touching the
        /// cache dictionary.
        /// </summary>
        public List<T> GetAll<T>(bool isService) where T : class, ITableCache
        {
            List<T> results = new List<T>();

            System.Type type = typeof(T);

            if (Items.NotContainsKey(type))
                Initialize<T>();

            foreach (var item in Items[type].Values)
            {
                results.Add((T)item);
            }
            return results;
        }

        public bool PutForType(System.Type type, object data, bool isService, bool persist = true)
        {
            // Closes Put<T> over the runtime type with isService true and unboxes its bool result.
            return (bool)Common.Utils.GenericUtil.InvokeGenericMethod(PutMethodInfo, type, this, data, true, persist);
        }

        public bool Put<T>(T data, bool isService, bool persist) where T : class, ITableCache
        {
            System.Type type = typeof(T);

            // Rejects a type whose NHibernate mapping has neither an id property nor an ordinary
            // property named "id". The error is logged and false is returned.
            bool idPropertyFound = PersistentManager.NHibernatePersistentManager.GetIdProperties(type).Contains("id");
            bool normalPropertyId = PersistentManager.NHibernatePersistentManager.GetProperties(type).Contains("id");
            if (!idPropertyFound && !normalPropertyId)
            {
                Log.Error($"The record is not saved as the ID column is not preserved in the SQL table. {type}");
                return false;
            }

            bool result = true;

            if (Items.NotContainsKey(type))
                Initialize<T>();
            if (persist)
                result = DBService.InsertOrUpdate(data, HasItem<T>(data.id));

            // A failed database write leaves the cache untouched and fires no callback.
            if (result)
            {
                // KeepReference types store the caller's instance; other types store the result of
                // DeepCopy. Either way, the callback receives the caller's object.
                Items[type][data.id.ToString()] = _keepReference.Contains(type) ? data : data.DeepCopy();

                NotifyCallback(data, false);
            }
            return result;
        }

        public bool RegisterCallback<T>(System.Func<object, bool, T> function, bool isService) where T : class, ITableCache
        {
            // Replaces any earlier callback for T.
            Callbacks[typeof(T)] = function;
            return true;
        }

        public bool NotifyCallback<T>(T data, bool isService, bool toDelete) where T : class, ITableCache
        {
            // Returns true whether or not a callback exists. The callback's own return value is
            // discarded.
            if (Callbacks.ContainsKey(typeof(T)))
            {
                Callbacks[typeof(T)].Invoke(data, toDelete);
            }

            return true;
        }

        /// <summary>
        /// Empties the type's dictionary but keeps its entry. The type still counts as loaded, so
        /// Get finds nothing and does not reload from the database.
        /// </summary>
        public bool clearCache<T>(bool isService) where T : class, ITableCache
        {


            try
            {
                if (Items.ContainsKey(typeof(T)))
                    Items[typeof(T)].Clear();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Drops the type's entry altogether, so the next Get, GetAll, Put or Delete reloads it
        /// from the database.
        /// </summary>
        public bool ClearType<T>(bool isService) where T : class, ITableCache
        {
            try
            {
                if (Items.ContainsKey(typeof(T)))
                    Items.Remove(typeof(T), out _);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static void AddItems(System.Type type, ITableCache obj)
        {

            // The type must already be loaded, or the indexer throws. TryAdd keeps any existing
            // entry with the same id, and nothing is persisted or announced.
            Items[type].TryAdd(obj.id, obj);
        }

        public static object GetForType(System.Type type, string id)
        {
            // The single string parameter picks the static Get<T>(string id) over Get<T>(). That
            // method is closed over the runtime type and invoked without a target, so an unknown
            // id gives null.
            MethodInfo mi_get = typeof(TableCache).GetMethod("Get", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new System.Type[] { typeof(string) }, null);
            MethodInfo ref_get = mi_get.MakeGenericMethod(type);

            return ref_get.Invoke(null, new object[] { id });

        }
    }
}
