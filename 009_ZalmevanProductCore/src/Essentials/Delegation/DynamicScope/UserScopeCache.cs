/*
 * Holds, for each profile id, the scope items that profile may see, with id 0 standing for the
 * application-wide view. Initialize rebuilds the entries for every account plus id 0. The readers
 * fill a missing entry on demand through VerifyCache and Compute. Compute lists the dynamic scopes
 * under the matching delegation context and stores the result twice: as the display map, and as a
 * set of item values per scope type for membership checks. Reinitialize refreshes delegation
 * caches before recomputing a profile, then updates dashboard, alert and report data for it.
 */
#nullable disable
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    /// <summary>
    /// Static per-process cache of scope items keyed by profile id, where id 0 holds the
    /// application-wide (non-delegated) view. The dictionaries are plain and guarded by a
    /// single lock, so concurrent rebuilds and reads are coordinated here.
    /// </summary>
    public class UserScopeCache
    {

        /// <summary>
        /// User + scopeType => Items[]
        /// </summary>
        static Dictionary<long, Dictionary<int, HashSet<object>>>
                AllowedItems = new Dictionary<long, Dictionary<int, HashSet<object>>>();

        /// <summary>
        /// User + scopeType => Item Id => Item
        /// </summary>
        static Dictionary<long, Dictionary<int, Dictionary<string, object>>> DisplayList = new Dictionary<long, Dictionary<int, Dictionary<string, object>>>();

        /// <summary>
        /// Guards both dictionaries. Methods that already hold it call Compute, which takes it
        /// again; this works because C# locks are reentrant.
        /// </summary>
        static readonly object CacheLock = new object();


        /// <summary>
        /// Replaces both maps and computes every account and then id 0, all while holding the lock,
        /// so readers, who also take it, never see a partly built cache.
        /// </summary>
        public static void Initialize()
        {
            using (DelegationContext.App)
            lock (CacheLock)
            {
                AllowedItems = new Dictionary<long, Dictionary<int, HashSet<object>>>();
                DisplayList = new Dictionary<long, Dictionary<int, Dictionary<string, object>>>();

                foreach (Account techinican in AccountManager.Get(false))
                {
                    Initialize(techinican.id);
                }
                Initialize(0);
            }
        }
       

        public static void Initialize(long profileId)
        {
            Compute(profileId);
        }


        /// <summary>
        /// Delegation rules and the user's delegation cache are rebuilt before this profile's
        /// scopes are recomputed. Dashboard stats and alert and report permissions are handled only
        /// after that.
        /// </summary>
        public static void Reinitialize(long profileId, bool clearDelegatedItemCache = true)
        {
            DelegationRuleManager.Initialize(clearDelegatedItemCache);
            DelegationCacheByUser.RecomputeCacheForUser(profileId);
            Initialize(profileId);

            Essentials.Reporting.Dashboard.DashboardStatsCache.DeleteStats(new()
            {
                profileId
            }, true);

            Essentials.Alerting.Delegation.AlertPolicyPermissionManager.Recompute(0, new()
            {
                profileId
            });

             Essentials.Reporting.Scheduler.ScheduleReportPermissionManager.Recompute(0, new()
            {
                profileId
            });
        }



        public static Dictionary<int, Dictionary<string, object>> GetDisplayList(long profileId = 0)
        {

            try
            {
                // A 0 argument, whether default or explicit, becomes the logged-in user's id, so
                // this reader never returns the application-wide entry.
                if (profileId == 0)
                    profileId = AppAuthenticator.GetLoggedInUserId();

                lock (CacheLock)
                {
                    VerifyCache(profileId);
                    // Returns the cached map itself. A missing entry is computed first; if that
                    // fails, this lookup throws and the empty result below is returned.
                    return DisplayList[profileId];
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new();
        }


        public static HashSet<object> GetAllowedItems(int scopeType, long profileId = 0)
        {
            try
            {
                if (profileId == 0)
                    profileId = AppAuthenticator.GetLoggedInUserId();

                lock (CacheLock)
                {
                    VerifyCache(profileId);
                    return AllowedItems[profileId][scopeType];
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(scopeType, profileId));
            }

            return new();
        }


        public static int GetTenantCount(int scopeId, long profileId = 0)
        {
            try
            {
                // Counts the display entries of one scope. Any failure, such as a scope type the
                // profile does not have, yields 1.
                return GetDisplayList(profileId)[scopeId].Count;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return 1;
        }


        public static bool CheckAllowed(long profileId, int scopeType, object item)
        {
            try
            {
                // Unlike the getters, a 0 profile id is used as is, so this checks against the
                // application-wide entry. An unknown profile or scope type returns false.
                lock (CacheLock)
                if (VerifyCache(profileId))
                {
                    return AllowedItems[profileId][scopeType].Contains(item);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(profileId, scopeType, item));
            }
            return false;
        }


        public static List<long> GetProfileIds()
        {
            // Returns a copy of the keys, so callers can enumerate it after the lock is released.
            lock (CacheLock) return AllowedItems.Keys.ToList();
        }


        public static bool RemoveProfile(long profileId)
        {
            try
            {
                lock (CacheLock)
                {
                    // Removing an id that is not cached is not an error, so the method returns
                    // true in that case too.
                    DisplayList.Remove(profileId);
                    AllowedItems.Remove(profileId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{profileId}");
            }
            return false;
        }


        public static bool HasProfile(long profileId)
        {
            lock (CacheLock)
            {
                // While the cache is empty, a call triggers a full rebuild before the lookup.
                if (AllowedItems.Keys.Count == 0)
                {
                    Log.Info("Requesting Initialize");
                    Initialize();
                }

                return AllowedItems.ContainsKey(profileId);
            }
        }


        private static bool VerifyCache(long profileId)
        {
            // Presence is judged by DisplayList. A profile whose listing has no scope types never
            // gets a DisplayList entry, so it is computed again on each read.
            if (DisplayList.NotContainsKey(profileId)) return Compute(profileId);

            return true;
        }


        private static bool Compute(long profileId)
        {
            try
            {
                lock (CacheLock)
                using (MicroserviceContext.NotSet())
                using (Essentials.CallContext.FeatureContext.CanSkipFeatureValidation(true))
                {

                    // A nonzero id must resolve to a technician; otherwise nothing is stored and
                    // false is returned.
                    if (profileId != 0)
                    {
                        if (AccountManager.GetTechnicianById(profileId) == null)
                        {
                            Log.Info($"ProfileID {profileId} not found!");
                            return false;
                        }

                    }


                    // Id 0 lists scopes in the application context; any other id uses that user's
                    // delegation context.
                    using (profileId == 0 ? DelegationContext.App : DelegationContext.User(profileId))
                    {
                        var retObj = DynamicScopeManager.List();
                        foreach (int scopeType in retObj.Keys)
                        {
                            try
                            {
                                // The profile's inner map is reused, so a scope type missing from
                                // the new listing keeps its earlier set.
                                if (AllowedItems.NotContainsKey(profileId)) AllowedItems[profileId] = new Dictionary<int, HashSet<object>>();
                                // For example, a listing {1: {"a": X, "b": Y}} gives
                                // AllowedItems[id][1] = {X, Y} and DisplayList[id] = that listing.
                                AllowedItems[profileId][scopeType] = new(retObj[scopeType].Values);
                                DisplayList[profileId] = retObj;
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex, $"ProfileId: {profileId} ScopeType: {scopeType}");

                            }
                        }
                    }
                    // Logs the whole display cache, covering every profile, on each compute.
                    Log.Info(DisplayList.ToJsonString());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"ProfileID: {profileId}");
            }

            return false;
        }
    }
}
