/*
 * Keeps an in-memory index of management profile details, grouped by profile type, then profile
 * id, then delegation id. Initialize rebuilds the whole index from the database: it lists the
 * distinct management profile ids and calls RecomputeCache for each. RecomputeCache and RemoveRole
 * refresh or drop the entry for a single profile. Readers fetch the lists for each delegation; the
 * user-specific overload returns lists in which entries whose filter mentions valueMask are parsed
 * against a given user object. Every write and the plain lookup run under one shared static lock.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache
{
    /// <summary>
    /// DelegationCacheByRoles is cache which saves management profiles against each of the user roles.
    /// </summary>
    public class DelegationCacheByRoles
    {
        /// <summary>
        /// Shared by every method here. C# locks are reentrant, so Initialize can call
        /// RecomputeCache while already holding this lock.
        /// </summary>
        public static readonly object initializationLock = new object();
        /// <summary>
        /// For example, a profile 12 with details on delegations 3, 3 and 7 is stored as
        /// [ManagementProfile][12] = {3: [first, second], 7: [third]}.
        /// </summary>
        private static ConcurrentDictionary<ConfigurationProfileType, ConcurrentDictionary<int, ConcurrentDictionary<int, List<ManagementProfileDetail>>>> rulesByDelegationId = new();
        public static void Initialize()
        {
            lock (initializationLock)
            {
                using (DelegationContext.App)
                {
                    try
                    {
                        Log.Info("Initializing roles cache.....");

                        // The index is replaced before reloading, so profiles no longer in the
                        // database drop out. Readers that take the lock wait until the rebuild
                        // ends.
                        rulesByDelegationId = new ConcurrentDictionary<ConfigurationProfileType, ConcurrentDictionary<int, ConcurrentDictionary<int, List<ManagementProfileDetail>>>>();

                        // Grouping by profile type and id gives one row per management profile,
                        // returned as an object array holding those two values in that order.
                        SimpleExpression equalExpression = Restrictions.Eq("profileType", (int)ConfigurationProfileType.ManagementProfile);
                        ProjectionList projection = Projections.ProjectionList()
                                .Add(Projections.GroupProperty("profileType"))
                                .Add(Projections.GroupProperty("profileId"));
                        var orderByList = new List<Order>
                        {
                            Order.Asc("profileType"),
                            Order.Asc("profileId")
                        };
                        var resultList = DBService.FetchDatabaseItemsByProjection<ManagementProfileInfo>(equalExpression, projection, orderByList, 1000);
                        foreach (object[] item in resultList)
                        {
                            // Each profile is rebuilt in its own try, so a failing profile is
                            // logged and the rest still load.
                            try
                            {

                                var profileType = (ConfigurationProfileType)item[0];
                                var profileId = (int)item[1];
                                RecomputeCache(profileType, profileId);

                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        ///  RemoveRole remove a given user role from the cache.
        /// </summary>
        public static void RemoveRole(ConfigurationProfileType profileType, int profileId)
        {
            lock (initializationLock)
            {
                if (rulesByDelegationId.ContainsKey(profileType))
                {
                    rulesByDelegationId[profileType].Remove(profileId, out _);
                }
            }
        }

        /// <summary>
        /// Recompute the management profiles against the user roles.
        /// </summary>
        public static void RecomputeCache(ConfigurationProfileType profileType, int profileId)
        {
            lock (initializationLock)
            {
                try
                {
                    // Only management profiles are indexed; any other type is logged and the
                    // method returns with the cache unchanged.
                    if (profileType != ConfigurationProfileType.ManagementProfile)
                    {
                        Log.Error($"profileType :{profileType.ToString()}, profileId : {profileId}");
                        Log.Error("Currently only supported for ManagementProfileType");
                        Log.Enabled(Environment.StackTrace);
                        return;
                    }

                    var profileInfo = ConfigurationProfileInfo.Get<ManagementProfileInfo>(profileId, false, (int)profileType);

                    // A profile with no details loses its entry rather than keeping an empty map,
                    // so later plain lookups for it throw instead of returning old rules.
                    if (profileInfo.managementProfiles == null || profileInfo.managementProfiles.Count == 0)
                    {
                        if (rulesByDelegationId.ContainsKey(profileType))
                        {
                            rulesByDelegationId[profileType].Remove(profileId, out _);
                        }

                        Log.Enabled($"profileType : {profileType}, profileId : {profileId} ManagementProfileDetail empty.");

                        return;
                    }
                    // The new map is built aside and assigned in one step below. Until it is
                    // complete, the previous map for this profile stays in place, and it is kept
                    // if parsing throws.
                    ConcurrentDictionary<int, List<ManagementProfileDetail>> delegationIdProfileDetails = new();


                    foreach (var managementProfile in profileInfo.managementProfiles)
                    {
                        // Entries are parsed here without user properties or a user object;
                        // entries that need user values are parsed again for each user by the
                        // second reader.
                        managementProfile.Parse(null, null);
                        if (delegationIdProfileDetails.NotContainsKey(managementProfile.delegationId)) delegationIdProfileDetails[managementProfile.delegationId] = new List<ManagementProfileDetail>();
                        delegationIdProfileDetails[managementProfile.delegationId].Add(managementProfile);
                    }

                    if (rulesByDelegationId.NotContainsKey(profileType)) rulesByDelegationId[profileType] = new ConcurrentDictionary<int, ConcurrentDictionary<int, List<ManagementProfileDetail>>>();
                    rulesByDelegationId[profileType][profileId] = delegationIdProfileDetails;

                }
                catch (Exception ex)
                {
                    Log.Error($"ProfileId:{profileId},ProfileType:{(int)profileType}");
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Get the management profiles by role.
        /// </summary>
        public static ConcurrentDictionary<int, List<ManagementProfileDetail>> GetManagementProfileDetailsByRole(ConfigurationProfileType profileType, int profileId)
        {
            lock (initializationLock)
            {
                // Throws KeyNotFoundException when the type or profile is not cached. The returned
                // map is the cached instance itself.
                return rulesByDelegationId[profileType][profileId];
            }
        }


        /// <summary>
        /// GetManagementProfileDetailsByRole return the management profile by a specified role and the parsed the datatype variable by given userObject.
        /// </summary>
        public static Dictionary<int, List<ManagementProfileDetail>> GetManagementProfileDetailsByRole(ConfigurationProfileType profileType, int profileId, object userObject, System.ComponentModel.PropertyDescriptorCollection userProps)
        {
            // A fresh outer map and fresh lists are built on each call, so callers can change
            // these collections without touching the cache.
            var clonedManagementProfileDetails = new Dictionary<int, List<ManagementProfileDetail>>();
            foreach ((int delegationId, List<ManagementProfileDetail> managementProfiles) in GetManagementProfileDetailsByRole(profileType, profileId))
            {
                clonedManagementProfileDetails[delegationId] = new List<ManagementProfileDetail>();
                foreach (var managementProfile in managementProfiles)
                {
                    // Entries whose filter does not mention valueMask are added as the same cached
                    // instances.
                    if (!managementProfile.filter.Contains("valueMask"))
                    {
                        clonedManagementProfileDetails[delegationId].Add(managementProfile);
                        continue;
                    }

                    // The user-specific parse is applied to the object returned by CloneByJson
                    // rather than to the cached entry.
                    ManagementProfileDetail clonedManagementProfile = managementProfile.CloneByJson();
                    clonedManagementProfile.Parse(userProps, userObject);
                    clonedManagementProfileDetails[delegationId].Add(clonedManagementProfile);
                }
            }
            return clonedManagementProfileDetails;
        }

    }
}
