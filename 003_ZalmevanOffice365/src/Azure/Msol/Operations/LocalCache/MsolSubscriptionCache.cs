/*
 * Keeps a per-tenant, in-memory lookup of Microsoft 365 subscriptions. The lookup is loaded from
 * the database on first use or replaced by a list passed to CacheSubscriptions. Each subscription
 * is stored twice, under its SKU part number and under the lowercase text of its SKU ID, so both
 * getters read one map. When an ID is missing, GetSubscriptionFromSkuId asks MsolDataCollector to
 * collect subscriptions, drops the tenant's map and reloads it from the database. IDs still
 * missing after that are remembered per tenant so later misses skip the collection. Map access
 * goes through a lock keyed by tenant ID and a fixed suffix.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.Msol.Operations.LocalCache
{
    public static class MsolSubscriptionCache
    {
        private static Dictionary<int, Dictionary<string, MsolSubscription>> TenantIdVsSubscriptionDetails = new Dictionary<int, Dictionary<string, MsolSubscription>>();

        /// <summary>
        /// SKU IDs that were still absent after a forced collection, per tenant; an ID listed here
        /// skips further collection and reload.
        /// </summary>
        private static Dictionary<int, List<Guid>> UnknownSubscriptionIds = new Dictionary<int, List<Guid>>();

        private static readonly string subscriptionDetailsSuffix = "msolSubscriptionInfo";

        public static void CacheSubscriptions(int tenantId, List<MsolSubscription> subscriptions = null)
        {
            if (subscriptions == null)
            {
                lock (LockUtil.GetLockObject($"{tenantId}-{subscriptionDetailsSuffix}"))
                {
                    // Another caller may have filled the entry while this one waited, so an
                    // existing map is kept as is; this return also leaves the unknown list
                    // untouched.
                    if (TenantIdVsSubscriptionDetails.ContainsKey(tenantId)) return;

                    Dictionary<string, MsolSubscription> subscriptionDetails = new Dictionary<string, MsolSubscription>();

                    ICriterion criteriaToGetLicenseInfoOfParticularTenant = Restrictions.Eq("TenantId", tenantId);

                    foreach (var license in DBService.FetchDatabaseItems<MsolSubscription>(criteriaToGetLicenseInfoOfParticularTenant, null, 1000))
                    {
                        // For example, a subscription with part number P and SKU ID G can be found
                        // as P and as G's lowercase text; part numbers stay case-sensitive while
                        // IDs are normalised.
                        subscriptionDetails[license.SkuPartNumber] = license;

                        subscriptionDetails[license.SkuId.ToString().ToLower()] = license;
                    }

                    TenantIdVsSubscriptionDetails[tenantId] = subscriptionDetails;
                }
            }
            else
            {
                // The passed list replaces the cache outright, under the tenant lock.
                Dictionary<string, MsolSubscription> subscriptionDetails = new Dictionary<string, MsolSubscription>();

                foreach (var subscription in subscriptions)
                {
                    subscriptionDetails[subscription.SkuPartNumber] = subscription;

                    subscriptionDetails[subscription.SkuId.ToString().ToLower()] = subscription;
                }

                lock (LockUtil.GetLockObject($"{tenantId}-{subscriptionDetailsSuffix}"))
                {
                    TenantIdVsSubscriptionDetails[tenantId] = subscriptionDetails;
                }
            }
            // Building or replacing the map resets the tenant's unknown list, so IDs given up on
            // earlier get another collection attempt.
            UnknownSubscriptionIds[tenantId] = new List<Guid>();
        }

        public static MsolSubscription GetSubscriptionFromSkuPart(int tenantId, string skuPartNumber)
        {
            var subscriptionDetails = GetSubscriptionInfoForTenant(tenantId);

            // Uses the dictionary indexer, so an unknown part number throws KeyNotFoundException
            // rather than returning null.
            return subscriptionDetails[skuPartNumber];
        }

        public static MsolSubscription GetSubscriptionFromSkuId(int tenantId, Guid skuId)
        {
            var subscriptionDetails = GetSubscriptionInfoForTenant(tenantId);

            string skuIdInStringForm = skuId.ToString().ToLower();

            // Collects only when the ID is neither cached nor already listed as unknown, so each
            // missing ID triggers at most one remote collection until the list is reset.
            if (!subscriptionDetails.ContainsKey(skuIdInStringForm) && !UnknownSubscriptionIds[tenantId].Contains(skuId))
            {
                Log.Info("Msol Subscription with ID: " + skuIdInStringForm + " not found. Going to collect from Microsoft 365.");

                MsolDataCollector.CollectMsolSubscription(tenantId);
                lock (LockUtil.GetLockObject($"{tenantId}-{subscriptionDetailsSuffix}"))
                {
                    // Removing the entry makes GetSubscriptionInfoForTenant rebuild it from the
                    // database after the collection.
                    TenantIdVsSubscriptionDetails.Remove(tenantId);

                    subscriptionDetails = GetSubscriptionInfoForTenant(tenantId);
                }

                if (!subscriptionDetails.ContainsKey(skuIdInStringForm))
                {
                    Log.Info("The Subscription ID: " + skuIdInStringForm + " is not found even after refresh. Maintaining as Unknown.");
                    UnknownSubscriptionIds[tenantId].Add(skuId);
                    return null;
                }
            }

            return subscriptionDetails[skuIdInStringForm];
        }

        /// <summary>
        /// Returns the tenant's map, loading it through CacheSubscriptions on first access; the
        /// check and the load share the tenant lock.
        /// </summary>
        private static Dictionary<string, MsolSubscription> GetSubscriptionInfoForTenant(int tenantId)
        {
            //Ensure cache entry exist

            lock (LockUtil.GetLockObject($"{tenantId}-{subscriptionDetailsSuffix}"))
            {
                if (!TenantIdVsSubscriptionDetails.ContainsKey(tenantId))
                {
                    CacheSubscriptions(tenantId);
                }

                return TenantIdVsSubscriptionDetails[tenantId];
            }
        }
    }
}
