/*
 * Builds the NHibernate mapping for a tracking entity type. The constructor decides which columns
 * to map by checking, at runtime, which interfaces T implements. Scope columns come first, either
 * as a composite id or as plain properties. Name is then mapped for every T, followed by the
 * column group of each interface T implements: monitoring, costing, sync queue and
 * property-update-rule costing.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityTrackingMapping<T> : DynamicUpdatableClassMapping<T> where T : class, IEntity, IDynamicUpdatable
    {
        /// <summary>
        /// With the defaults, ScopeType and ScopeId together form the primary key. Passing isScoped
        /// false leaves both columns out of the mapping.
        /// </summary>
        public EntityTrackingMapping(bool isScoped = true, bool mapScopeTypeAndIdAsPrimaryKey = true)
        {
            if (isScoped)
            {
                if (mapScopeTypeAndIdAsPrimaryKey)
                {
                    // ScopeType and ScopeId together form the identifier, so one row is kept per
                    // scope pair.
                    ComposedId(map =>
                    {
                        map.Property(x => x.ScopeType);
                        map.Property(x => x.ScopeId);
                    });
                }
                else
                {
                    // The scope columns are still stored, but as ordinary properties outside the
                    // key.
                    Property(x => x.ScopeType);
                    Property(x => x.ScopeId);
                }
            }

            Property(x => x.Name);

            Type tType = typeof(T);
            // The generic constraint names only IEntity and IDynamicUpdatable, so each interface
            // is checked at runtime and every property expression casts x to reach that
            // interface's members.
            if (typeof(IMonitoringEntity).IsAssignableFrom(tType))
            {
                Property(x => ((IMonitoringEntity) x).AddedBy);
                Property(x => ((IMonitoringEntity) x).UpdatedBy);
                Property(x => ((IMonitoringEntity) x).AddedDate);
                Property(x => ((IMonitoringEntity) x).RecentlyTrackedDateTime);
                Property(x => ((IMonitoringEntity) x).UpdatedDate);
                Property(x => ((IMonitoringEntity) x).FilteredVia);
                Property(x => ((IMonitoringEntity) x).IsUnderTracking);
                Property(x => ((IMonitoringEntity) x).CanRemove);
            }

            if (typeof(ICostableEntity).IsAssignableFrom(tType))
            {
                Property(x => ((ICostableEntity) x).CostingStatus);
                Property(x => ((ICostableEntity) x).CostingOnHoldReason);
                Property(x => ((ICostableEntity) x).IsFreeUnit);
                Property(x => ((ICostableEntity) x).ConsumedTokens);
                Property(x => ((ICostableEntity) x).RequiredTokens);
                Property(x => ((ICostableEntity) x).LicenseModifiedDateTime);
                Property(x => ((ICostableEntity) x).RecentlyEnabledDateTime);
                Property(x => ((ICostableEntity) x).EnabledCount);
                // The dictionary is stored as a single jsonb column through JsonType rather than
                // as a separate table; the column type ties this mapping to a database that
                // supports jsonb.
                Property(x => ((ICostableEntity) x).SettingsChangedCount,
                    map =>
                    {
                        map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<Dictionary<string, int>>>();
                        map.Column(col => col.SqlType("jsonb"));
                    });
                // The list of transaction ids is serialized into one jsonb column in the same way.
                Property(x => ((ICostableEntity) x).TransactionIds,
                    map =>
                    {
                        map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<List<Guid>>>();
                        map.Column(col => col.SqlType("jsonb"));
                    });
            }

            // Sync queue entities also store their sync state, status and timing columns.
            if (typeof(ISyncQueueEntity).IsAssignableFrom(tType))
            {
                Property(x => ((ISyncQueueEntity) x).SyncId);
                Property(x => ((ISyncQueueEntity) x).SyncStatus);
                Property(x => ((ISyncQueueEntity) x).LastSyncTime);
                Property(x => ((ISyncQueueEntity) x).LastSuccessfulSyncTime);
                Property(x => ((ISyncQueueEntity) x).SyncPriority);
            }

            // Only this one extra column is mapped for such types; a type that is also
            // ICostableEntity still gets that column group from the block above.
            if (typeof(IPuRuleCostableEntity).IsAssignableFrom(tType))
            {
                Property(x => ((IPuRuleCostableEntity) x).CostingStatusChangeDateTime);
            }
        }
    }
}
