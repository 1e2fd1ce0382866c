/*
 * Turns a URL-encoded JSON impersonation request into an ImpersonationConfig and builds its
 * delegation map, which groups ManagementProfileDetail lists by delegation id. Parse checks four
 * cases in a fixed order and takes only the first that applies: a role id, an account id, a
 * delegation map sent in the payload, or product delegation data. isSet becomes true only when a
 * case runs to its end. A static map shared by all calls records the role each logged-in user last
 * impersonated. Any exception is logged and swallowed, so Parse always returns a config, which may
 * be partly filled.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Authentication.Models;
using System.Linq;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using System.ComponentModel;

namespace Zalmevan.ProductCore.Essentials.Delegation.Impersonation
{
    public class ImpersonationConfig
    {
        /// <summary>
        /// Maps a logged-in account id to the role id it last impersonated. The map is static and
        /// shared by all threads, so every access in Parse locks the dictionary itself.
        /// </summary>
        public static Dictionary<long, int> roleImpersonationMap = new Dictionary<long, int>();
        public ImpersonationType impersonationType;
        public Dictionary<int, List<ManagementProfileDetail>> delegation;
        public string name;
        public long accountId;
        public int roleId;
        public ProductDelegationData productDelegationData;
        /// <summary>
        /// Stays false for null input, a payload that matches no case, a super-admin target, or an
        /// exception raised before the chosen case finishes.
        /// </summary>
        public bool isSet = false;
        public bool isTemp = false;
        public string? redirectRoute = null;
        public string? infoMsg = null;

        public static ImpersonationConfig Parse(string? data, Account loggedInUser)
        {
            var config = new ImpersonationConfig();
            try
            {
                if (data != null)
                {
                    // The payload arrives URL-encoded, so it is decoded before being read as JSON.
                    data = System.Web.HttpUtility.UrlDecode(data);
                    config = data.DeserializeFromJson<ImpersonationConfig>(true);
                    // roleId is tested first, so a payload that has both roleId and accountId
                    // takes this case, and its accountId is replaced by the logged-in user's id.
                    if (config.roleId != 0)
                    {
                        config.accountId = loggedInUser.id;
                        var uds = new UserDelegationSettings { userProfileId = config.accountId, profileId = config.roleId, profileType = (int)ConfigurationProfileType.ManagementProfile, ruleType = (int)Persistence.RuleType.ManagementProfileInfo };
                        uds.LoadLinkedProfiles();

                        // Groups the linked details by delegationId. For example, details with
                        // delegation ids 3, 3 and 7 give key 3 with two entries and key 7 with
                        // one.
                        config.delegation = new Dictionary<int, List<ManagementProfileDetail>>();
                        foreach (var dle in uds.managementProfile)
                        {
                            if (config.delegation.NotContainsKey(dle.delegationId))
                                config.delegation[dle.delegationId] = new List<ManagementProfileDetail>();
                            config.delegation[dle.delegationId].Add(dle);
                        }
                        // If the user switches from role 4 to role 9, cached dashboard stats are
                        // deleted before the map records 9. A user's first entry is recorded
                        // without deleting anything.
                        lock (roleImpersonationMap)
                        {
                            if (roleImpersonationMap.ContainsKey(loggedInUser.id))
                            {
                                if (roleImpersonationMap[loggedInUser.id] != config.roleId)
                                {
                                    DashboardStatsCache.DeleteStats(new() { loggedInUser.id });
                                    roleImpersonationMap[loggedInUser.id] = config.roleId;
                                }
                            }
                            else
                                roleImpersonationMap[loggedInUser.id] = config.roleId;
                        }
                        config.isSet = true;
                    }
                    else if (config.accountId != 0) //person
                    {
                        var techUser = AccountManager.GetTechnicianById(config.accountId);
                        // A super-admin target leaves impersonationType, delegation and isSet
                        // untouched.
                        if (!techUser.isSuperAdmin)
                        {
                            config.impersonationType = ImpersonationType.Account;
                            config.delegation = DelegationRuleManager.Get(config.accountId);
                            config.isSet = true;
                        }
                    }
                    else if (config.delegation != null)
                    {
                        // The delegation map came straight from the JSON, so each detail's Parse
                        // is called in place before the map is used.
                        foreach (var (_, details) in config.delegation)
                        {
                            foreach (var detail in details)
                            {
                                detail.Parse();
                            }
                        }
                        if (loggedInUser != null || !DelegationContext.GetCurrentContext().isSystemScope)
                            config.accountId = loggedInUser.id;
                        config.isSet = true;
                    }
                    else if (config.productDelegationData != null)
                    {
                        object pi;
                        PropertyDescriptorCollection pds;
                        // The account source object and its property descriptors are fetched
                        // inside the DelegationContext.App scope. Every role lookup below uses
                        // them to resolve details for this user.
                        using (DelegationContext.App)
                        {

                            pi = AccountManager.GetAccountSourceObject(loggedInUser.id);
                            pds = AccountManager.GetAccountSourceProps(loggedInUser.id);
                        }

                        var delegation = new Dictionary<int, List<ManagementProfileDetail>>();
                        // With full access, the details of the product's manager role are added
                        // before any container roles.
                        if (config.productDelegationData.hasFullAccess)
                        {
                            var delegations = DelegationCacheByRoles.GetManagementProfileDetailsByRole(ConfigurationProfileType.ManagementProfile,
                                MicroserviceContext.GetCurrentContext().GetCurrentProductInfo().ProductManagerRole, pi, pds);
                            foreach (var (delegationId, managementProfileDetails) in delegations)
                            {
                                delegation.AddManyValues(delegationId, managementProfileDetails.ToArray());
                            }
                        }
                        foreach (var roleContainer in config.productDelegationData.roleContainers)
                        {
                            var roles = roleContainer.roles;
                            // A non-empty scope list becomes one scope-filter detail, stored under
                            // that filter's own delegationId.
                            if (roleContainer.scopes.Count != 0)
                            {
                                var scopeFilter = AccountScopeDelegationManager.CreateScopeFilter(0, config.productDelegationData.scopeType, roleContainer.scopes);
                                delegation.AddManyValues(scopeFilter.delegationId, scopeFilter);
                            }
                            // Virtual scopes are appended to the container's own role list, so the
                            // loop below resolves them the same way as roles.
                            if (roleContainer.virtualScopes != null && roleContainer.virtualScopes.Any())
                                roles.AddRange(roleContainer.virtualScopes);
                            foreach (var role in roles)
                            {
                                var delegations = DelegationCacheByRoles.GetManagementProfileDetailsByRole(ConfigurationProfileType.ManagementProfile, role, pi, pds);
                                foreach (var (delegationId, managementProfileDetails) in delegations)
                                {
                                    delegation.AddManyValues(delegationId, managementProfileDetails.ToArray());
                                }
                            }
                        }
                        config.delegation = delegation;
                        config.accountId = loggedInUser.id;
                        config.isSet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The decoded payload is logged with the exception. The config returned is
                // whatever was built before the failure.
                Log.Exception(ex, data);
            }
            return config;
        }
    }
}
