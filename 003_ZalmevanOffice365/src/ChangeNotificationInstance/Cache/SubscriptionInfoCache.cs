/*
 * Keeps an in-memory copy of the subscription table in two two-level maps: one keyed by tenant and
 * id, the other by tenant and opaqueString. Initialize discards both maps and reloads every row in
 * one session. Put writes to the cache and then to the database. The getters read only the maps,
 * so rows changed elsewhere appear only after Initialize runs again, as
 * DeleteByNotificationEndpointKey does.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using NHibernate;

namespace Zalmevan.Office365.ChangeNotificationInstance.Cache
{

    public static class SubscriptionInfoCache
    {
        /// <summary>
        /// Set only after a full load succeeds, so it stays false if loading throws.
        /// </summary>
        public static Boolean isInitialized = false;
        /// <summary>
        /// Outer key is tenantIdInt. Inner key is opaqueString alone, so rows that differ only in
        /// subscriptionType share one slot and the last one added wins.
        /// </summary>
        public static Dictionary<Int32, Dictionary<String, Subscription>> BySubscriptionTypeOpaqueString;
        public static Dictionary<Int32, Dictionary<String, Subscription>> BySubscriptionId;
        /// <summary>
        /// Initialize catches and logs its own exceptions, so a failed load leaves empty maps
        /// rather than failing type initialization.
        /// </summary>
        static SubscriptionInfoCache()
        {
            isInitialized = false;
            Initialize();
        }


        public static void Initialize(bool forceInitialize = true)
        {
            // Because forceInitialize defaults to true, every call without an argument rebuilds
            // the cache. The non-short-circuit | evaluates both operands, which has no side effect
            // here.
            if (!isInitialized | forceInitialize)
            {
                try
                {
                    // Both maps are replaced before the query runs, so a failed query leaves them
                    // empty, not stale.
                    BySubscriptionId = new Dictionary<int, Dictionary<string, Subscription>>();
                    BySubscriptionTypeOpaqueString = new Dictionary<int, Dictionary<string, Subscription>>();
                    IList<Subscription> results;
                    using (ISession session = ProductCore.Persistence.DBService.GetSession())
                    {
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            // Loads every row with no filter, for all tenants.
                            results = session.CreateCriteria<Subscription>().List<Subscription>();
                            transaction.Commit();
                        }
                    }
                    foreach (Subscription item in results)
                    {
                        AddOrUpdate(item);
                    }
                    isInitialized = true;
                }
                catch (Exception we)
                {
                    Log.Exception(we);
                }
            }
        }



        private static void AddOrUpdate(Subscription item)
        {
            AddOrUpdateBySubscriptionId(item);
            AddOrUpdateBySubscriptionTypeOpaqueString(item);
        }
        private static void AddOrUpdateBySubscriptionTypeOpaqueString(Subscription item)
        {
            // Creates the missing tenant and key entries and then assigns, so a repeated key
            // overwrites the earlier item.
            if (BySubscriptionTypeOpaqueString.NotContainsKey(item.tenantIdInt)) BySubscriptionTypeOpaqueString.Add(item.tenantIdInt, new Dictionary<string, Subscription>());
            if (BySubscriptionTypeOpaqueString[item.tenantIdInt].NotContainsKey(item.opaqueString)) BySubscriptionTypeOpaqueString[item.tenantIdInt].Add(item.opaqueString, null);
            BySubscriptionTypeOpaqueString[item.tenantIdInt][item.opaqueString] = item;
        }


        private static void AddOrUpdateBySubscriptionId(Subscription item)
        {
            if (BySubscriptionId.NotContainsKey(item.tenantIdInt)) BySubscriptionId.Add(item.tenantIdInt, new Dictionary<string, Subscription>());
            if (BySubscriptionId[item.tenantIdInt].NotContainsKey(item.id)) BySubscriptionId[item.tenantIdInt].Add(item.id, null);
            BySubscriptionId[item.tenantIdInt][item.id] = item;
        }

        /// <summary>
        /// Returns null for an unknown tenant or key. The lookup exception is swallowed without
        /// logging.
        /// </summary>
        public static Subscription GetByOpagueId(Int32 tenantId, String opagueString)
        {
            try
            {
                return BySubscriptionTypeOpaqueString[tenantId][opagueString];
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static void Put(Subscription item)
        {
            try
            {
                // The cache is updated before the database write. If TryInsertOrUpdate throws, the
                // item stays cached but is logged as an error.
                AddOrUpdate(item);
                ProductCore.Persistence.DBService.TryInsertOrUpdate(item);
            }
            catch (Exception we)
            {
                Log.Exception(we);
            }
        }

        /// <summary>
        /// Also returns null on a miss, but unlike GetByOpagueId it logs the KeyNotFoundException.
        /// </summary>
        public static Subscription GetBySubscriptionId(Int32 tenantId, String subscriptionId)
        {
            try
            {
                return BySubscriptionId[tenantId][subscriptionId];
            }
            catch (Exception we)
            {
                Log.Exception(we);
            }
            return null;
        }

        internal static void DeleteByNotificationEndpointKey(String notificationEndPointKey)
        {
            try
            {
                Log.Info($@"Delete notificationEndPointKey :{notificationEndPointKey}");
                ProductCore.Persistence.DBService.DeleteDatabaseItems<Subscription>(NHibernate.Criterion.Restrictions.Eq("notificationEndPointKey", notificationEndPointKey));
                // Reloads the whole cache so the deleted rows drop out of both maps.
                Initialize();
            }
            catch (Exception we)
            {
                Log.Exception(we);
            }
        }
    }
}
