/*
 * Caches every TenantDetail row in a static dictionary keyed by tenantId. The cache is loaded from
 * the database on a request for an id that isn't cached yet. The load uses a check, then a shared
 * named lock, then a second check. It reads the whole table and replaces the dictionary only when
 * rows come back. Get returns null on failure. GetTenantId returns the object GUID, falling back
 * to the first Azure app's tenant when the id is missing from a loaded cache. HasTenantGuid scans
 * the loaded values.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;
using NHibernate;


namespace Zalmevan.Office365.Operations.LocalCache
{
    public class TenantInfoCache
    {
        /// <summary>
        /// Null until the first non-empty load. It is replaced whole and never edited, so readers
        /// see a complete map.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, TenantDetail> Items;

        private static void InitializeCache(int tenantId)
        {
            // If the data has already been populated, return.
            if (HasValue(tenantId))
            {
                return;
            }

            // Add thread lock to avoid duplicate cache data.
            object LOCK_CACHE_FETCH = LockUtil.GetLockObject(
                 "TenantInfoCache"
            );
            // The second check is needed because another thread may have finished loading while
            // this one waited for the lock.
            lock (LOCK_CACHE_FETCH)
            {
                // If the data has already been populated, return.
                if (HasValue(tenantId))
                {
                    return;
                }

                try
                {
                    Log.Info(string.Format("Initializing Cache of {0}...", "TenantDetail"));

                    var data = new System.Collections.Generic.Dictionary<int, TenantDetail>();

                    System.Collections.Generic.IList<TenantDetail> records;
                    // Reads every row in one transaction; the session is closed before the map is
                    // built.
                    using (ISession db = DBService.GetSession())
                    {
                        using (ITransaction transaction = db.BeginTransaction())
                        {
                            records = db.CreateCriteria<TenantDetail>().List<TenantDetail>();
                            transaction.Commit();
                        }
                    }

                    foreach (var record in records)
                    {
                        // If two rows share a tenantId, the later one wins.
                        data[record.tenantId] = record;
                    }

                    // An empty result leaves Items as it was, so the next miss queries the
                    // database again.
                    if (data.Count > 0)
                    {
                        Items = data;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed. The caller then fails when indexing Items
                    // and handles that itself.
                    Log.Exception(ex, string.Format("Error while initializing cache of {0}", "TenantDetail"));
                }
            }
        }

        private static bool HasValue(int tenantId)
        {
            return Items != null && Items.ContainsKey(tenantId);
        }

        public static TenantDetail Get(int tenantId)
        {
            try
            {
                InitializeCache(tenantId);

                // A missing id throws here; the exception is logged and null is returned.
                return Items[tenantId];
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static Guid GetTenantId(int tenantId)
        {
            try
            {
                InitializeCache(tenantId);

                return Items[tenantId].objectId;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                // Applies only when the cache is loaded but lacks the id. If Items is still null,
                // the general handler below logs the error and Guid.Empty is returned.
                return AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name).tenantId;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return Guid.Empty;
        }

        public static bool HasTenantGuid(Guid tenantGuid)
        {
            // Id 1 is passed only to trigger a load. While no row with tenantId 1 is cached, every
            // call queries the database.
            InitializeCache(1);

            // Taking a local copy keeps the scan on one dictionary even if Items is replaced
            // meanwhile.
            var items = Items;
            if (items == null)
            {
                return false;
            }

            foreach (var item in items.Values)
            {
                if (item.objectId == tenantGuid)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
