/*
 * Builds and serves the management-profile rules that limit which records the current user may
 * reach, keyed by delegation id. A caller configures the instance with the fluent methods, calls
 * Prepare to load rules into two shared collections, and then enumerates rules per delegation id.
 * Prepare takes rules either from the per-user delegation cache or, under impersonation, from the
 * impersonation context. EnumerateManagementProfileDetail then either builds rules for special
 * delegation ids or returns the loaded ones, with a fallback through grouped delegations.
 */
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using System;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Holds the rule set for one preparation pass, so one instance describes one user and one
    /// target type at a time.
    /// </summary>
    public class DelegationProfileDetailServiceProvider : IDisposable
    {
        /// <summary>
        /// When true, Prepare requires a target type and may narrow the cached rules to the product
        /// ids of the current microservice context.
        /// </summary>
        public bool                                  includeOnlyCurrentMicroserviceRoles;
        private List<DelegationControl>              allowedDelegationControls;
        /// <summary>
        /// The flat list and the dictionary below are filled together by AddRules and must be
        /// created by ResetRules first, since both start as null.
        /// </summary>
        private List<ManagementProfileDetail>        allRules;
        private Dictionary<int, List<ManagementProfileDetail>> rulesByDelegationId;
        /// <summary>
        /// Set by Prepare and read lazily during enumeration to add monitoring-entity rules.
        /// </summary>
        public Type                                  persistentModelType;

        private bool restrictOnlyDefaultBoards = false;

        public DelegationProfileDetailServiceProvider()
        {
            includeOnlyCurrentMicroserviceRoles = false;
        }

        /// <summary>
        /// Returns the same instance, so calls can be chained without creating new state.
        /// </summary>
        public DelegationProfileDetailServiceProvider CreateContext()
        {
            return this;
        }
        
        /// <summary>
        /// A fresh instance starts with all product rules included and no rules loaded.
        /// </summary>
        public static DelegationProfileDetailServiceProvider Create() => new DelegationProfileDetailServiceProvider();

        public DelegationProfileDetailServiceProvider IncludeAllProductRules()
        {
            includeOnlyCurrentMicroserviceRoles = false;
            return this;
        }
        
        public DelegationProfileDetailServiceProvider IncludeOnlyCurrentProductRules()
        {
            includeOnlyCurrentMicroserviceRoles = true;
            return this;
        }
        
        public DelegationProfileDetailServiceProvider RestrictAllowedDelegationControls(List<DelegationControl> allowedDelegationControls)
        {
            throw new System.NotSupportedException();
        }
        
        /// <summary>
        /// Filters by id only when an allowed list is present and non-empty; a null or empty list
        /// returns every control mapped to the type.
        /// </summary>
        public List<DelegationControl> GetAvailableDelegationControlForClass(Type persistentModel)
        {
            var r = DelegationMapping.GetApplicableDelegationControlsForType(persistentModel).ToList();
            if (allowedDelegationControls != null && allowedDelegationControls.Any())
                return r.Where(x => allowedDelegationControls.Any(y => y.id == x.id)).ToList();
            else
                return r;
        }
        
        public bool IsMicroserviceControlAvailableForClass(Type persistentModel)
        {
            return DelegationMapping.DoesTypeHasDelegationControl(persistentModel, EssentialsDelegationControl.Microservice);
        }

        /// <summary>
        /// Requires ResetRules or Prepare beforehand. The rule goes into both the flat list and its
        /// id bucket, and the same rule added twice appears twice in each.
        /// </summary>
        public void AddRules(ManagementProfileDetail rule)
        {
            allRules.Add(rule);
            if (rulesByDelegationId.NotContainsKey(rule.delegationId))
                rulesByDelegationId[rule.delegationId] = new List<ManagementProfileDetail>();
            rulesByDelegationId[rule.delegationId].Add(rule);
        }

        public void ResetRules()
        {
            allRules = new List<ManagementProfileDetail>();
            rulesByDelegationId = new Dictionary<int, List<ManagementProfileDetail>>();
        }

        /// <summary>
        /// Replaces any earlier rules on each call, so repeated calls do not accumulate.
        /// </summary>
        public DelegationProfileDetailServiceProvider Prepare(long userProfileId, Type persistentModelType = null)
        {
            // The microservice narrowing needs the type to check whether it carries the
            // microservice control.
            if (includeOnlyCurrentMicroserviceRoles && persistentModelType == null)
                throw new System.NotSupportedException("target class is required if microservice delegation is included");
            
            this.persistentModelType = persistentModelType;
            var context = DelegationContext.GetCurrentContext();

            ResetRules();
            
            // Without impersonation, the user's own cached profiles are loaded inside the App
            // delegation scope, which is disposed once loading ends.
            if (!context.impersonation.isSet)
                using (DelegationContext.App)
                {
                    // Stays null, meaning no product filter, unless narrowing is on, the type has
                    // the microservice control and the microservice context is set with at least
                    // one product id.
                    HashSet<int> productIdsToIncludeGlobal = null;
                    if (includeOnlyCurrentMicroserviceRoles && IsMicroserviceControlAvailableForClass(persistentModelType))
                    {
                        if (MicroserviceContext.GetCurrentContext().IsSet && MicroserviceContext.GetCurrentContext().productIds.Any())
                        {
                            productIdsToIncludeGlobal = new HashSet<int>(MicroserviceContext.GetCurrentContext().productIds);
                        }
                    }
                    foreach (var delegationIdWithProfileSet in DelegationsCache.DelegationCacheByUser.GetManagementProfilesOfUser(userProfileId, productIdsToIncludeGlobal))
                        foreach (var mgmtRules in delegationIdWithProfileSet.Value)
                            AddRules(mgmtRules);
                }

            // Under impersonation, the user cache is skipped and every rule of every delegation
            // held by the impersonation context is loaded instead.
            if (context.impersonation.isSet)
            {
                // include all rules of management groups
                foreach (var delegationRules in context.impersonation.delegation.Values)
                    foreach (var mgmtRules in delegationRules)
                        AddRules(mgmtRules);
            }
            return this;
        }

        /// <summary>
        /// Returns the live dictionary, so callers see later AddRules calls and can change it.
        /// </summary>
        public Dictionary<int, List<ManagementProfileDetail>> GetRulesByDelegationId() => rulesByDelegationId;

        public IEnumerable<ManagementProfileDetail> Enumerate(int delegationId)
        {
            return EnumerateManagementProfileDetail(delegationId);
        }
        
        /// <summary>
        /// An iterator, so nothing runs until the result is enumerated. The contexts are read then,
        /// not when the method is called. Prepare must have run first whenever the final branch
        /// reaches allRules.
        /// </summary>
        public IEnumerable<ManagementProfileDetail> EnumerateManagementProfileDetail(int delegationId)
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            var microserviceContext = MicroserviceContext.GetCurrentContext();
            
            
            // is configuration profile rule?
            if (delegationId > 1000 && delegationId < 2000)
            {
                // Ids strictly between 1000 and 2000 are configuration-profile delegations. For id
                // 1500, this rule is yielded first, then a built filter rule with profileId -1500
                // and filterId -2, and enumeration stops.
                yield return ConfigurationProfileDelegation.GetConfigurationProfileDelegationForCurrentUser(delegationId);
                // Under Logic-type impersonation only the first rule is yielded, and the id then
                // continues through the checks below.
                if (!DelegationContext.GetCurrentContext().impersonation.isSet ||
                    DelegationContext.GetCurrentContext().impersonation.impersonationType !=
                    ImpersonationType.Logic)
                {
                    var ruleList = new List<ReportRule>();
                    // An impersonated role (roleId not 0) filters on that role id with isUser
                    // false. Otherwise the filter uses the impersonated account id, or the
                    // logged-in user id, with isUser true.
                    if (DelegationContext.GetCurrentContext().impersonation.isSet &&
                        DelegationContext.GetCurrentContext().impersonation.roleId != 0)
                    {
                        ruleList.Add(ReportRule.Create<ConfigurationProfileDelegation>("id",
                            ComparisonOperator.Equal, DelegationContext.GetCurrentContext().impersonation.roleId));
                        ruleList.Add(ReportRule.Create<ConfigurationProfileDelegation>("isUser",
                            ComparisonOperator.Equal, false));
                    }
                    else
                    {
                        var userIdForFilter = delegationContext.impersonation.isSet
                            ? DelegationContext.GetCurrentContext().impersonation.accountId
                            : DelegationContext.GetCurrentContext().userId;
                        ruleList.Add(ReportRule.Create<ConfigurationProfileDelegation>("id",
                            ComparisonOperator.Equal, userIdForFilter));
                        ruleList.Add(ReportRule.Create<ConfigurationProfileDelegation>("isUser",
                            ComparisonOperator.Equal, true));
                    }
                    yield return new ManagementProfileDetail {delegationId = delegationId, _filterObj = ruleList,toInclude = true, profileId = delegationId * -1, filterId = -2, filterPersistentModel = typeof(ConfigurationProfileDelegation).FullName, _filterClassType = typeof(ConfigurationProfileDelegation)};
                    yield break;
                }
            }
            
            // Account rules come from the current user unless a super admin is acting without
            // impersonation. In that case the id falls through to the checks that follow.
            if (delegationId == EssentialsDelegationControl.Account.id && (
                    delegationContext.impersonation.isSet ||
                    !delegationContext.user.isSuperAdmin
                ))
            {
                yield return EssentialsDelegationControl.GetAccountDelegationForCurrentUser();
            }
            else if (delegationId.EqualsAnyOf(EssentialsDelegationControl.ScheduleReport.id, EssentialsDelegationControl.Alert.id))
            {
                var profileDetailsVirtualDelegations = EssentialsDelegationControl.GetDelegatedPermissionRuleForCurrentUser();
                foreach (var managementProfile in profileDetailsVirtualDelegations)
                {
                    yield return managementProfile;
                }
            }
            else if (delegationId == EssentialsDelegationControl.Microservice.id ||
                     delegationId == EssentialsDelegationControl.CPIMicroservice.id)
            {
                // A missing microservice rule is an error only for a user-scoped, non-zero,
                // non-super-admin caller. Any other caller gets no rule for this id.
                var managementProfileDetail = MicroserviceConfigCache.GetSingletonManagementProfileDetail(delegationId, this);
                if (managementProfileDetail == null &&
                    delegationContext.isUserScope &&
                    delegationContext.userId != 0 &&
                    !delegationContext.GetImpersonatedOrLoggedInAccountObject().isSuperAdmin)
                    throw new UnauthorizedAccessException("Product rule is empty");
                if (managementProfileDetail != null)
                    yield return managementProfileDetail;
            }
            else
            {
                // Passive controls yield their redirected rules first, and the id-specific rules
                // below are still added after them.
                if (DelegationControlRedirectionManager.IsPassiveDelegationControl(delegationId))
                {
                    foreach (var rule in DelegationControlRedirectionManager.GetAssociatedRules(delegationId, this))
                    {
                        yield return rule;
                    }
                }

                // A non-super-admin user in user scope also gets the rule returned by
                // GetDroidIdDelegationForCurrentUser.
                if (delegationId == EssentialsDelegationControl.LoggedInUser.id)
                {
                    if (delegationContext.isUserScope)
                    {
                        Account currentUser = delegationContext.GetImpersonatedOrLoggedInAccountObject();
                        if (currentUser != null &&
                            !currentUser.isSuperAdmin)
                        {
                            yield return EssentialsDelegationControl.GetDroidIdDelegationForCurrentUser();
                        }
                    }
                }
                
                // Extra rules come from the monitoring configuration only for target types that do
                // not themselves implement IMonitoringEntity.
                if (persistentModelType != null && !typeof(IMonitoringEntity).IsAssignableFrom(persistentModelType))
                {
                    foreach (var rule in MonitoringEntityConfig.GetManagementProfileDetails(persistentModelType, delegationId))
                    {
                        yield return rule;
                    }
                }
                
                // Loaded rules for this exact id take precedence, and in that case the group
                // fallback is skipped.
                if (allRules.Any(x => x.delegationId == delegationId))
                {
                    foreach (var rule in allRules.Where(x => x.delegationId == delegationId))
                    {
                        yield return rule;
                    }
                }
                else
                {
                    // With no loaded rule for the id, grouped controls are checked. The first
                    // sibling in the group that has loaded rules produces one placeholder rule
                    // with filterId -99 for that sibling, and the break keeps it to at most one.
                    var delegationCtrl = DelegationManager.GetDelegationControl(delegationId);
                    if (delegationCtrl.hasGrouping)
                    {
                        foreach (var groupDelegationId in DelegationManager.DelegationGrouping[delegationCtrl.groupId])
                        {
                            if (groupDelegationId == delegationId)
                                continue;

                            if (allRules.Any(x => x.delegationId == groupDelegationId))
                            {
                                var mgmtProfile = new ManagementProfileDetail();
                                mgmtProfile.filterId = -99;
                                mgmtProfile.toInclude = true;
                                mgmtProfile.delegationId = groupDelegationId;
                                yield return mgmtProfile;
                                break;

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds no resources, so disposal does nothing. This lets the provider be used in using
        /// blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
