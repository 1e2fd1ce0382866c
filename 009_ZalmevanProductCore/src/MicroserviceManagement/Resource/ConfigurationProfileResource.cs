/*
 * Checks access to a configuration profile and lists the roles that apply to it, for workflow
 * profiles only. ListRoles first picks the effective identity, from the impersonated role, the
 * impersonated account or the caller. It then follows that identity's workflow delegation to its
 * intra-source role profiles and returns their role ids.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement.Resource;
using System.Collections.Generic;
using System;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;

namespace Zalmevan.ProductCore.MicroserviceManagement.Resource
{
    public class ConfigurationProfileResource : RequestedResource
    {
        /// <summary>
        /// Workflow profiles pass when ConfigurationProfileInfo finds the profile by profileId; any
        /// other profileType throws NotImplementedException.
        /// </summary>
        public override bool VerifyAccess()
        {
            if (this.profileType == (int)ConfigurationProfileType.WorkflowProfile)
                return Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileInfo.Get<Zalmevan.ProductCore.Essentials.Mgmt.Workflow.WorkflowProfile>(this.profileId) != null;
            else
                throw new NotImplementedException();
        }

        public int profileId { get; set; }
        public int profileType { get; set; }

        public override Dictionary<ConfigurationProfileType, List<int>> ListRoles()
        {
            DelegationContext context = DelegationContext.GetCurrentContext();
            // The impersonated roleId wins when non-zero, then the impersonated accountId,
            // otherwise the caller's userId. Example: impersonation set, roleId 0, accountId 42
            // gives 42.
            long userId = context.impersonation.isSet ? context
                .impersonation.roleId != 0 ? context.impersonation.roleId : context.impersonation.accountId : context.userId;

            if (this.profileType == (int)ConfigurationProfileType.WorkflowProfile)
            {
                // intraRole of the first delegation row matching this identity, the workflow type
                // and profileId, or null when no row matches.
                var permission = DBService.FetchDatabaseFirstItem<Zalmevan.ProductCore.Essentials.Delegation.ConfigurationProfileDelegation>(NHibernate.Criterion.Restrictions.Where<Zalmevan.ProductCore.Essentials.Delegation.ConfigurationProfileDelegation>((System.Linq.Expressions.Expression<System.Func<Zalmevan.ProductCore.Essentials.Delegation.ConfigurationProfileDelegation, bool>>)(x => x.id == userId && x.profileType == (int)ConfigurationProfileType.WorkflowProfile && x.profileId == this.profileId)))?.intraRole;

                if (permission != null && permission.Any())
                {
                    // The intraRole values are used as profileIds of IntraSourceRole profiles.
                    var profiles = DBService.FetchDatabaseItems<IntraSourceRole>(
                        NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq("profileType", (int)ConfigurationProfileType.IntraSourceRole),
                        NHibernate.Criterion.Restrictions.In("profileId", permission))).ToList();
                    // Only positive roleIds are returned; if there are none, or any earlier lookup
                    // is empty, the method returns null rather than an empty dictionary.
                    if (profiles.Any(x => x.roleId > 0))
                    {
                        return new Dictionary<ConfigurationProfileType, List<int>>()
                           {
                        { ConfigurationProfileType.IntraSourceRole, profiles.Where(x => x.roleId > 0).Select(x => x.roleId).ToList() }
                           };
                    }
                }
            }

            return null;
        }
    }
}
