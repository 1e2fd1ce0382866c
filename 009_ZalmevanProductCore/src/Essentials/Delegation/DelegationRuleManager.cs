/*
 * Turns a user's delegation rules into NHibernate restrictions on a query, keeps a process-wide
 * cache of internal role rules loaded from UserDelegationSettings rows, and checks sub-delegation
 * by running probe queries. UpdateDelegationRules is the entry point. It either ORs together one
 * rule set per container, or builds a single conjunction through
 * UpdateDelegationRulesInConjunction, and then adds the dynamic scope and the global filter.
 * UpdateDelegationRulesInConjunction goes through each delegation control that applies to the root
 * entity and asks GetRule for an IN-subquery criterion for each of the user's filters. Other rule
 * sets, such as containers, global filters and microservices, are applied by re-running that
 * builder under a temporary Logic impersonation that carries those profiles. The internal-role
 * dictionary is shared static state; writers serialise on InitializationLock, and the current
 * DelegationContext and FeatureContext decide which path runs.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.GlobalFilter;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using GenericExtension = Zalmevan.Common.Extensions.GenericExtension;
using Zalmevan.ProductCore.MicroserviceManagement;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Process-wide cache of internal role rules, keyed by user id, then by delegation id, holding
    /// the management profile details for each pair. InitializeInternalRole and the members that
    /// change the dictionaries take InitializationLock; the readers do not.
    /// </summary>
    public class DelegationRuleManager
    {
        /// <summary>
        /// The outer key is userProfileId from UserDelegationSettings and the inner key is
        /// delegationId. Each list keeps details in the order they were appended.
        /// InitializeInternalRole(0) replaces the whole field, so a caller still holding a
        /// dictionary obtained earlier from GetInternalRole keeps the old instance and does not see
        /// the reload.
        /// </summary>
        private static Dictionary<long,Dictionary<int,List<ManagementProfileDetail>>> DelegationByUserInternalRole = new Dictionary<long, Dictionary<int, List<ManagementProfileDetail>>>();
        /// <summary>
        /// C# lock statements are reentrant for the thread that holds them. The ByUser methods can
        /// therefore call InitializeInternalRole, and AddInternalRuleFilter and DeleteInternalRule
        /// can call their per-user variants, while already inside this lock without deadlocking.
        /// </summary>
        private static Object InitializationLock = new object();
        /// <summary>
        /// Clears only the delegated item cache. The internal-role dictionary is left as it is;
        /// DeleteInternalRuleForUser removes a user from that.
        /// </summary>
        public static void ClearCacheForUser(long userId)
        {
            DelegatedItemCache.ClearForUser(userId);
        }

        /// <summary>
        /// Initialize(false) does nothing at all, and neither form touches the internal-role
        /// dictionary.
        /// </summary>
        public static void Initialize(bool clearCache = true)
        {
            if (clearCache)
            {
                DelegatedItemCache.Initialize();
            }
        }


        /// <summary>
        /// A userId of 0 rebuilds the entries for every user, and any other value rebuilds just
        /// that user. The entry is reset before the database is queried. If the query throws, the
        /// catch block only logs, so the user, or the whole cache when userId is 0, is left empty
        /// rather than holding the previous rules.
        /// </summary>
        public static void InitializeInternalRole(long userId = 0)
        {
            lock (InitializationLock)
            {
                if (userId == 0)
                    DelegationByUserInternalRole = new Dictionary<long, Dictionary<int, List<ManagementProfileDetail>>>();
                else
                    DelegationByUserInternalRole[userId] = new Dictionary<int, List<ManagementProfileDetail>>();
                // Collects the profile details of the shared rule row so that each user's settings
                // below can be linked against them through LoadLinkedProfiles.
                List<ManagementProfileDetail> managementProfiles = new List<ManagementProfileDetail>();
                try
                {
                    // Only the first matching row is used. Its profile id and type are resolved
                    // through ConfigurationProfileInfo into ManagementProfileInfo.
                    Zalmevan.ProductCore.Essentials.Delegation.UserDelegationSettings
                        nonUserProfile = DBService.FetchDatabaseFirstItem<UserDelegationSettings>(
                            Restrictions.Conjunction()
                                .Add(Restrictions.Eq("userProfileId", 0L))
                                .Add(Restrictions.Eq("ruleType", 0))); // fetches common delegation rules for everyone

                    if (nonUserProfile != null)
                    {
                        var managementProfileInfo =
                            ConfigurationProfileInfo.Get<ManagementProfileInfo>(nonUserProfile.profileId, false,
                                nonUserProfile.profileType);

                        // If the profile info is missing or its list is null, nothing is added,
                        // and loading carries on with an empty shared list.
                        var managementProfile = managementProfileInfo?.managementProfiles ??
                                                new List<ManagementProfileDetail>();
                        managementProfiles.AddRange(managementProfile);
                    }

                    // Sorting by userProfileId returns each user's rows together.
                    var order = new List<Order>();
                    order.Add(Order.Asc(Projections.Property("userProfileId")));

                    // Selects management-profile rows with ruleType 0, leaves out the shared
                    // userProfileId 0 row, and narrows to one user when userId is non-zero. For
                    // example, userId 42 fetches only rows whose userProfileId is 42.
                    var matchingRuleCondition = new Conjunction();
                    matchingRuleCondition.Add(Restrictions.Eq("profileType", (int)Configurations.ConfigurationProfile.ConfigurationProfileType.ManagementProfile));
                    matchingRuleCondition.Add(Restrictions.Eq("ruleType", 0));
                    matchingRuleCondition.Add(Restrictions.Not(Restrictions.Eq("userProfileId", 0L)));
                    if (userId != 0)
                        matchingRuleCondition.Add(Restrictions.Eq("userProfileId", userId));
                    foreach (UserDelegationSettings settings in
                             DBService.FetchDatabaseItems<UserDelegationSettings>(matchingRuleCondition, order, 1000))
                    {
                        // The shared profiles collected above are passed in before
                        // settings.managementProfile is read in the loop below.
                        settings.LoadLinkedProfiles(managementProfiles);

                        // When userId is non-zero, the entry already exists from the reset above.
                        // This check matters only on the all-users path, where the dictionary
                        // starts empty.
                        if (DelegationByUserInternalRole.NotContainsKey(settings.userProfileId))
                            DelegationByUserInternalRole[settings.userProfileId] =
                                new Dictionary<int, List<ManagementProfileDetail>>();

                        // Details are appended, never merged. If two rows both give a detail for
                        // delegationId 7, that user's list for 7 ends up with two entries.
                        foreach (ManagementProfileDetail managementProfileDetail in settings.managementProfile)
                        {
                            if (DelegationByUserInternalRole[settings.userProfileId].NotContainsKey(managementProfileDetail.delegationId))
                                DelegationByUserInternalRole[settings.userProfileId][managementProfileDetail.delegationId] =
                                    new List<ManagementProfileDetail>();
                            DelegationByUserInternalRole[settings.userProfileId][managementProfileDetail.delegationId]
                                .Add(managementProfileDetail);
                        }
                    }
                    Print();
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so a caller cannot tell that the load
                    // failed, apart from the cache being empty.
                    Log.Exception(e);
                }
            }
        }
        /// <summary>
        /// The profileId argument is matched against each detail's itemId. Every user key in the
        /// enumeration is already present, so the per-user call never reloads, and the outer
        /// dictionary is not changed while it is being enumerated.
        /// </summary>
        public static void DeleteInternalRule(int profileId, int delegationId)
        {
            lock (InitializationLock)
            {
                foreach (var userProfileDictionaryPair in DelegationByUserInternalRole)
                {
                    DeleteInternalRuleByUser(profileId,delegationId,userProfileDictionaryPair.Key);
                }
            }
        }
        /// <summary>
        /// A user who is not cached is first loaded from the database. The delegationId entry is
        /// created if it is missing, even when there is nothing to remove, and then every detail
        /// whose itemId equals itemId is removed from it.
        /// </summary>
        public static void DeleteInternalRuleByUser(int itemId, int delegationId,long userId)
        {
            try
            {
                lock (InitializationLock)
                {
                    if (
                        DelegationByUserInternalRole.NotContainsKey(userId))
                        InitializeInternalRole(userId);

                    if (
                        DelegationByUserInternalRole[userId]
                            .NotContainsKey(delegationId))
                        DelegationByUserInternalRole[userId][
                                delegationId] = new List<ManagementProfileDetail>();

                    // Looping over a JSON copy means the loop never enumerates the live list it is
                    // removing from. If the clone returns null, the loop runs over an empty list.
                    List<ManagementProfileDetail> managementProfileDetails =
                        DelegationByUserInternalRole[userId][delegationId]
                            .CloneByJson() ?? new List<ManagementProfileDetail>();
                    foreach (ManagementProfileDetail detail in managementProfileDetails)
                    {
                        if (detail.itemId == itemId)
                            DelegationByUserInternalRole[userId][
                                delegationId].Remove(detail);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// After this removal, GetInternalRole returns an empty dictionary for the user. The next
        /// AddInternalRuleFilterByUser or DeleteInternalRuleByUser call for the user reloads them
        /// from the database.
        /// </summary>
        public static void DeleteInternalRuleForUser(long userId)
        {
            try
            {
                lock (InitializationLock)
                {
                    if (
                        DelegationByUserInternalRole.NotContainsKey(userId))
                        return;
                    DelegationByUserInternalRole.Remove(userId);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Only users that are already in the cache receive the detail. The same instance is
        /// appended to each of their lists.
        /// </summary>
        public static void AddInternalRuleFilter(int delegationId, ManagementProfileDetail managementProfileDetail)
        {
            lock (InitializationLock)
            {
                foreach (var userProfileDictionaryPair in DelegationByUserInternalRole)
                {
                    AddInternalRuleFilterByUser(userProfileDictionaryPair.Key, delegationId, managementProfileDetail);
                }
            }
        }
        
        /// <summary>
        /// A missing user is loaded before the detail is added. InitializeInternalRole replaces the
        /// user's entry, so loading after the Add would throw the new detail away.
        /// </summary>
        public static void AddInternalRuleFilterByUser(long userId, int delegationId, ManagementProfileDetail managementProfileDetail)
        {
            lock (InitializationLock)
            {
                if (
                    DelegationByUserInternalRole.NotContainsKey(userId))
                    InitializeInternalRole(userId);

                if (
                    DelegationByUserInternalRole[userId]
                        .NotContainsKey(delegationId))
                    DelegationByUserInternalRole[userId][
                            delegationId] = new List<ManagementProfileDetail>();
            
                DelegationByUserInternalRole[userId][
                    delegationId].Add(managementProfileDetail);
            }
               
        }
        
        public static void Print()
        {
        }
        /// <summary>
        /// Works on DelegationsCache, not on the internal-role dictionary. It returns false only
        /// when that call throws, after logging the profile id.
        /// </summary>
        public static bool RemoveProfile(long profileId)
        {
            try
            {
                DelegationsCache.DelegationCacheByUser.RemoveProfile(profileId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "ProfileId:" + profileId);
                return false;
            }
        }

        /// <summary>
        /// Reads DelegationsCache rather than the internal-role dictionary. It returns null when
        /// the lookup throws, and callers such as VerifySubDelegation use the result directly.
        /// </summary>
        public static Dictionary<int, List<ManagementProfileDetail>> Get(long profileId)
        {
            try
            {
                return DelegationsCache.DelegationCacheByUser.GetManagementProfilesOfUser(profileId);
            }
            catch (Exception e)
            {
                Log.Exception(e, "ProfileId:" + profileId);
                return null;
            }
        }
        /// <summary>
        /// Reads without taking InitializationLock. For a cached user it returns the live inner
        /// dictionary, so later Add or Delete calls show through it, and changes made by the caller
        /// change the cache. A user who is not cached gets a new empty dictionary, not null, and
        /// nothing is stored.
        /// </summary>
        public static Dictionary<int, List<ManagementProfileDetail>> GetInternalRole(long profileId)
        {
            try
            {
                if(DelegationByUserInternalRole.ContainsKey(profileId))
                return DelegationByUserInternalRole[profileId];
                return new Dictionary<int, List<ManagementProfileDetail>>();
            }
            catch (Exception e)
            {
                Log.Exception(e, "ProfileId:" + profileId);
                return new Dictionary<int, List<ManagementProfileDetail>>();
            }
        }

        /// <summary>
        /// Skip restricted rules in grouping - other matching delegation rules found 
        /// </summary>
        public static bool CanSkipGroupRestriction(long userId, int delegationId,
            List<int> availableDelegationControlIdsInClass = null)
        {
            var delegationControl = DelegationManager.GetDelegationControl(delegationId);
            // Controls without grouping are never skipped and fall through to return false.
            if (delegationControl.hasGrouping)
            {
                // ToList copies the group's ids, so removing this control's own id leaves
                // DelegationManager.DelegationGrouping unchanged. Example: group {3, 5, 9} with
                // delegationId 5 leaves {3, 9}. With available ids [9, 12], only 9 is checked.
                List<int> matchingDelegationIdsInGroup = DelegationManager.DelegationGrouping[delegationControl.groupId].ToList();
                matchingDelegationIdsInGroup.Remove(delegationId);

                List<int> matchingDelegationIdsToCheck=new List<int>();
                if (availableDelegationControlIdsInClass == null)
                    matchingDelegationIdsToCheck = matchingDelegationIdsInGroup;
                else matchingDelegationIdsToCheck = matchingDelegationIdsInGroup.Intersect(availableDelegationControlIdsInClass).ToList();

                foreach (var matchingDelegationId in matchingDelegationIdsToCheck)
                {
                    // Returns true at the first sibling control the user holds, whether through
                    // impersonation or through the cache.
                    if (UserHasDelegation(userId, matchingDelegationId))
                    {
                        Log.Info("Skipped restricted rule in grouping, as other matching delegation found: " +
                                 matchingDelegationId.ToJsonString());
                        return true;
                    }
                }
            }

            return false;
        }

        public static IEnumerable<ManagementProfileDetail> GetAppliedManagementProfileForUser(long userId, int delegationId)
        {
            // Includes every product's rules, whereas UpdateDelegationRulesInConjunction prepares
            // its service with only the current product's rules.
            return DelegationProfileDetailServiceProvider.Create().IncludeAllProductRules().Prepare(userId).Enumerate(delegationId);
        }

        /// <summary>
        /// Under impersonation, only the impersonated delegation map is consulted and userId is
        /// ignored. Otherwise HasUser is checked first, so GetManagementProfilesOfUser is only
        /// called for a cached user.
        /// </summary>
        public static bool UserHasDelegation(long userId, int delegationId)
        {
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            if (delegationContext.impersonation.isSet)
                return delegationContext.impersonation.delegation.ContainsKey(delegationId);
            return DelegationsCache.DelegationCacheByUser.HasUser(userId) &&
                   DelegationsCache.DelegationCacheByUser.GetManagementProfilesOfUser(userId).ContainsKey(delegationId);
        }

        /// <summary>
        /// Needs unit testing.
        /// 
        /// Category rules are not implemented.
        /// 
        /// Apply delegation rules to criteria
        /// </summary>
        /// <param name="criteria">Current criteria to apply delegation rules on</param>
        /// <param name="restrictTenantFilter">Set true to apply dynamic scope. This will usually be set true by default.</param>
        public static void UpdateDelegationRules(ICriteria criteria, bool restrictTenantFilter = true)
        {
            try
            {
                // This holds the outer context. Nested helpers may switch the current context
                // through ImpersonatedContext, but this local variable keeps the original.
                DelegationContext context = DelegationContext.GetCurrentContext();
                DynamicTableMetaDataInfo.UpdateCriteriaByReadinessOfDPM(criteria);

                // Aggregate persistent models skip every delegation rule and the feature check,
                // but they still receive the dynamic scope and the global filter below.
                if (!IntermediateViewTrackerCache.IsAggregatePersistentModel(criteria.GetRootEntityTypeIfAvailable().FullName))
                {
                    // In multi-container mode, a user-scope query on a product table needs a
                    // FeatureContext, unless skipping is allowed or a Logic impersonation is
                    // active. The exception thrown here is caught at the bottom, which adds 1=0,
                    // so the query returns no rows instead of failing.
                    if (AppConfig.multiContainerMode &&
                        DelegationMapping.DoesTypeHasProductLevelDelegationControl(criteria
                            .GetRootEntityTypeIfAvailable()))
                    {
                        if (!FeatureContext.GetCurrentContext().canSkipFeatureValidation && !FeatureContext.GetCurrentContext().IsSet &&
                            context.isUserScope &&
                            (!context.impersonation.isSet ||
                             context.impersonation.impersonationType != ImpersonationType.Logic))
                            throw new NotSupportedException(
                                $"{nameof(FeatureContext)} should be set for querying product table : {criteria.GetRootEntityTypeIfAvailable().FullName}." +
                                (AppConfig.IsDevMode
                                    ? $"\n You should either use {nameof(FeatureContext.CanSkipFeatureValidation)} or {nameof(DelegationContext)}.{nameof(DelegationContext.App)} based on the actual purpose"
                                    : ""));
                    }

                    // Container rules apply only when a feature is set and not skipped, the user
                    // is in user scope, and no role or Logic impersonation is active. If
                    // context.user is null, `null == false` is false, so the plain path below is
                    // taken.
                    bool applyContainerRules = false;
                    if (AppConfig.multiContainerMode &&
                        DelegationMapping.DoesTypeHasProductLevelDelegationControl(criteria
                            .GetRootEntityTypeIfAvailable()) && FeatureContext.GetCurrentContext().IsSet && !FeatureContext.GetCurrentContext().canSkipFeatureValidation)
                    { //SD applied only product tables
                        applyContainerRules = context.user?.isSuperAdmin == false && context.isUserScope &&
                                              (!context.impersonation.isSet || context.impersonation.roleId == 0) &&
                                              (!context.impersonation.isSet ||
                                               context.impersonation.impersonationType != ImpersonationType.Logic);
                    }

                    if (applyContainerRules)
                    {
                        // Each container's rules become one conjunction, and a row is allowed when
                        // any container allows it. The disjunction is added even when no container
                        // contributed anything.
                        Disjunction disjunction = new Disjunction();
                        var junctionUpdated = true;
                        // When impersonation is set, the impersonated account's id is used, so the
                        // containers come from that account rather than from the signed-in user.
                        foreach (var delegationData in DelegationsCache.DelegationCacheByUser
                                     .GetManagementProfilesOfUserByContainers(context.impersonation.isSet
                                         ? context.impersonation.accountId
                                         : context.userId,FeatureContext.GetCurrentContext()))
                        {
                            bool updated = false;
                            // Each call evaluates the container's profiles under a temporary Logic
                            // impersonation, which the container check above lets through.
                            UpdateRulesByDelegationDataInjunction(criteria, delegationData, disjunction, ref updated);
                            junctionUpdated |= updated;
                        }

                        criteria.Add(disjunction);
                    }
                    else
                    {
                        // The conjunction is added only when some control contributed to it. A
                        // type with no applicable rules is left unfiltered by this step, apart
                        // from any 1=0 added directly on a failed access check.
                        bool isRootConjunctionUpdated = false;
                
                        Conjunction rootConjunction = new Conjunction();
                        UpdateDelegationRulesInConjunction(criteria, rootConjunction, ref isRootConjunctionUpdated);
                        if (isRootConjunctionUpdated)
                            criteria.Add(rootConjunction);
                    }
                }

                // Runs on both paths, and also for aggregate models.
                if (context.applyDynamicScope)
                {
                    if (restrictTenantFilter)
                        DynamicScopeManager.ApplyScope(criteria);

                    // Global filter rules are ANDed on as a separate conjunction, built the same
                    // way as the container rules.
                    if (context.globalFilterData.isSet && context.globalFilterData?.delegation?.Any() == true)
                        UpdateRulesByDelegationData(criteria, context.globalFilterData.delegation);

                }
            }
            catch (Exception e)
            {
                // Any failure, including the feature exception above, makes the query match no
                // rows. Both contexts and the stack trace are logged for diagnosis.
                criteria.Add(Expression.Sql("1=0"));
                Log.Exception(e);
                Log.Error(FeatureContext.GetCurrentContext().ToJsonString());
                Log.Error(DelegationContext.GetCurrentContext().ToJsonString());
                Log.Error(Environment.StackTrace);
            }
        }

        /// <summary>
        /// Puts the rules derived from delegationData into their own conjunction, and adds it only
        /// if something was produced.
        /// </summary>
        public static void UpdateRulesByDelegationData(ICriteria criteria,
            Dictionary<int, List<ManagementProfileDetail>> delegationData)
        {
            Conjunction junction = new Conjunction();
            bool junctionUpdated = false;
            junction = new Conjunction();
            UpdateRulesByDelegationDataInjunction(criteria, delegationData, junction, ref junctionUpdated);
            if (junctionUpdated)
                criteria.Add(junction);
        }

        /// <summary>
        /// Flattens every list in delegationData, whatever its delegationId, into one profile set.
        /// It then runs UpdateDelegationRulesInConjunction while a Logic impersonation with those
        /// profiles is in force, so the rules come from this data rather than from the user's
        /// cache. junctionUpdated is only ever set to true, so callers can OR the flag across
        /// several calls. Null or all-empty data adds nothing.
        /// </summary>
        public static void UpdateRulesByDelegationDataInjunction(ICriteria criteria,
            Dictionary<int, List<ManagementProfileDetail>> delegationData, Junction junction, ref bool junctionUpdated)
        {
            DelegationContext context = DelegationContext.GetCurrentContext();
            Conjunction conjunction = new Conjunction();
            bool isConjunctionUpdated = false;
            IEnumerable<ManagementProfileDetail> profiles = null;
            if (delegationData != null &&
                delegationData.Any(x => x.Value != null && x.Value.Count > 0))
                profiles = delegationData.Values.SelectMany(x => x);
            if (profiles != null && profiles.Any())
            {
                // The impersonation lasts only for the using block, so the rules are built inside
                // it and added to the junction afterwards.
                using (DelegationContext.ImpersonatedContext(DelegationContext.GetCurrentContext().userId, profiles,
                           ImpersonationType.Logic))
                {
                    conjunction = new Conjunction();
                    isConjunctionUpdated = false;
                    UpdateDelegationRulesInConjunction(criteria, conjunction, ref isConjunctionUpdated);
                }

                if (isConjunctionUpdated)
                {
                    junction.Add(conjunction);
                    junctionUpdated = true;
                }
            }
        }

        /// <summary>
        /// The same pattern as UpdateRulesByDelegationDataInjunction, but the profiles come from
        /// the current microservice's product ids and are written straight into the caller's
        /// rootConjunction. Nothing happens when no MicroserviceContext is set or when no profiles
        /// are found.
        /// </summary>
        public static void UpdateDelegationRulesForMicroservices(ICriteria criteria, Conjunction rootConjunction,
            ref bool isRootConjunctionUpdated)
        {
            if (MicroserviceContext.GetCurrentContext().IsSet)
            {
                var profile = MicroServiceDelegatedFeaturesLookup.GetDelegationProfileDetailForProductIds(MicroserviceContext.GetCurrentContext().productIds);
                IEnumerable<ManagementProfileDetail> profiles = null;
                if (profile != null && profile.Any(x => x.Value != null && x.Value.Count > 0))
                    profiles = profile.Values.SelectMany(x => x);
                if (profiles != null && profiles.Any())
                {
                    using (DelegationContext.ImpersonatedContext(DelegationContext.GetCurrentContext().userId, profiles,
                               ImpersonationType.Logic))
                    {
                        UpdateDelegationRulesInConjunction(criteria, rootConjunction, ref isRootConjunctionUpdated);
                    }
                }
            }
        }

        /// <summary>
        /// For each control that applies to the root entity, allow rules of ungrouped controls are
        /// ORed and then ANDed into rootConjunction, and deny rules are added as NOT conditions.
        /// Allow rules of grouped controls are collected into one disjunction per groupId, so a row
        /// passes a group when any control in that group allows it. The flag is only ever raised,
        /// never cleared. Contexts outside user scope add nothing.
        /// </summary>
        public static void UpdateDelegationRulesInConjunction(ICriteria criteria, Conjunction rootConjunction,
            ref bool isRootConjunctionUpdated)
        {
            try
            {
                DelegationContext context = DelegationContext.GetCurrentContext();
                if (context != null && context.isUserScope)
                {
                    long userId = context.userId;

                    // Role impersonation is never treated as super admin. Account impersonation
                    // uses the impersonated account's own flag, and otherwise the signed-in user's
                    // flag is used. The flag only exempts a user from DenyAccessIfRulesAreEmpty in
                    // the no-filter branch.
                    bool isSuperAdmin = false;
                    if (context.impersonation.isSet && context.impersonation.roleId != 0)
                    {
                        isSuperAdmin = false;
                    }
                    else
                    {
                        if (context.impersonation.isSet && context.impersonation.accountId != 0)
                            isSuperAdmin = AccountManager.GetTechnicianById(context.impersonation.accountId)
                                .isSuperAdmin;
                        else if (context.user != null)
                            isSuperAdmin = context.user.isSuperAdmin;
                    }

                    Type targetClass =
                        criteria.GetRootEntityTypeIfAvailable()
                            ; // actual entity type of the provided criteria, it is not always the same as the provided type argument

                    Dictionary<int, Disjunction> groupedRules = new Dictionary<int, Disjunction>();

                    // When access fails, 1=0 goes straight onto the criteria, not into
                    // rootConjunction, and isRootConjunctionUpdated is left unchanged.
                    if (!AccountManager.VerifyProductAccess(userId) || !DelegationMapping.HasAccess(targetClass, userId))
                    {
                        criteria.Add(Expression.Sql("1=0"));
                    }
                    else
                    {
                        // This list from the mapping is replaced inside the using block by the
                        // service's own view of which controls are available.
                        List<DelegationControl> availableDCsForClass =
                            DelegationMapping.GetApplicableDelegationControlsForType(targetClass).ToList();

                        using (var service = DelegationProfileDetailServiceProvider.Create()
                                   .IncludeOnlyCurrentProductRules().Prepare(userId, targetClass))
                        {
                            availableDCsForClass = service.GetAvailableDelegationControlForClass(targetClass);

                            // These ids limit CanSkipGroupRestriction to sibling controls that
                            // also apply to this class.
                            var availableDelegationControlIdsInClass =
                                availableDCsForClass.Select(s => s.id).ToList();

                            foreach (var delegationControl in availableDCsForClass)
                            {
                                // State for each control: disjunction gathers ungrouped allow
                                // rules, and denyRestricting gathers NOT rules. The two flags
                                // record whether each should be added to rootConjunction.
                                Disjunction disjunction = new Disjunction();
                                Junction denyRestricting = new Conjunction();
                                bool targetClassHasMatchingSourceClass = false;
                                bool updateDelegationForSelf = false;
                                //DC have filters
                                if (service.Enumerate(delegationControl.id).Any())
                                {
                                    foreach (var filter in service.Enumerate(delegationControl.id))
                                    {
                                        // A positive filterId replaces the inline rule list with
                                        // the rules of the saved report filter.
                                        List<ReportRule> rule = filter._filterObj;
                                        if (filter.filterId > 0)
                                        {
                                            ReportsFilter filterSetting = Reporting.ReportHelper.GetFilter(filter.filterId);
                                            rule = filterSetting.filters.DeserializeFromJson<List<ReportRule>>();
                                        }

                                        AbstractCriterion delegationRule;
                                        // This branch ignores the filter's own rules. With
                                        // DenyAccessIfRulesAreEmpty and a filterRule set, the
                                        // control's default rule is built and the enumerated
                                        // detail's toInclude is changed to false, so the rule ends
                                        // up as a NOT condition. Without a filterRule, 1=0 then
                                        // follows toInclude like any other rule.
                                        if (filter.filterId == -99)
                                        {
                                            if (delegationControl.DenyAccessIfRulesAreEmpty)
                                            {
                                                if (!delegationControl.filterRule.IsNullOrEmpty())
                                                {
                                                    Dictionary<string, string> sourcetoTargetPropertyMap =
                                                        DelegationManager.GetMatchingProperty(delegationControl,
                                                            targetClass);
                                                    delegationRule = GetRule(delegationControl,
                                                        sourcetoTargetPropertyMap, null, targetClass);
                                                    filter.toInclude = false;
                                                }
                                                else
                                                {
                                                    Log.Error(
                                                        "DelegationControl: " + delegationControl.name +
                                                        " - When 'DenyAccessIfRulesAreEmpty = true' and 'HasGrouping = true', you must specify a default filter rule for this delegationControl to exclude items when rules are empty.");
                                                    delegationRule = Expression.Sql("1=0");
                                                }
                                            }

                                            else
                                            {
                                                // Without DenyAccessIfRulesAreEmpty, the filter is
                                                // dropped when the user holds a sibling control in
                                                // the same group that applies to this class.
                                                // Otherwise it becomes 1=0.
                                                if (CanSkipGroupRestriction(userId, delegationControl.id,
                                                        availableDelegationControlIdsInClass))
                                                    continue; //dont apply "deny restriction" as other matching rule found in grouping in some other DC
                                                delegationRule = Expression.Sql(
                                                    "1=0");
                                            }
                                        }
                                        else
                                        {
                                            // The property map is resolved against the filter's
                                            // own class type. GetRule returns null if building the
                                            // rule throws.
                                            Dictionary<string, string> sourcetoTargetPropertyMap =
                                                DelegationManager.GetMatchingProperty(delegationControl, targetClass,
                                                    filter._filterClassType);
                                            delegationRule = GetRule(delegationControl, sourcetoTargetPropertyMap,
                                                rule, targetClass,filter._filterClassType);
                                        }

                                        // Having filters is not enough to decide whether to add disjunction or not. 
                                        // We also need to check available DC can actually applied in class or not.
                                        if (delegationRule != null)
                                        {
                                            // Grouped allow rules go into the group's disjunction,
                                            // which is added after the loop, so
                                            // targetClassHasMatchingSourceClass stays false for
                                            // them.
                                            if (filter.toInclude)
                                            {
                                                if (delegationControl.hasGrouping)
                                                {
                                                    if (!groupedRules.ContainsKey(
                                                            delegationControl.groupId))
                                                        groupedRules[
                                                                delegationControl.groupId] =
                                                            new Disjunction();
                                                    groupedRules[
                                                            delegationControl.groupId]
                                                        .Add(delegationRule);
                                                }
                                                else
                                                {
                                                    disjunction.Add(delegationRule);
                                                    targetClassHasMatchingSourceClass = true;
                                                }
                                            }
                                            else
                                            {
                                                // An excluding filter removes every row its rule
                                                // matches, and that is ANDed with the other deny
                                                // conditions.
                                                denyRestricting.Add(Restrictions.Not(delegationRule));
                                                updateDelegationForSelf = true;
                                            }
                                        }
                                        else
                                        {
                                            // A null rule, from a failed GetRule, denies every row
                                            // for this control instead of leaving the query
                                            // unfiltered.
                                            denyRestricting.Add(Expression.Sql("1=0"));
                                            updateDelegationForSelf = true;
                                        }
                                    }
                                }
                                else // if DC doesn't have any filter then
                                {
                                    // When the user has no filters for this control,
                                    // DenyAccessIfRulesAreEmpty denies non-super-admins. Otherwise
                                    // a default filterRule, or self-delegation that applies to
                                    // this source, gives an allow rule. If neither applies, the
                                    // control adds nothing. Example: a super admin on a control
                                    // that denies on empty rules and has no filterRule adds
                                    // nothing.
                                    ICriterion allowCriteria = null;
                                    if (delegationControl.DenyAccessIfRulesAreEmpty && !isSuperAdmin)
                                    {
                                        allowCriteria =
                                            Expression.Sql("1=0");
                                    }
                                    else if (!delegationControl.filterRule.IsNullOrEmpty() ||
                                             (delegationControl.updateDelegationForSelf &&
                                              delegationControl.CanApplyDelegationOnSource(targetClass)))
                                    {
                                        Dictionary<string, string> sourceToTargetPropertyMap =
                                            DelegationManager.GetMatchingProperty(delegationControl,
                                                targetClass);
                                        
                                        allowCriteria = GetRule(delegationControl,
                                                sourceToTargetPropertyMap,
                                                null, targetClass);
                                        // If the default rule cannot be built, all rows are
                                        // denied, just as for a null filter rule.
                                        if (allowCriteria == null)
                                        {
                                            denyRestricting.Add(Expression.Sql("1=0"));
                                            updateDelegationForSelf = true;
                                        }
                                    }

                                    if (allowCriteria != null)
                                    {
                                        if (delegationControl.hasGrouping)
                                        {
                                            if (!groupedRules.ContainsKey(
                                                    delegationControl.groupId))
                                                groupedRules[delegationControl.groupId] =
                                                    new Disjunction();
                                            groupedRules[delegationControl.groupId].Add(allowCriteria);
                                        }
                                        else
                                        {
                                            // The single allow criterion is wrapped in a
                                            // one-element disjunction before it joins the others
                                            // for this control.
                                            disjunction.Add(new Disjunction().Add(allowCriteria));
                                            targetClassHasMatchingSourceClass = true;
                                        }
                                    }
                                }

                                if (targetClassHasMatchingSourceClass)
                                    rootConjunction.Add(disjunction);
                                if (updateDelegationForSelf)
                                    rootConjunction.Add(denyRestricting);

                                // Any contribution from any control marks the root as updated.
                                // Grouped rules set the flag in the loop below.
                                isRootConjunctionUpdated = isRootConjunctionUpdated || targetClassHasMatchingSourceClass ||
                                                           updateDelegationForSelf;
                            }
                        }
                    }


                    // Groups are added after all controls are processed, so every member's allow
                    // rules are ORed first. Example: controls 3 and 9 in group 2 give (rule3 OR
                    // rule9), which is then ANDed with the other conditions.
                    foreach (Disjunction groupedDisjunction in groupedRules.Values)
                    {
                        isRootConjunctionUpdated = true;
                        rootConjunction.Add(groupedDisjunction);
                    }
                }
                else
                {
                    // not supported
                }
            }
            catch (Exception e)
            {
                // Adds 1=0 and then rethrows. UpdateDelegationRules catches the exception again,
                // adds another 1=0 and logs it once more.
                criteria.Add(Expression.Sql("1=0"));
                Log.Exception(e, "");
                throw e;
            }
        }

        public delegate IEnumerable<ManagementProfileDetail> GetAppliedDelegationDetail(int delegationId);

        /// <summary>
        /// Builds the control's subquery and restricts the target's mapped properties to its
        /// results. Keys of property are source names, and values are target property names.
        /// propertyTypes maps each key to the target property's type, or null if the target has no
        /// such property. Example: {"ownerId": "ownerId"} of type long gives
        /// Subqueries.PropertyIn("ownerId", subquery).
        /// </summary>
        public static AbstractCriterion GetRule(DelegationControl delegationControl, Dictionary<string, string> property,
            List<ReportRule> filter, Type targetClass, Type filterDataSource=null)
        {
            try
            {
                var propertyTypes = new Dictionary<string, Type>();
                foreach (var item in property)
                {
                  propertyTypes[item.Key]= targetClass.GetProperty(item.Value)?.PropertyType;
                        
                }
                if (property.Count == 1)
                {
                    PropertyDescriptorCollection dsProps =
                        filterDataSource != null
                            ? PropertyDescriptorCollectionCache.Get(filterDataSource)
                            : delegationControl.dataSourceProps;
                  
                    // Targets of type string are matched case-insensitively, and other types use a
                    // plain IN subquery.
                    if (targetClass.GetProperty(property.Values.ToList()[0])?.PropertyType == typeof(string))
                        return CaseInsensitiveIn.PropertiesIn(
                            property.Values.ToList()[0],
                            delegationControl.GetSubQuery(propertyTypes,filter, filterDataSource,
                                delegationControl.CanApplyDelegationOnSource(targetClass)));
                    return Subqueries.PropertyIn(
                        property.Values.ToList()[0],
                        delegationControl.GetSubQuery(propertyTypes,filter, filterDataSource,
                            delegationControl.CanApplyDelegationOnSource(targetClass)));
                }

                // With more than one mapped property, the target property names are matched
                // together against the subquery, with string comparison ignoring case.
                return MultiPropertiesSubqueryExpression.PropertiesInWithCaseInsensitive(
                    property.Values.ToList(),
                    targetClass,
                    delegationControl.GetSubQuery(propertyTypes,filter, filterDataSource,
                        delegationControl.CanApplyDelegationOnSource(targetClass)));
            }
            catch (Exception e)
            {
                Log.Error("Error while applying delegation");
                Log.Exception(e,
                    $"{nameof(DelegationControl)}:{delegationControl.name} {nameof(property)}:{property.ToJsonString()} {nameof(filter)}:{filter.ToJsonString()} {nameof(filterDataSource)}:{filterDataSource}");
            }

            // Reached only after an exception has been logged. Callers treat null as deny-all, or
            // pass it on.
            return null;
        }

        /// <summary>
        /// Create a criteria, then apply it with delegation and see if there is any result.
        /// </summary>
        public static bool SubDelegationChecker(
            Dictionary<string, Dictionary<string, object>> value)
        {
            // A super admin who is not impersonating passes without any query being run.
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            //superadmin and no impersonation get all criteria
            if (!delegationContext.impersonation.isSet && delegationContext.user.isSuperAdmin)
            {
                return true;
            }

            // Each entry in value maps a persistent model name to attribute values. Each entry
            // becomes an equality query, which must return at least one row once delegation is
            // applied, or the method returns false. The unfiltered queries are kept, and only the
            // first two are compared, so value is expected to hold at least two entries.
            List<ICriteria> criterias = new List<ICriteria>();
            bool error = false;
            foreach (KeyValuePair<string, Dictionary<string, object>>
                         keyValuePair in value) //entirely dependent on abstractPersistentModel
            {
                Type persistentModelType =
                    ReportConfigCache.GetPersistentModelType(keyValuePair.Key, true);
                ISession session = DBService.GetSession();
                ICriteria criteria =
                    session.CreateCriteria(persistentModelType);
                foreach (var attributeValue in keyValuePair.Value)
                {
                    // The name comes from the management object info first. Failing that, a global
                    // attribute reference on the model supplies the name, and the type comes from
                    // the model's property.
                    Attributes attribute =
                        ManagementObjectManager.GetInfo(attributeValue.Key);
                    var attributeName = attribute?.managementAttributeName;
                    var attributeType = attribute?.managementDataType;
                    if (attributeName == null &&
                        GlobalAttributeReference.Get(persistentModelType, attributeValue.Key) != null)
                    {
                        var key = GlobalAttributeReference.Get(persistentModelType, attributeValue.Key);
                        attributeName = key?.attributeName;
                        attributeType = persistentModelType.GetProperty(key.attributeName).PropertyType;
                    }

                    if (attributeName != null)
                    {
                        // The first letter is lowercased to match the property name, so "OwnerId"
                        // becomes "ownerId". Attributes that resolve to no name add no
                        // restriction.
                        attributeName = char.ToLowerInvariant(attributeName[0]) +
                                        attributeName.Substring(1);
                        criteria.Add(Restrictions.Eq(attributeName,
                            ManagementObjectManager.ConvertValueByType(attributeType, attributeValue.Value)));
                    }
                }

                // The delegation rules are applied to a clone, so the criteria stored for
                // VerifySubDelegation stays free of them.
                var clonedCriteria = (ICriteria) criteria.Clone();
                UpdateDelegationRules(clonedCriteria);

                // One row is enough. A null result means the current user cannot see any matching
                // row.
                object res = clonedCriteria.SetMaxResults(1).UniqueResult();
                if (res == null)
                {
                    error = true;
                    break;
                }

                criterias.Add(criteria);
            }

            if (error)
                return false;

            return VerifySubDelegation(criterias[0], criterias[1]);
        }

        /// <summary>
        /// For each control in the Roles template that the user has rules for, the user's filters
        /// are turned into include (OR) and exclude (AND NOT) conditions on mainCriteria. A filter
        /// that names a sub-delegation is first tested on a clone of subCriteria restricted by the
        /// linked sub-rule. The result is whether mainCriteria still returns a row.
        /// </summary>
        public static bool VerifySubDelegation(ICriteria mainCriteria,
            ICriteria subCriteria)
        {
            DelegationContext context = DelegationContext.GetCurrentContext();

            Type targetClass = mainCriteria.GetRootEntityTypeIfAvailable();

            var includedRoot = new Disjunction();
            var excludedRoot = new Conjunction();

            bool includedRootIsSet = false;
            bool excludedRootIsSet = false;
            foreach (DelegationControl delegationControl in
                     DelegationMapping.GetApplicableDelegationControlsForType(targetClass))
            {
                if (TemplateLoader.Get(TemplateType.Roles).delegationIdtoTabs.NotContainsKey(delegationControl.id))
                    continue; // only checking control that are used as rule

                // Rules come from DelegationsCache for the signed-in userId, not from the
                // internal-role dictionary.
                var value = Get(context.userId);
                if (value.NotContainsKey(delegationControl.id))
                    continue;
                // filters flattens all of the user's details, so the linked sub-detail can be
                // found by itemId and profileId whatever its delegationId.
                var filters = value.Values.SelectMany(list => list).ToList();

                foreach (var filter in value[delegationControl.id])
                {
                    List<object> isEmpty = new List<object>();
                    var find = new ManagementProfileDetail();
                    if (filter.subDelegationId > 0)
                    {
                        var clonedCriteria = (ICriteria) subCriteria.Clone();
                        // The sub-rule is built from the linked detail's own control and class
                        // type, and applied to the sub-criteria's root entity.
                        find = filters.Find(x =>
                            x.itemId == filter.subDelegationId && x.profileId == filter.profileId);
                        List<ReportRule> reportRules = find._filterObj;
                        Type source = clonedCriteria.GetRootEntityTypeIfAvailable();
                        DelegationControl subDc = DelegationManager.GetDelegationControl(find.delegationId);
                        Dictionary<string, string> sourcetoTargetPropertyMap =
                            DelegationManager.GetMatchingProperty(subDc, source, find._filterClassType);
                        AbstractCriterion subResult =
                            GetRule(subDc, sourcetoTargetPropertyMap, reportRules, source, find._filterClassType);
                        clonedCriteria.Add(subResult);
                        // isEmpty holds the sub-criteria rows that satisfy the sub-rule. It stays
                        // empty when the filter has no positive subDelegationId.
                        isEmpty = (List<object>) clonedCriteria.List<object>();
                    }

                    // The else branch runs for filters without a sub-delegation, for excluding
                    // filters, and for filters whose sub-query returned rows.
                    if (isEmpty.Count <= 0 && filter.subDelegationId != 0 && filter.toInclude)
                    {
                        /*We don't need to execute this condition block. Because,
                             if a DC discribes subfilters and query result is empty, there is no need to implement rule over this DC */
                    }
                    else
                    {
                        Dictionary<string, string> mainMatchingProperty =
                            DelegationManager.GetMatchingProperty(delegationControl, targetClass, filter._filterClassType);
                        AbstractCriterion
                            mainResult = GetRule(delegationControl, mainMatchingProperty,
                                filter._filterObj, targetClass, filter._filterClassType);

                        // find stays a blank detail with itemId 0 when no sub-delegation was
                        // looked up. Example: an including filter whose linked sub-detail excludes
                        // goes to excludedRoot as NOT(mainResult).
                        if (filter.toInclude && (find.itemId == 0 || (find.itemId > 0 && find.toInclude)))
                        {
                            includedRoot.Add(mainResult);
                            includedRootIsSet = true;
                        }
                        else
                        {
                            excludedRoot.Add(Restrictions.Not(mainResult));
                            excludedRootIsSet = true;
                        }
                    }
                }
            }

            // When no control contributed a rule, the check fails without querying.
            if (!includedRootIsSet && !excludedRootIsSet)
            {
                return false;
            }

            if (includedRootIsSet)
                mainCriteria.Add(includedRoot);
            if (excludedRootIsSet)
                mainCriteria.Add(excludedRoot);

            // List() returns every matching row, and any row at all counts as a pass.
            IList result = mainCriteria.List();
            return result.Count > 0;
        }
    }
}
