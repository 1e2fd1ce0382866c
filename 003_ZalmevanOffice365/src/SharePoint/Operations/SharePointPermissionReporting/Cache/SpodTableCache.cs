/*
 * Reads tenant delta-link records, sites and drives from the database through DBService, and keeps
 * a static per-tenant cache of delta-link objects. GetTenantDelta loads a tenant's entry from the
 * database on first request and serves it from memory afterwards. Put writes through to the
 * database when asked and then caches a copy, and CleanTenant drops the entry so the next
 * GetTenantDelta reads the database again. The dictionary is static, so all callers share it.
 */
using System.Collections.Concurrent;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    public class SpodTableCache
    {
        private static Dictionary<int, TenantDeltaLinks> tenantDeltaLinkObject { get; set; } = new();

        /// <summary>
        /// Use this function to read the localCopy of Delta Link Object from the database
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static TenantDeltaLinks GetTenantDelta(int tenantId)
        {
            if (!tenantDeltaLinkObject.ContainsKey(tenantId))
            {
                // Collect from database 
                var deltaObject = DBService.FetchDatabaseFirstItem<TenantDeltaLinks>(Restrictions.Eq("tenantId", tenantId));
                // Whatever the fetch returns is stored, so a later call for the same tenant skips
                // the database.
                tenantDeltaLinkObject[tenantId] = deltaObject;

                return tenantDeltaLinkObject[tenantId];
            }

            try
            {
                return tenantDeltaLinkObject[tenantId];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public static IEnumerable<SiteCollection> GetSitesForTenant(int tenantId)
        {
            try
            {
                return DBService.FetchDatabaseItems<SiteCollection>(Restrictions.Eq("tenantId", tenantId));
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public static IEnumerable<DriveCollection> GetDrivesForSite(int tenantId, string siteId)
        {
            try
            {
                var criteria = Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("siteIdString", siteId));
                return DBService.FetchDatabaseItems<DriveCollection>(criteria);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public static int GetSiteId(int tenantId, string siteStringId)
        {
            using (var session = DBService.GetSession())
            {
                // Projects only the siteId column of the row matching both tenant and string id;
                // UniqueResult yields null when no row matches, which GetValueOrDefault turns into
                // 0.
                int? siteId = session.CreateCriteria<SiteCollection>().Add(Restrictions.Eq("tenantId", tenantId)).Add(Restrictions.Eq("id", siteStringId)).SetProjection(Projections.Property("siteId")).UniqueResult<int?>();
                return siteId.GetValueOrDefault();
            }
        }
        public static bool HasItem(TenantDeltaLinks delta)
        {
            // If the key does not exist in the dictionary, falls back to false
            try
            {
                // Comparing the stored object's tenantId with its own key is true whenever an
                // entry exists; a missing key or a null entry throws and is caught, giving false.
                return tenantDeltaLinkObject[delta.tenantId].tenantId == delta.tenantId;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Put(TenantDeltaLinks tenantDeltaLinkObj, bool persist = true)
        {
            bool success = true;
            // Presence in the in-memory cache decides insert versus update, so after CleanTenant
            // the next Put is treated as an insert.
            bool itemAlreadyExist = HasItem(tenantDeltaLinkObj);

            // Persist if needed!
            if (persist)
            {
                success = DBService.InsertOrUpdate(tenantDeltaLinkObj, itemAlreadyExist);
            }

            if (success)
                tenantDeltaLinkObject[tenantDeltaLinkObj.tenantId] = tenantDeltaLinkObj.DeepCopy();

            return true;
        }

        // Remove tenantDeltaId from the cache
        public static void CleanTenant(int tenantId)
        {
            if (tenantDeltaLinkObject.ContainsKey(tenantId))
            {
                tenantDeltaLinkObject.Remove(tenantId);
            }
        }
    }
}
