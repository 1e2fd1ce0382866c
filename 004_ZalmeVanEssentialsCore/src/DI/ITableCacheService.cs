/*
 * Declares a cache of table rows for class types implementing ITableCache, and every member takes
 * an isService flag. Rows are looked up by string id, by tenant or by match, or read out whole.
 * Initialization, puts, deletes and bulk changes work per type, and callbacks can be registered
 * and notified per type. Most members are generic, while InitializeForType, HasType and PutForType
 * take a runtime Type.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace ZalmeVan.Essentials.Core.DI
{
    public interface ITableCacheService
    {
        void InitializeForType(Type type, bool isService);
        void Initialize<T>(bool isService) where T : class, ITableCache;
        /// <summary>
        /// Takes an NHibernate ICriterion, so loading can be narrowed to rows that satisfy it
        /// instead of the whole type.
        /// </summary>
        void InitializeOnly<T>(ICriterion Criteria, bool isService) where T : class, ITableCache;
        void KeepReference<T>(bool isService) where T : class, ITableCache;
        bool HasType(Type type, bool isService);

        bool HasItem<T>(string id, bool isService) where T : class, ITableCache;

        T Get<T>(string id, bool isService) where T : class, ITableCache;

        List<T> GetByTenant<T>(int tenantId, bool isService) where T : class, ITableCache;

        T Delete<T>(string id, bool isService, bool cacheOnly = false) where T : class, ITableCache;

        /// <summary>
        /// Here persist defaults to false, whereas Put and PutForType default it to true, so
        /// switching between single and bulk calls changes behaviour unless persist is passed
        /// explicitly.
        /// </summary>
        bool BulkUpdate<T>(IEnumerable<T> Items, bool isService, bool persist = false) where T : class, ITableCache;

        bool BulkDelete<T>(List<T> deletedItems, bool isService) where T : class, ITableCache;

        bool BulkDeleteAndUpdate<T>(string prefix, List<T> toUpdate, bool isService) where T : class, ITableCache;

        /// <summary>
        /// The parameterless-by-id overload returns IEnumerable&lt;T&gt;, while GetAll returns a
        /// List&lt;T&gt;.
        /// </summary>
        IEnumerable<T> Get<T>(bool isService) where T : class, ITableCache;
        List<T> GetMatching<T>(string key, bool isService) where T : class, ITableCache;
        List<T> GetAll<T>(bool isService) where T : class, ITableCache;
        bool PutForType(Type type, object data, bool isService, bool persist = true);
        bool Put<T>(T data, bool isService, bool persist = true) where T : class, ITableCache;

        /// <summary>
        /// The registered function takes an object and a bool and returns T.
        /// </summary>
        bool RegisterCallback<T>(Func<Object, bool, T> function, bool isService) where T : class, ITableCache;

        bool NotifyCallback<T>(T data, bool isService, bool toDelete = false) where T : class, ITableCache;

        /// <summary>
        /// Both clearCache and ClearType have the same signature but are separate members, so an
        /// implementation must define each.
        /// </summary>
        bool clearCache<T>(bool isService) where T : class, ITableCache;

        bool ClearType<T>(bool isService) where T : class, ITableCache;
    }
}
