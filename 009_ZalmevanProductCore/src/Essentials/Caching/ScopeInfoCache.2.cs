/*
 * Keeps an in-memory, per-type map from ScopeId to scope entity for one IScope type, loaded in
 * full from the database by Initialize and read by the lookup methods. Each lookup checks the
 * current DelegationContext: system scope, a super admin or an explicit retrieveFromCache flag
 * reads the cache, and every other caller queries the database under user delegation. Initialize
 * must run before Items, GetAllScopeIds, HasScopeGuid, Update or the count methods, which read the
 * map without loading it. Get, GetByGuid and GetScopeIdByFriendlyName load it on demand on their
 * cache paths.
 */
#region Imports

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#endregion

namespace Zalmevan.ProductCore.Essentials.Caching
{
    /// <summary>
    /// Static fields of a generic class are separate for each closed type T, so these maps only
    /// ever hold the typeof(T) entry and the scope type id from T's ScopeAttribute.
    /// </summary>
    public class ScopeInfoCache<T> : ScopeInfoCache where T : class, IScope
    {
        #region DataMembers

        /// <summary>
        /// Keyed by the scope type id from ScopeAttribute and holding the same dictionary instance
        /// as _itemsByType after Initialize.
        /// </summary>
        private static Dictionary<int, Dictionary<int, T>> _scopeInfoItems = new Dictionary<int, Dictionary<int, T>>();
        private static Dictionary<Type, Dictionary<int, T>> _itemsByType = new Dictionary<Type, Dictionary<int, T>>();

        #endregion

        #region Public member - Property

        /// <summary>
        /// Throws KeyNotFoundException until Initialize has stored a map for T.
        /// </summary>
        public static Dictionary<int, T> Items => _itemsByType[typeof(T)];
        #endregion

        #region Public member - Method



        /// <summary>
        /// Without a ScopeAttribute on T nothing is registered or cached, so later cache reads for
        /// T fail.
        /// </summary>
        static public void Initialize()
        {
            var cacheType = typeof(T);
            var attribute = cacheType.GetCustomAttribute<ScopeAttribute>();
            if (attribute != null)
            {
                int scopeTypeId = attribute.ScopeType;
                _scopeTypeIdWithType[scopeTypeId] = cacheType;
                _typeWithScopeTypeId[cacheType] = scopeTypeId;
                // The lock is keyed by the type name, so concurrent reloads of the same type run
                // one at a time.
                lock (LockUtil.GetLockObject(cacheType.Name + "Cache"))
                {
                    using (DelegationContext.App)
                    {
                        try
                        {
                            Log.Info($"Initializing Cache of {cacheType.Name}...");
                            // The new map is filled completely before it replaces the old one, so
                            // readers see either the old or the new set and never a half-built
                            // one. If two rows share a ScopeId, the later row wins.
                            Dictionary<int, T> itemsForType = new Dictionary<int, T>();
                            IList<T> items;
                            using (var session = DBService.GetSession())
                            {
                                items = session.CreateCriteria<T>().List<T>();                              
                            }
                            foreach (var info in items)
                                itemsForType[info.ScopeId] = info;

                            if (!_scopeInfoItems.ContainsKey(scopeTypeId))
                                _scopeInfoItems[scopeTypeId] = new Dictionary<int, T>();
                            if (!_itemsByType.ContainsKey(cacheType))
                                _itemsByType[cacheType] = new Dictionary<int, T>();
                            // On any exception before this point the previous map stays in place,
                            // and the error is only logged.
                            _scopeInfoItems[scopeTypeId] = itemsForType;
                                        _itemsByType[cacheType] = itemsForType;
                            Log.Info($"Initialized Cache of {cacheType.Name} with {(_scopeInfoItems.ContainsKey(scopeTypeId) ? _scopeInfoItems[scopeTypeId].Count : 0)} items");

                        }
                        catch (Exception x)
                        {
                            Log.Exception(x, "Error while initializing cache of " + cacheType.Name);
                        }
                    }
                }
            }
            else
            {
                Log.Info("IScope implemented class (" + cacheType.FullName + ") does not have ScopeAttribute to initialize it");
            }

        }
        /// <summary>
        /// Writes to the database first. If that throws, the cache entry is left unchanged. It
        /// always returns true when it completes.
        /// </summary>
        public static bool Update(T scopeInfo)
        {
            DBService.Update(scopeInfo);
            _itemsByType[typeof(T)][scopeInfo.ScopeId] = scopeInfo;
            return true;
        }


        /// <summary>
        /// Impersonating super admins and ordinary users take the database path, so they see only
        /// rows their delegation allows.
        /// </summary>
        public static IEnumerable<T> GetEnumerator()
        {
            var context = DelegationContext.GetCurrentContext();
            if (context.isSystemScope || ((context.isUserScope && !context.impersonation.isSet && context.user.isSuperAdmin)))
                return GetEnumeratorByCache();
            else
            {
                return GetEnumeratorWithDelegation();
            }
        }
        protected static IEnumerable<T> GetEnumeratorByCache()
        {
            // The list is built when enumeration starts, not when the method is called, because
            // this is an iterator.
            var items = _itemsByType[typeof(T)].Values.ToList().DeepCopy();
            foreach (var item in items)
                yield return item;
        }
        public static IEnumerable<T> GetEnumeratorWithDelegation()
        {
            // Both scopes stay open until the caller finishes or disposes the enumeration, since
            // the iterator defers all the work.
            using (FeatureContext.CanSkipFeatureValidation(true))
            using (DelegationContext.User())
            {
                foreach (var item in DBService.FetchDatabaseItems<T>())
                    yield return item;
            }
        }

        /// <summary>
        /// Any failure returns false after logging. This includes a null user, or T missing from
        /// _typeWithScopeTypeId because Initialize never ran.
        /// </summary>
        public static bool VerifyUserAccess(int scopeId, string AccessResource = "")
        {
            try
            {


                DelegationContext context = DelegationContext.GetCurrentContext();
                // Unlike Get, this does not require isUserScope before honouring isSuperAdmin.
                if (context.isSystemScope || context.user.isSuperAdmin)
                    return true;
                else return Delegation.DynamicScope.UserScopeCache.CheckAllowed(context.user.id, (int)_typeWithScopeTypeId[typeof(T)], scopeId);

                
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Counts cached entries whose IsDeleteScheduled is false.
        /// </summary>
        public static int GetCountForLicensing()
        {
            return GetEnumeratorByCache().Count(t => t.IsDeleteScheduled == false);
        }

        /// <summary>
        /// Counts cached entries with DeleteInitiatedBy equal to 0.
        /// </summary>
        public static int GetCountToPurchase()
        {
            return GetEnumeratorByCache().Count(t => t.DeleteInitiatedBy == 0);
        }

        
        public static int GetAddedCount()
        {
            return GetEnumeratorByCache().Count(t => t.IsDeleteScheduled == false);
        }


     
       /// <summary>
       /// False when T has no map yet, the map is null, or the id is absent.
       /// </summary>
       private static bool HasValue(Type scopeType, int scopeId)
       {
           if (_itemsByType.ContainsKey(scopeType) == false || _itemsByType[scopeType] == null)
               return false;
           if (_itemsByType[scopeType].ContainsKey(scopeId) == false)
               return false;
           return true;
       }
        /// <summary>
        /// Returns null for a missing id or a missing row. Other errors are logged with the stack
        /// trace and also give null.
        /// </summary>
        public static T Get(int scopeId, bool retrieveFromCache = false)
        {
            var cacheType = typeof(T);
            try
            {
                DelegationContext context = DelegationContext.GetCurrentContext();

                if ((retrieveFromCache || context.isSystemScope) || (context.user != null && context.isUserScope && context.user.isSuperAdmin))
                {
                    // An unknown id triggers a full reload. For example, Get(42, true) with 42
                    // absent reloads the table. If row 42 now exists it is returned; otherwise the
                    // KeyNotFoundException is swallowed and null results.
                    if (!HasValue(cacheType, scopeId))
                        Initialize();
                    return _itemsByType[cacheType][scopeId];
                }
                else
                {                    
                    // First throws InvalidOperationException when no row matches. It is caught
                    // below and yields null.
                    using (FeatureContext.CanSkipFeatureValidation(true))
                    using (DelegationContext.User())
                        return DBService.FetchDatabaseItems<T>(Restrictions.Where<T>(s => s.ScopeId == scopeId)).First();
                }

            }
            catch (KeyNotFoundException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                Log.Enabled(Environment.StackTrace);
                Log.Exception(ex, $"{cacheType.FullName} {scopeId.ToString()}");
            }
            return null;
        }
        /// <summary>
        /// Unlike Get, a missing match is logged and rethrown, not turned into null.
        /// </summary>
        public static T GetByGuid(Guid scopeGuid, bool retreiveFromCache = false)
        {
            var cacheType = typeof(T);

            try
            {
                var context = DelegationContext.GetCurrentContext();
                if (((retreiveFromCache || context.isSystemScope) || ((context.isUserScope && context.user.isSuperAdmin))))
                {
                    // Reloads only when the map is absent or empty, so a GUID added after loading
                    // is not found here.
                    if (!_itemsByType.ContainsKey(cacheType) || _itemsByType[cacheType] == null || _itemsByType[cacheType].Count == 0)
                        Initialize();
                    // This is a linear scan over the cached values, with First throwing
                    // InvalidOperationException when none match.
                    return _itemsByType[cacheType].First(s => s.Value.ScopeGuid == scopeGuid).Value;
                }
                else
                {                    
                    // This database path runs in the caller's current delegation context, without
                    // the scopes that Get opens.
                    return DBService.FetchDatabaseItems<T>(Restrictions.Where<T>(s => s.ScopeGuid == scopeGuid)).First();
                }
            }
            catch (InvalidOperationException ex)
            {
                Log.Error($"{ex.Message} {cacheType.FullName} GUID:{scopeGuid}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{cacheType.FullName} scopeGuid: {scopeGuid}");
                throw;
            }
        }

        /// <summary>
        /// Matching uses string equality, so it is exact and case-sensitive on the cache path. It
        /// throws when nothing matches.
        /// </summary>
        public static int GetScopeIdByFriendlyName(string friendlyName, bool retreiveFromCache = false)
        {
            Type cacheType = typeof(T);

            try
            {
                var context = DelegationContext.GetCurrentContext();
                if ((retreiveFromCache || (context.isSystemScope)) || ((context.isUserScope && context.user.isSuperAdmin)))
                {
                    if (!_itemsByType.ContainsKey(cacheType) || _itemsByType[cacheType] == null || _itemsByType[cacheType].Count == 0)
                        Initialize();
                    return _itemsByType[cacheType].First(s => s.Value.FriendlyName == friendlyName).Value.ScopeId;
                }
                else
                {
                    return DBService.FetchDatabaseItems<T>(Restrictions.Where<T>(s => s.FriendlyName == friendlyName)).First().ScopeId;

                }
            }
            catch (InvalidOperationException ex)
            {
                Log.Error($"{ex.Message} {cacheType.FullName} ScopeFriendlyName:{friendlyName}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{cacheType.FullName} ScopeFriendlyName:{friendlyName}");
                throw;
            }



        }
        /// <summary>
        /// Exceptions from GetByGuid propagate to the caller.
        /// </summary>
        public static int GetScopeId(Guid scopeGuid, bool retreiveFromCache = false)
        {
            var scopeInfo = GetByGuid(scopeGuid, retreiveFromCache);            
            return scopeInfo.ScopeId;
        }
        /// <summary>
        /// Resolves the GUID to an id, then loads by id. Both steps use the same retrieveFromCache
        /// flag and context rules.
        /// </summary>
        public static T Get(Guid scopeGuid, bool retrieveFromCache = false)
        {
            int scopeId = GetScopeId(scopeGuid, retrieveFromCache);

            return Get(scopeId, retrieveFromCache);
        }



        /// <summary>
        /// A null result from Get causes an exception here, which is caught and logged, so a
        /// missing scope yields Guid.Empty.
        /// </summary>
        public static Guid GetScopeGuid(int scopeId, bool retrieveFromCache = false)
        {
            try
            {
                var scopeInfo = Get(scopeId, retrieveFromCache);
                return scopeInfo.ScopeGuid;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"scopeId: {scopeId}");
            }
            return Guid.Empty;
        }

        /// <summary>
        /// By default entries scheduled for deletion are left out. Passing false returns every
        /// cached key.
        /// </summary>
        public static List<int> GetAllScopeIds(bool ignoreDeleteScheduled = true)
        {
            if (ignoreDeleteScheduled)
                return _itemsByType[typeof(T)].Values.Where(x => (!x.IsDeleteScheduled)).Select(x => x.ScopeId).ToList();
            else
                return _itemsByType[typeof(T)].Keys.ToList();
        }
        /// <summary>
        /// Reads the cache only, whatever the caller's context.
        /// </summary>
        public static bool HasScopeGuid(Guid scopeGuid)
        {
            return _itemsByType[typeof(T)].Values.Any(scopeInfo => scopeInfo.ScopeGuid == scopeGuid);
        }

        /// <summary>
        /// An empty string stands in for both a missing scope and a null FriendlyName.
        /// </summary>
        public static string GetFriendlyName(int scopeId, bool retrieveFromCache = false)
        {
            var scope = Get(scopeId, retrieveFromCache);
            return scope?.FriendlyName ?? "";
        }

    }
}
