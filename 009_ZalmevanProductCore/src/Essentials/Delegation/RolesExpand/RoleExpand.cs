/*
 * Expands a configuration profile's management rules into rows of an indirect table, one per
 * source item. Begin locks on the profile's type and id and reloads the stored profile. It keeps
 * the delegation controls its rules reference that are flagged for expansion, and gathers distinct
 * (source type, expanded type) pairs from them. For each pair that CanExpand allows, it fetches
 * source items under an impersonated Logic context and creates a stamped expanded-type object for
 * each. It then deletes that table's rows for other versions of the profile. With no rules or no
 * pairs, existing data is removed through BoardItemsByRoles.DeleteExistingData, and all errors are
 * logged rather than rethrown.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation.RolesExpand
{
    public class RoleExpand
    {
        public static object GetLockObject(IConfigurationProfileInfoBasic profileInfo)
        {
            // The key holds only profile type and id, not version. For example, type 2 and id 15
            // give "IConfigurationProfileInfoBasic;roleExpand;2;15".
            return LockUtil.GetLockObject($"{nameof(IConfigurationProfileInfoBasic)};roleExpand;{profileInfo.profileType};{profileInfo.profileId}");
        }
        public static void Begin<T>(T profileInfo) where T:ConfigurationProfileInfo, IConfigurationProfileInfoBasic
        {
            try
            {
                lock (GetLockObject(profileInfo))
                {
                    // The profile is reloaded by id instead of using the passed instance. If it is
                    // missing or has no list, an empty list leads to the skip branch.
                    List<ManagementProfileDetail> matchingProfiles = ((IRoleExpand)ConfigurationProfileInfo.Get<T>(profileInfo.profileId))?.managementProfiles ?? new List<ManagementProfileDetail>();
                    if (matchingProfiles.Any())
                    {
                        // Rules whose delegationId is absent from DelegationManager.MapById are
                        // dropped. Several rules sharing a delegation put that control in the list
                        // more than once.
                        List<DelegationControl> allDelegationsForExpand = matchingProfiles.Where(x =>
                        DelegationManager.MapById.ContainsKey(x.delegationId)
                        ).Select(x => DelegationManager.GetDelegationControl(x.delegationId)).Where(x => x.expandDelegationItems).ToList();
                        // Tuple equality is structural, so controls naming the same type pair
                        // cause only one expansion.
                        HashSet<Tuple<Type, Type>> pairsExpanded = new HashSet<Tuple<Type, Type>>();
                        if (allDelegationsForExpand.Any())
                        {
                            foreach (DelegationControl delegationControl in allDelegationsForExpand)
                            {
                                // A control missing either data source type adds no pair.
                                if (delegationControl.dataSourceUsedToExpandDelegationItems != null && delegationControl.expandedDelegationItemsDataSource != null)
                                    pairsExpanded.Add(new Tuple<Type, Type>(delegationControl.dataSourceUsedToExpandDelegationItems, delegationControl.expandedDelegationItemsDataSource));
                            }
                        }
                        if (pairsExpanded.Any())
                        {
                            foreach (var(type, indirectType) in pairsExpanded)
                            {
                                // At least one delegation applicable to the source type must be
                                // among the expandable ones. Otherwise the throw, caught below,
                                // skips the remaining pairs, and pairs already processed keep
                                // their results.
                                if (!DelegationMapping.GetApplicableDelegationControlsForType(type).Select(x => x.id).Intersect(allDelegationsForExpand.Select(x => x.id)).Any())
                                {
                                    throw new Exception($"No matching delegationControl found between required delegationControls({string.Join(",", allDelegationsForExpand.Select(x => x.name))}) and type({type.Name})");
                                }
                                // When CanExpand refuses, the pair is skipped and that table's
                                // rows are neither rewritten nor cleaned up.
                                if (CanExpand(profileInfo, indirectType))
                                {
                                    using (DelegationContext cntxt = DelegationContext.App)
                                    {
                                        Log.Info($"Expanding profile. ({profileInfo.name},{profileInfo.profileType},{profileInfo.profileId},{profileInfo.version}). <{type.Name},{indirectType.Name}>");
                                        int processed = 0;
                                        using (DelegationContext.ImpersonatedContext(0, matchingProfiles, Impersonation.ImpersonationType.Logic))
                                        {
                                            foreach (var item in DBService.FetchDatabaseItemsForType(type))
                                            {
                                                // The expanded type needs a parameterless
                                                // constructor for Activator. CanExpand has already
                                                // checked that it implements the interface cast
                                                // here.
                                                IConfigurationProfileInfoBasic obj = (IConfigurationProfileInfoBasic)Activator.CreateInstance(indirectType);
                                                obj.profileId = profileInfo.profileId;
                                                obj.profileType = profileInfo.profileType;
                                                obj.version = profileInfo.version;
                                                obj.name = profileInfo.name;
                                                obj.Insert(item);
                                                // The counter is used only for the log line below.
                                                processed++;
                                            }
                                        }
                                        Log.Info($"profile ({profileInfo.name},{profileInfo.profileType},{profileInfo.profileId},{profileInfo.version}) current expanded items count : {processed}");
                                        // This runs after the inserts, so rows for the current
                                        // version are in place before rows for any other version
                                        // of this profile are deleted.
                                        using (ISession session = DBService.GetSession())
                                        {
                                            session.CreateCriteria(indirectType)
                                                .Add(Restrictions.Eq("profileId", profileInfo.profileId))
                                                .Add(Restrictions.Eq("profileType", profileInfo.profileType))
                                                .Add(Restrictions.Not(Restrictions.Eq("version", profileInfo.version))).Delete();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.Info($"Skipping Role Expand. ({profileInfo.name},{profileInfo.profileType},{profileInfo.profileId},{profileInfo.version}). <no expandable delegations found>");
                            // With no expandable pairs, earlier expansion data for the profile is
                            // removed.
                            BoardItemsByRoles.DeleteExistingData(profileInfo);
                        }
                    }
                    else
                    {
                        Log.Info($"Skipping Role Expand. ({profileInfo.name},{profileInfo.profileType},{profileInfo.profileId},{profileInfo.version}). <ManagementProfileRules are empty>");
                        BoardItemsByRoles.DeleteExistingData(profileInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell an expansion failed.
                // The lock is still released because it is scoped by the lock statement.
                Log.Exception(ex);
            }


        }

        /// <summary>
        /// Checks run in order. A table type that lacks the interface is logged and refused.
        /// Non-management, internal and default profiles are always allowed. A management profile
        /// is allowed when the table has no row yet for it, and otherwise only for a super admin in
        /// user scope. For example, an already expanded management profile triggered by a
        /// non-super-admin returns false.
        /// </summary>
        static bool CanExpand(ConfigurationProfileInfo profileInfo, Type expandTableType)
        {
            if (!typeof(IConfigurationProfileInfoBasic).IsAssignableFrom(expandTableType))
            {
                Log.Error(expandTableType.FullName + " should implement IConfigurationProfileInfoBasic");
                return false;
            }
            if (profileInfo.profileType != (int)Configurations.ConfigurationProfile.ConfigurationProfileType.ManagementProfile)
                return true;
            if (profileInfo.isInternal)
                return true;
            if (profileInfo.isDefault)
                return true;
            if (DBService.FetchDatabaseItemsForType(expandTableType,criteria: Restrictions.And(Restrictions.Eq("profileType", profileInfo.profileType), Restrictions.Eq("profileId", profileInfo.profileId))).FirstOrDefault()==null)
            {
                return true;
            }
            if (DelegationContext.GetCurrentContext().isUserScope && DelegationContext.GetCurrentContext().user.isSuperAdmin)
            {
                return true;
            }
            return false;
        }
    }
}
