/*
 * Keeps in-memory caches of management roles, role item details, role assignments and per-user
 * delegation rows, and offers the role create, update, delete and delegation operations that
 * change them. Initialize rebuilds every cache from the database under one lock and swaps the new
 * dictionaries into the static fields, so readers see either the old or the new set. Each write
 * method first changes the database, then calls Initialize before it reads RoleAssignmentInfo or
 * RoleCache, and then triggers the dependent rule, scope, dashboard and permission recomputations.
 * Item ids of role details start above a fixed base and only grow, which lets an update insert new
 * rows before it deletes the old ones.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using NHibernate.Criterion;
using System.Linq;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    /// <summary>
    /// Holds only static state and methods, so all callers in the process share one set of caches.
    /// </summary>
    public class DelegationProfileManager
    {
        // userProfileId: {rule type   : [access]}
        private static Dictionary<long, Dictionary<int, List<UserDelegationSettings>>> UserMap = new Dictionary<long, Dictionary<int, List<UserDelegationSettings>>>();

        /// <summary>
        /// Base of the item id range; GetMaxItemIdForManagementRole compares a profile's highest
        /// item id against this value.
        /// </summary>
        private static int UserDelegationItemIdStartRange = 1000;
        /// <summary>
        /// Item ids of role details are numbered upward from this base, so a profile's first item
        /// gets 1001.
        /// </summary>
        private static int MgmtRoleItemIdStartRange = 1000;
        /// <summary>
        /// profileType → profileId → itemId → detail row, holding only the non-draft rows of each
        /// profile's highest version.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Dictionary<int, ManagementProfileDetail>>> MgmtProfileCache = new Dictionary<int, Dictionary<int, Dictionary<int, ManagementProfileDetail>>>();
        /// <summary>
        /// profileId → role header, keeping the highest non-draft version of each
        /// ManagementProfile-type profile.
        /// </summary>
        public static Dictionary<int, ManagementProfileInfo> RoleCache = new Dictionary<int, ManagementProfileInfo>();
        /// <summary>
        /// Filled only from delegation rows whose rule type is ManagementProfileInfo and whose
        /// profile type is ModuleDomainProfile.
        /// </summary>
        public static Dictionary<int, HashSet<long>> RoleAssignmentInfo = new Dictionary<int, HashSet<long>>(); // RoleId => UserIds[]
        /// <summary>
        /// Filled only from detail rows of ModuleDomainProfile profiles.
        /// </summary>
        public static Dictionary<int, HashSet<int>> RoleRestrictionInfo = new Dictionary<int, HashSet<int>>(); // RoleId => DelegationIds[]
        /// <summary>
        /// Serializes Initialize with the other methods that read or change the caches under the
        /// same lock.
        /// </summary>
        private static object initializeLockObj = new object();

        public static void Initialize()
        {
            lock (initializeLockObj)
            {
                // All caches are built into new local instances and published only once filled.
                // Readers that hold the old references keep a consistent, if stale, view while the
                // reload runs under the lock.
                var MgmtProfileCache = new Dictionary<int, Dictionary<int, Dictionary<int, ManagementProfileDetail>>>();
                var RoleCache = new Dictionary<int, ManagementProfileInfo>();
                var RoleAssignmentInfo = new Dictionary<int, HashSet<long>>();
                var RoleRestrictionInfo = new Dictionary<int, HashSet<int>>(); // RoleId => DelegationIds[]
                var UserMap = new Dictionary<long, Dictionary<int, List<UserDelegationSettings>>>();

                // Role headers: only management profiles that are not drafts.
                var criterion = (Conjunction)new Conjunction().Add(Restrictions.Eq("profileType", (int) ConfigurationProfile.ConfigurationProfileType.ManagementProfile)).Add(Restrictions.Eq("isDraft", false));

                // Versions are read newest first, so the first row seen for a profileId is its
                // latest version; the same ordering object is reused for the detail query below.
                var order = Order.Desc(Projections.Property("version"));
                foreach (var roleInfo in DBService.FetchDatabaseItems<ManagementProfileInfo>(criterion, new List<Order>() { order }, 1000))
                {
                    // Later rows for an already seen profileId are older versions and are skipped.
                    if (RoleCache.NotContainsKey(roleInfo.profileId))
                        RoleCache[roleInfo.profileId] = roleInfo;
                }

                // Detail rows are limited to those with draftId 0.
                criterion = (Conjunction)new Conjunction().Add(Restrictions.Eq("draftId", 0));

                const string keyFieldVersion = "version";

                // Subquery that yields the highest version of each (profileType, profileId) pair,
                // so only the details of the current version of each profile are loaded.
                var combineVersions = DetachedCriteria.For<ManagementProfileDetail>()
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.GroupProperty("profileType"))
                        .Add(Projections.GroupProperty("profileId"))
                        .Add(Projections.Max(keyFieldVersion)));

                // Matches all three columns against the subquery rows; a row of version 2 is
                // dropped when version 3 of the same profile exists.
                criterion.Add(new MultiPropertiesSubqueryExpression(new[] { "profileType", "profileId", keyFieldVersion }, "in", combineVersions, false));
                foreach (var role in DBService.FetchDatabaseItems<ManagementProfileDetail>(criterion, new List<Order>() { order }, 1000))
                {
                    // The detail's profileType is the outer key of MgmtProfileCache.
                    var propileTypeHavingMaxId = role.profileType;

                    if (MgmtProfileCache.NotContainsKey(propileTypeHavingMaxId))
                        MgmtProfileCache[propileTypeHavingMaxId] = new Dictionary<int, Dictionary<int, ManagementProfileDetail>>();

                    if (MgmtProfileCache[propileTypeHavingMaxId].NotContainsKey(role.profileId))
                        MgmtProfileCache[propileTypeHavingMaxId][role.profileId] = new Dictionary<int, ManagementProfileDetail>();

                    // When the same itemId shows up twice for one profile, the first row read
                    // wins.
                    if (MgmtProfileCache[propileTypeHavingMaxId][role.profileId].NotContainsKey(role.itemId))
                        MgmtProfileCache[propileTypeHavingMaxId][role.profileId].Add(role.itemId, role);

                    // Only ModuleDomainProfile roles get a restriction set; it collects every
                    // delegationId referenced by the role's items.
                    if (role.profileType == (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile)
                    {
                        if (RoleRestrictionInfo.ContainsKey(role.profileId))
                            RoleRestrictionInfo[role.profileId].Add(role.delegationId);
                        else
                            RoleRestrictionInfo[role.profileId] = new HashSet<int> { role.delegationId };
                    }
                }

                // Delegation rows are read grouped by profile type, then profile, then user, so
                // each per-user list keeps that order.
                var orders = new List<Order>
                    {
                        Order.Asc("profileType"),
                        Order.Asc("profileId"),
                        Order.Asc("userProfileId")
                    };

                // A null criterion loads every delegation row.
                foreach (var accessProvider in DBService.FetchDatabaseItems<UserDelegationSettings>(null, orders, 1000))
                {
                    // Builds the userProfileId → ruleType → rows map that HasAccessToRoles reads.
                    if (!UserMap.ContainsKey(accessProvider.userProfileId))
                        UserMap[accessProvider.userProfileId] = new Dictionary<int, List<UserDelegationSettings>>();

                    if (UserMap[accessProvider.userProfileId].NotContainsKey(accessProvider.ruleType))
                        UserMap[accessProvider.userProfileId].Add(accessProvider.ruleType, new List<UserDelegationSettings>());

                    UserMap[accessProvider.userProfileId][accessProvider.ruleType].Add(accessProvider);

                    // Only role assignments of ModuleDomainProfile roles are recorded as users
                    // assigned to a role.
                    if (accessProvider.ruleType == (int)RuleType.ManagementProfileInfo &&
                        accessProvider.profileType == (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile)
                    {
                        if (RoleAssignmentInfo.NotContainsKey(accessProvider.profileId))
                            RoleAssignmentInfo[accessProvider.profileId] = new HashSet<long>();

                        RoleAssignmentInfo[accessProvider.profileId].Add(accessProvider.userProfileId);
                    }
                }
                // The new caches are published only after all three loads have finished.
                DelegationProfileManager.MgmtProfileCache = MgmtProfileCache;
                DelegationProfileManager.RoleCache = RoleCache;
                DelegationProfileManager.RoleAssignmentInfo = RoleAssignmentInfo;
                DelegationProfileManager.RoleRestrictionInfo = RoleRestrictionInfo;
                DelegationProfileManager.UserMap = UserMap;
                // Runs after the new caches are published and still inside the lock.
                DelegationCacheByRoles.Initialize();
            }
        }

        /// <summary>
        /// Returns true only when the current user holds every listed role of the given profile
        /// type; a system scope context always passes and any context without user scope is
        /// refused.
        /// </summary>
        public static bool HasAccessToRoles(ConfigurationProfile.ConfigurationProfileType profileType, List<int> roleIds)
        {
            var context = DelegationContext.GetCurrentContext();

            if (context.isSystemScope) return true;
            if (!context.isUserScope) return false;

            // Rows of all rule types are flattened, so a match depends only on profileType and
            // profileId.
            var userId = context.impersonation.isSet ? (long)context.impersonation.accountId : context.userId;
            // A user with no delegation rows at all is treated as having no roles. When
            // impersonation is set, the impersonated account's roles are checked rather than the
            // caller's.
            var availableRoles = UserMap.TryGetValue(userId, out var userRoles) ? userRoles.Values.SelectMany(x => x).ToList() : new List<UserDelegationSettings>();

            // For roleIds [5, 7] and a user holding only role 5 the result is false; an empty list
            // yields true for any user-scope caller.
            return roleIds.All(roleId => availableRoles.Any(x => x.profileType == (int) profileType && x.profileId == roleId));
        }

        public static void Print()
        {
        }

        /// <summary>
        /// Returns the highest item id stored in the cache for a profile, or the base of the item
        /// id range when the profile has no cached items.
        /// </summary>
        public static int GetMaxItemIdForManagementRole(ConfigurationProfile.ConfigurationProfileType profileType, int profileId)
        {
            lock (initializeLockObj)
            {
                // The 0 passed here is the fallback value when the profile is not in the cache.
                var maxId = ExceptionUtil.JustTry(() => MgmtProfileCache[(int)profileType][profileId].Keys.ToList().Max(), 0);
                // With items 1001..1003 cached this returns 1003; with no items the fallback 0 is
                // not above 1000, so 1000 is returned and the next item gets 1001.
                return maxId > UserDelegationItemIdStartRange ? maxId : MgmtRoleItemIdStartRange;
            }
        }

        /// <summary>
        /// Replaces all Role and VirtualScope delegation rows of the ManagementProfileInfo rule
        /// type for one user with the rows built from rolesToDelegate, which is keyed by service
        /// id.
        /// </summary>
        public static bool DelegateRoles(long userId, Dictionary<int, ProductDelegationData> rolesToDelegate)
        {
            var user = AccountManager.GetTechnicianById(userId);
            Log.Info($"Updating Delegation Roles for userId:{userId} {user.loginName} roles:{rolesToDelegate.ToJsonString()}");
            var delegationModel = new List<UserDelegationSettings>();

            foreach (var (serviceId, delegationData) in rolesToDelegate)
            {
                // Full access becomes a single row that gives the service's product manager role
                // in the product manager container, and any containers sent with it are ignored.
                if (delegationData.hasFullAccess)
                {
                    // Throws before anything is deleted, so a service without a configured product
                    // manager role leaves the user's stored delegation unchanged.
                    if (MicroserviceConfigCache.GetMicroserviceById(serviceId).ProductManagerRole == 0)
                        throw new NotImplementedException($"To assign ProductManagerRole role, Microservice should be configured with ProductManagerRole in the xls. serviceId : {serviceId}");

                    delegationModel.Add(new(serviceId, userId, ProductDelegationData.ProductManagerContainerId,
                        ConfigurationProfile.ConfigurationProfileType.ManagementProfile,
                        MicroserviceConfigCache.GetMicroserviceById(serviceId).ProductManagerRole, RuleType.ManagementProfileInfo,
                        DelegationType.Role));
                }
                else
                {
                    foreach (var roleContainer in delegationData.roleContainers)
                    {
                        // Template that holds the fields shared by every row of this container;
                        // each row is a deep copy, so setting profile fields on one row leaves the
                        // others unchanged.
                        var delegationSetting = new UserDelegationSettings()
                        {
                            serviceId = serviceId,
                            containerId = roleContainer.containerId,
                            userProfileId = userId,
                            ruleType = (int)RuleType.ManagementProfileInfo
                        };

                        // One VirtualScope row per selected scope id, stored as profileId.
                        foreach (var selectedScope in roleContainer.virtualScopes)
                        {
                            var newDelegationSetting = delegationSetting.DeepCopy();
                            newDelegationSetting.profileType = (int)ConfigurationProfile.ConfigurationProfileType.ManagementProfile;
                            newDelegationSetting.profileId = selectedScope;
                            newDelegationSetting.delegationType = (int)DelegationType.VirtualScope;
                            delegationModel.Add(newDelegationSetting);
                        }
                        // A role list of exactly [0] means the service's product manager role and
                        // not a role with id 0.
                        if (roleContainer.roles.Count == 1 && roleContainer.roles[0] == 0)
                        {
                            if (MicroserviceConfigCache.GetMicroserviceById(serviceId).ProductManagerRole == 0)
                                throw new NotImplementedException($"To assign ProductManagerRole role, Microservice should be configured with ProductManagerRole in the xls. serviceId : {serviceId}");

                            var newDelegationSetting = delegationSetting.DeepCopy();
                            newDelegationSetting.profileType = (int)ConfigurationProfile.ConfigurationProfileType.ManagementProfile;
                            newDelegationSetting.profileId = MicroserviceConfigCache.GetMicroserviceById(serviceId).ProductManagerRole;
                            newDelegationSetting.delegationType = (int)DelegationType.Role;
                            delegationModel.Add(newDelegationSetting);
                        }
                        else
                        {
                            // Otherwise one Role row is added per selected role id.
                            foreach (var selectedRoleId in roleContainer.roles)
                            {
                                var newDelegationSetting = delegationSetting.DeepCopy();
                                newDelegationSetting.profileType = (int)ConfigurationProfile.ConfigurationProfileType.ManagementProfile;
                                newDelegationSetting.profileId = selectedRoleId;
                                newDelegationSetting.delegationType = (int)DelegationType.Role;
                                delegationModel.Add(newDelegationSetting);
                            }
                        }
                    }
                }
            }

            // Cleared existing Role delegation data for user and delegate newly
            DBService.DeleteDatabaseItems<UserDelegationSettings>(Restrictions.Where<UserDelegationSettings>(x => x.userProfileId == userId && x.ruleType == (int)RuleType.ManagementProfileInfo && (x.delegationType == (int)DelegationType.Role || x.delegationType == (int)DelegationType.VirtualScope)));
            // Runs after the delete, so the user ends with exactly the rows built here; rows of
            // other rule types or delegation types are left in place.
            DBService.BulkInsert(delegationModel);
            // Returns true whenever no exception is thrown; the in-memory maps are not rebuilt
            // here.
            return true;
        }

        /// <summary>
        /// Saves a new role header and its items and returns the profileId, -2 when a user-scope
        /// caller who is not super admin tries to create any type other than VirtualScopeInfo, or
        /// -1 when anything throws.
        /// </summary>
        public static int CreateManagementProfile(ManagementProfileInfo configurationProfileInfo, List<ManagementProfileDetail> managementProfiles)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                if (context.isUserScope && !context.user.isSuperAdmin && configurationProfileInfo.profileType != (int)ConfigurationProfile.ConfigurationProfileType.VirtualScopeInfo)
                {
                    Log.Info("Non super-admin can't create management profile: " + configurationProfileInfo.ToJsonString() + " " +
                             managementProfiles.ToJsonString());
                    return -2;
                }

                // A profileType of 0 defaults to ModuleDomainProfile before the header is saved.
                configurationProfileInfo.profileType = configurationProfileInfo.profileType == 0 ? (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile : configurationProfileInfo.profileType;
                DBService.Insert(configurationProfileInfo);

                // Items are stored under the header's profileId as it stands after the insert,
                // numbered from 1001.
                PersistManagementProfileDetail((ConfigurationProfile.ConfigurationProfileType) configurationProfileInfo.profileType,
                    configurationProfileInfo.profileId, managementProfiles);

                // Drafts return right after the save, with no audit entry and no cache reload.
                if (configurationProfileInfo.isDraft)
                    return configurationProfileInfo.profileId;

                // Version 1 is audited as a create and any later version as an update.
                var actionName = configurationProfileInfo.version == 1 ? ActionName.Create : ActionName.Update;
                var accountAudit = AccountAuditTracker.AddAccountAuditTrack(
                    DelegationContext.GetCurrentContext().userId,
                    ModulesEnum.AccessControl,
                    SubModulesEnum.Roles,
                    actionName,
                    configurationProfileInfo.name,
                    configurationProfileInfo.profileId,
                    new Dictionary<string, object>
                    {
                        {"configurationProfileInfo", configurationProfileInfo},
                        {"managementProfiles", managementProfiles}
                    });
                Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, managementProfiles.Count);
                
                // Only ModuleDomainProfile roles are expanded and have their role type updated.
                if (configurationProfileInfo.profileType == (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile)
                {
                    RoleExpand.Begin(configurationProfileInfo);
                    configurationProfileInfo.UpdateRoleType();
                }
                // Other profile types return here without reloading the caches.
                if (configurationProfileInfo.profileType != (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile)
                    return configurationProfileInfo.profileId;
                
                // The caches must be reloaded before the steps below, since RecomputeCache,
                // ReinitializeIfUsersAssigned and the RoleAssignmentInfo lookup need the new role.
                Initialize();
                DelegationRuleManager.Initialize(true);
                DelegationCacheByRoles.RecomputeCache((ConfigurationProfile.ConfigurationProfileType)configurationProfileInfo.profileType,
                    configurationProfileInfo.profileId);

                ReinitializeIfUsersAssigned(configurationProfileInfo);

                // A role with no assigned users passes an empty set to the sidebar update.
                var assignedRoles = RoleAssignmentInfo.ContainsKey(configurationProfileInfo.profileId)
                    ? RoleAssignmentInfo[configurationProfileInfo.profileId]
                    : new HashSet<long>();

                SidebarLinks.onRoleUpdate(assignedRoles, configurationProfileInfo.profileId);
                return configurationProfileInfo.profileId;
            }
            catch (Exception e)
            {
                Log.Exception(e, (configurationProfileInfo?.ToJsonString() + "\n" + managementProfiles?.ToJsonString()),
                    true);
            }

            // Reached only after an exception has been logged.
            return -1;
        }

        /// <summary>
        /// Saves a new profile's items numbered from 1001 upward in list order, overwriting the
        /// profileType, profileId and itemId that each model carries.
        /// </summary>
        public static void
            PersistManagementProfileDetail(ConfigurationProfile.ConfigurationProfileType profileType, int profileId,
                List<ManagementProfileDetail> managementProfiles)
        {
            var itemIdCounter = MgmtRoleItemIdStartRange;

            foreach (var model in managementProfiles)
            {
                model.profileType = (int) profileType;
                model.profileId = profileId;
                model.itemId = ++itemIdCounter;
                DBService.Insert(model);
            }
        }

        /// <summary>
        /// Renames a custom role and replaces its items; returns the profileId, -2 when a
        /// non-super-admin user-scope caller is refused, -3 for built-in roles, or -1 on any
        /// exception.
        /// </summary>
        public static int UpdateManagementProfile(ManagementProfileInfo configurationProfileInfo, List<ManagementProfileDetail> managementProfiles)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                if (context.isUserScope && !context.user.isSuperAdmin && configurationProfileInfo.profileType != (int)ConfigurationProfile.ConfigurationProfileType.VirtualScopeInfo)
                {
                    Log.Info("Non super-admin can't update management profile: " + configurationProfileInfo.ToJsonString() + " " +
                             managementProfiles.ToJsonString());
                    return -2;
                }


                // Profile ids below CustomProfileIdStartRange are built-in roles and cannot be
                // edited.
                if (configurationProfileInfo.profileId < ConfigurationProfileInfo.CustomProfileIdStartRange)
                {
                    Log.Info(" Can't edit inbuilt roles");
                    return -3;
                }

                // Updating main entry
                var mpInfo = DBService.FetchDatabaseFirstItem<ManagementProfileInfo>(Restrictions.Eq("profileId", configurationProfileInfo.profileId));
                // Repeats the permission check against the stored profile type, because the type
                // sent by the caller may differ from the saved one.
                if (context.isUserScope && !context.user.isSuperAdmin && mpInfo.profileType != (int)ConfigurationProfile.ConfigurationProfileType.VirtualScopeInfo)
                {
                    Log.Info("Non super-admin can't update management profile: " + configurationProfileInfo.ToJsonString() + " " +
                             managementProfiles.ToJsonString());
                    return -2;
                }
                // Only name, description and updateTime of the header change; the stored
                // profileType and version are left as they are.
                mpInfo.name = configurationProfileInfo.name;
                mpInfo.description = configurationProfileInfo.description;
                mpInfo.updateTime = DateTime.UtcNow;
                DBService.Update(mpInfo, true);

                var accountAudit = AccountAuditTracker.AddAccountAuditTrack(
                    DelegationContext.GetCurrentContext().userId,
                    ModulesEnum.AccessControl,
                    SubModulesEnum.Roles,
                    ActionName.Update,
                    configurationProfileInfo.name,
                    configurationProfileInfo.profileId,
                    new Dictionary<string, object>
                    {
                        {"configurationProfileInfo", configurationProfileInfo},
                        {"managementProfiles", managementProfiles}
                    });
                Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, managementProfiles.Count);
                
                // Update item details
                UpdatePersistedManagementProfileDetail((ConfigurationProfile.ConfigurationProfileType)mpInfo.profileType, configurationProfileInfo.profileId, managementProfiles);

                // Reload before RecomputeCache and the RoleAssignmentInfo lookup so both see the
                // new items.
                Initialize();
                DelegationRuleManager.Initialize(true);

                // Unlike the item replacement above, this uses the profileType sent by the caller.
                DelegationCacheByRoles.RecomputeCache((ConfigurationProfile.ConfigurationProfileType)configurationProfileInfo.profileType,
                    configurationProfileInfo.profileId);
                var assignedRoles = RoleAssignmentInfo.ContainsKey(configurationProfileInfo.profileId)
                    ? RoleAssignmentInfo[configurationProfileInfo.profileId]
                    : new HashSet<long>();
                SidebarLinks.onRoleUpdate(assignedRoles, configurationProfileInfo.profileId);

                // The expansion and role type update run after the cache reload here, while
                // CreateManagementProfile runs them before.
                RoleExpand.Begin(configurationProfileInfo);
                configurationProfileInfo.UpdateRoleType();

                ReinitializeIfUsersAssigned(configurationProfileInfo);
                return configurationProfileInfo.profileId;
            }
            catch (Exception e)
            {
                Log.Exception(e, (configurationProfileInfo?.ToJsonString() + "\n" + managementProfiles?.ToJsonString()), true);
            }

            return -1;
        }

        /// <summary>
        /// Refreshes every per-user cache that depends on a role when users are assigned to it;
        /// otherwise it only refreshes the role's filter-wise record. Any exception is logged and
        /// not rethrown.
        /// </summary>
        public static void ReinitializeIfUsersAssigned(ManagementProfileInfo configurationProfileInfo)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                // Reads the assignment map built by the latest Initialize, so callers must reload
                // first for new assignments to count.
                if (RoleAssignmentInfo.ContainsKey(configurationProfileInfo.profileId) && RoleAssignmentInfo[configurationProfileInfo.profileId].Count > 0)
                {
                    // User scope caches are rebuilt only for Resources roles and only when the
                    // caller runs in user scope.
                    if (configurationProfileInfo.moduleType == ModuleType.Resources && context.isUserScope)
                    {
                        foreach (var id in RoleAssignmentInfo[configurationProfileInfo.profileId])
                            UserScopeCache.Reinitialize(id, true);
                    }

                    foreach (var userId in RoleAssignmentInfo[configurationProfileInfo.profileId])
                    {
                        Log.Info($"User {userId} has '{configurationProfileInfo.name}' role assigned");
                        DelegatedItemAccessCount.ComputeUserAccess(userId);
                    }
                    //refreshing cache for dashboard where roles of users are  updated
                    DashboardStatsCache.DeleteStats(RoleAssignmentInfo[configurationProfileInfo.profileId]);

                    // Alert and scheduled report permissions are recomputed in full, but not
                    // during a patch.
                    if (!ProductBase.IsPatch())
                    {
                        AlertPolicyPermissionManager.Recompute(0, null);
                        ScheduleReportPermissionManager.Recompute(0, null);
                    }

                    ConfigurationProfileDelegation.PrepareConfigDelegation(RoleAssignmentInfo[configurationProfileInfo.profileId], new HashSet<int> { configurationProfileInfo.profileId });
                }
                else
                {
                    ConfigurationProfileDelegation.UpdateFilterWiseRecordForRole(configurationProfileInfo.profileId, null);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
            }
        }

        /// <summary>
        /// Replaces a profile's items: new rows are numbered above the current highest cached item
        /// id and inserted first, then every row up to that old highest id is deleted.
        /// </summary>
        public static void UpdatePersistedManagementProfileDetail(
            ConfigurationProfile.ConfigurationProfileType profileType, int profileId,
            List<ManagementProfileDetail> managementProfiles)
        {
            // Depends on MgmtProfileCache being current; a stale cache could give a bound below
            // items already stored.
            var itemIdCounter = GetMaxItemIdForManagementRole(profileType, profileId);
            // Delete bound: with existing items 1001..1003, two new items get 1004 and 1005 and
            // the delete removes 1001..1003.
            var lastItemId = itemIdCounter;

            foreach (var model in managementProfiles)
            {
                model.profileType = (int)profileType;
                model.profileId = profileId;
                model.itemId = ++itemIdCounter;
                DBService.Insert(model);
            }

            // The HQL delete uses the entity name and only integer values, and it runs after all
            // inserts, so the profile always keeps at least the new rows.
            using var session = DBService.GetSession();
            var deleteQuery = @$"delete from {nameof(ManagementProfileDetail)} where {nameof(ManagementProfileDetail.profileType)}={(int)profileType} and {nameof(ManagementProfileDetail.profileId)}={profileId} and {nameof(ManagementProfileDetail.itemId)} <= {lastItemId}";
            var deleted = session.CreateQuery(deleteQuery).ExecuteUpdate();
        }

        /// <summary>
        /// Deletes every item row of the profile, whatever its item id or version.
        /// </summary>
        public static void DeleteManagementProfileDetail(ConfigurationProfile.ConfigurationProfileType profileType, int profileId)
        {
            using var session = DBService.GetSession();
            var deleteQuery = @$"delete from {nameof(ManagementProfileDetail)} where {nameof(ManagementProfileDetail.profileType)}={(int)profileType} and {nameof(ManagementProfileDetail.profileId)}={profileId}";
            var deleted = session.CreateQuery(deleteQuery).ExecuteUpdate();
        }

        /// <summary>
        /// Deletes a role's header, report board links and items, then reloads the caches; returns
        /// false when anything throws, including a roleId not in RoleCache.
        /// </summary>
        public static bool DeleteManagementProfile(int roleId)
        {
            try
            {
                // Header and items are read from the caches before the deletes, so the audit entry
                // records what the role held.
                var info = RoleCache[roleId];

                // Only the ModuleDomainProfile header with this id is removed.
                DBService.DeleteDatabaseItems<ManagementProfileInfo>(Restrictions.And(Restrictions.Eq("profileType", (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile),Restrictions.Eq("profileId", roleId)));
                var prefAndDomains = MgmtProfileCache[(int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile][roleId].Values;

                DBService.DeleteDatabaseItems<BoardItemsByRoles>(Restrictions.And(
                    Restrictions.Eq("profileType", (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile),
                    Restrictions.Eq("profileId", roleId)));

                // Item rows are removed under the ManagementProfile type.
                DeleteManagementProfileDetail(ConfigurationProfile.ConfigurationProfileType.ManagementProfile, roleId);

                var accountAudit = AccountAuditTracker.AddAccountAuditTrack(
                    DelegationContext.GetCurrentContext().userId,
                    ModulesEnum.AccessControl,
                    SubModulesEnum.Roles,
                    ActionName.Delete,
                    info.name,
                    info.profileId,
                    new Dictionary<string, object>
                    {
                        {"configurationProfileInfo", info},
                        {"managementProfiles", prefAndDomains}
                    });
                Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, prefAndDomains.Count);
                // Reload after the deletes so the caches no longer hold the role, then the
                // role-based cache and configuration records drop it.
                Initialize();
                DelegationRuleManager.Initialize(true);
                DelegationCacheByRoles.RemoveRole(ConfigurationProfile.ConfigurationProfileType.ManagementProfile, roleId);
                ConfigurationProfileDelegation.DeleteCPIRecord(roleId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"RoleID:{roleId}", true);
            }

            return false;
        }

        /// <summary>
        /// Finds every ModuleDomainProfile role whose items point at filterId and returns those
        /// roles, whether they were changed or not; selected roles get the filter's content copied
        /// into their items.
        /// </summary>
        public static List<ManagementProfileInfo> ManageFilterRelation(int filterId, bool updateNonOwners = false, bool updateAll = false)
        {
            var shouldReInitialize = false;
            var toProcessMpInfo = new Dictionary<int, ManagementProfileInfo>();
            try
            {
                // The current user is needed only to tell the role's creator apart when
                // updateNonOwners is set.
                var user = DelegationContext.GetCurrentContext().user;
                var rolesHavingFiltersInfo = Restrictions.Where<ManagementProfileDetail>(mpd => mpd.profileType == (int)ManagementProfileInfo.ManagementProfileType.ModuleDomainProfile && mpd.filterId == filterId);
                var loadedFilter = ReportHelper.GetFilter(filterId);
                Log.Info("Checking for Filter: " + loadedFilter.filterName);
                var itemInfos = DBService.FetchDatabaseItems<ManagementProfileDetail>(rolesHavingFiltersInfo);
                foreach (var mgmtProfileDetailItemInfo in itemInfos)
                {
                    // A role missing from RoleCache throws here; the exception is caught below and
                    // the roles collected so far are returned.
                    var mpInfo = RoleCache[mgmtProfileDetailItemInfo.profileId];
                    // updateAll changes every role; updateNonOwners changes only roles created by
                    // someone else. With updateNonOwners and a role created by the current user,
                    // the item keeps its filterId link.
                    if (updateAll || (updateNonOwners && !(mpInfo.createdBy == user.id)))
                    {
                        // Setting filterId to 0 and copying the filters, name and description
                        // turns the shared filter reference into a standalone copy inside the
                        // role.
                        mgmtProfileDetailItemInfo.filterId = 0;
                        mgmtProfileDetailItemInfo.filter = loadedFilter.filters;
                        mgmtProfileDetailItemInfo.name = loadedFilter.filterName;
                        mgmtProfileDetailItemInfo.description = loadedFilter.description;
                        DBService.Update(mgmtProfileDetailItemInfo, true);
                        Log.Info("Updating Role: " + mpInfo.name);
                        shouldReInitialize = true;
                    }
                    // Each role is listed once, even when several of its items use the filter.
                    toProcessMpInfo[mgmtProfileDetailItemInfo.profileId] = mpInfo;
                }

                // Caches are reloaded only when at least one item changed.
                if (shouldReInitialize)
                    Initialize();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"filterId:{filterId}", true);
            }
            var returnRoleInfos = toProcessMpInfo.Values.ToList();
            return returnRoleInfos;
        }
        /// <summary>
        /// Removes a user from every role's assigned set in the live cache without touching the
        /// database; the next Initialize rebuilds the sets from stored rows.
        /// </summary>
        public static void ClearAssignedRolesCache(long userId)
        {
            try
            {
                lock (initializeLockObj)
                {
                    // Keys are copied first so the loop does not enumerate the dictionary while
                    // its sets are being changed.
                    foreach (var key in RoleAssignmentInfo.Keys.ToArray())
                    {
                        if (RoleAssignmentInfo[key].Contains(userId))
                        {
                            RoleAssignmentInfo[key].Remove(userId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so callers never see a failure here.
                Log.Exception(e);
            }
        }
    }
}
