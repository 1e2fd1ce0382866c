/*
 * Caches which item ids a user was found allowed or denied for each delegation control, along with
 * per-service data, and builds fresh access sets from board items fetched under the current
 * delegation context. Callers check HasCache before VerifyAccess, since VerifyAccess throws when
 * an item is in neither set. Entries are added one at a time with AddAccessEntry or as whole sets
 * with AddBulkAccessEntry. They are dropped per user, per role id or all at once, and the sidebar
 * cache is cleared alongside. GetDelegationId and GetFeatureTypeFromDelegationId translate between
 * feature types and the delegation controls that key these maps.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Static per-user cache of allowed and denied item ids and per-service data, keyed first by
    /// user id and then by delegation control id. Requests share the maps, so every member that
    /// reads or changes them takes CacheLock.
    /// </summary>
    internal class DelegatedItemCache
    {
        /// <summary>
        /// A single lock covers every map access, including the reassignment of all three maps in
        /// Initialize.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// User id → delegation control id → item ids. The ids are dynamic, so set equality follows
        /// the runtime type: a boxed int 5 and a boxed long 5 are two different entries.
        /// </summary>
        public static Dictionary<long, Dictionary<int, HashSet<dynamic>>> AllowedItems = new Dictionary<long, Dictionary<int, HashSet<dynamic>>>();
        public static Dictionary<long, Dictionary<int, HashSet<dynamic>>> DisallowedItems = new Dictionary<long, Dictionary<int, HashSet<dynamic>>>();
        /// <summary>
        /// User id → service id → delegation control id → one cached value per combination.
        /// </summary>
        public static Dictionary<long, Dictionary<int, Dictionary<int, dynamic>>> Data = new Dictionary<long, Dictionary<int, Dictionary<int, dynamic>>>();

        /// <summary>
        /// Replaces all three maps with new empty instances, then clears the whole sidebar cache
        /// outside the lock.
        /// </summary>
        public static void Initialize()
        {
            lock (CacheLock)
            {
                AllowedItems = new Dictionary<long, Dictionary<int, HashSet<dynamic>>>();
                DisallowedItems = new Dictionary<long, Dictionary<int, HashSet<dynamic>>>();
                Data = new Dictionary<long, Dictionary<int, Dictionary<int, dynamic>>>();
            }
            SidebarLinks.ClearSidebarCache();
        }

        /// <summary>
        /// Returns true once AddAccessEntry or AddBulkAccessEntry has recorded the item as allowed
        /// or denied. A user or delegation id with no entry yet raises KeyNotFoundException, which
        /// is caught and turned into false. The lock is released on that path because lock exits in
        /// a finally.
        /// </summary>
        public static bool HasCache(long userId, int delegationId, dynamic itemId)
        {
            try
            {
                lock (CacheLock)
                    if (AllowedItems[userId][delegationId].Contains(itemId) || DisallowedItems[userId][delegationId].Contains(itemId)) return true;
            }
            catch (KeyNotFoundException) { }

            return false;
        }

        /// <summary>
        /// Precondition: HasCache returned true for the same arguments. Allowed wins if the item
        /// sits in both sets. An item in neither set throws InvalidOperationException, and a
        /// missing user or delegation key throws KeyNotFoundException.
        /// </summary>
        public static bool VerifyAccess(long userId, int delegationId, dynamic itemId)
        {
            lock (CacheLock)
            {
                if (AllowedItems[userId][delegationId].Contains(itemId)) return true;
                else if (DisallowedItems[userId][delegationId].Contains(itemId)) return false;
                else throw new InvalidOperationException("You should verify the cache for existence first!");
            }
        }

        /// <summary>
        /// Creates the nested dictionaries on demand and overwrites any earlier value for the same
        /// user, service and delegation.
        /// </summary>
        public static void AddData(long userId, int serviceId, int delegationId, dynamic data)
        {
            lock (CacheLock)
            {
                if (Data.NotContainsKey(userId)) Data[userId] = new Dictionary<int, Dictionary<int, dynamic>>();
                if (Data[userId].NotContainsKey(serviceId)) Data[userId][serviceId] = new Dictionary<int, dynamic>();
                if (Data[userId][serviceId].NotContainsKey(delegationId)) Data[userId][serviceId][delegationId] = new object();

                Data[userId][serviceId][delegationId] = data;
            }
        }

        /// <summary>
        /// Any exception, including a missing key at any of the three levels, yields null, so
        /// callers cannot tell a stored null from an absent entry.
        /// </summary>
        public static dynamic GetData(long userId, int serviceId, int delegationId)
        {
            try
            {
                lock (CacheLock)
                    return Data[userId][serviceId][delegationId];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes sure both the allowed and the denied set exist for this user and delegation before
        /// adding. Later HasCache and VerifyAccess lookups on either map then find both keys.
        /// Adding the same id twice has no effect.
        /// </summary>
        public static void AddAccessEntry(bool isAllowed, long userId, int delegationId, dynamic itemId)
        {
            lock (CacheLock)
            {
                if (AllowedItems.NotContainsKey(userId))
                {
                    AllowedItems[userId] = new Dictionary<int, HashSet<dynamic>>();
                    AllowedItems[userId][delegationId] = new HashSet<dynamic>();
                }
                if (DisallowedItems.NotContainsKey(userId))
                {
                    DisallowedItems[userId] = new Dictionary<int, HashSet<dynamic>>();
                    DisallowedItems[userId][delegationId] = new HashSet<dynamic>();
                }
                if (AllowedItems[userId].NotContainsKey(delegationId))
                {
                    AllowedItems[userId][delegationId] = new HashSet<dynamic>();
                }
                if (DisallowedItems[userId].NotContainsKey(delegationId))
                {
                    DisallowedItems[userId][delegationId] = new HashSet<dynamic>();
                }
                if (isAllowed) AllowedItems[userId][delegationId].Add(itemId);
                else DisallowedItems[userId][delegationId].Add(itemId);
            }
        }

        /// <summary>
        /// Returns the cached set itself, not a copy, or null when the user or delegation has no
        /// entry.
        /// </summary>
        public static HashSet<dynamic> GetAllowedItems(long userId, int delegationId)
        {
            try
            {
                lock (CacheLock)
                    return AllowedItems[userId][delegationId];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes only the AllowedItems entry whose key equals roleId; DisallowedItems and Data
        /// are left as they are.
        /// </summary>
        public static void ClearRoleCache(long roleId)
        {
            lock (CacheLock)
                if(AllowedItems.ContainsKey(roleId)) AllowedItems.Remove(roleId);
        }

        /// <summary>
        /// Each id is cleared by ClearForUser, which takes the lock separately for every user.
        /// </summary>
        public static void ClearForUsers(List<long> userIdList)
        {
            foreach (var userId in userIdList)
            {
                ClearForUser(userId);
            }
        }

        /// <summary>
        /// Drops the user's entries from all three maps. The sidebar cache is cleared outside the
        /// lock, and only for ids of zero or above.
        /// </summary>
        public static void ClearForUser(long userId)
        {
            lock (CacheLock)
            {
                if (AllowedItems.ContainsKey(userId)) AllowedItems.Remove(userId);
                if (DisallowedItems.ContainsKey(userId)) DisallowedItems.Remove(userId);
                if (Data.ContainsKey(userId)) Data.Remove(userId);
            }
            if (userId >= 0) SidebarLinks.ClearSidebarCacheForUser(userId);
        }

        /// <summary>
        /// Errors from the sidebar call are logged and not rethrown.
        /// </summary>
        public static void ClearSideBarCacheFor(long accountId)
        {
            try
            {
                SidebarLinks.ClearForUser(accountId);
            }catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// With the default accountId of 0, the account list comes from TableCache. Otherwise it
        /// holds the single technician returned for that id. Access entries are computed inside a
        /// DelegationContext for the account, and null is returned after a logged exception.
        /// </summary>
        public static Dictionary<int, HashSet<dynamic>> PrepareAccesEntryCacheForAccount(long accountId = 0)
        {
            try
            {
                List<Account> accounts;
                if (accountId != 0)
                {
                    accounts = new List<Account>();
                    accounts.Add(AccountManager.GetTechnicianById(accountId));
                }
                else accounts = TableCache.Get<Account>().ToList();
                foreach (var account in accounts)
                {
                    using (DelegationContext.User(account.id, true, true))
                    {
                        return PrepareAccessEntryCache();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Builds a new map from delegation control id to the ids of board items visible in the
        /// current delegation context, without writing to the cache maps. Example: rows (Report,
        /// 5), (PredefinedReport, 7) and (Dashboard, 3) give {Report control id: {5, 7}, Dashboard
        /// control id: {3}}.
        /// </summary>
        public static Dictionary<int, HashSet<dynamic>> PrepareAccessEntryCache(int sourceBoardId = 0)
        {
            DelegationContext AccountContext = null;
            // When an impersonated role belongs to the Resources module, the fetch runs under a
            // context carrying the full-access role id, and the finally block disposes that
            // context.
            if(IsVirtualTenantImpersonation()) AccountContext = DelegationContext.ReplaceFullAccessRoleId();
            try
            {
                var delegationAccessItems = new Dictionary<int, HashSet<dynamic>>();
                var boardItems = DelegationDependentItems.BoardItemsByRoles.FetchUniqueBoardItems();
                // Each row is an object array with the feature type at index 0 and the item id at
                // index 1. Both are converted to int, so ids land in the sets as boxed ints.
                foreach (object[] board in boardItems)
                {
                    var type = Convert.ToInt32(board[0]);
                    var id = Convert.ToInt32(board[1]);
                    var delegationId = GetDelegationId(type);
                    // Types with no delegation control are skipped.
                    if (delegationId == -1) continue;
                    if (delegationAccessItems.NotContainsKey(delegationId))
                        delegationAccessItems[delegationId] = new HashSet<dynamic>();
                    delegationAccessItems[delegationId].Add(id);
                }
                return delegationAccessItems;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                AccountContext?.Dispose();
            }
            // Reached only after a logged exception, so the caller gets an empty map rather than
            // null.
            return new Dictionary<int, HashSet<dynamic>>();
        }

        /// <summary>
        /// True only when an impersonation is set with a non-zero role id and that role's cached
        /// module type is Resources.
        /// </summary>
        public static bool IsVirtualTenantImpersonation()
        {
            DelegationContext context = DelegationContext.GetCurrentContext();
            if (context.impersonation.isSet && context.impersonation.roleId != 0)
            {
                if (DelegationProfileManager.RoleCache[context.impersonation.roleId].moduleType == Roles.ModuleType.Resources)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the report under a context carrying the full-access role id. Any exception is
        /// logged and gives false, and the context is disposed either way.
        /// </summary>
        public static bool VerifyReportAccessWithFullAccessRole(int reportId)
        {
            DelegationContext fullAccessContext = DelegationContext.ReplaceFullAccessRoleId();
            try
            {
                return DelegationDependentItems.BoardItemsByRoles.VerifyAccess(FeatureType.Report, reportId);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                fullAccessContext.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Sets up both maps the same way as AddAccessEntry, but replaces the target set with
        /// itemsHashSet instead of merging into it. The cache keeps that very instance, so later
        /// changes the caller makes to it show up in the cache. Errors are logged, not thrown.
        /// </summary>
        public static void AddBulkAccessEntry(bool isAllowed, long userId, int delegationId, HashSet<dynamic> itemsHashSet)
        {
            try
            {
                lock (CacheLock)
                {
                    if (AllowedItems.NotContainsKey(userId))
                    {
                        AllowedItems[userId] = new Dictionary<int, HashSet<dynamic>>();
                        AllowedItems[userId][delegationId] = new HashSet<dynamic>();
                    }
                    if (DisallowedItems.NotContainsKey(userId))
                    {
                        DisallowedItems[userId] = new Dictionary<int, HashSet<dynamic>>();
                        DisallowedItems[userId][delegationId] = new HashSet<dynamic>();
                    }
                    if (AllowedItems[userId].NotContainsKey(delegationId))
                    {
                        AllowedItems[userId][delegationId] = new HashSet<dynamic>();
                    }
                    if (DisallowedItems[userId].NotContainsKey(delegationId))
                    {
                        DisallowedItems[userId][delegationId] = new HashSet<dynamic>();
                    }
                    if (isAllowed) AllowedItems[userId][delegationId] = itemsHashSet;
                    else DisallowedItems[userId][delegationId] = itemsHashSet;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Report and PredefinedReport both map to the Report control. Any unlisted type is logged
        /// and returns -1, which PrepareAccessEntryCache uses to skip the row.
        /// </summary>
        public static int GetDelegationId(int type)
        {
            var delegationId = -1;
            try
            {
                if (type == (int)FeatureType.Report ||type == (int)(FeatureType.PredefinedReport))
                {
                    delegationId = EssentialsDelegationControl.Report.id;
                }
                else if (type == (int)FeatureType.Dashboard)
                {
                    delegationId = EssentialsDelegationControl.Dashboard.id;
                }
                else if (type == (int)FeatureType.Board)
                {
                    delegationId = EssentialsDelegationControl.Board.id;
                }
                else if (type == (int)FeatureType.ManagementAction)
                {
                    delegationId = EssentialsDelegationControl.ManagementActions.id;
                }
                else if (type == (int)FeatureType.Explorer)
                {
                    delegationId = EssentialsDelegationControl.Explorer.id;
                }
                else
                {
                    Log.Enabled($"No delegation id is found for the given type {type}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return delegationId;
        }

        /// <summary>
        /// Reverses GetDelegationId, except that the Report control maps back to Report, never to
        /// PredefinedReport. An unknown id is logged and gives (FeatureType)0.
        /// </summary>
        public static FeatureType GetFeatureTypeFromDelegationId(int delegationId)
        {
            var featureType = (FeatureType)0;
            try
            {
                if (delegationId == EssentialsDelegationControl.Report.id)
                {
                    featureType = FeatureType.Report;
                }
                else if (delegationId == EssentialsDelegationControl.Dashboard.id)
                {
                    featureType = FeatureType.Dashboard;
                }
                else if (delegationId == EssentialsDelegationControl.ManagementActions.id)
                {
                    featureType = FeatureType.ManagementAction;
                }
                else if (delegationId == EssentialsDelegationControl.Board.id)
                {
                    featureType = FeatureType.Board;
                }
                else if (delegationId == EssentialsDelegationControl.Explorer.id)
                {
                    featureType = FeatureType.Explorer;
                }
                else
                {
                    Log.Enabled($"Feature type is not found for the given Delegation id {delegationId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting feature type for the delegationID {delegationId}");
            }

            return featureType;
        }
    }
}
