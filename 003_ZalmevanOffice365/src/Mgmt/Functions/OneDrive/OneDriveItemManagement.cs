/*
 * Gives OneDrive items a type of their own on top of the SharePoint site item management, with no
 * added behaviour. Every constructor passes its arguments unchanged to the matching base
 * constructor. An item can be addressed by site, drive and item IDs (with or without a subsite),
 * or by an item path with a tenant object or a tenant ID. An instance can also be copied from
 * another one.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Utils;
using Microsoft.SharePoint.Client; 

namespace Zalmevan.Office365.Mgmt.Functions.OneDrive
{
    public class OneDriveItemManagement : SiteItemManagement
    {
        public OneDriveItemManagement(TenantMgmt tenantMgmt, string siteId, string driveId, string itemId) : base(tenantMgmt, siteId, driveId, itemId) { }
        public OneDriveItemManagement(TenantMgmt tenantInfo, string siteId, string subsiteId, string driveId, string itemId) : base(tenantInfo, siteId, subsiteId, driveId, itemId) { }
        public OneDriveItemManagement(TenantMgmt tenantInfo, string siteItemPath) : base(tenantInfo, siteItemPath) { }
        public OneDriveItemManagement(int tenantId, string siteItemPath) : base(tenantId, siteItemPath) { }

        public OneDriveItemManagement(OneDriveItemManagement itemMgmt) : base(itemMgmt) { }
    }
}
