/*
 * Stores and queries rows that link a configuration profile and a board item to a dependent item,
 * and uses them to decide which board items the current caller may reach. Insert copies a
 * generated BoardItemsWithDependentItems into a row and stores it. VerifyAccess,
 * FetchUniqueBoardItems and FetchBoardItems build NHibernate criteria limited to the caller's
 * profiles, mostly through UpdateRules, which reads the current DelegationContext.
 * ScanForNewBoardItems finds board items of expandable delegation types that a role has no row for
 * yet, and backs HasNewBoardItem and GetNewBoardItems. BoardItemsByRolesMap maps the type to its
 * table with a nine-column composite id.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems
{
    /// <summary>
    /// Each row ties one profile version to one board item, named by featureType and itemId, and to
    /// one dependent item. The subqueries below match featureType and itemId against BoardItem's
    /// type and id columns.
    /// </summary>
    public class BoardItemsByRoles : IConfigurationProfileInfoBasic
    {
        public virtual int serviceId { get; set; }
        public virtual int partitionType { get; set; }
        public virtual int profileId { get; set; }
        public virtual int profileType { get; set; }
        public virtual int version { get; set; }
        public virtual string name { get; set; }
        public virtual int featureType { get; set; }
        /// <summary>
        /// Together with featureType, identifies the board item that the rest of the file pairs
        /// with BoardItem.id.
        /// </summary>
        public virtual int itemId { get; set; }
        /// <summary>
        /// The dependentItem pair is what VerifyAccess and DoesRoleHasAccessToManagementActions
        /// search on.
        /// </summary>
        public virtual int dependentItemFeatureType { get; set; }
        public virtual int dependentItemId { get; set; }
        /// <summary>
        /// Equality covers the profile, version, board item and dependent item, so two rows for
        /// one board item with different dependent items compare unequal, as the mapped composite
        /// id tells them apart.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // Null, or any object that is not a BoardItemsByRoles, is never equal.
            if (obj != null)
                if (obj is BoardItemsByRoles)
                {
                    BoardItemsByRoles t = (BoardItemsByRoles)obj;
                    return t.profileId == this.profileId &&
                        t.profileType == this.profileType &&
                        t.version == this.version &&
                        t.featureType == this.featureType &&
                        t.itemId == this.itemId &&
                        t.dependentItemFeatureType == this.dependentItemFeatureType &&
                        t.dependentItemId == this.dependentItemId;
                }
            return false;

        }

        public override int GetHashCode()
        {
            // Hash is built from the same seven fields Equals compares, so objects that are equal
            // always hash alike; serviceId and partitionType are left out of both.
            return string.Join("|", new int[] { profileId, profileType, version, featureType, itemId, dependentItemFeatureType, dependentItemId }).GetHashCode();
        }

        /// <summary>
        /// Fields are copied and the row is stored only when the argument's runtime type is exactly
        /// BoardItemsWithDependentItems, since GetType is compared, so a subclass is ignored.
        /// profileId, profileType, version and name are not copied and keep whatever this instance
        /// already holds. The instance is returned whether or not anything was stored.
        /// </summary>
        public virtual object Insert(object delegationItem)
        {
            if (delegationItem != null && delegationItem.GetType() == typeof(BoardItemsWithDependentItems))
            {
                var generatedItem = (BoardItemsWithDependentItems)delegationItem;
                this.partitionType = generatedItem.partitionType;
                this.serviceId = generatedItem.serviceId;
                this.featureType = generatedItem.featureType;
                this.itemId = generatedItem.itemId;
                this.dependentItemFeatureType = generatedItem.dependentItemFeatureType;
                this.dependentItemId = generatedItem.dependentItemId;
                DBService.Insert(this);
            }
            return this;
        }

        /// <summary>
        /// Check whether the item matches any of the current user rules
        /// </summary>
        public static bool VerifyAccess(FeatureType featureType, int id)
        {
            // Any exception, including the UnauthorizedAccessException thrown below, is logged and
            // ends in false, so a failure denies access.
            try
            {
                var delegationContext = DelegationContext.GetCurrentContext();
                var microserviceContext = MicroserviceContext.GetCurrentContext();
                // System scope grants access without running any query.
                if (delegationContext.isSystemScope)
                {
                    return true;
                }
                bool hasAnyRule = false;
                // Base condition: a row whose dependent item is the requested feature type and id;
                // profile limits are ANDed onto it below.
                Junction condition = new Conjunction()
                    .Add(
                        Restrictions.And(
                            Restrictions.Eq("dependentItemFeatureType", (int)featureType),
                            Restrictions.Eq("dependentItemId", id)
                    )
                );
                // When a microservice request names a resource, the profiles come from that
                // resource's roles; otherwise UpdateRules supplies them from the delegation
                // context.
                if (microserviceContext.IsSet && microserviceContext.requestedResource != null)
                {
                    if (microserviceContext.requestedResource.VerifyAccess())
                    {
                        var requestedProfiles = microserviceContext.requestedResource.ListRoles();
                        var isImpersonated = delegationContext.impersonation.isSet && delegationContext.impersonation.roleId != 0;
                        // A resource with no roles throws, which the catch turns into false.
                        if (requestedProfiles.Any())
                        {
                            Disjunction query = new Disjunction();
                            // Each profile type with a non-empty id list adds an OR branch.
                            // Example: ROLE with ids 3 and 7 becomes profileType = ROLE AND
                            // profileId IN (3, 7). Types with empty lists are skipped; if all are
                            // empty, hasAnyRule stays false and no query runs.
                            foreach (var (profileType, rIds) in requestedProfiles)
                            {
                                if (rIds.Any())
                                {
                                    Junction subQuery = new Conjunction()
                                        .Add(Restrictions.Eq("profileType", (int)profileType))
                                        .Add(Restrictions.In("profileId", rIds));
                                    query.Add(subQuery);
                                    hasAnyRule = true;
                                }
                            }
                            condition.Add(query);
                        }
                        else
                            throw new UnauthorizedAccessException("User has no roles on resource : " + microserviceContext.requestedResource.resourceType);
                    }
                    else
                        throw new UnauthorizedAccessException("resource : " + microserviceContext.requestedResource.resourceType);

                }
                else
                {
                    // UpdateRules always adds a restriction, at worst one matching nothing, so
                    // setting hasAnyRule here cannot open up unrestricted rows.
                    Conjunction query = new Conjunction();
                    UpdateRules(query);
                    condition.Add(query);
                    hasAnyRule = true;
                }
                // Access holds only if at least one row matches both the dependent item and a
                // permitted profile.
                if (hasAnyRule)
                    return DBService.FetchDatabaseFirstItem<BoardItemsByRoles>(condition) != null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Grouping by featureType and itemId returns each board item once, however many profiles
        /// or dependent items point at it. In system scope UpdateRules adds a condition that
        /// matches nothing, so the result is empty.
        /// </summary>
        public static IEnumerable<object> FetchUniqueBoardItems()
        {
            var multiResult = Projections.ProjectionList()
                                .Add(Projections.GroupProperty("featureType"))
                                .Add(Projections.GroupProperty("itemId"));
            Conjunction rules = new();
            UpdateRules(rules);
            return DBService.FetchDatabaseItemsByProjection<BoardItemsByRoles>(rules, multiResult);
        }

        /// <summary>
        /// This is an iterator, so the context is read and the queries run only when enumeration
        /// starts, not when the method is called.
        /// </summary>
        public static IEnumerable<BoardItem> FetchBoardItems(ICriterion restrictions)
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            Conjunction rules = new();
            // A super admin who is not impersonating gets every board item that matches the
            // restrictions, and the rule-based items are not fetched again.
            if (!delegationContext.impersonation.isSet && delegationContext.user.isSuperAdmin)
            {
                IEnumerable<BoardItem>? adminCore = DBService.FetchDatabaseItems<BoardItem>(restrictions);
                foreach (var item in adminCore)
                    yield return item;
                yield break;
            }
            UpdateRules(rules);
            var unionedRestriction = DetachedCriteria.For<BoardItemsByRoles>()
                .SetProjection(Projections.ProjectionList()
                            .Add(Projections.Property("featureType"))
                            .Add(Projections.Property("itemId")))
                .Add(rules);
            // Keeps BoardItem rows whose (type, id) pair appears among the (featureType, itemId)
            // pairs allowed by the caller's rules.
            MultiPropertiesSubqueryExpression subQuery = new(new[] { "type", "id" }, "in", unionedRestriction, false);
            // The fetch runs inside the DelegationContext.App scope. Because of yield, the scope
            // is disposed only when enumeration ends or the enumerator is disposed.
            using (DelegationContext.App)
            {
                IEnumerable<BoardItem>? items = DBService.FetchDatabaseItems<BoardItem>(Restrictions.And(restrictions, subQuery));
                foreach (var item in items)
                    yield return item;
            }
        }

        /// <summary>
        /// Set enough condition query to restrict result to valid non transient data
        /// </summary>
        /// <param name="condition">container of all conditions</param>
        public static void UpdateRules(Conjunction condition)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                if (context.isSystemScope)
                {
                    // The exception is caught below and becomes a condition that matches nothing.
                    throw new NotSupportedException();
                }
                var profileIds = new List<int>();
                // Role impersonation takes precedence over account impersonation and the real
                // user, and limits rows to that single role profile.
                if (context.impersonation.isSet && context.impersonation.roleId != 0)
                {
                    condition.Add(
                        Restrictions.And(
                            Restrictions.Eq("profileType", (int)ConfigurationProfileType.ROLE_PROFILE),
                            Restrictions.Eq("profileId", context.impersonation.roleId)
                        )
                    );
                }
                else if ((context.impersonation.isSet && context.impersonation.accountId != 0) || context.userId != 0)
                {
                    // An impersonated account replaces the real user id; an impersonation without
                    // an account keeps the real user id, which is then what allowed this branch.
                    var userId = context.impersonation.isSet && context.impersonation.accountId != 0 ? context.impersonation.accountId : context.userId;
                    // The subquery lists the (profileType, profileId) pairs recorded in
                    // UserDelegationSettings for this user under the ManagementProfileInfo rule
                    // type. Rows match when their own pair is in that list.
                    DetachedCriteria subQuery = DetachedCriteria.For<UserDelegationSettings>()
                        .SetProjection(Projections.ProjectionList()
                                .Add(Projections.Property("profileType"))
                                .Add(Projections.Property("profileId")))
                        .Add(Restrictions.Eq("ruleType", (int)Persistence.RuleType.ManagementProfileInfo))
                        .Add(Restrictions.Eq("userProfileId", userId));
                    MultiPropertiesSubqueryExpression querySubQuery = new(new[] { "profileType", "profileId" }, "in", subQuery, false);
                    condition.Add(querySubQuery);
                }
                else
                {
                    // With no role, no impersonated account and no user id, the SQL 1=0 makes
                    // every query built on this condition return nothing.
                    condition.Add(Expression.Sql("1=0"));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Errors also add 1=0, so a failure yields an empty result rather than
                // unrestricted rows.
                condition.Add(Expression.Sql("1=0"));
            }
        }

        /// <summary>
        /// Returns whether any unlinked board item exists, plus the list of those items when
        /// fetchBoardItems is true and an empty list otherwise.
        /// </summary>
        private static (bool, List<BoardItem>) ScanForNewBoardItems(int roleId, bool fetchBoardItems)
        {
            try
            {
                // Only delegation controls that apply to BoardItem and whose MapById entry has
                // expandDelegationItems set are tracked.
                int[] trackableDelegations = DelegationMapping
                        .getAvaibleDelegationControlsForType(typeof(BoardItem))
                        .Where(x => DelegationManager.MapById[x].expandDelegationItems)
                        .ToArray();
                // Feature types that map to 0 are dropped, so they never appear in the type
                // filter.
                int[] delegationFeatureTypes = trackableDelegations
                    .Select(x => (int)DelegatedItemCache.GetFeatureTypeFromDelegationId(x))
                    .Where(x => x != 0).ToArray();
                var profile = ConfigurationProfileInfo.Get<ManagementProfileInfo>(roleId);
                // Roles whose management profiles include no tracked delegation skip the queries
                // and fall through to (false, empty list).
                if (profile.managementProfiles.Any(x => trackableDelegations.Contains(x.delegationId)))
                {
                    using (DelegationContext.App)
                    using (DelegationContext.ImpersonatedContext(0, profile.managementProfiles, ImpersonationType.Logic))
                    {
                        var unionedRestriction = DetachedCriteria.For<BoardItemsByRoles>()
                            .SetProjection(Projections.ProjectionList()
                                        .Add(Projections.Property("featureType"))
                                        .Add(Projections.Property("itemId")))
                            .Add(Restrictions.Eq("profileId", profile.profileId))
                            .Add(Restrictions.Eq("profileType", (int)ConfigurationProfileType.ROLE_PROFILE));
                        // "not in" keeps board items that have no row yet for this role profile,
                        // which is what counts as new.
                        MultiPropertiesSubqueryExpression subQuery = new(new[] { "type", "id" }, "not in", unionedRestriction, false);

                        Junction rules = new Conjunction()
                            .Add(Restrictions.In("type", delegationFeatureTypes))
                            .Add(subQuery);
                        // Two queries run here: a first-item check for the flag and a full fetch
                        // for the list.
                        if (fetchBoardItems)
                            return new(DBService.FetchDatabaseFirstItem<BoardItem>(rules) != null, DBService.FetchDatabaseItems<BoardItem>(rules).ToList());
                        return new(DBService.FetchDatabaseFirstItem<BoardItem>(rules) != null, new List<BoardItem>());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return (false, new List<BoardItem>());
        }

        /// <summary>
        /// Only the existence check runs; no list is built.
        /// </summary>
        public static bool HasNewBoardItem(int profileId)
        {
            return ScanForNewBoardItems(profileId, fetchBoardItems: false).Item1;
        }

        /// <summary>
        /// Works only under role impersonation, scanning that role; any other context gets an empty
        /// list without querying.
        /// </summary>
        public static List<BoardItem> GetNewBoardItems(bool fetchBoardItems = true)
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            if (delegationContext.impersonation.isSet && delegationContext.impersonation.roleId != 0)
                return ScanForNewBoardItems(delegationContext.impersonation.roleId, true).Item2;
            else
                return new List<BoardItem>();
        }

        /// <summary>
        /// Removes every row for the profile's type and id, across all versions, services and
        /// items.
        /// </summary>
        public static void DeleteExistingData(ConfigurationProfileInfo profileInfo)
        {
            DBService.DeleteDatabaseItems<BoardItemsByRoles>(Restrictions.Where<BoardItemsByRoles>(x => x.profileType == profileInfo.profileType && x.profileId == profileInfo.profileId));
        }

        /// <summary>
        /// Returns true at once if the role's management profiles include ManagementActions or the
        /// workflow profile's configuration id. Otherwise it checks for any row linking this
        /// profile to an action-feature dependent item.
        /// </summary>
        public static bool DoesRoleHasAccessToManagementActions(ManagementProfileInfo profile)
        {
            var workflowDelegationId = ConfigurationProfileCache.GetConfigByClassType(typeof(WorkflowProfile).ToString()).id;
            if (profile.managementProfiles != null && profile.managementProfiles.Any(x => new int[] { EssentialsDelegationControl.ManagementActions.id, workflowDelegationId }.Contains(x.delegationId)))
                return true;
            Junction query = new Conjunction().Add(Restrictions.Eq("profileType", (int)profile.profileType))
            .Add(Restrictions.Eq("profileId", profile.profileId))
            .Add(Restrictions.Eq("dependentItemFeatureType", (int)FeatureType.ACTION_FEATURE));
            // The lookup runs inside DelegationContext.App, so it is not narrowed by the caller's
            // own rules.
            using (DelegationContext.App)
            {
                return DBService.FetchDatabaseFirstItem<BoardItemsByRoles>(query) != null;
            }
        }
    }

    public class BoardItemsByRolesMap : ClassMapping<BoardItemsByRoles>
    {
        /// <summary>
        /// The table name is a fixed prefix plus the class name run through
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = "productcore_delegation_" + StringUtil.CamelCaseToUnderscroreCase("BoardItemsByRoles");

        public BoardItemsByRolesMap()
        {
            Table(tableName);
            // The key includes serviceId and partitionType, which Equals and GetHashCode leave
            // out.
            ComposedId(map =>
            {
                map.Property(x => x.serviceId);
                map.Property(x => x.profileType);
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.featureType);
                map.Property(x => x.itemId);
                map.Property(x => x.dependentItemFeatureType);
                map.Property(x => x.dependentItemId);
                map.Property(x => x.partitionType);
            });
            // name is the only mapped column outside the composite key.
            Property(x => x.name);
        }
    }
}
