/*
 * Keeps a user's scope delegations in step with a requested per-service state. Each role container
 * is backed by an internal management profile, and that profile's single detail row holds a JSON
 * filter rule. DelegateScopes checks the caller and the target, then UpdateUserDelegationSettings
 * removes rows for services that are no longer listed. For each listed service it then either
 * builds one full-access profile, or creates, updates or removes one profile per role container.
 * Creating or updating a profile recomputes DelegationCacheByRoles for it, while the two cleanup
 * methods delete stored rows and clear the rule and scope caches for the user.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Authentication.Models;
using NHibernate.Criterion;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Configurations.Entities;
using ZalmeVan.Essentials.Core;

namespace Zalmevan.ProductCore.Authentication
{
    /// <summary>
    /// Holds only static methods, so all state lives in the database and the caches it calls into.
    /// </summary>
    public class AccountScopeDelegationManager
    {
        /// <summary>
        /// Returns true only when the current context user is a super admin and the target is not.
        /// Any exception thrown during the update is logged and turned into false, but writes done
        /// before the throw are not undone here.
        /// </summary>
        public static bool DelegateScopes(long userToDelegate, Dictionary<int, ProductDelegationData> roleAssignments)
        {
            try
            {
                Log.Enabled($"user:{userToDelegate} tenants:{roleAssignments.ToJsonString()}");
                var adminId = DelegationContext.GetCurrentContext().userId;
                // Requiring a non-super-admin target keeps one super admin from rewriting another
                // super admin's scopes.
                if (Account.IsSuperAdmin(adminId) && !Account.IsSuperAdmin(userToDelegate))
                {
                    UpdateUserDelegationSettings(userToDelegate, roleAssignments, adminId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            // Reached when the permission check fails, in which case nothing has been written.
            return false;
        }

        /// <summary>
        /// Deletes every delegation settings row of the user except those of rule type
        /// ManagementProfileInfo, which are handled by CleanInternalRoleForUser. It then drops the
        /// user from the rule manager and the scope cache.
        /// </summary>
        public static bool CleanDelegationForUser(long userId)
        {
            try
            {
                foreach (var userDelegationSettings
                    in DBService.FetchDatabaseItems<UserDelegationSettings>(
                        Restrictions.And(
                            Restrictions.Eq("userProfileId", userId),
                            Restrictions.Not(Restrictions.Eq("ruleType",
                            (int)(RuleType.ManagementProfileInfo)

                                )
                            )
                        )))
                {
                    DBService.Delete(userDelegationSettings);
                }
                // The caches are cleared only after all deletes succeed; if a delete throws, the
                // caches keep the user and false is returned.
                DelegationRuleManager.RemoveProfile(userId);
                UserScopeCache.RemoveProfile(userId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Works on the rows CleanDelegationForUser skips: for each ManagementProfileInfo row, it
        /// deletes the referenced profile first and then the row itself, and finally removes the
        /// user's internal rule.
        /// </summary>
        public static bool CleanInternalRoleForUser(long userId)
        {
            try
            {
                foreach (var internalDelegationSettings in DBService.FetchDatabaseItems<UserDelegationSettings>(Restrictions.And(Restrictions.Eq("userProfileId", userId), Restrictions.Eq("ruleType", (int)RuleType.ManagementProfileInfo))))
                {
                    ManagementProfileInfo.Delete<ManagementProfileInfo>(internalDelegationSettings.profileId);
                    DBService.Delete(internalDelegationSettings);

                }
                DelegationRuleManager.DeleteInternalRuleForUser(userId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

        }
        /// <summary>
        /// Treats roleAssignments as the complete desired scope state, keyed by service id. It
        /// returns true whenever it finishes, and failures reach the caller as exceptions. Unlike
        /// DelegateScopes, it does no permission check of its own.
        /// </summary>
        public static Boolean UpdateUserDelegationSettings(long userId, Dictionary<int, ProductDelegationData> roleAssignments, long adminId)
        {
            var deleteCondition = (new Conjunction())
                       .Add(Restrictions.Eq("userProfileId", userId))
                       .Add(Restrictions.Eq("delegationType", (int)DelegationType.Scope));
            // With keys {3, 7}, scope rows for every other service are deleted. With an empty
            // dictionary the Not-In clause is skipped, so all of the user's scope rows are
            // deleted.
            if (roleAssignments.Keys.Count != 0)
                deleteCondition.Add(Restrictions.Not(Restrictions.In("serviceId", roleAssignments.Keys.ToArray())));
            DBService.DeleteDatabaseItems<UserDelegationSettings>(deleteCondition);

            foreach (var (serviceId, productDelegationData) in roleAssignments)
            {
                if (productDelegationData.hasFullAccess)
                {
                    // Throws when the service has no ProductManagerRole configured. Services
                    // handled earlier in the loop keep their changes, because nothing rolls them
                    // back.
                    if (MicroserviceConfigCache.GetMicroserviceById(serviceId).ProductManagerRole == 0)
                    {
                        throw new NotImplementedException($"To assign ProductManagerRole role, Microservice should be configured with ProductManagerRole in the xls. serviceId : {serviceId}");
                    }

                    var deleteOld =
                        (new Conjunction())
                        .Add(Restrictions.Eq("serviceId", serviceId))
                        .Add(Restrictions.Eq("userProfileId", userId))
                        .Add(Restrictions.Eq("delegationType", (int)DelegationType.Scope));

                    // Removes every existing scope row for this service together with its profile,
                    // so full access replaces any per-container rows with a single one.
                    foreach (var us in DBService.FetchDatabaseItems<UserDelegationSettings>(deleteOld))
                    {
                        DBService.Delete(us);
                        DeleteScopeManagementProfileForUser(us.profileId);
                    }

                    // The full-access profile carries one scope value,
                    // Full_Access_Without_User_Creation, under the fixed
                    // ProductManagerContainerId.
                    var ms = CreateScopeManagementProfile(userId, productDelegationData.scopeType, new List<int> {
                        (int)DelegationUserScopeSelection.Full_Access_Without_User_Creation
                    }, ProductDelegationData.ProductManagerContainerId, adminId);

                    DBService.Insert(new UserDelegationSettings

                        (serviceId, userId, ProductDelegationData.ProductManagerContainerId, ConfigurationProfileType.ManagementProfile, ms.profileId, RuleType.ManagementProfileInfo, DelegationType.Scope
                        ));

                    // Skips both the per-container handling and the stale-container cleanup below,
                    // since the only remaining row is the one just inserted.
                    continue;
                }

                foreach (var rolesContainer in productDelegationData.roleContainers)
                {
                    var scopeCondition =
                        (new Conjunction())
                        .Add(Restrictions.Eq("serviceId", serviceId))
                        .Add(Restrictions.Eq("userProfileId", userId))
                        .Add(Restrictions.Eq("containerId", rolesContainer.containerId))
                        .Add(Restrictions.Eq("delegationType", (int)DelegationType.Scope));

                    // Takes the first matching row, so at most one row per service, user and
                    // container is expected.
                    var existingUserScopeSetting = DBService.FetchDatabaseFirstItem<UserDelegationSettings>(scopeCondition);

                    // An empty scope list means the container is revoked, so its row and profile
                    // are removed if they exist.
                    if (rolesContainer.scopes.Count == 0)
                    {
                        if (existingUserScopeSetting != null)
                        {
                            DBService.Delete(existingUserScopeSetting);
                            DeleteScopeManagementProfileForUser(existingUserScopeSetting.profileId);
                        }
                        continue;
                    }

                    // A new container gets a fresh profile and row, while an existing one keeps
                    // its profile id and has only its filter rewritten.
                    if (existingUserScopeSetting == null)
                    {
                        var mp = CreateScopeManagementProfile(userId, productDelegationData.scopeType, rolesContainer.scopes, rolesContainer.containerId, adminId);
                        existingUserScopeSetting = new
                            UserDelegationSettings(serviceId, userId, rolesContainer.containerId, ConfigurationProfileType.ManagementProfile, mp.profileId, RuleType.ManagementProfileInfo, DelegationType.Scope);
                        DBService.Insert(existingUserScopeSetting);
                    }
                    else
                    {
                        UpdateManagementProfileForUser(existingUserScopeSetting.profileId, productDelegationData.scopeType, rolesContainer.scopes, userId);
                    }
                }

                // Deletes scope rows for containers of this service that are absent from the
                // request. For example, stored containers A and B with requested A and C remove B.
                var deleteOldScope =
                        (new Conjunction())
                        .Add(Restrictions.Eq("serviceId", serviceId))
                        .Add(Restrictions.Eq("userProfileId", userId))
                        .Add(Restrictions.Eq("delegationType", (int)DelegationType.Scope))
                        .Add(Restrictions.Not(Restrictions.In("containerId", productDelegationData.roleContainers.Select(x => x.containerId).ToArray())));

                DBService.DeleteDatabaseItems<UserDelegationSettings>(deleteOldScope);
            }

            return true;
        }

        /// <summary>
        /// Order matters here: the profile is inserted first, then its detail row, which uses the
        /// same profile id, and only then is the cache recomputed so it sees both.
        /// </summary>
        private static ManagementProfileInfo CreateScopeManagementProfile(long targetUser, int scopeType, List<int> scopes, Guid containerId, long adminId)
        {
            var account = AccountManager.GetTechnicianById(targetUser);
            var managementProfileInfo = new ManagementProfileInfo();
            // The id comes from GetNextProfileId before the insert, because the detail row and the
            // settings row both need it.
            managementProfileInfo.profileId = ConfigurationProfileInfo.GetNextProfileId<ManagementProfileInfo>();
            managementProfileInfo.profileType = (int)ConfigurationProfileType.ManagementProfile;
            // The name combines the target's login name with the container id, so each container's
            // profile is told apart by name.
            managementProfileInfo.name = $"{account.loginName} - Default Tenant Delegation - Role container Id - {containerId}";
            managementProfileInfo.description = "Default tenant delegated for the user " + account.displayName;
            managementProfileInfo.createdBy = adminId;
            managementProfileInfo.creationTime = DateTime.UtcNow;
            managementProfileInfo.updateTime = DateTime.UtcNow;
            managementProfileInfo.isInternal = true;
            managementProfileInfo.isLatestVersion = true;
            DBService.Insert(managementProfileInfo);

            var mpd = CreateScopeFilter(managementProfileInfo.profileId, scopeType, scopes);

            DBService.Insert(mpd);

            DelegationCacheByRoles.RecomputeCache(ConfigurationProfileType.ManagementProfile, mpd.profileId);

            return managementProfileInfo;
        }
        /// <summary>
        /// Builds the detail row but does not save it; the caller inserts it. The detail is tied to
        /// the profile, delegationId holds the scope type, itemId is -1 and toInclude is true.
        /// </summary>
        public static ManagementProfileDetail CreateScopeFilter(int profileId, int scopeType, List<int> scopes)
        {
            var mpd = new ManagementProfileDetail
            {
                profileType = (int)ConfigurationProfileType.ManagementProfile,
                profileId = profileId,
                delegationId = scopeType,
                filter = GetScopeRule(scopeType, scopes).ToJsonString(),
                itemId = -1,
                toInclude = true
            };
            return mpd;
        }
        /// <summary>
        /// Assumes the profile's first detail is its scope filter, which holds for profiles made by
        /// CreateScopeManagementProfile since they get exactly one. It refreshes updateTime,
        /// rewrites the filter and recomputes the cache.
        /// </summary>
        private static bool UpdateManagementProfileForUser(int profileId, int scopeType, List<int> scopes, long targetUser)
        {
            var mpInfo = ManagementProfileInfo.Get<ManagementProfileInfo>(profileId, false);
            var mpDetail = mpInfo.managementProfiles[0];

            mpInfo.updateTime = DateTime.UtcNow;
            DBService.Update(mpInfo, true);

            mpDetail.filter = GetScopeRule(scopeType, scopes).ToJsonString();
            DBService.Update(mpDetail, true);

            DelegationCacheByRoles.RecomputeCache(ConfigurationProfileType.ManagementProfile, mpInfo.profileId);
            return true;
        }
        /// <summary>
        /// Deletes the management-profile details for the id before the profile row itself, so no
        /// detail is left pointing at a deleted profile.
        /// </summary>
        public static bool DeleteScopeManagementProfileForUser(int profileId)
        {
            ICriterion cr = Restrictions.Where<ManagementProfileDetail>(mpd => mpd.profileType == (int)ConfigurationProfileType.ManagementProfile && mpd.profileId == profileId);

            DBService.DeleteDatabaseItems<ManagementProfileDetail>(cr);

            DBService.DeleteDatabaseItems<ManagementProfileInfo>(Restrictions.Eq("profileId", profileId));

            return true;
        }
        /// <summary>
        /// Finds the attribute on the delegation's data source whose first global identifier,
        /// lowercased, equals the delegation's first property id. First throws if no attribute
        /// matches.
        /// </summary>
        private static List<ReportRule> GetScopeRule(int scopeType, List<int> scopes)
        {
            var delegationEntity = DelegationManager.MapById[scopeType];
            int attributeId = AttributesCache.GetAttributesesByIdMap(delegationEntity.dataSource.Name).Values.First(
                                                        attr => attr.globalIdentifier?.FirstOrDefault()?.ToLower() == delegationEntity.delegationPropIds.ElementAt(0)).attributeId;


            var condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IsAnyOf;

            // A list of exactly [0] means all scopes and becomes an Empty condition. Any other
            // list, such as [4, 9], becomes IsAnyOf, and in both cases the list's JSON is stored
            // as the value.
            if (scopes.Count == 1 && scopes[0] == 0)
            {
                condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Empty;
            }

            var rule = new ReportRule
            {
                condition = condition,
                id = attributeId,
                value = scopes.ToJsonString()
            };
            return new List<ReportRule> { rule };
        }
        /// <summary>
        /// Generate tracking information for delegation settings
        /// </summary>
        /// <param name="userToDelegate">User to delegate the admin role</param>
        /// <param name="delegationSettings">Delegation settings</param>
        /// <param name="oldDelegationSettings">Old delegation settings used to generate audit and event data</param>
        [Obsolete]
        private static void Track(long userToDelegate, Dictionary<int, List<int>> delegationSettings, Dictionary<int, List<int>> oldDelegationSettings)
        {
            var account = AccountManager.GetTechnicianById(userToDelegate);

            foreach (var kpv in delegationSettings)
            {
                int delegationId = kpv.Key;
                DelegationControl dc = DelegationManager.MapById[delegationId];
                List<int> delegationPropIds = kpv.Value;
                // A delegation with no old entry is compared against an empty list, so every new
                // id counts as assigned.
                List<int> oldDelegationPropIds = oldDelegationSettings.ContainsKey(kpv.Key) ? oldDelegationSettings[kpv.Key] : new List<int>();

                try
                {
                    AccountAudit accountAudit = null;

                    List<string> value = new List<string>();
                    // The all case writes a single audit entry of the form "All <plural>" under
                    // the Settings module, while the diff branch below audits under Users.
                    if (delegationPropIds.Count == 1 && delegationPropIds[0] == 0)//All
                    {
                        string itemNamePlural = "Scopes";

                        // Falls back to "Scopes" unless the data source's model info has a
                        // non-empty plural name.
                        if (PersistentModelInfo.Items.ContainsKey(dc.dataSource.FullName) &&
                           !PersistentModelInfo.Items[dc.dataSource.FullName].itemNamePlural.IsNullOrEmpty())
                            itemNamePlural = PersistentModelInfo.Items[dc.dataSource.FullName].itemNamePlural;

                        value.Add("All " + itemNamePlural);

                        accountAudit = AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId,
                            Zalmevan.Configurations.Enums.ModulesEnum.Settings,
                            SubModulesEnum.Delegations,
                            ActionName.DelegateScope,
                            account.loginName,
                            account.id,
                            value,
                            value.ToJsonString());
                    }
                    else
                    {
                        Dictionary<int, IScope> scopeInfoCache = ScopeInfoCache.GetEnumerator(delegationId).ToDictionary(s => s.ScopeId);

                        // An old value of "all" is expanded to every known scope id so the diff is
                        // real. For example, old [0] with scopes {1, 2, 3} and new [2] gives
                        // unassigned 1 and 3.
                        if (oldDelegationPropIds.Count == 1 && oldDelegationPropIds[0] == 0)//All
                            oldDelegationPropIds = scopeInfoCache.Select(kvp => kvp.Value.ScopeId).ToList();


                        // Indexing scopeInfoCache throws for an id it does not hold, and the catch
                        // below logs that for this delegation only.
                        List<string> assigned = delegationPropIds.Except(oldDelegationPropIds).Select(id => scopeInfoCache[id].FriendlyName).ToList();
                        List<string> unassigned = oldDelegationPropIds.Except(delegationPropIds).Select(id => scopeInfoCache[id].FriendlyName).ToList();

                        if (assigned.Any())
                            accountAudit = AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId,
                            Zalmevan.Configurations.Enums.ModulesEnum.Users,
                            SubModulesEnum.Delegations,
                            ActionName.DelegateScope,
                            account.loginName,
                            account.id,
                            assigned,
                            assigned.ToJsonString());

                        if (unassigned.Any())
                            accountAudit = AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId,
                            Zalmevan.Configurations.Enums.ModulesEnum.Users,
                            SubModulesEnum.Delegations,
                            ActionName.DelegateScopeRemove,
                            account.loginName,
                            account.id,
                            unassigned,
                            unassigned.ToJsonString());
                    }

                    // When both lists are non-empty, accountAudit holds the removal entry, and the
                    // event count is the size of the new id list.
                    if (accountAudit != null)
                        Tracker.UpdateUserEvent(accountAudit.actionName, account.id.ToString(), delegationPropIds.Count);
                }
                catch (Exception ex)
                {
                    // The catch is per delegation entry, so one failing entry is logged with its
                    // inputs and the loop goes on to the next.
                    Log.Exception(ex, Log.GetParamInfo(new object[] { userToDelegate, delegationPropIds?.ToJsonString(), oldDelegationPropIds?.ToJsonString() }));
                }
            }
        }
    }
}
