/*
 * Keeps the entries of a generic cache as rows of one database table through NHibernate. Keys and
 * values are turned into strings by two serializers, and each row carries this instance's Guid, so
 * every query filters on it and sees only this instance's rows. Writes first run a raw SQL update
 * and save a new entity only when no row matched. Reads use criteria queries on the Guid and the
 * serialized key. Each call opens its own DBService session and disposes it before returning,
 * except the paged enumerators, which keep one session open until enumeration ends.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.Interface;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;
using NHibernate;
using System.Collections;
using System.Threading.Tasks;
using NHibernate.Linq;
using Zalmevan.Common.Utils;
using NHibernate.Type;
using System.Linq;
using System.Transactions;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.NhibernateExternalCache
{
    /// <summary>
    /// The synchronous and asynchronous members share the same identifier, serializers and size
    /// counter, so calls of both kinds can be mixed on one instance.
    /// </summary>
    public class NhibernateExternalCache<TKey, TValue> : IExternalCache<TKey, TValue>, IAsyncCache<TKey, TValue>
    {
        /// <summary>
        /// Turns values into the stored value column and back, using the value type recorded on the
        /// row.
        /// </summary>
        private ICustomSerializer valueSerialiser;
        private ICustomSerializer keySerializer;
        /// <summary>
        /// Written to every row this instance saves and used in every where clause, which scopes
        /// all reads, updates and deletes to this instance.
        /// </summary>
        private Guid objectIdentifier;
        private static readonly String DELETE_QUERY_PREfIX = "Delete from ";
        private static readonly String UPDATE_QUERY_PREFIX = "Update ";
        private ITableKeyValuePairFactory keyValuePairFactory;
        /// <summary>
        /// The mapped entity type passed to CreateCriteria and FetchDatabaseItemsForType, so reads
        /// target whatever entity the factory produces.
        /// </summary>
        private Type keyValuePairType;
        /// <summary>
        /// Counts rows inserted minus rows deleted by this instance. It starts at zero whatever the
        /// table already holds, and Count returns it without querying.
        /// </summary>
        private int size = 0;
        /// <summary>
        /// As a static field of a generic class, there is one default per closed TKey/TValue
        /// combination, and the parameterless constructor reads it.
        /// </summary>
        private static ITableKeyValuePairFactory defaultKeyValueProvider = new HybridCache2();
        public NhibernateExternalCache(Guid objectIdentifier)
        {
            this.objectIdentifier = objectIdentifier;
        }
        public int Count()
        {
            return size;
        }

        /// <summary>
        /// Only affects instances built afterwards with the parameterless constructor; existing
        /// instances keep the factory they were given.
        /// </summary>
        public static void setDefaultKeyValueProvider(ITableKeyValuePairFactory keyValueProvider)
        {
            NhibernateExternalCache<TKey, TValue>.defaultKeyValueProvider = keyValueProvider;
        }
        public NhibernateExternalCache(ITableKeyValuePairFactory tableKeyValuePairFactory)
        {
            this.keyValuePairFactory = tableKeyValuePairFactory;
        }

        public NhibernateExternalCache(ITableKeyValuePairFactory tableKeyValuePairFactory, ICustomSerializer keySerializer, ICustomSerializer valueSerializer, Guid objectIdentifier)
        {
            this.keyValuePairFactory = tableKeyValuePairFactory;
            this.keySerializer = keySerializer;
            this.valueSerialiser = valueSerializer;
            this.objectIdentifier = objectIdentifier;
            // Builds one throwaway entity only to learn its runtime type, which later criteria
            // queries need.
            this.keyValuePairType = keyValuePairFactory.createInstance().GetType();
        }
        public NhibernateExternalCache()
            : this(NhibernateExternalCache<TKey, TValue>.defaultKeyValueProvider, new DefaultKeySerilizer(), new DefaultValueSerializer(), Guid.NewGuid())
        {
        }
        /// <summary>
        /// Throws when the key is absent, unlike the explicit IExternalCache Get, which returns
        /// default(TValue).
        /// </summary>
        public TValue get(TKey key)
        {
            TValue value;
            if (this.TryGetValue(key, out value))
                return value;
            throw new Exception($"key not found {key} ");
        }
        /// <summary>
        /// Runs the enumerator, so all rows for this identifier are fetched and each key is
        /// deserialized.
        /// </summary>
        public IList<TKey> getKeys()
        {
            var list = new List<TKey>();
            foreach (var keyValuePair in this)
                list.Add(keyValuePair.Key);

            return list;
        }
        public IList<TValue> getValues()
        {
            var list = new List<TValue>();
            foreach (var keyValuePair in this)
                list.Add(keyValuePair.Value);

            return list;
        }
        /// <summary>
        /// Stores the AssemblyQualifiedName of the value type and increments size only when a new
        /// row was saved. It always returns true, and the caller learns through isUpdate whether an
        /// existing row was overwritten.
        /// </summary>
        private bool insertOrUpdate(String key, String value, Type type, out bool isUpdate)
        {
            isUpdate = false;
            using (ISession session = this.GetSession())
            {
                var hybridCache = getNewEntityInstance();
                hybridCache.key = key;
                hybridCache.value = value;
                hybridCache.objectIdentifer = this.objectIdentifier;
                hybridCache.type = type.AssemblyQualifiedName;
                // The update runs first so an existing row for this key and identifier is
                // overwritten in place; only when no row matched is a new entity saved.
                int count = GetUpdateSQLQuery(session, hybridCache).ExecuteUpdate();
                if (count == 0)
                {
                    isUpdate = false;
                    session.Save(hybridCache);
                }
                else
                    isUpdate = true; ;

                if (!isUpdate)
                    size++;

                return true;
            }
        }

        /// <summary>
        /// Takes the identifier as an argument instead of using this instance's, records the type
        /// by FullName, passes the new entity to session.Update and leaves size unchanged.
        /// </summary>
        public bool update(String key, String value, Type type, Guid objectIdentifier)
        {
            var hybridCache = getNewEntityInstance();
            hybridCache.key = key;
            hybridCache.value = value;
            hybridCache.objectIdentifer = objectIdentifier;
            hybridCache.type = type.FullName;

            using (ISession session = this.GetSession())
            {
                session.Update(hybridCache);
            }
            return true;
        }


        /// <summary>
        /// Saves a row under the given identifier, yet still increments this instance's size even
        /// when that identifier is not its own.
        /// </summary>
        public bool insert(String key, String value, Type type, Guid objectIdentifier)
        {
            var hybridCache = getNewEntityInstance();
            hybridCache.key = key;
            hybridCache.value = value;
            hybridCache.objectIdentifer = objectIdentifier;
            hybridCache.type = type.FullName;
            using (ISession session = this.GetSession())
            {
                session.Save(hybridCache);
            }
            size++;
            return true;
        }

        /// <summary>
        /// Restricts on the mapped property name key; the property and column names must match the
        /// entity mapping.
        /// </summary>
        private ICriteria addKeyCriteria(ICriteria criteria, String key)
        {
            return criteria.Add(Restrictions.Eq("key", key));
        }

        /// <summary>
        /// The property name objectIdentifer is used as spelled, because it must match the entity's
        /// member name.
        /// </summary>
        public ICriteria addObjectIdentiferCriteria(ICriteria criteria, Guid objectIdentifier)
        {
            return criteria.Add(Restrictions.Eq("objectIdentifer", objectIdentifier));
        }

        /// <summary>
        /// Deletes by serialized key and this identifier with a raw SQL statement, then subtracts
        /// the number of affected rows from size. For example, if two rows matched, size drops by
        /// two and true is returned.
        /// </summary>
        public bool remove(String key)
        {
            using (ISession session = this.GetSession())
            {
                // The key column is named after the property, while the identifier column goes
                // through CamelCaseToUnderscroreCase. The table part comes from the factory's
                // entity name and is concatenated rather than bound as a parameter.
                string deleteQuery = $"{getDeleteQueryPrefix()}  where {nameof(TableKeyValuePair.key)} = :key " +
                    $" and {StringUtil.CamelCaseToUnderscroreCase(nameof(TableKeyValuePair.objectIdentifer))}  = :identifier";
                var query = session.CreateSQLQuery(deleteQuery);
                query.SetParameter("key", key).SetParameter("identifier", objectIdentifier);
                int deletionCount = query.ExecuteUpdate();
                size -= deletionCount;
                if (deletionCount > 0)
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Produces "Delete from " followed by the factory's entity name, the start of every raw
        /// delete statement.
        /// </summary>
        public String getDeleteQueryPrefix()
        {
            return $"{DELETE_QUERY_PREfIX}{keyValuePairFactory.getEntityName()}";
        }
        /// <summary>
        /// Produces "Update " followed by the factory's entity name, the start of the raw update
        /// statement.
        /// </summary>
        public String getUpdateQueryPrefix()
        {
            return $"{UPDATE_QUERY_PREFIX}{keyValuePairFactory.getEntityName()}";
        }
        public TableKeyValuePair getNewEntityInstance()
        {
            return keyValuePairFactory.createInstance();
        }
        /// <summary>
        /// Fills a fresh entity with this instance's identifier and the value type's FullName.
        /// </summary>
        private TableKeyValuePair getNewEntityInstance(String key, String value, Type type)
        {
            var hybridCache = getNewEntityInstance();
            hybridCache.key = key;
            hybridCache.value = value;
            hybridCache.objectIdentifer = objectIdentifier;
            hybridCache.type = type.FullName;
            return hybridCache;
        }
        /// <summary>
        /// Calls value.GetType(), so a null value throws before any database work.
        /// </summary>
        private TableKeyValuePair getNewEntityInstance(TKey key, TValue value)
        {
            return getNewEntityInstance(keySerializer.serialize(key), valueSerialiser.serialize(value), value.GetType());
        }
        public Type getEntityType()
        {
            return keyValuePairFactory.actualInstanceType();

        }
        /// <summary>
        /// Every caller wraps the returned session in using or disposes it, so no session outlives
        /// one operation.
        /// </summary>
        public ISession GetSession()
        {
            return DBService.GetSession();
        }
        /// <summary>
        /// Behaves as an upsert: adding an existing key overwrites its row instead of failing, and
        /// the isUpdate result is discarded.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            bool isUpdate;
            insertOrUpdate(keySerializer.serialize(key), valueSerialiser.serialize(value), value.GetType(), out isUpdate);
        }


        public bool Remove(TKey key)
        {
            return remove(keySerializer.serialize(key));
        }

        /// <summary>
        /// If several rows match, the first one returned wins. The value is deserialized with the
        /// type stored on that row, and on a miss the out value stays default(TValue).
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default(TValue);
            var conjuction = new Conjunction();
            conjuction.Add(Restrictions.Eq("objectIdentifer", objectIdentifier))
           .Add(Restrictions.Eq("key", keySerializer.serialize(key)));

            // The session comes from the GetSession overload taking false, unlike the
            // parameterless GetSession that the other reads use.
            using (var cache = DBService.GetSession(false))
            {
                IList result = cache.CreateCriteria(keyValuePairType)
                      .Add(conjuction)
                      .List();
                if (result.Count > 0)
                {
                    var tableKeyValuePair = (TableKeyValuePair)result.Cast<object>().First();
                    value = valueSerialiser.deserialize<TValue>(tableKeyValuePair.GetValue(), tableKeyValuePair.getValueType());
                    return true;

                }
            }
            return false;
        }


        public void Add(KeyValuePair<TKey, TValue> item)
        {
            this.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Deserializes the key column as TKey and the value column using the row's recorded value
        /// type.
        /// </summary>
        private KeyValuePair<TKey, TValue> GetKeyValuePairFromTableObject(TableKeyValuePair tableKeyValuePair)
        {
            return new KeyValuePair<TKey, TValue>(keySerializer.deserialize<TKey>(tableKeyValuePair.key), valueSerialiser.deserialize<TValue>(tableKeyValuePair.GetValue(), tableKeyValuePair.getValueType()));

        }
        /// <summary>
        /// Fetches every row for this identifier, then deserializes each one lazily as the caller
        /// advances.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            var tableKeyValuePairs = DBService.FetchDatabaseItemsForType(keyValuePairType,
                          Restrictions.Eq("objectIdentifer", this.objectIdentifier));



            foreach (TableKeyValuePair tableKeyValuePair in tableKeyValuePairs)
            {

                yield return GetKeyValuePairFromTableObject(tableKeyValuePair);
            }


        }
        /// <summary>
        /// Returns default(TValue) when no row matches, rather than throwing like get.
        /// </summary>
        public async Task<TValue> GetAsync(TKey key)
        {

            using (var session = DBService.GetSession())
            {
                IList result = await session.CreateCriteria(keyValuePairType)
                      .Add(Restrictions.Eq("objectIdentifer", objectIdentifier)).Add(Restrictions.Eq("key", keySerializer.serialize(key)))
                      .ListAsync();
                if (result.Count > 0)
                {
                    var keyValuePair = (TableKeyValuePair)result.Cast<object>().First();
                    return valueSerialiser.deserialize<TValue>(keyValuePair.GetValue(), keyValuePair.getValueType());

                }
            }
            return default(TValue);
        }

        /// <summary>
        /// The asynchronous counterpart of insertOrUpdate, with the same update-then-save order and
        /// the AssemblyQualifiedName type. It increments size only after a save.
        /// </summary>
        public async Task<bool> internalAsyncInsertOrUpdate(String key, String value, Type type)
        {

            using (ISession session = this.GetSession())
            {
                var hybridCache = getNewEntityInstance();
                hybridCache.key = key;
                hybridCache.value = value;
                hybridCache.objectIdentifer = this.objectIdentifier;
                hybridCache.type = type.AssemblyQualifiedName;
                int count = await GetUpdateSQLQuery(session, hybridCache).ExecuteUpdateAsync();
                if (count == 0)
                {
                    await session.SaveAsync(hybridCache);
                    size++;
                }

                return true;
            }
        }
        /// <summary>
        /// Returns the number of rows the update touched, and zero tells PutAsync to insert.
        /// </summary>
        private async Task<int> UpdateAsync(TableKeyValuePair hybridCache)
        {
            using (ISession session = DBService.GetSession())
            {
                return await GetUpdateSQLQuery(session, hybridCache).ExecuteUpdateAsync();
            }
        }
        /// <summary>
        /// Saves in its own session and counts the row in size.
        /// </summary>
        public async Task<bool> SaveAsync(TableKeyValuePair hybridCache)
        {
            using (ISession session = DBService.GetSession())
            {
                await session.SaveAsync(hybridCache);


                size++;
                return true;
            }
        }
        /// <summary>
        /// Runs the raw update in a fresh session and returns the affected row count.
        /// </summary>
        public int Update(TableKeyValuePair hybridCache)
        {
            using (ISession session = DBService.GetSession())
            {
                return GetUpdateSQLQuery(session, hybridCache).ExecuteUpdate();
            }
        }
        public bool Save(TableKeyValuePair hybridCache)
        {
            using (ISession session = DBService.GetSession())
            {
                session.Save(hybridCache);


                size++;
                return true;
            }
        }
        /// <summary>
        /// The update and the save run in two separate sessions. Through getNewEntityInstance the
        /// row records the value type by FullName, whereas Add stores the AssemblyQualifiedName.
        /// </summary>
        public async Task<bool> PutAsync(TKey key, TValue value)
        {
            var tablekeyValuePair = this.getNewEntityInstance(key, value);
            int updatedRowCount = await UpdateAsync(tablekeyValuePair);
            if (updatedRowCount == 0)
            {
                await SaveAsync(tablekeyValuePair);
            }
            return true;
        }
        /// <summary>
        /// Sets value and type of the row with hybridCache's key under this cache's identifier.
        /// The column name is derived from the property name, for example objectIdentifer becomes
        /// its underscore form.
        /// </summary>
        private IQuery GetUpdateSQLQuery(ISession session, TableKeyValuePair hybridCache)
        {
            string updateQuery = $"{getUpdateQueryPrefix()}  SET value = :data, {nameof(TableKeyValuePair.type)} = :type where {nameof(TableKeyValuePair.key)} = :key and {StringUtil.CamelCaseToUnderscroreCase(nameof(TableKeyValuePair.objectIdentifer))} = :identifier";

            return session.CreateSQLQuery(updateQuery)
                .SetParameter("data", hybridCache.value)
                .SetParameter("type", hybridCache.type)
                .SetParameter("key", hybridCache.key)
                .SetParameter("identifier", this.objectIdentifier, NHibernateUtil.Guid);
        }
        /// <summary>
        /// With addValueCheck, a row is deleted only when its stored string equals the serialized
        /// form of value. For example, with a value serializing to "5", a row holding "6" stays and
        /// zero rows are reported.
        /// </summary>
        private IQuery GetDeleteSQLQuery(ISession session, TKey key, bool addValueCheck, TValue value = default)
        {
            string deleteQuery = $"{getDeleteQueryPrefix()}  where {nameof(TableKeyValuePair.key)} = :key " +
                    $" and {StringUtil.CamelCaseToUnderscroreCase(nameof(TableKeyValuePair.objectIdentifer))}  = :identifier";

            if (addValueCheck)
            {
                deleteQuery += " and value = :value";
            }
            var query = session.CreateSQLQuery(deleteQuery);
            // The value parameter is bound only when the clause was appended, keeping the
            // parameter list in step with the SQL text.
            query.SetParameter("key", keySerializer.serialize(key)).SetParameter("identifier", objectIdentifier);
            if (addValueCheck)
                query.SetParameter("value", valueSerialiser.serialize(value));
            return query;
        }
        /// <summary>
        /// Subtracts the deleted count from size and reports true if at least one row went.
        /// </summary>
        public async Task<bool> DeleteAsync(TKey key, bool addValueCheck, TValue value = default)
        {
            using (ISession session = this.GetSession())
            {
                var query = GetDeleteSQLQuery(session, key, addValueCheck, value);
                int deletionCount = await query.ExecuteUpdateAsync();

                size -= deletionCount;
                if (deletionCount > 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Deletes by key alone, whatever the stored value.
        /// </summary>
        public async Task<bool> RemoveAsync(TKey key)
        {

            return await DeleteAsync(key, false);
        }

        /// <summary>
        /// Deletes every row under this identifier and sets size to zero. Rows of other identifiers
        /// in the same table are left alone.
        /// </summary>
        public async Task<bool> ClearAsync()
        {

            using (var session = DBService.GetSession())
            {
                string deleteQuery = getDeleteQueryPrefix() + "  where " + StringUtil.CamelCaseToUnderscroreCase(nameof(TableKeyValuePair.objectIdentifer)) + "  = :identifier";
                await session.CreateSQLQuery(deleteQuery).SetParameter("identifier", this.objectIdentifier).ExecuteUpdateAsync();
            }
            size = 0;
            return true;
        }

        /// <summary>
        /// Counts matching rows with a projection and returns true only when the count is exactly
        /// one.
        /// </summary>
        public async Task<bool> ContainsKeyAsync(TKey key)
        {
            using (var session = DBService.GetSession())
            {
                var value = await session.CreateCriteria(keyValuePairType)
                       .Add(Restrictions.Eq("objectIdentifer", objectIdentifier)).Add(Restrictions.Eq("key", keySerializer.serialize(key)))
                             .SetProjection(Projections.RowCountInt64()).ListAsync<long>();

                return value.First() == 1;

            }


        }
        /// <summary>
        /// Pages through rows 1000 at a time, ordered by identifier then key. Each next page asks
        /// for keys greater than the last one seen, so ordering follows the database's string
        /// ordering of serialized keys. With 2500 rows, pages of 1000, 1000 and 500 are read and
        /// the short page ends the loop. With exactly 2000 rows, a third empty query is needed to
        /// stop.
        /// </summary>
        public async IAsyncEnumerable<KeyValuePair<TKey, TValue>> GetKeyValuePairsAsync()
        {
            int fetchSize = 1000;
            int resultCount = 0;
            TableKeyValuePair lastResult = null;
            IList results;
            // One session serves all pages and is disposed in finally, when enumeration completes
            // or the enumerator is disposed early.
            var session = DBService.GetSession();
            try
            {
                do
                {
                    var criteria = session.CreateCriteria(keyValuePairType).SetMaxResults(fetchSize);

                    criteria.AddOrder(new Order("objectIdentifer", true));
                    criteria.AddOrder(new Order("key", true));
                    criteria.Add(Restrictions.Eq("objectIdentifer", this.objectIdentifier));
                    if (lastResult != null)
                        criteria.Add(Restrictions.Gt("key", lastResult.getKey()));
                    results = await criteria.ListAsync();
                    foreach (TableKeyValuePair result in results)
                    {
                        lastResult = result;
                        yield return GetKeyValuePairFromTableObject(result);
                    }
                    resultCount = results.Count;
                }
                while (resultCount == fetchSize);
            }
            finally
            {

                if (session != null)
                    session.Dispose();
            }

        }



        /// <summary>
        /// The synchronous twin of GetKeyValuePairsAsync, using the same keyset paging. The using
        /// block keeps the session open across yields until the iterator finishes or is disposed.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetKeyValuePairs()
        {
            int fetchSize = 1000;
            int resultCount = 0;
            TableKeyValuePair lastResult = null;
            using (var session = DBService.GetSession())
            {
                do
                {
                    var criteria = session.CreateCriteria(keyValuePairType).SetMaxResults(fetchSize);

                    criteria.AddOrder(new Order("objectIdentifer", true));
                    criteria.AddOrder(new Order("key", true));
                    criteria.Add(Restrictions.Eq("objectIdentifer", this.objectIdentifier));
                    if (lastResult != null)
                        criteria.Add(Restrictions.Gt("key", lastResult.getKey()));
                    var results = criteria.List();
                    foreach (TableKeyValuePair result in results)
                    {
                        lastResult = result;
                        yield return GetKeyValuePairFromTableObject(result);
                    }
                    resultCount = results.Count;
                }
                while (resultCount == fetchSize);


            }

        }

        /// <summary>
        /// Reports this store as not permanent.
        /// </summary>
        public bool IsPermentantCache()
        {
            return false;
        }

        /// <summary>
        /// Returns default(TValue) on a miss, so a stored default value and a missing key look the
        /// same to the caller.
        /// </summary>
        TValue IExternalCache<TKey, TValue>.Get(TKey key)
        {
            TValue value;
            if (this.TryGetValue(key, out value))
                return value;
            return default(TValue);
        }

        /// <summary>
        /// Same update-then-save sequence as PutAsync, done synchronously through Update and Save.
        /// </summary>
        bool IExternalCache<TKey, TValue>.Put(TKey key, TValue value)
        {
            var tablekeyValuePair = this.getNewEntityInstance(key, value);
            int updatedRowCount = Update(tablekeyValuePair);
            if (updatedRowCount == 0)
            {
                Save(tablekeyValuePair);
            }
            return true;
        }

        /// <summary>
        /// Removes the key only if its stored string matches the serialization of value, and
        /// adjusts size by the deleted count.
        /// </summary>
        public bool Remove(TKey key, TValue value)
        {
            using (ISession session = this.GetSession())
            {
                var query = GetDeleteSQLQuery(session, key, true, value);
                int deletionCount = query.ExecuteUpdate();

                size -= deletionCount;
                if (deletionCount > 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Synchronous form of ClearAsync, with the same identifier-scoped delete and reset of size
        /// to zero.
        /// </summary>
        public bool Clear()
        {

            using (var session = DBService.GetSession())
            {
                string deleteQuery = getDeleteQueryPrefix() + "  where " + StringUtil.CamelCaseToUnderscroreCase(nameof(TableKeyValuePair.objectIdentifer)) + "  = :identifier";

                session.CreateSQLQuery(deleteQuery).SetParameter("identifier", this.objectIdentifier).ExecuteUpdate();
            }
            size = 0;
            return true;
        }

        /// <summary>
        /// Like ContainsKeyAsync, returns true only when the row count is exactly one.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            using (var session = DBService.GetSession())
            {
                var value = session.CreateCriteria(keyValuePairType)
                  .Add(Restrictions.Eq("objectIdentifer", objectIdentifier)).Add(Restrictions.Eq("key", keySerializer.serialize(key)))
                     .SetProjection(Projections.RowCountInt64()).List<long>();
                return value.First() == 1;

            }
        }

        /// <summary>
        /// Decides presence from the value rather than from the row. A stored value equal to
        /// default(TValue), such as 0 for int, is reported as (false, 0).
        /// </summary>
        public async Task<(bool, TValue)> TryGetValueAsync(TKey key)
        {
            var value = await this.GetAsync(key);
            if (value != null && !value.Equals(default(TValue)))
                return (true, value);
            return (false, value);
        }

        /// <summary>
        /// Returns the in-memory size counter without querying the table; the method awaits
        /// nothing.
        /// </summary>
        public async Task<int> CountAsync()
        {
            return this.Count();
        }
    }
}
