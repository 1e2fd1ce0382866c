/*
 * Keeps static, per-tenant in-memory maps that link user UPNs and object ids in both directions,
 * along with group names, disabled users, admin and guest UPNs, a loaded flag and queued
 * callbacks. The static constructor loads users and then groups for each sync tenant from the
 * database through NHibernate. When a load finds rows, SetLoadStatus marks the tenant loaded and
 * runs the callbacks that ExecuteAfterLoading queued for it. Admins are rebuilt by staging UPNs
 * with SetAdminStatus and then swapping the staged set in with CompleteRecomputingAdminCache under
 * a lock. Most members catch and log exceptions and return a default instead of throwing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Sync
{
    public class UserIdCache
    {
        /// <summary>
        /// Per tenant, maps a lowercased UPN to its object id; Get lowercases its key to match.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Guid>> Cache = null;
        /// <summary>
        /// Reverse map from object id to the UPN in the casing it was stored with.
        /// </summary>
        private static Dictionary<int, Dictionary<Guid, string>> UpnBasedOnGuid = null;
        /// <summary>
        /// Per tenant, maps a group object id to its display name; getUpn falls back to it when an
        /// id is not a user.
        /// </summary>
        private static Dictionary<int, Dictionary<Guid, string>> GroupIdCache = null;
        /// <summary>
        /// A missing key reads as not loaded in HasLoaded.
        /// </summary>
        private static Dictionary<int, bool> IsLoaded;
        /// <summary>
        /// Callbacks waiting for a tenant's load, keyed by a caller-chosen id, so each id is queued
        /// at most once per tenant.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Func<bool>>> ExecutionQueue = null;
        private static bool IsInitialized;
        private static Dictionary<int, List<Guid>> DisabledUserCache = null;
        /// <summary>
        /// Active admin UPN set that IsAdminUser reads; CompleteRecomputingAdminCache replaces it
        /// as a whole.
        /// </summary>
        private static Dictionary<int, HashSet<string>> adminUserCache = null;
        /// <summary>
        /// Staging set that SetAdminStatus fills; readers never see it until it is swapped in.
        /// </summary>
        private static Dictionary<int, HashSet<string>> adminUserCacheInProgress = null;
        private static Dictionary<int, HashSet<string>> guestUserCache = null;
        /// <summary>
        /// Guards only the admin staging set and the swap.
        /// </summary>
        private static readonly object adminCacheLock = new object();
        /// <summary>
        /// Runs once on first use of the class, so the maps are built and the sync tenants loaded
        /// before any other member runs.
        /// </summary>
        static UserIdCache()
        {
            Initialize();
        }

        /// <summary>
        /// Without forceInitialize, a repeat call only sets IsInitialized again. With it, every map
        /// is replaced, which drops queued callbacks and staged admins, and all sync tenants
        /// reload.
        /// </summary>
        public static void Initialize(bool forceInitialize = false)
        {
            try
            {
                Log.Info("Initializing");
                if (!IsInitialized || forceInitialize)
                {
                    Cache = new Dictionary<int, Dictionary<string, Guid>>();
                    UpnBasedOnGuid = new Dictionary<int, Dictionary<Guid, string>>();   
                    GroupIdCache = new Dictionary<int, Dictionary<Guid, string>>();
                    IsLoaded = new Dictionary<int, bool>();
                    ExecutionQueue = new Dictionary<int, Dictionary<string, Func<bool>>>();
                    DisabledUserCache = new Dictionary<int, List<Guid>>();
                    adminUserCache = new Dictionary<int, HashSet<string>>();
                    guestUserCache = new Dictionary<int, HashSet<string>>();
                    adminUserCacheInProgress = new Dictionary<int, HashSet<string>>();

                    foreach (TenantInfo tenant in TenantInfo.GetTenantsForSync())
                    {
                        Log.Info("Loading for " + tenant.TenantFriendlyName + "...");
                        // Users must load before groups: LoadGroupIds keeps the disabled list and
                        // the loaded flag that LoadUserIds produced.
                        LoadUserIds(tenant.TenantId);
                        LoadGroupIds(tenant.TenantId);
                    }
                }
                // Skipped when the loop throws, so a failed load leaves the flag false and the
                // next call rebuilds everything.
                IsInitialized = true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// A tenant that was never loaded, or was reset, reads as false. A missing key is logged
        /// rather than thrown.
        /// </summary>
        public static bool HasLoaded(int tenantId)
        {
            bool isLoaded;
            try
            {
                isLoaded = IsLoaded[tenantId];
            }
            catch (KeyNotFoundException e)
            {
                Log.Error(e.Message + " > " + tenantId);
                isLoaded = false;
            }
            catch (Exception e)
            {
                Log.Exception(e, tenantId.ToString());
                isLoaded = false;
            }
            return isLoaded;
        }

        public static void SetLoadStatus(int tenantId)
        {
            try
            {
                Log.Info($"UserId cache is initialized for tenantId:{tenantId}");
                IsLoaded[tenantId] = true;
                if (ExecutionQueue.ContainsKey(tenantId))
                {
                    // Keys are copied with ToList because entries are removed during the loop.
                    foreach (string functionId in ExecutionQueue[tenantId].Keys.ToList())
                    {
                        Func<bool> function = ExecutionQueue[tenantId][functionId];
                        Log.Info("Executing PostLoad Function '" + functionId + "'");
                        // The callback runs inline on this thread and its bool result is ignored.
                        // If it throws, the catch ends the loop, and that callback and the rest
                        // stay queued while the tenant already reads as loaded.
                        function();
                        ExecutionQueue[tenantId].Remove(functionId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Only the flag and the disabled list are touched; the other maps keep their contents.
        /// </summary>
        public static void ResetLoadStatus(int tenantId)
        {
            try
            {
                Log.Info($"UserId cache load status reset for tenantId:{tenantId}");
                IsLoaded[tenantId] = false;
                DisabledUserCache[tenantId] = new List<Guid>();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns false when the id is already queued for the tenant or an exception occurs, and
        /// true when the callback was queued or started.
        /// </summary>
        public static bool ExecuteAfterLoading(int tenantId, Func<bool> function, string functionId)
        {
            try
            {
                if (!HasLoaded(tenantId))
                {
                    if (!ExecutionQueue.ContainsKey(tenantId)) ExecutionQueue[tenantId] = new Dictionary<string, Func<bool>>();
                    if (!ExecutionQueue[tenantId].ContainsKey(functionId)) ExecutionQueue[tenantId][functionId] = function;
                    else
                    {
                        Log.Info($"The functionIdentifier '{functionId}' is already exist for tenantId:{tenantId}");
                        return false;
                    }
                    Log.Info($"register function with '{functionId}' for tenantId:{tenantId}");
                }
                else
                {
                    Log.Info($"Already UserIdCache is loaded for tenantId:{tenantId}, so invoking the function'{functionId}' instantly");
                    // Runs on a new task without waiting, unlike queued callbacks, which
                    // SetLoadStatus runs inline.
                    new Task(() => function()).Start();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// A tenant with no queue entry gives false.
        /// </summary>
        public static bool HasPendingExecution(int tenantId)
        {
            try
            {
                if (ExecutionQueue.ContainsKey(tenantId) && ExecutionQueue[tenantId].Count > 0) return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Adds or overwrites one user in both maps: the forward key is lowercased, while the
        /// reverse map keeps the given casing. A false signinStatus adds the id to the disabled
        /// list, but true never removes it.
        /// </summary>
        public static void Set(int tenantId, string upn, Guid id, bool signinStatus)
        {
            try
            {
                if (Cache.NotContainsKey(tenantId)) Cache[tenantId] = new Dictionary<string, Guid>();
                // A null upn throws here, and the exception is caught and logged below.
                Cache[tenantId][upn.ToLower()] = id;

                if (UpnBasedOnGuid.NotContainsKey(tenantId)) UpnBasedOnGuid[tenantId] = new Dictionary<Guid, string>();
                UpnBasedOnGuid[tenantId][id] = upn;

                if (!signinStatus)
                {
                    if (DisabledUserCache.NotContainsKey(tenantId)) DisabledUserCache[tenantId] = new List<Guid>();
                    DisabledUserCache[tenantId].Add(id);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// getUpn can return a group name or the Guid text for an unknown user, and that value is
        /// lowercased and stored.
        /// </summary>
        public static void SetGuestUser(int tenantId, Guid id, bool isGuest)
        {
            SetGuestUser(tenantId, getUpn(tenantId, id).ToLower(), isGuest);
        }

        /// <summary>
        /// The upn is stored as given, so it matches the lowercased entries from LoadUserIds only
        /// if the caller lowercased it; false removes it.
        /// </summary>
        public static void SetGuestUser(int tenantId, string upn, bool isGuest)
        {
            try
            {
                if (guestUserCache.NotContainsKey(tenantId)) guestUserCache.Add(tenantId, new HashSet<string>());
                if (isGuest) guestUserCache[tenantId].Add(upn);
                else guestUserCache[tenantId].Remove(upn);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// IsAdminUser sees nothing added here until CompleteRecomputingAdminCache runs for the
        /// tenant.
        /// </summary>
        public static void SetAdminStatus(int tenantId, string upn)
        {
            lock (adminCacheLock)
            {
                if (!adminUserCacheInProgress.ContainsKey(tenantId))
                {
                    adminUserCacheInProgress[tenantId] = new HashSet<string>();
                }
                adminUserCacheInProgress[tenantId].Add(upn);
            }
        }
        /// <summary>
        /// A null id is ignored, and an unknown id is staged as its lowercased Guid text, because
        /// GetUPN falls back to that.
        /// </summary>
        public static void SetAdminStatus(int tenantId, Guid? id)
        {
            if (id.HasValue)
            {
                SetAdminStatus(tenantId, GetUPN(tenantId, id.Value).ToLower());
            }
        }

        /// <summary>
        /// If nothing was staged for the tenant, the active set stays as it was, so a pass that
        /// staged no admins leaves the previous admins in place.
        /// </summary>
        public static void CompleteRecomputingAdminCache(int tenantId)
        {
            try
            {
                lock (adminCacheLock)
                {
                    if (adminUserCacheInProgress != null && adminUserCacheInProgress.ContainsKey(tenantId))
                    {
                        adminUserCache[tenantId] = adminUserCacheInProgress[tenantId];
                        adminUserCacheInProgress.Remove(tenantId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void SetGroup(int tenantId, string displayName, Guid id)
        {
            try
            {
                if (GroupIdCache.NotContainsKey(tenantId)) GroupIdCache[tenantId] = new Dictionary<Guid, string>();
                GroupIdCache[tenantId][id] = displayName;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Lookup is case-insensitive through lowercasing. An unknown tenant or UPN, or a null upn,
        /// returns Guid.Empty without logging.
        /// </summary>
        public static Guid Get(int tenantId, string upn)
        {
            try
            {
                if (upn != null) return Cache[tenantId][upn.ToLower()];
            }
            catch (KeyNotFoundException)
            {
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{tenantId} {upn} ");
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Checks users only, unlike getUpn; an unknown id returns its Guid string.
        /// </summary>
        public static string GetUPN(int tenantId, Guid objectId)
        {
            if (UpnBasedOnGuid.ContainsKey(tenantId) && UpnBasedOnGuid[tenantId].ContainsKey(objectId)) return UpnBasedOnGuid[tenantId][objectId];
            else return objectId.ToString();
        }
        public static string getUpn(int tenantId, Guid objectId)
        {
            return getUpn(tenantId, objectId, objectId.ToString());
        }

        /// <summary>
        /// Users are checked before groups, so an id present in both returns the user's UPN.
        /// </summary>
        public static string getUpn(int tenantId, Guid objectId, string defaultValue)
        {
            try
            {
                if (UpnBasedOnGuid.ContainsKey(tenantId) && UpnBasedOnGuid[tenantId].ContainsKey(objectId)) return UpnBasedOnGuid[tenantId][objectId];
                if (GroupIdCache.ContainsKey(tenantId) && GroupIdCache[tenantId].ContainsKey(objectId)) return GroupIdCache[tenantId][objectId];
            }
            catch (Exception e)
            {
                Log.Info($"Exception Occured for the UserId : {objectId}");
                Log.Warn($"Exception Cause : {e.GetBaseException()}");
            }
            return defaultValue;
        }

        public static bool IsDisabledUser(int tenantId, Guid objectId)
        {
            try
            {
                if (DisabledUserCache.ContainsKey(tenantId) && DisabledUserCache[tenantId].Contains(objectId)) return true;
                return false;
            }
            catch (Exception e)
            {
                Log.Info($"Exception Occured for the UserId : {objectId}");
                Log.Warn($"Exception Cause : {e.GetBaseException()}");
            }
            return false;
        }

        /// <summary>
        /// The upn is compared as given against lowercased entries, and an upn that fails
        /// IsNotNullOrNonEmpty gives false.
        /// </summary>
        public static bool IsAdminUser(int tenantId, string upn)
        {
            try
            {
                if (upn.IsNotNullOrNonEmpty())
                    if (adminUserCache.ContainsKey(tenantId) && adminUserCache[tenantId].Contains(upn)) return true;
                return false;
            }
            catch (Exception e)
            {
                Log.Info($"Exception Occured for the upn : {upn}");
                Log.Warn($"Exception Cause : {e.GetBaseException()}");
            }
            return false;
        }

        public static bool IsGuestUser(int tenantId, string upn)
        {
            try
            {
                if (upn.IsNotNullOrNonEmpty())
                    if (guestUserCache.ContainsKey(tenantId) && guestUserCache[tenantId].Contains(upn)) return true;
                return false;
            }
            catch (Exception e)
            {
                Log.Info($"Exception Occured for the upn : {upn}");
                Log.Warn($"Exception Cause : {e.GetBaseException()}");
            }
            return false;
        }

        /// <summary>
        /// Rebuilds one tenant's user maps from the User table, emptying them first, including the
        /// active admin set; staged admins are left alone.
        /// </summary>
        public static void LoadUserIds(int tenantId)
        {
            try
            {
                // Clears the loaded flag so callbacks registered during the reload are queued
                // instead of running against half-filled maps.
                ResetLoadStatus(tenantId);
                Cache[tenantId] = new Dictionary<string, Guid>();
                UpnBasedOnGuid[tenantId] = new Dictionary<Guid, string>();
                DisabledUserCache[tenantId] = new List<Guid>();
                adminUserCache[tenantId] = new HashSet<string>();
                guestUserCache[tenantId] = new HashSet<string>();

                // The projection order fixes the array index that each value is read from below.
                NHibernate.Criterion.ProjectionList projectionListUser = NHibernate.Criterion.Projections.ProjectionList()
                    .Add(NHibernate.Criterion.Projections.Property("userPrincipalName"))
                    .Add(NHibernate.Criterion.Projections.Property("objectId"))
                    .Add(NHibernate.Criterion.Projections.Property("accountEnabled"))
                    .Add(NHibernate.Criterion.Projections.Property("isAdmin"))
                    .Add(NHibernate.Criterion.Projections.Property("isGuestUser"));
                IList<object> users;
                using (NHibernate.ISession session = DBService.GetSession())
                {
                    users = session.CreateCriteria<User>()
                        .SetProjection(projectionListUser)
                        .Add(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId))
                        .List<object>();
                }
                List<object[]> userList = users.Cast<object[]>().ToList();
                foreach (object[] user in userList)
                {
                    string upn = (string) user[0];
                    // A null objectId becomes Guid.Empty, and null flags read as false, so a user
                    // with no accountEnabled value counts as disabled.
                    Guid id = (Guid?) user[1] ?? Guid.Empty;
                    bool accountEnabled = (user[2] as bool?) ?? false;
                    bool isAdmin = (user[3] as bool?) ?? false;
                    bool isGuestUser = (user[4] as bool?) ?? false;
                    if (upn != null)
                    {
                        try
                        {
                            // Add throws on a duplicate key, and the catch skips the rest of that
                            // row. For example, a second row whose UPN differs only in casing
                            // keeps the first row's id and flags.
                            Cache[tenantId].Add(upn.ToLower(), id);
                            UpnBasedOnGuid[tenantId].Add(id, upn);
                            if (!accountEnabled) DisabledUserCache[tenantId].Add(id);
                            if (isAdmin) adminUserCache[tenantId].Add(upn.ToLower());
                            if (isGuestUser) guestUserCache[tenantId].Add(upn.ToLower());
                        }
                        catch (Exception e)
                        {
                            Log.Enabled($"{e.Message}: {upn}, {id}");
                        }
                    }
                }

                // A tenant with no user rows stays not loaded here; LoadGroupIds still marks it
                // loaded if it has group rows.
                if (userList.Count > 0) SetLoadStatus(tenantId);
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
        }

        public static void LoadGroupIds(int tenantId)
        {
            try
            {
                // The disabled list filled by LoadUserIds is kept across this reset, and a tenant
                // already loaded is marked loaded again even when it has no groups.
                bool wasLoaded = IsLoaded.ContainsKey(tenantId) && IsLoaded[tenantId];
                List<Guid> disabledUsers = DisabledUserCache.ContainsKey(tenantId) ? DisabledUserCache[tenantId] : new List<Guid>();
                ResetLoadStatus(tenantId);
                DisabledUserCache[tenantId] = disabledUsers;
                // Only the group map is rebuilt; the user maps stay as LoadUserIds left them.
                GroupIdCache[tenantId] = new Dictionary<Guid, string>();

                NHibernate.Criterion.ProjectionList projectionListGroup = NHibernate.Criterion.Projections.ProjectionList()
                    .Add(NHibernate.Criterion.Projections.Property("displayName"))
                    .Add(NHibernate.Criterion.Projections.Property("objectId"));

                IList<object> groups;
                using (NHibernate.ISession session = DBService.GetSession())
                {
                    groups = session.CreateCriteria<Group>()
                        .SetProjection(projectionListGroup)
                        .Add(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId))
                        .List<object>();
                }
                List<object[]> groupList = groups.Cast<object[]>().ToList();
                foreach (object[] group in groupList)
                {
                    string displayName = (string)group[0];
                    // A null objectId becomes Guid.Empty, and for a duplicate id Add throws, so
                    // the first display name is kept.
                    Guid id = (Guid?)group[1] ?? Guid.Empty;
                    if (displayName != null)
                    {
                        try
                        {
                            GroupIdCache[tenantId].Add(id, displayName);
                        }
                        catch (Exception e)
                        {
                            Log.Enabled($"{e.Message}: {id}, {displayName}");
                        }
                    }
                }

                // For example, a tenant with 10 users and no groups stays loaded through
                // wasLoaded, and a tenant with no users but 3 groups becomes loaded here.
                // SetLoadStatus can therefore run twice per reload; the second pass drains only
                // callbacks added in between.
                if (groupList.Count > 0 || wasLoaded) SetLoadStatus(tenantId);
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
        }
    }
}
