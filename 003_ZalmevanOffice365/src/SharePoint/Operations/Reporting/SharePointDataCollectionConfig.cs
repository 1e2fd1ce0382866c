/*
 * Keeps per-tenant SharePoint collection settings in CacheManager under
 * "SharePointDataCollectionConfig:" followed by the tenant id padded to three digits. Get falls
 * back to a fresh default object when the cache has none. Every change is a read-modify-write
 * through Get and Put.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
    public class SharePointDataCollectionConfig
    {
        public int tenantId;

        public Boolean autoAddServiceAccAsAdmin;
        public List<String> adminPermissionRequired;

        public List<String> errorItems;

        public SharePointDataCollectionConfig(int tenantId)
        {
            this.tenantId = tenantId;

            this.adminPermissionRequired = new List<string>();
            this.errorItems = new List<string>();
        }

        public void AddPermissionMissingItem(String item)
        {
            this.adminPermissionRequired.Add(item);
        }

        public void AddErrorItem(String item)
        {
            this.errorItems.Add(item);
        }

        /// <summary>
        /// Copies only the two lists onto the cached copy, so the cached autoAddServiceAccAsAdmin
        /// value is kept. Exceptions are logged, not thrown.
        /// </summary>
        public void Update()
        {
            try
            {
                var obj = Get(tenantId);
                obj.adminPermissionRequired = this.adminPermissionRequired;
                obj.errorItems = this.errorItems;
                Put(tenantId, obj);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, " ");
            }
        }

        public static SharePointDataCollectionConfig Get(int tenantId)
        {
            // "D3" pads to at least three digits: tenant 7 gives
            // "SharePointDataCollectionConfig:007" and tenant 1234 gives
            // "SharePointDataCollectionConfig:1234". On a cache miss a new object is returned, and
            // it is not stored until Put runs.
            return CacheManager.Get<SharePointDataCollectionConfig>("SharePointDataCollectionConfig" + ":" + tenantId.ToString("D" + 3)) ?? new SharePointDataCollectionConfig(tenantId);
        }

        public static void Put(int tenantId, SharePointDataCollectionConfig obj)
        {
            CacheManager.Put("SharePointDataCollectionConfig" + ":" + tenantId.ToString("D" + 3), obj, true);
        }

        /// <summary>
        /// Writes back the whole object read from the cache and returns it, so its lists are
        /// carried along unchanged.
        /// </summary>
        public static SharePointDataCollectionConfig EnableAdminPermission(int tenantId)
        {
            var obj = Get(tenantId);
            obj.autoAddServiceAccAsAdmin = true;
            Put(tenantId, obj);
            return obj;
        }

        public static SharePointDataCollectionConfig DisableAdminPermission(int tenantId)
        {
            var obj = Get(tenantId);
            obj.autoAddServiceAccAsAdmin = false;
            Put(tenantId, obj);
            return obj;
        }
    }
}
