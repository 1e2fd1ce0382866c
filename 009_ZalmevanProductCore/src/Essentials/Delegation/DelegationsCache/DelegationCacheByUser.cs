/*
 * Caches, per user, the Allow delegation settings of the IT profile type and turns them into
 * management profile details. A user's entry is built lazily from the database under a shared
 * lock. It is kept until RemoveProfile evicts it or RecomputeCacheForUser replaces it. The entry
 * groups settings by service id, then indexes them three ways: profile ids per profile type,
 * container ids per profile type and id, and settings per container id. The public lookups check
 * service access against that entry and load the user's account source object and properties once.
 * They then ask DelegationCacheByRoles for each delegated role's details, merging the results by
 * management type.
 */
using Zalmevan.ProductCore.Persistence;

#nullable disable
namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache
{
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Authentication;
    using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
    using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
    using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
    using NHibernate.Criterion;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Zalmevan.ProductCore.Essentials.CallContext;

    // manages roles  ,groupobject of each user ,manageProfile per each roleId
    public class DelegationCacheByUser
    {
        /// <summary>
        /// Keyed by user id. A missing key means the entry was never built or was evicted; an entry
        /// with no services is still cached.
        /// </summary>
        private static ConcurrentDictionary<long, ProductDelegations> userCache = new ConcurrentDictionary<long, ProductDelegations>();

        /// <summary>
        /// Serializes rebuilds only. GetByUser checks and reads the dictionary without it, so two
        /// concurrent misses can each rebuild, and the later assignment stands.
        /// </summary>
        public static readonly object lockObj = new object();

        /// <summary>
        /// Only rows for this user with profile type IT and rule type Allow are loaded, so other
        /// profile types and other rule types never grant anything here.
        /// </summary>
        public static void RecomputeCacheForUser(long userId)
        {
            lock (lockObj)
            {
                using (DelegationContext.App)
                {
                    Log.Info($"Recomputing cache [UserId: {userId}] ");
                    var productDelegations = new ProductDelegations();
                    foreach (UserDelegationSettings delegation in
                             DBService.FetchDatabaseItems<UserDelegationSettings>(Restrictions.Where<UserDelegationSettings>(userDelegationSettings => userDelegationSettings.userProfileId == userId
                                                                                                 && userDelegationSettings.profileType == (int)ConfigurationProfileType.IT
                                 && userDelegationSettings.ruleType == (int)PermissionRuleType.Allow)))
                    {
                        productDelegations.Put(delegation);
                    }
                    // The new object is stored only after it is fully built, so readers see either
                    // the old entry or the complete new one.
                    userCache[userId] = productDelegations;
                }
            }
        }

        /// <summary>
        /// Get all categorized <see cref="ManagementProfiles"/> of a user (Enum.ManagementType,entityId)
        /// </summary>
        /// <param name="userId"> user Id</param>
        /// <returns> GroupType by managementProfiles </returns>
        public static Dictionary<int, List<ManagementProfileDetail>> GetManagementProfilesOfUser(long userId)
        {
            // Passing null skips both the service filter and the access check.
            return GetManagementProfilesOfUser(userId, null);
        }

        /// <summary>
        /// Collects details from every delegated role of the user, optionally limited to the given
        /// services, keyed by management type.
        /// </summary>
        public static Dictionary<int, List<ManagementProfileDetail>> GetManagementProfilesOfUser(long userId, HashSet<int> productIds)
        {
            // A zero user id returns an empty result before any cache lookup, so GetByUser's null
            // return is not reached from here.
            if (userId == 0) return new Dictionary<int, List<ManagementProfileDetail>>();
            ProductDelegations productDelegationsOfUser = GetByUser(userId);
            // Super admins and a null service list skip the check. Otherwise each listed service
            // must have at least one delegation, so a user delegated only in service 3 who asks
            // for {3,7} gets UnauthorizedAccessException. An empty list also fails VerifyAccess.
            if (!AccountManager.GetTechnicianById(userId).isSuperAdmin && productIds != null && !productDelegationsOfUser.VerifyAccess(productIds.ToArray())) throw new UnauthorizedAccessException($"user:{userId}. {productIds?.ToJsonString()}");
            object id = null;
            PropertyDescriptorCollection userProps = null;
            // The account source object and properties are loaded once, with feature validation
            // skipped and inside the app delegation context, then passed to every role lookup.
            using (FeatureContext.CanSkipFeatureValidation(true))
            {
                using (DelegationContext.App)
                {
                    id = AccountManager.GetAccountSourceObject(userId);
                    userProps = AccountManager.GetAccountSourceProps(userId);
                }
            }
            Dictionary<int, List<ManagementProfileDetail>> managementProfiles = new Dictionary<int, List<ManagementProfileDetail>>();
            // Walks service, profile type and profile id. Details from different roles are
            // appended to the same management-type list, with no deduplication across roles.
            foreach (var (serviceId, delegationRolesByUserCache) in productDelegationsOfUser.DelegationsByProductId)
            {
                if (productIds != null && !productIds.Contains(serviceId)) continue;
                // DelegationRolesByUserCache - all roles of the user
                foreach (var (profileType, managementIds) in delegationRolesByUserCache.DelegationsByRoleId)
                {
                    foreach (var managementId in managementIds)
                    {
                        foreach (var (managementType, managementProfileDetails) in DelegationCacheByRoles.GetManagementProfileDetailsByRole(profileType, managementId, id, userProps))
                        {
                            if (managementProfiles.NotContainsKey(managementType)) managementProfiles[managementType] = new List<ManagementProfileDetail>();
                            managementProfiles[managementType].AddRange(managementProfileDetails);
                        }
                    }

                }
            }
            return managementProfiles;
        }

        /// <summary>
        /// Returns one management-type map per role container that the user uses for the roles
        /// linked to the context's item, keeping details from different containers apart.
        /// </summary>
        public static List<Dictionary<int, List<ManagementProfileDetail>>> GetManagementProfilesOfUserByContainers(long userId, FeatureContext featureContext)
        {
            if (!featureContext.IsSet) throw new NotSupportedException("FeatureContext is not set");
            ProductDelegations productDelegationsOfUser = GetByUser(userId);
            object id = null;
            PropertyDescriptorCollection userProps = null;
            using (FeatureContext.CanSkipFeatureValidation(true))
            {
                using (DelegationContext.App)
                {
                    id = AccountManager.GetAccountSourceObject(userId);
                    userProps = AccountManager.GetAccountSourceProps(userId);
                }
            }
            HashSet<Guid> roleContainerIds = new HashSet<Guid>();
            List<Dictionary<int, List<ManagementProfileDetail>>> allCategorizedManagementProfiles = new();
            // Only the context's service is checked, which also guarantees that the per-service
            // entry indexed below exists.
            if (!productDelegationsOfUser.VerifyAccess(featureContext.serviceId)) throw new UnauthorizedAccessException($"User :{userId} - User has no access to service : {featureContext.serviceId}");
            Conjunction conjunction = new Conjunction();
            // The query starts from the rules UpdateRules adds. It is then narrowed to this
            // service and to rows whose dependent item is the context's feature type and item id,
            // meaning the roles that hold the item.
            BoardItemsByRoles.UpdateRules(conjunction);
            using (DelegationContext.App)
            {
                conjunction.Add(Restrictions.Eq(nameof(BoardItemsByRoles.serviceId), featureContext.serviceId))
                    .Add(Restrictions.Eq(nameof(BoardItemsByRoles.serviceId), featureContext.serviceId))
                    .Add(Restrictions.Eq(nameof(BoardItemsByRoles.dependentItemFeatureType), (int)featureContext.featureType))
                    .Add(Restrictions.Eq(nameof(BoardItemsByRoles.dependentItemId), featureContext.itemId));
                var itemsByRoles = DBService.FetchDatabaseItems<BoardItemsByRoles>(conjunction);
                // Fetch distinct roleContainerIds based on FeatureContext.
                foreach (var itemsByRole in itemsByRoles)
                {
                    // Board item roles that are not among this user's delegations for the service
                    // are skipped; access was only checked at service level above.
                    if (!productDelegationsOfUser.DelegationsByProductId[featureContext.serviceId].DelegationsByRoleIdAndUsedContainerId.TryGetValue((ConfigurationProfileType)itemsByRole.profileType, out var containerIdsByRoleId)
                        || !containerIdsByRoleId.TryGetValue(itemsByRole.profileId, out var usedContainerIds)) continue;
                    // If the item is held by profile 5 and the user has profile 5 in containers g1
                    // and g2, both ids are collected, each once.
                    foreach (var roleContainerId in usedContainerIds)
                        roleContainerIds.Add(roleContainerId);
                }
            }
            // No matching container means none of the user's roles holds the item, and this is
            // reported as unauthorized.
            if (roleContainerIds.Count == 0) throw new UnauthorizedAccessException($"User :{userId} - Unknown state. Matching roleContainerIds empty.");

            //individual call for every container as ManagementProfileDetail cannot be joined across categories.
            foreach (var roleContainerId in roleContainerIds)
            {
                // Each container's map merges all of the user's delegations in that container,
                // including roles that do not themselves hold the item.
                Dictionary<int, List<ManagementProfileDetail>> managementProfiles = new Dictionary<int, List<ManagementProfileDetail>>();
                foreach (var delegation in productDelegationsOfUser.DelegationsByProductId[featureContext.serviceId].DelegationsByRolesContainerId![roleContainerId])
                {
                    foreach (var (managementType, managementProfileDetails) in DelegationCacheByRoles.GetManagementProfileDetailsByRole((ConfigurationProfileType)delegation.profileType, delegation.profileId, id, userProps))
                    {
                        if (managementProfiles.NotContainsKey(managementType)) managementProfiles[managementType] = new List<ManagementProfileDetail>();
                        managementProfiles[managementType].AddRange(managementProfileDetails);
                    }
                }
                allCategorizedManagementProfiles.Add(managementProfiles);
            }
            if (allCategorizedManagementProfiles.Count == 0) throw new UnauthorizedAccessException($"User :{userId} - UnKown state : allCategorizedManagementProfiles empty");

            return allCategorizedManagementProfiles;
        }

        /// <summary>
        /// Builds the entry on first use. A zero id logs an error and returns null without caching
        /// anything.
        /// </summary>
        private static ProductDelegations GetByUser(long userId)
        {
            if (userId == 0)
            {
                Log.Error($"invalid userId {userId}");
                return null;
            }
            if (userCache.NotContainsKey(userId)) RecomputeCacheForUser(userId);
            return userCache[userId];
        }

        public static bool HasUser(long userId)
        {
            // Forces a build through ExceptionUtil.Try, then reports whether an entry now exists
            // for the user.
            ExceptionUtil.Try(() => GetByUser(userId));
            return userCache.ContainsKey(userId);
        }

        public static void RemoveProfile(long userId)
        {
            // Eviction only; the next lookup rebuilds the entry from the database.
            userCache.Remove(userId, out _);
        }

        /*Match with DelegationCacheByRoleId*/
        private class ProductDelegations
        {
            /// <summary>
            /// Keyed by service id. A service appears only if the user has at least one loaded
            /// delegation for it.
            /// </summary>
            public ConcurrentDictionary<int, DelegationRolesByUserCache> DelegationsByProductId = new ConcurrentDictionary<int, DelegationRolesByUserCache>();

            public void Put(UserDelegationSettings delegation)
            {
                if (DelegationsByProductId.NotContainsKey(delegation.serviceId))
                    DelegationsByProductId[delegation.serviceId] = new DelegationRolesByUserCache();
                DelegationsByProductId[delegation.serviceId].Put(delegation);
            }

            /// <summary>
            /// Returns true only when every listed service has an entry. An empty list logs an
            /// error and returns false.
            /// </summary>
            public bool VerifyAccess(params int[] productIds)
            {
                if (!productIds.Any())
                {
                    Log.Error("ProductIds required");
                    return false;
                }
                foreach (var productId in productIds)
                {
                    if (!DelegationsByProductId.ContainsKey(productId)) return false;
                }
                return true;
            }
        }

        private class DelegationRolesByUserCache
        {
            /// <summary>
            /// Profile ids of the user's roles, per profile type, deduplicated by the set.
            /// </summary>
            public ConcurrentDictionary<ConfigurationProfileType, HashSet<int>> DelegationsByRoleId = new ConcurrentDictionary<ConfigurationProfileType, HashSet<int>>();
            /// <summary>
            /// Per profile type and profile id, the containers in which the user holds that role.
            /// </summary>
            public ConcurrentDictionary<ConfigurationProfileType, ConcurrentDictionary<int, HashSet<Guid>>> DelegationsByRoleIdAndUsedContainerId = new ConcurrentDictionary<ConfigurationProfileType, ConcurrentDictionary<int, HashSet<Guid>>>();
            // Key RoleContainerId , Value Profiles
            public ConcurrentDictionary<Guid, List<UserDelegationSettings>> DelegationsByRolesContainerId = new ConcurrentDictionary<Guid, List<UserDelegationSettings>>();

            /// <summary>
            /// A setting with profile type P, profile id 5 and container g1 makes the three indexes
            /// {P:{5}}, {P:{5:{g1}}} and {g1:[setting]}. A repeated setting is deduplicated in the
            /// first two indexes but appended again to the container list.
            /// </summary>
            public void Put(UserDelegationSettings delegation)
            {
                ConfigurationProfileType profileType = (ConfigurationProfileType)delegation.profileType;
                int profileId = delegation.profileId;
                Guid containerId = delegation.containerId;

                if (DelegationsByRoleId.NotContainsKey(profileType)) DelegationsByRoleId[profileType] = new HashSet<int>();
                if (!DelegationsByRoleId[profileType].Contains(profileId)) DelegationsByRoleId[profileType].Add(profileId);

                if (DelegationsByRoleIdAndUsedContainerId.NotContainsKey(profileType)) DelegationsByRoleIdAndUsedContainerId[profileType] = new ConcurrentDictionary<int, HashSet<Guid>>();

                if (DelegationsByRoleIdAndUsedContainerId[profileType].NotContainsKey(profileId)) DelegationsByRoleIdAndUsedContainerId[profileType][profileId] = new HashSet<Guid>();

                DelegationsByRoleIdAndUsedContainerId[profileType][profileId].Add(containerId);

                if (DelegationsByRolesContainerId.NotContainsKey(containerId)) DelegationsByRolesContainerId[containerId] = new List<UserDelegationSettings>();

                DelegationsByRolesContainerId[containerId].Add(delegation);
            }
        }
    }
}
