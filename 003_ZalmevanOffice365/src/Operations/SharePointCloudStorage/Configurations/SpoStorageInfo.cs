/*
 * Carries the state of a SharePoint storage site: its site and tenant, sharing-link settings and
 * setup progress. A static field holds a process-wide product-level storage id, which the getter
 * returns as 0 until the setter is called. UpdateSpoStorageInfoStatus changes the status fields in
 * memory, then passes the whole object to SpoStorageHelper to save.
 */
using System;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SpoStorageInfo
    {
        private static int productLevelSiteCloudStorageId = 0;

        public Guid SiteId { get; set; }

        public int SiteTenantId { get; set; }

        public Guid SiteTenantGuid
        {
            // Not stored; it is looked up in the tenant scope cache on every read, so it always
            // follows SiteTenantId.
            get { return ScopeInfoCache<TenantInfo>.GetScopeGuid(SiteTenantId); }
        }

        public SiteScope SiteScope { get; set; }

        public string SiteTitle { get; set; }

        public string SiteOwner { get; set; }

        public string SiteTemplate { get; set; }

        public string SiteUrl { get; set; }

        public SharingLinkSettings SharingLinkSettings { get; set; }

        public bool IsSetupRunning
        {
            get
            {
                // Waiting for site creation and an active run both count as running.
                return SetupStatus == SetupStatus.SiteCreationWaiting || SetupStatus == SetupStatus.Running;
            }
        }

        public bool IsResetupRequired
        {
            get
            {
                // A failed setup is treated the same as an explicit request to set up again.
                return SetupStatus == SetupStatus.ReSetupRequired || SetupStatus == SetupStatus.Failed;
            }
        }

        public SetupStatus SetupStatus { get; set; }

        public string SetupProgressText { get; set; }

        public DateTime UpdatedTime { get; set; }

        public bool IsStatusUpdation { get; set; }

        public long SetupBy { get; set; }

        public static int GetProductLevelSiteCloudStorageId()
        {
            return productLevelSiteCloudStorageId;
        }

        public static void SetProductLevelSiteCloudStorageId(int id)
        {
            Log.Info(string.Format("Product level site cloud storage id:{0}",id));
            productLevelSiteCloudStorageId = id;
        }    

        public bool UpdateSpoStorageInfoStatus(SetupStatus setupStatus, string progressText)
        {
            // The fields change before the save, so they stay changed even when the helper returns
            // false.
            SetupStatus = setupStatus;
            SetupProgressText = progressText;
            return SpoStorageHelper.UpdateSpoStorageInfo(this);
        }
    }
}
