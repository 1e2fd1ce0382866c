/*
 * Keeps an in-memory, per-tenant lookup of subscribed SKUs. Each SKU is stored twice in one
 * dictionary, under its SkuPartNumber and under its lowercase SkuId string. A tenant's map is
 * either loaded from the database on first lookup or replaced wholesale from a supplied list. Each
 * fill also resets the tenant's unknown-id list to empty.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.LocalCache
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Persistence;

    using NHibernate.Criterion;

    using NHibernate
        ;

    public class SubscriptionCache
    {
        private static ConcurrentDictionary<int, Dictionary<string, SubscribedSku>> TenantIdVsSubscriptionDetails;
        private static ConcurrentDictionary<int, List<Guid>> UnknownSubscriptionIds;
        private static readonly string subscriptionDetailsSuffix = "SubscriptionInfo";

        static SubscriptionCache()
        {
            TenantIdVsSubscriptionDetails = new ConcurrentDictionary<int, Dictionary<string, SubscribedSku>>();
            UnknownSubscriptionIds = new ConcurrentDictionary<int, List<Guid>>();
        }

        /// <summary>
        /// With no list, the map is loaded from the database under a per-tenant lock. The
        /// ContainsKey check inside the lock means concurrent first lookups fetch only once. An
        /// already cached tenant returns early without resetting UnknownSubscriptionIds. A supplied
        /// list replaces the map without taking the lock.
        /// </summary>
        public static void CacheSubscriptions(int tenantId, List<SubscribedSku> subscriptions = null)
        {
            if (subscriptions == null)
            {
                lock (LockUtil.GetLockObject($"{tenantId}-{subscriptionDetailsSuffix}"))
                {
                    if (TenantIdVsSubscriptionDetails.ContainsKey(tenantId)) return;
                    Dictionary<string, SubscribedSku> subscriptionInfo = new Dictionary<string, SubscribedSku>();
                    SimpleExpression criterion = Restrictions.Eq("tenantId", tenantId);
                    foreach (SubscribedSku subscription in DBService.FetchDatabaseItems<SubscribedSku>(criterion, null, 1000))
                    {
                        // Part numbers and ids share one key space, and later entries overwrite
                        // earlier ones, so two SKUs with the same part number leave only the last
                        // one.
                        subscriptionInfo[subscription.SkuPartNumber] = subscription;
                        subscriptionInfo[subscription.SkuId.ToString().ToLower()] = subscription;
                    }

                    TenantIdVsSubscriptionDetails[tenantId] = subscriptionInfo;
                }
            }
            else
            {
                Dictionary<string, SubscribedSku> subscriptionInfo = new Dictionary<string, SubscribedSku>();
                foreach (SubscribedSku subscription in subscriptions)
                {
                    subscriptionInfo[subscription.SkuPartNumber] = subscription;
                    subscriptionInfo[subscription.SkuId.ToString().ToLower()] = subscription;
                }

                TenantIdVsSubscriptionDetails[tenantId] = subscriptionInfo;
            }

            UnknownSubscriptionIds[tenantId] = new List<Guid>();
        }

        public static SubscribedSku GetSubscriptionFromSkuPart(int tenantId, string skuPartNumber)
        {
            Dictionary<string, SubscribedSku> subscriptionInfo = GetSubscriptionInfoForTenant(tenantId);
            // The indexer throws KeyNotFoundException for an unknown part number, unlike
            // GetSubscriptionFromSkuId, which returns null; the match is case-sensitive.
            return subscriptionInfo[skuPartNumber];
        }

        public static SubscribedSku GetSubscriptionFromSkuId(int tenantId, Guid skuId)
        {
            // Lowercased to match how ids were keyed in CacheSubscriptions.
            var skuIdString = skuId.ToString().ToLower();
            Dictionary<string, SubscribedSku> subscriptionInfo = GetSubscriptionInfoForTenant(tenantId);
            if (subscriptionInfo.ContainsKey(skuIdString)) 
                return subscriptionInfo[skuIdString];
            return null;
        }

        private static Dictionary<string, SubscribedSku> GetSubscriptionInfoForTenant(int tenantId)
        {
            // First access for a tenant triggers the database load.
            if (!TenantIdVsSubscriptionDetails.ContainsKey(tenantId))
            {
                CacheSubscriptions(tenantId, null);
            }

            return TenantIdVsSubscriptionDetails[tenantId];
        }
    }
}
