/*
 * Keeps, for each tenant GUID, the set of directory object ids known locally, held in one static
 * dictionary so every instance for that tenant shares it. The constructor loads the tenant's
 * objects from the database only the first time that tenant is seen; later instances reuse the
 * set. Has, Add and Remove read and change that shared set.
 */
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public class AllObjectsCache
    {
        private Guid tenantId;

        static Dictionary<Guid, HashSet<Guid>> allObjectsCache = new Dictionary<Guid, HashSet<Guid>>();

        private static void Initialize(Guid tenantId, bool isInitialSync)
        {
            // An initial sync replaces the set with an empty one, which also makes the check below
            // skip the database load.
            if (isInitialSync) allObjectsCache[tenantId] = new HashSet<Guid>();
            if (!allObjectsCache.ContainsKey(tenantId))
            {
                IList<DirectoryObject> directoryObjectsInCache;
                using (ISession session = DBService.GetSession())
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Only this tenant's objects are loaded, found by the tenant's scope id.
                        directoryObjectsInCache = session.CreateCriteria<DirectoryObject>().Add(Restrictions.Eq(nameof(DirectoryObject.tenantId), ScopeInfoCache<TenantInfo>.GetScopeId(tenantId))).List<DirectoryObject>();
                        transaction.Commit();
                    }
                }
                // The entry is created only after the query returns, so a failed query leaves no
                // set for the tenant.
                allObjectsCache[tenantId] = new HashSet<Guid>();
                foreach (DirectoryObject directoryObject in directoryObjectsInCache)
                {
                    allObjectsCache[tenantId].Add(directoryObject.objectId);
                }
            }
        }
        public AllObjectsCache(Guid tenantId, bool isInitialSync = false)
        {
            this.tenantId = tenantId;

            Initialize(tenantId, isInitialSync);
        }

        public bool Has(Guid objectId)
        {
            if (allObjectsCache[tenantId].Contains(objectId))
                return true;
            return false;
        }

        /// <summary>
        /// Add and Remove return true whether or not the set changed.
        /// </summary>
        public bool Add(Guid objectId)
        {
            allObjectsCache[tenantId].Add(objectId);
            return true;
        }

        public bool Remove(Guid objectId)
        {
            allObjectsCache[tenantId].Remove(objectId);
            return true;
        }
    }
}
