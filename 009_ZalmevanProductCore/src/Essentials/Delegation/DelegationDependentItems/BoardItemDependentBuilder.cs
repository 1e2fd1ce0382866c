/*
 * Records which items depend on a source board item. A builder collects the source's feature type
 * and id, plus a set of dependent ids per feature type. Persist then replaces the stored
 * BoardItemsWithDependentItems rows for that source in the current service. Calls must run in
 * order: a Create method picks the partition, ForSource sets the source, AddDependent or
 * SetDependents fill the map, and Persist writes. With recomputeRoles, Persist also rewrites the
 * per-role BoardItemsByRoles rows for the source under a role lock.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums.BoardItemPartitionType;

namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems
{
    using Zalmevan.Common.Utils;
    using Zalmevan.Configurations.Enums;

    /// <summary>
    /// Fields are public and mutable. One instance describes one source item and can be persisted
    /// again after more dependents are added.
    /// </summary>
    public class BoardItemDependentBuilder
    {
        public BoardItemPartitionType partitionType;
        public FeatureType featureType;
        public int itemId;
        /// <summary>
        /// Dependent item ids keyed by their feature type; each set drops repeated ids.
        /// </summary>
        public Dictionary<FeatureType, HashSet<int>> dependents = new Dictionary<FeatureType, HashSet<int>>();

        private BoardItemDependentBuilder(BoardItemPartitionType partitionType)
        {
            this.partitionType = partitionType;
        }
        public static BoardItemDependentBuilder CreateForDefault()
        {
            return new BoardItemDependentBuilder(Default);
        }

        public static BoardItemDependentBuilder CreateForPartition(BoardItemPartitionType partitionType)
        {
            return new BoardItemDependentBuilder(partitionType);
        }
        public BoardItemDependentBuilder ForSource(FeatureType featureType, int itemId)
        {
            this.featureType = featureType;
            this.itemId = itemId;
            return this;
        }
        public BoardItemDependentBuilder AddDependent(FeatureType dependentFeatureType, HashSet<int> dependentItems)
        {
            // Merges into any existing set, so two calls for one feature type with {1,2} and {2,3}
            // leave {1,2,3}.
            if (dependents.NotContainsKey(dependentFeatureType)) dependents[dependentFeatureType] = new HashSet<int>();
            foreach (var item in dependentItems)
                dependents[dependentFeatureType].Add(item);
            return this;
        }
        /// <summary>
        /// Keeps the caller's dictionary by reference, so later AddDependent calls change that same
        /// dictionary.
        /// </summary>
        public BoardItemDependentBuilder SetDependents(Dictionary<FeatureType, HashSet<int>> dependents)
        {
            this.dependents = dependents;
            return this;
        }
        public void Persist(bool recomputeRoles = false)
        {
            // A zero feature type means ForSource was never called, because the field still holds
            // its default.
            if (featureType == 0) throw new NotSupportedException("Need explicit call to ForSource");
            // The Default partition is written only during initial setup, a patch run or dev mode;
            // otherwise Persist returns without writing anything.
            if (partitionType == Default)
            {
                if (!ProductBase.IsInitialSetup() && !ProductBase.IsPatch() && !AppConfig.IsDevMode) return;
            }

            if (!MicroserviceContext.GetCurrentContext().IsSet)
            {
                Log.Error("Portal context is set to false");
                throw new Exception("portal data context required");
            }

            // Rows are scoped to the current product id from the microservice context, so zero is
            // rejected after the payload is logged.
            int serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            if (serviceId == 0)
            {
                Log.Error($"Serviced Id is required to register dependent items.[{featureType.ToString()},{itemId},{dependents.ToJsonString()}]");
                throw new NotSupportedException();
            }
            // Every stored dependent row for this partition, source and service is deleted first,
            // so Persist replaces the set rather than adding to it. An empty map leaves the source
            // with no rows.
            Conjunction deleteQueryConjunction = new Conjunction();
            deleteQueryConjunction.Add(Restrictions.Eq(nameof(BoardItemsWithDependentItems.partitionType), (int)partitionType));
            deleteQueryConjunction.Add(Restrictions.Eq(nameof(BoardItemsWithDependentItems.featureType), (int)featureType));
            deleteQueryConjunction.Add(Restrictions.Eq(nameof(BoardItemsWithDependentItems.itemId), itemId));
            deleteQueryConjunction.Add(Restrictions.Eq(nameof(BoardItemsWithDependentItems.serviceId), serviceId));
            DBService.DeleteDatabaseItems<BoardItemsWithDependentItems>(deleteQueryConjunction);
            List<BoardItemsWithDependentItems> dependentItems = new List<BoardItemsWithDependentItems>();
            // One row is built per dependent id, so {A:{1,2}, B:{3}} yields three rows.
            foreach (var (dependentFeatureType, dependentItemIds) in dependents)
            {
                var hashset = dependents[dependentFeatureType];
                var depdendentItemFeatureType = dependentFeatureType;
                foreach (var dependentItemId in hashset)
                {
                    dependentItems.Add(new BoardItemsWithDependentItems(serviceId, partitionType, featureType, itemId, depdendentItemFeatureType, dependentItemId));
                }
            }
            // Above 1000 rows the stream-writer bulk insert is used; smaller batches use plain
            // BulkInsert.
            if (dependentItems.Count > 1000)
                DBService.BulkInsertStreamWriter(dependentItems);
            else DBService.BulkInsert(dependentItems);

            if (recomputeRoles)
            {
                using (DelegationContext.App)
                {
                    // Selects the role rows in which the source item lists itself as its own
                    // dependent, one per role that holds the item.
                    var ddItemsByRoles = DBService.FetchDatabaseItems<BoardItemsByRoles>(Restrictions.Where<BoardItemsByRoles>(x => x.partitionType == (int)partitionType && x.featureType == (int)featureType && x.itemId == itemId && x.dependentItemFeatureType == (int)featureType && x.dependentItemId == itemId)).ToList();
                    foreach (var ddItemByRole in ddItemsByRoles)
                    {
                        // The role's lock object serializes this rewrite with other role-expansion
                        // work on the same role row.
                        lock (RoleExpand.GetLockObject(ddItemByRole))
                        {
                            // Clears all of this role version's rows for the source item, puts
                            // back the self row, then hands each freshly built dependent row to
                            // that role row's Insert.
                            DBService.DeleteDatabaseItems<BoardItemsByRoles>(Restrictions.Where<BoardItemsByRoles>(x => x.partitionType == (int)partitionType && x.profileId == ddItemByRole.profileId && x.profileType == ddItemByRole.profileType && x.version == ddItemByRole.version && x.featureType == (int)featureType && x.itemId == itemId));
                            DBService.Insert(ddItemByRole);
                            foreach (var bdItem in dependentItems)
                            {
                                ddItemByRole.Insert(bdItem);
                            }
                        }
                    }
                }
            }
        }
    }
}
