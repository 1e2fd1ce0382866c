/*
 * Maintains licensing state for tracked monitoring entities. Initialize rebuilds tracking
 * statistics and each registered type's add-on from stored tracking profiles, once unless forced.
 * Remove takes an entity out of tracking: it puts costable entities on hold first, lowers the
 * statistics, persists the cleared flags, refreshes caches and writes an audit entry. The token
 * methods sum per-type figures over every type in MonitoringEntity.Types.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public static class EntityTrackingLicensing
    {
        /// <summary>
        /// Set to true only after a full initialization pass succeeds, so a failed pass leaves it
        /// false and the next call retries without needing forceInitialize.
        /// </summary>
        static bool isInitialized;

        public static bool Initialize(bool forceInitialize = false)
        {
            try
            {
                if (!isInitialized || forceInitialize)
                {
                  // Cleared before any work so that an exception part way through makes Initialize
                  // return false rather than a stale true.
                  isInitialized = false;
                  EntityTrackingStatistics.Initialize(forceInitialize);
                  foreach (Type type in MonitoringEntity.Types.Values)
                  {
                    AddOn addOn = CostableEntityLicenser.GetAddOn(type.FullName);
                    // Each stored profile whose monitoringEntityConfigId matches the add-on's
                    // config id is applied to that add-on.
                    foreach (EntityTrackingProfileInfo profile in DBService
                      .FetchDatabaseItems<EntityTrackingProfileInfo>(Restrictions
                        .Where<EntityTrackingProfileInfo>(etp =>
                          etp.monitoringEntityConfigId == addOn.MonitoringEntityConfigId))) addOn.Update(profile);
                  }

                  // Runs only after every type's add-on has been updated from its profiles.
                  EntityTrackingStatistics.Compute(true);

                  isInitialized = true;
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; callers learn of them only through the false
                // return value.
                Log.Exception(e);
            }

            return isInitialized;
        }

        /// <summary>
        /// On a static method, Synchronized locks on the type, so concurrent removals run one at a
        /// time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static (bool, string) Remove<M>(this M mEntity) where M : class, IMonitoringEntity
        {
            // An entity that no longer exists is rejected before any licensing, statistics or
            // persistence change.
            if (!EntityHelper.IsExist(mEntity))
            {
                Log.Error("The monitoring entity : " + mEntity.ToJsonString(false) +
                          " is not available to remove from tracking.");
                return (false, "The '" + mEntity.Name + "' is not available to remove from tracking.");
            }

            if (mEntity is ICostableEntity costableEntity)
            {
                // An enabled costable entity must first be put on hold with reason
                // RemovedFromTracking; if that fails, removal stops with the licenser's message
                // and nothing is persisted.
                if (costableEntity.IsEnabled())
                {
                    (bool isOnHold, string message) = CostableEntityLicenser.OnHold(ref costableEntity,
                        CostingOnHoldReason.RemovedFromTracking, false, "");
                    if (!isOnHold)
                    {
                        Log.Info("Unable to remove from tracking '" + message + "'");
                        return (false, message);
                    }
                }

                // When scoping is off for M, statistics are counted under scope type 0 and id 0.
                int scopeType = 0;
                int scopeId = 0;
                if (MonitoringEntityConfig.IsScopeEnabled<M>())
                {
                    scopeType = mEntity.ScopeType;
                    scopeId = mEntity.ScopeId;
                }

                // Passes -1 for this type, scope and the entity's current CostingStatus;
                // non-costable entities never reach this call.
                EntityTrackingStatistics.UpdateForType(typeof(M), scopeType, scopeId, -1, costableEntity.CostingStatus);
            }

            DBService.DynamicUpdate(mEntity, m =>
            {
                m.IsUnderTracking = false;
                m.CanRemove = false;
            });

            // Caches are refreshed after the database update so that cached copies carry the
            // cleared tracking flags.
            if (mEntity is ITableCache)
                TableCache.PutForType(mEntity.GetType(), mEntity, false);

            if (typeof(IScope).IsAssignableFrom(mEntity.GetType()))
                ScopeInfoCache.Put((IScope) mEntity);

            // Auditing and the OnRemove hook run after persistence; OnRemove is wrapped in
            // ExceptionUtil.Try.
            MonitoringEntityAudit.Add(mEntity, ActionName.RemoveFromTracking);
            ExceptionUtil.Try(() => mEntity.OnRemove());

            return (true, "The '" + mEntity.Name + "' is removed successfully.");
        }

        public static float GetTotalConsumedTokensForAllMonitoringEntity()
        {
            float totalTokens = 0f;
            foreach (Type type in MonitoringEntity.Types.Values)
                totalTokens += CostableEntityHelper.GetTotalConsumedTokensForType(type);
            return totalTokens;
        }

        /// <summary>
        /// Per type this adds required minus available tokens, so a type with surplus lowers the
        /// total: required 10 and available 15 adds -5.
        /// </summary>
        public static float GetTotalTokensRequiredToEnableOnHoldMonitoringEntity()
        {
            float totalTokens = 0f;
            foreach (Type type in MonitoringEntity.Types.Values)
                totalTokens += CostableEntityHelper.GetRequiredTokensForType(type, null) -
                               CostableEntityLicenser.AvailableTokens(type);
            return totalTokens;
        }
    }
}
