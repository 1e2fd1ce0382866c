/*
 * Gives non-generic access to the per-type generic ScopeInfoCache<T>. Two protected maps link
 * numeric scope type ids to CLR types and back. The int and Type overloads look up the registered
 * Type and call the matching generic method through GenericUtil.InvokeGenericMethod with
 * MethodInfos cached at type initialization. Unregistered types give an empty sequence, null, 0,
 * an empty list or a skipped Put. The generic Has/Get super-admin overloads are the exception:
 * they throw. Super-admin checks filter AccountManager.Get(false) inside a delegation context
 * opened for the current context's user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class ScopeInfoCache
    {
        /// <summary>
        /// Protected so derived classes can fill them; every member of this class only reads them.
        /// </summary>
        protected static Dictionary<int, Type> _scopeTypeIdWithType = new Dictionary<int, Type>();
        protected static Dictionary<Type, int> _typeWithScopeTypeId = new Dictionary<Type, int>();

        /// <summary>
        /// The empty Type array selects the parameterless GetEnumerator&lt;T&gt;(), because the int
        /// and Type overloads each take one argument.
        /// </summary>
        private static readonly MethodInfo GetEnumeratorMethodInfo = typeof(ScopeInfoCache).GetMethod(nameof(GetEnumerator), new Type[] { });
        /// <summary>
        /// Looked up by name alone, which works only while a single Update method exists. Adding an
        /// overload would make GetMethod throw AmbiguousMatchException when the type initializes.
        /// </summary>
        private static readonly MethodInfo UpdateMedhodInfo = typeof(ScopeInfoCache).GetMethod(nameof(Update));
        /// <summary>
        /// The { typeof(bool) } signature picks GetAllScopeIds&lt;T&gt;(bool) over the (int, bool)
        /// overload.
        /// </summary>
        private static readonly MethodInfo GetAllScopeIdsMethodInfo = typeof(ScopeInfoCache).GetMethod(nameof(GetAllScopeIds), new Type[] { typeof(bool) });

        public static IEnumerable<int> Scopes
        {
            get
            {
                // Enumerates the live dictionary lazily, so changing the map while a caller
                // iterates throws InvalidOperationException.
                foreach (var scopeType in _scopeTypeIdWithType.Keys)
                {
                    yield return scopeType;
                }
            }
        }

        public static IEnumerable<IScope> GetEnumerator(int scopeType)
        {
            // Maps the id to its Type and invokes GetEnumerator<T>() with that Type as T.
            if (_scopeTypeIdWithType.ContainsKey(scopeType))
                return (IEnumerable<IScope>)GenericUtil.InvokeGenericMethod(GetEnumeratorMethodInfo, _scopeTypeIdWithType[scopeType], null);
            return Enumerable.Empty<IScope>();
        }

        public static IEnumerable<IScope> GetEnumerator(Type scopeType)
        {
            // The membership check uses the reverse map, and the Type itself becomes the generic
            // argument.
            if (_typeWithScopeTypeId.ContainsKey(scopeType))
                return (IEnumerable<IScope>)GenericUtil.InvokeGenericMethod(GetEnumeratorMethodInfo, scopeType, null);
            return Enumerable.Empty<IScope>();
        }

        public static IEnumerable<IScope> GetEnumerator<T>() where T : class, IScope
        {
            return ScopeInfoCache<T>.GetEnumerator();
        }

        public static IScope Get(int scopeType, int scopeId)
        {
            // Linear scan that returns the first item with a matching ScopeId. It returns null
            // when nothing matches or the scope type is unregistered.
            foreach (var item in GetEnumerator(scopeType))
            {
                if (item.ScopeId == scopeId)
                {
                    return item;
                }
            }
            return null;
        }

        public static IScope Get(Type scopeType, int scopeId)
        {
            foreach (var item in GetEnumerator(scopeType))
            {
                if (item.ScopeId == scopeId)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the runtime type. For an unregistered type, GetScopeType returns 0, and the Put
        /// below then stores nothing unless 0 is itself a registered id.
        /// </summary>
        public static void Put(IScope scopeInfo) => Put(GetScopeType(scopeInfo.GetType()), scopeInfo);

        /// <summary> Adds scope to cache by its scope type. </summary>
        public static void Put(int scopeType, IScope scope)
        {
            // Unknown ids are ignored silently. The scope is passed to Update<T> with T set to the
            // mapped type, so it must be assignable to that type for the reflective call to
            // succeed.
            if (_scopeTypeIdWithType.ContainsKey(scopeType))
                GenericUtil.InvokeGenericMethod(UpdateMedhodInfo, _scopeTypeIdWithType[scopeType], null, new object[] { scope });
        }

        /// <summary> Updates scope cache data any pre existing data will be lost </summary>
        public static void Update<T>(T scope) where T : class, IScope
        {
            ScopeInfoCache<T>.Update(scope);
        }

        private static bool HasActiveSuperAdmin<T>(int scopeId) where T : class, IScope
        {
            // The indexer throws KeyNotFoundException when T is not registered, unlike
            // GetScopeType, which returns 0.
            return HasActiveSuperAdmin(_typeWithScopeTypeId[typeof(T)], scopeId);
        }

        private static bool HasActiveSuperAdmin(int scopeType, int scopeId)
        {
            // The context from DelegationContext.User is disposed when the using block exits, even
            // if the query throws.
            using (DelegationContext.User(DelegationContext.GetCurrentContext().userId))
            {
                // An account counts only if it is active, is a super admin and has a lastLoginTime
                // other than DateTime.MinValue, so admins who have never logged in are excluded.
                return AccountManager.Get(false).Any(t => t.dataSourceType == scopeType && t.dataSourceTypeId == scopeId && t.accountStatus && t.isSuperAdmin && t.lastLoginTime != DateTime.MinValue);
            }
        }

        public static bool HasSuperAdmin<T>(int scopeId) where T : class, IScope
        {
            return HasSuperAdmin(_typeWithScopeTypeId[typeof(T)], scopeId);
        }

        public static bool HasSuperAdmin(int scopeType, int scopeId)
        {
            using (DelegationContext.User(DelegationContext.GetCurrentContext().userId))
            {
                // Uses the same filter as HasActiveSuperAdmin but without the login-time
                // condition.
                return AccountManager.Get(false).Any(t => t.dataSourceType == scopeType && t.dataSourceTypeId == scopeId && t.accountStatus && t.isSuperAdmin);
            }
        }

        public static string GetSuperAdmins<T>(int scopeId) where T : class, IScope
        {
            return GetSuperAdmins(_typeWithScopeTypeId[typeof(T)], scopeId);
        }

        /// <summary>
        /// This method can be used to get the super admins in Tenants.
        /// </summary>
        public static string GetSuperAdmins(int scopeType, int scopeId)
        {
            using (DelegationContext.User(DelegationContext.GetCurrentContext().userId))
            {
                var superAdmins =
                    AccountManager.Get(false)
                        .Where(t => t.dataSourceType == scopeType && t.dataSourceTypeId == scopeId && t.accountStatus && t.isSuperAdmin)
                        .Select(t => t.displayName).ToList();
                // Two matching admins with display names "A" and "B" give "A, B", in the order
                // AccountManager returns them.
                return string.Join(", ", superAdmins);
            }
        }

        public static int GetScopeType(Type scopeType)
        {
            if (_typeWithScopeTypeId.ContainsKey(scopeType))
                return _typeWithScopeTypeId[scopeType];
            return 0;
        }

        /// <summary>
        /// ignoreDeleteScheduled defaults to true. Both an unknown scope type and a failed
        /// reflective call end in a new empty list, and the failure is logged first.
        /// </summary>
        public static List<int> GetAllScopeIds(int scopeType, bool ignoreDeleteScheduled = true)
        {
            try
            {
                if (_scopeTypeIdWithType.ContainsKey(scopeType))
                    return (List<int>)GenericUtil.InvokeGenericMethod(GetAllScopeIdsMethodInfo, _scopeTypeIdWithType[scopeType], null, new object[] { ignoreDeleteScheduled });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new List<int>();
        }

        public static List<int> GetAllScopeIds<T>(bool ignoreDeleteScheduled = true) where T : class, IScope
        {
            // Has no try/catch, so unlike the int overload, errors reach the caller.
            return ScopeInfoCache<T>.GetAllScopeIds(ignoreDeleteScheduled);
        }
    }
}
