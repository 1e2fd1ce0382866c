/*
 * Keeps an in-memory index of crunched dashboard statistics, keyed by scope type, scope id,
 * profile id and the stat's runtime type, and mirrors changes to the database and to the dashboard
 * data store. Initialize fills the index from every mapped ICrunchedStat implementor. PushItem is
 * the entry point that inserts or replaces entries and can forward them to PushToStore. Stats with
 * a sub-id, or flagged as a special case, are grouped in a CrunchedStatList under their type;
 * other stats are stored one per type. The accessors lock on Items itself. OnUpdate tracks sync
 * ids last pushed as updating, and the MethodInfo fields let other code call the generic methods
 * with a type known only at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using ICriterion = NHibernate.Criterion.ICriterion;
using IRestrictions = NHibernate.Criterion.Restrictions;
using Zalmevan.Common;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate;
using NHibernate.Util;
using NHibernate.Impl;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard {
    public class DashboardStatsCache {
        public const int StoreId = 6;
        /// <summary>
        /// The id of this store is the channel that PushToStore passes to DataSyncHub.Push.
        /// </summary>
        public static DataStore storeInfo = DataStore.Initialize(StoreId, "analytic", 0);
        /// <summary>
        /// Path is scopeType, then scopeId, then profileId, then the stat's runtime type; the value
        /// is either a single stat or a CrunchedStatList holding several stats of that type.
        /// </summary>
        private static Dictionary<int, Dictionary<int, Dictionary<long, Dictionary<Type, ICrunchedStat>>>> Items = new Dictionary<int, Dictionary<int, Dictionary<long, Dictionary<Type, ICrunchedStat>>>>();
        /// <summary>
        /// Maps an implementor's full type name to its Type; Initialize fills it, and
        /// DashboardSyncObject resolves statType strings through it for the reflective generic
        /// calls.
        /// </summary>
        public static Dictionary<string, Type> TypeMap = new Dictionary<string, Type>();
        /// <summary>
        /// Open generic methods cached here are closed over a runtime type by
        /// GenericUtil.InvokeGenericMethod, as in DeleteForType and DashboardSyncObject.CanPush.
        /// </summary>
        public static MethodInfo HasItemMethodInfo = typeof(DashboardStatsCache).GetMethod("HasItem", BindingFlags.Static | BindingFlags.Public);
        public static MethodInfo GetSyncTimeMethodInfo = typeof(DashboardStatsCache).GetMethod("GetSyncTime", BindingFlags.Static | BindingFlags.Public);
        public static MethodInfo DeleteMethodInfo = typeof(DashboardStatsCache).GetMethod("Delete", BindingFlags.Static | BindingFlags.Public);
        /// <summary>
        /// Maps a delegation control id to the full names of the stats registered for it; Recompute
        /// matches these keys against scopeType to decide which stats to crunch for which scope.
        /// </summary>
        private static Dictionary<int, HashSet<string>> StatsByServiceId = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Holds the sync ids (scopeType/scopeId/profileId/statType) whose latest store push had
        /// isUpdating set; PushToStore adds and removes entries, and TurnOffUpdateFlag re-pushes
        /// those still listed.
        /// </summary>
        public static HashSet<string> OnUpdate = new HashSet<string>();

        /// <summary>
        /// Asks the NHibernate session factory for every implementor of ICrunchedStat, records each
        /// one in TypeMap, loads all of its persisted rows and caches them through PushItem with a
        /// store push flagged as initialization. One try wraps the whole loop, so an exception is
        /// logged and the types after the failing one are not loaded.
        /// </summary>
        public static void Initialize() {
            Log.Info("Initializing...");
            try {
                var sessionFactory = (SessionFactoryImpl)PersistentManager.NHibernatePersistentManager.GetSessionFactory();
                foreach (var type in sessionFactory.GetImplementors(typeof(ICrunchedStat).FullName)) {
                    var instanceType = ReflectHelper.ClassForFullNameOrNull(type);
                    if (TypeMap.NotContainsKey(type))
                        TypeMap[type] = instanceType;
                    var sessionTemp = DBService.GetSession(false);
                    var stats = sessionTemp.CreateCriteria(instanceType).List<ICrunchedStat>();
                    foreach (var stat in stats) {
                        PushItem(stat, true, false, true);
                    }
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Registers a stat full name under the id of the named delegation control. Repeated names
        /// collapse in the HashSet, and an unknown delegation type is only logged.
        /// </summary>
        public static void LoadStatsByServiceId(string delegationType, string statsFullName) {
            var delegationControl = DelegationManager.GetDelegationControl(delegationType);
            if (delegationControl != null) {
                if (StatsByServiceId.NotContainsKey(delegationControl.id))
                    StatsByServiceId[delegationControl.id] = new HashSet<string>();

                StatsByServiceId[delegationControl.id].Add(statsFullName);
            } else {
                Log.Error("Delegation control for the delegation : " + delegationType + " is not found");
            }
        }

        public static void Print() {
        }

        /// <summary>
        /// A missing level anywhere in the path surfaces as KeyNotFoundException and yields null.
        /// </summary>
        public static List<ICrunchedStat> Get(int scopeType, int scopeId, long profileId) {
            try {
                lock (Items) {
                    // ToList copies the values while the lock is held, so the caller iterates a
                    // snapshot.
                    return Items[scopeType][scopeId][profileId].Values.ToList();
                }
            } catch (KeyNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when an entry keyed by exactly typeof(T) exists at the path. It is
        /// also invoked by reflection through HasItemMethodInfo.
        /// </summary>
        public static bool HasItem<T>(int scopeType, int scopeId, long profileId) where T : ICrunchedStat {
            try {
                lock (Items) {
                    var item = Items[scopeType][scopeId][profileId][typeof(T)];
                    return true;
                }
            } catch (KeyNotFoundException) {
                return false;
            }
        }

        /// <summary>
        /// Untyped lookup with three outcomes: null for a null type, the cached entry when the path
        /// exists, and a new instance of type built with its parameterless constructor when any key
        /// is missing.
        /// </summary>
        public static object GetItem(int scopeType, int scopeId, long profileId, Type type) {
            try {
                if(type != null) {
                    lock (Items) {
                        return Items[scopeType][scopeId][profileId][type];
                    }
                } else {
                        return null;
                    }
            } catch (KeyNotFoundException) {
                return Activator.CreateInstance(type);
            }
        }

        /// <summary>
        /// Returns default(T) when the path is missing. A stored entry that is not a T makes the
        /// cast throw, and that exception is not caught here.
        /// </summary>
        public static T GetItem<T>(int scopeType, int scopeId, long profileId) where T : ICrunchedStat {
            try {
                lock (Items) {
                    return ((T)Items[scopeType][scopeId][profileId][typeof(T)]);
                }
            } catch (KeyNotFoundException) {
                return default(T);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue (the default) when the path is missing. CanPush reads the
        /// profile-0 entry through this method to compare it with a user's copy.
        /// </summary>
        public static DateTime GetSyncTime<T>(int scopeType, int scopeId, long profileId) where T : ICrunchedStat {
            try {
                lock (Items) {
                    return (Items[scopeType][scopeId][profileId][typeof(T)].syncDataUpdateTime);
                }
            } catch (KeyNotFoundException) {
                return default(DateTime);
            }
        }

        /// <summary>
        /// Returns null when the path is missing; the entry under typeof(T) is expected to be the
        /// CrunchedStatList that PushItem stores for sub-id and special-case stats.
        /// </summary>
        public static CrunchedStatList GetCrunchedStatList<T>(int scopeType, int scopeId, long profileId) where T : ICrunchedStat {
            // Utilized to retrieve a collection of saved ICrunchedStat items
            try {
                lock (Items) {
                    return ((CrunchedStatList)Items[scopeType][scopeId][profileId][typeof(T)]);
                }
            } catch (KeyNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Delete&lt;T&gt; requires T : CrunchedStat, so only types assignable to CrunchedStat go
        /// through; other types are ignored without a message.
        /// </summary>
        public static void DeleteForType(Type type, int scopeType, int scopeId, long profileId) {
            if (typeof(CrunchedStat).IsAssignableFrom(type)) {
                GenericUtil.InvokeGenericMethod(DeleteMethodInfo, type, null, scopeType, scopeId, profileId);
            }
        }

        /// <summary>
        /// Removes matching rows with a criteria delete on scopeType, scopeId and profileId, then
        /// drops the cached entry. A scopeId of 0 only logs a warning and deletes nothing.
        /// </summary>
        public static void Delete<T>(int scopeType, int scopeId, long profileId) where T : CrunchedStat {
            if (scopeId == 0)
                Log.Warn("Clearing all scope(tenants) data is not implemented yet, as it didn't required at the time of this method implementation");
            else {
                var sessionTemp = DBService.GetSession(false);
                var criteria = sessionTemp.CreateCriteria<T>();
                criteria.Add(IRestrictions.Eq("scopeType", scopeType));
                criteria.Add(IRestrictions.Eq("scopeId", scopeId));
                criteria.Add(IRestrictions.Eq("profileId", profileId));
                criteria.Delete();
                // Clear is called only when every level of the path exists.
                if (Items.ContainsKey(scopeType) && Items[scopeType].ContainsKey(scopeId) && Items[scopeType][scopeId].ContainsKey(profileId) && Items[scopeType][scopeId][profileId].ContainsKey(typeof(T)))
                    Clear<T>(scopeType, scopeId, profileId);
            }
        }

        /// <summary>
        /// A missing path throws inside the lock and is logged rather than propagated.
        /// </summary>
        public static void Clear<T>(int scopeType, int scopeId, long profileId) {
            try {
                lock (Items) {
                    Items[scopeType][scopeId][profileId].Remove(typeof(T));
                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// All items are assumed to share the first item's scope type, scope id and profile id,
        /// because the existing list is fetched once with those keys. Returns true when at least
        /// one item was pushed.
        /// </summary>
        public static bool PushStatList<T>(List<T> list) where T : ICrunchedStat {
            // Combines items in a list into one
            var pushedOnce = false;
            if (list.Any()) {
                var first = list.First();
                var existingStatList = GetCrunchedStatList<T>(first.scopeType, first.scopeId, first.profileId);
                for (var index = 0; index < list.Count; index++) {
                    var item = list[index];
                    // Looks up the cached entry with the same sub-id; JustTry turns a null list or
                    // a missing key into null.
                    var existingStat = ExceptionUtil.JustTry(() => existingStatList?.items[item.GetSubId()], null);
                    // Update the existing ICrunchedStat if it exists and the data has been modified
                    if (!(existingStat != null && existingStat.IsEqual(item)) || (pushedOnce && index == list.Count - 1)) {
                        pushedOnce = true;
                        PushItem(item, index == list.Count - 1);
                    }
                }
            }
            return pushedOnce;
        }

        /// <summary>
        /// Creates any missing levels of the path, then stores the stat. The return value says
        /// whether the stat already existed: for grouped types it is whatever CrunchedStatList.Add
        /// reports, and the first stat of such a type creates the list and returns false. For
        /// single stats it says whether any entry of that type was already present.
        /// </summary>
        public static bool PushItem(ICrunchedStat stat, bool pushToStore = true, bool isUpdating = false, bool isInitialization = false) {
            lock (Items) {
                var itemExists = false;
                if (Items.NotContainsKey(stat.scopeType))
                    Items[stat.scopeType] = new Dictionary<int, Dictionary<long, Dictionary<Type, ICrunchedStat>>>();
                if (Items[stat.scopeType].NotContainsKey(stat.scopeId))
                    Items[stat.scopeType][stat.scopeId] = new Dictionary<long, Dictionary<Type, ICrunchedStat>>();
                if (Items[stat.scopeType][stat.scopeId].NotContainsKey(stat.profileId))
                    Items[stat.scopeType][stat.scopeId][stat.profileId] = new Dictionary<Type, ICrunchedStat>();
                // If ICrunchedStat's GetSubId() are not null or special case 
                if (stat.GetSubId() != null || StatsInfo.IsSpecialCase(stat.GetType())) {
                    CrunchedStatList list;
                    if (Items[stat.scopeType][stat.scopeId][stat.profileId].NotContainsKey(stat.GetType())) {
                        list = new CrunchedStatList(stat);
                        Items[stat.scopeType][stat.scopeId][stat.profileId][stat.GetType()] = list;
                    } else {
                        list = (CrunchedStatList)Items[stat.scopeType][stat.scopeId][stat.profileId][stat.GetType()];
                        itemExists = list.Add(stat);
                    }
                    // The whole CrunchedStatList is pushed, not just the stat added.
                    if (pushToStore)
                        PushToStore(list, isUpdating, isInitialization);
                } else {
                    itemExists = (Items[stat.scopeType][stat.scopeId][stat.profileId].ContainsKey(stat.GetType()));
                    // Replaces any earlier stat of the same type at this path.
                    Items[stat.scopeType][stat.scopeId][stat.profileId][stat.GetType()] = stat;
                    if (pushToStore)
                        PushToStore(stat, isUpdating, isInitialization);
                }
                return itemExists;
            }
        }

        /// <summary>
        /// For each listed profile id, under every scope type and scope id, removes all cached
        /// stats and deletes each one from the database, expanding CrunchedStatList entries into
        /// their sub-stats. Emptied profile dictionaries stay in place. An exception is logged with
        /// the profile ids and stops further deletion.
        /// </summary>
        public static void DeleteStats(HashSet<long> profileIds, bool deleteAndUpdate = false) {
            lock (Items) {
                try {
                    foreach (var scope in Items) {
                        var key = scope.Key;
                        foreach (var tenant in scope.Value) {
                            var tenantId = tenant.Key;
                            foreach (var user in tenant.Value) {
                                var userId = user.Key;
                                if (profileIds.Contains(userId)) {
                                    // The loop walks a DeepCopy so entries can be removed from the
                                    // live dictionary during iteration.
                                    foreach (var stats in user.Value.DeepCopy()) {
                                        var statType = stats.Key;
                                        var stat = stats.Value;
                                        Items[key][tenantId][userId].Remove(statType);
                                        if (stat is CrunchedStatList list) {
                                            foreach (var subStat in list.items.Values) {
                                                // PushItem keys a list by the type of the stats it
                                                // holds, so statType matches each sub-stat's type.
                                                DBService.Delete(Convert.ChangeType(subStat, statType));
                                            }
                                        }
                                        else
                                            DBService.Delete(Convert.ChangeType(stat, statType));
                                    }
                                }
                            }
                        }
                    }
                    // Monitor locks are re-entrant, so UpdatedStats can take the Items lock again
                    // here on the same thread.
                    if (deleteAndUpdate)
                        UpdatedStats(profileIds);
                } catch (Exception e) {
                    Log.Exception(e, "ProfileId:" + profileIds.ToJsonString(false));
                }
            }
        }

        /// <summary>
        /// For every tenant with a profile-0 entry, builds a sync object for each shared stat and
        /// calls CanPush once per given user inside that user's delegation context. The boolean
        /// result is discarded; what matters are CanPush's side effects, which may seed an empty
        /// per-user stat and start a crunch job.
        /// </summary>
        public static void UpdatedStats(HashSet<long> profileIds) {
            lock (Items) {
                try {
                    foreach (var scope in Items) {
                        var key = scope.Key;
                        foreach (var tenant in scope.Value) {
                            var tenantId = tenant.Key;
                            // A tenant with no profile-0 entry has no shared stats to re-evaluate.
                            if (tenant.Value.NotContainsKey(0))
                                continue;
                            foreach (var stats in tenant.Value[0]) {
                                var stat = (CrunchedStat)stats.Value;
                                var syncObject = new DashboardSyncObject(stat);
                                foreach (var userId in profileIds) {
                                    using (DelegationContext.User(userId, true, true)) {
                                        syncObject.CanPush(userId);
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    Log.Exception(e, "ProfileId:" + profileIds.ToJsonString(false));
                }
            }
        }

        /// <summary>
        /// Re-pushes each cached stat at the profile whose sync object's statType equals
        /// typeof(T).Name and whose id is still in OnUpdate. PushItem's defaults mean a store push
        /// with isUpdating false, which makes PushToStore remove the id from OnUpdate. A scopeId of
        /// 0 matches every tenant.
        /// </summary>
        public static void TurnOffUpdateFlag<T>(int scopeType, int scopeId, long profileId) where T : ICrunchedStat {
            lock (Items) {
                try {
                    var type = typeof(T).Name;
                    foreach (var scope in Items) {
                        if(scope.Key != scopeType)
                            continue;
                        foreach (var tenant in scope.Value) {
                            if (scopeId != 0 && tenant.Key != scopeId)
                                continue;
                            if (tenant.Value.NotContainsKey(profileId))
                                continue;
                            // ToList copies the entries because PushItem writes back into this
                            // same dictionary.
                            foreach (var stats in tenant.Value[profileId].ToList()) {
                                var stat = (CrunchedStat)stats.Value;
                                if (stat.profileId != profileId)
                                    continue;
                                var syncObject = new DashboardSyncObject(stat);
                                if (syncObject.statType == type && OnUpdate.Contains(syncObject.id)) {
                                    Log.Info("Turning off update flag for " + syncObject.id);
                                    PushItem(stat);
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    Log.Exception(e, Log.GetParamInfo(scopeType, scopeId, profileId));
                }
            }
        }

        /// <summary>
        /// Runs in three stages. A specific stat with a non-zero scopeType and scopeId, and a
        /// profileId other than 0 or -1, runs a single job with no admin check. Every other request
        /// needs a super admin. A specific stat with profileId 0 then runs one job for the shared
        /// profile. All remaining requests fan out, where 0 for scopeType or scopeId means all,
        /// "All" means every stat, and -1 means every profile. Example: ("X", 3, 0, 5) skips the
        /// first two stages and runs X for profile 5 on every scope id of service 3 that the
        /// profile is allowed on.
        /// </summary>
        public static bool Recompute(string statType, int scopeType, int scopeId = 0, long profileId = 0) {
            try {
                if (statType != "All" && scopeType != 0 && scopeId != 0 && profileId != 0 && profileId != -1) {
                    StatCrunchJob.Run(statType, new CrunchedStat(scopeType, scopeId, profileId));
                    return true;
                }
                if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) {
                    return false;
                }
                if (statType != "All" && profileId == 0) {
                    StatCrunchJob.Run(statType, new CrunchedStat(scopeType, scopeId, profileId));
                    return true;
                }
                var profileIds = new List<long>();
                // DeepCopy takes a snapshot of the profile ids before the loop.
                foreach (var userId in UserScopeCache.GetProfileIds().DeepCopy()) {
                    var tech = AccountManager.GetTechnicianById(userId);
                    // Profile 0 is always kept, and super-admin accounts are left out of the
                    // fan-out.
                    if (userId == 0 || !tech.isSuperAdmin)
                        profileIds.Add(userId);
                }
                foreach (var statsByService in StatsByServiceId) {
                    var serviceId = statsByService.Key;
                    if (scopeType != 0 && serviceId != scopeType)
                        continue;
                    var scopeIdsByServices = ScopeInfoCache.GetAllScopeIds(serviceId, true);
                    foreach (var scopeIdsByService in scopeIdsByServices) {
                        if (scopeId != 0 && scopeIdsByService != scopeId)
                            continue;
                        foreach (var statFullName in statsByService.Value) {
                            if (statType != "All" && statFullName != statType)
                                continue;
                            foreach (var userProfileId in profileIds) {
                                // Each job also requires UserScopeCache to allow the profile on
                                // that service and scope id.
                                if ((userProfileId == profileId || profileId == -1) && UserScopeCache.CheckAllowed(userProfileId, serviceId, scopeIdsByService)) {
                                    StatCrunchJob.Run(statFullName, new CrunchedStat(serviceId, scopeIdsByService, userProfileId));
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e) {
                Log.Exception(e, Log.GetParamInfo(statType, scopeType, scopeId, profileId));
                return false;
            }
        }

        // Pushes the stat to the Dashboard DataSync
        public static bool PushToStore(ICrunchedStat stat, bool isUpdating = false, bool isInitialization = false) {
            // Keeps OnUpdate in step with the flag: the id is added while updating and removed on
            // the next push that is not updating. The id includes the profile, so each profile is
            // tracked separately. Always returns true.
            var syncObject = new DashboardSyncObject(stat);
            syncObject.isUpdating = isUpdating;
            if (syncObject.isUpdating)
                OnUpdate.Add(syncObject.id);
            else if (OnUpdate.Contains(syncObject.id))
                OnUpdate.Remove(syncObject.id);
            DataSyncHub.Push(storeInfo.id, syncObject, isInitialization, profileId: stat.profileId);
            return true;
        }
    }
}
