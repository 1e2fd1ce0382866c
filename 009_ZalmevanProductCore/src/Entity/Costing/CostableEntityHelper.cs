using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Reflection;

namespace Zalmevan.ProductCore.Entity.Costing
{
    public class CostableEntityHelper
    {
        private static MethodInfo GetRequiredTokensMethodInfo = typeof(CostableEntityHelper).GetMethod(nameof(GetRequiredTokens), BindingFlags.Static | BindingFlags.Public);
        private static MethodInfo GetRequiredTokensToInvalidateFreeMethodInfo = typeof(CostableEntityHelper).GetMethod(nameof(GetRequiredTokensToInvalidateFree), BindingFlags.Static | BindingFlags.Public);


        /// <summary>
        /// Counts entities that are enabled, plus on-hold entities held because they were deleted
        /// or over the token limit; any other on-hold reason is left out.
        /// </summary>
        internal static ICriterion EnabledAndOnholdEntitiesCriteria = Restrictions.Where<ICostableEntity>(c => c.CostingStatus == (int)CostingStatus.Enable ||
                                                                                                               (c.CostingStatus == (int)CostingStatus.OnHold &&
                                                                                                                (c.CostingOnHoldReason == (int)CostingOnHoldReason.RemovedFromTracking ||
                                                                                                                 c.CostingOnHoldReason == (int)CostingOnHoldReason.HasNotEnoughTokensToEnable)));

        /// <summary>
        /// Throws NullReferenceException if no add-on is registered for the type's full name.
        /// </summary>
        internal static float GetTotalConsumedTokensForType(Type entityType)
        {
            return Essentials.License.TokenTransaction.GetConsumedTokens(CostableEntityLicenser.GetAddOn(entityType.FullName).MonitoringEntityConfigId);
        }
        internal static float GetTotalConsumedTokensForType(Type entityType, int scopeType, int scopeId)
        {
            return Essentials.License.TokenTransaction.GetConsumedTokens(CostableEntityLicenser.GetAddOn(entityType.FullName).MonitoringEntityConfigId, scopeType, scopeId);
        }


        /// <summary>
        /// Get required tokens for Enabled Entity.
        /// If the enabled entity count is greater than FreeLimit (in AddOn), then the redundant enabled entity's tokens will be counted otherwise 0 returned.
        /// </summary>
        /// <param name="mEntityType"></param>
        /// <param name="criterion"></param>
        /// <returns></returns>
        public static float GetRequiredTokensForType(Type mEntityType, ICriterion criterion = null)
        {
            // Calls GetRequiredTokens<T> through reflection for a type only known at runtime; the
            // result is unboxed to float.
            return (float)GenericUtil.InvokeGenericMethod(
                GetRequiredTokensMethodInfo,
                mEntityType,
                null,
                new object[] { criterion });
        }

        /// <summary>
        /// Get required tokens for Enabled Entity.
        /// If the enabled entity count is greater than FreeLimit (in AddOn), then the redundant enabled entity's tokens will be counted otherwise 0 returned.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="criterion"></param>
        /// <returns></returns>
        public static float GetRequiredTokens<T>(ICriterion criterion = null) where T : class, ICostableEntity
        {
            var result = 0f;
            try
            {
                var addon = CostableEntityLicenser.GetAddOn(typeof(T).FullName);
                var freeLimit = addon.GetFreeLimit();

                //get total count
                var totalCount = EntityHelper.GetCount<T>(EnabledAndOnholdEntitiesCriteria);
                // The free limit is checked against the count of every enabled and held entity,
                // with no added criterion or partition filter. Example: free limit 10 and count 10
                // gives 0; count 11 sums RequiredTokens across all matching rows, not just the one
                // above the limit.
                if (totalCount <= freeLimit)
                    return result;
                else
                {
                    using var session = DBService.GetSession(false);

                    var projections = Projections.ProjectionList().Add(Projections.Sum<T>(e => e.RequiredTokens));
                    var iCriteria = session.CreateCriteria<T>().SetProjection(projections);

                    iCriteria.Add(EnabledAndOnholdEntitiesCriteria);
                    if (criterion is not null)
                        iCriteria.Add(criterion);

                    // Partitioned types are limited to the current partition id so that other
                    // partitions' rows are not summed.
                    if (typeof(IPartitionRecord).IsAssignableFrom(typeof(T)))
                        iCriteria.Add(Restrictions.Eq("partitionId", PartitionRecordManager.GetUpdatedPartitionId<T>()));

                    var list = iCriteria.List();

                    // SUM gives null when no rows match, and that is turned into 0. Any exception
                    // is logged and also yields 0.
                    result = (list.Count > 0 && list[0] != null) ? (float)list[0] : 0;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }


        /// <summary>
        /// Get required tokens of Free Enabled Entity 
        /// </summary>
        /// <param name="mEntityType"></param>
        /// <returns></returns>
        public static float GetRequiredTokensToInvalidateFreeForType(Type mEntityType)
        {
            return (float)GenericUtil.InvokeGenericMethod(
                GetRequiredTokensToInvalidateFreeMethodInfo,
                mEntityType,
                null,
                new object[0]);
        }

        /// <summary>
        /// Get required tokens of Free Enabled Entity 
        /// Fetches Using MaxResults = 1000 because max Sum is around 20 tokens, 20*1000 = 20,000 which is well under the 2,000,000 
        /// product token limit 
        /// Queries with 10,000 offset and 1,000 results don't completely fail but there is a huge performance penalty.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static float GetRequiredTokensToInvalidateFree<T>() where T : class, ICostableEntity
        {
            var result = 0f;
            try
            {
                // Runs under the application delegation context, so the fetch is not narrowed by
                // the caller's delegation scope.
                using var delegationContext = DelegationContext.App;
                // Only the first 1000 free units are read and summed; any beyond that are not
                // counted.
                foreach (var item in DBService.FetchDatabaseItems<T>(Restrictions.Where<ICostableEntity>(e => e.IsFreeUnit), null, 1000))
                    result += CostableEntityLicenser.TotalTokensRequired(item);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }
    }
}
