/*
 * Gives OneDrive item permissions a type of their own on top of the SharePoint site item
 * permission management, with no added fields or logic.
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
    public class OneDriveItemPermissionManagement : SiteItemPermissionManagement
    {
        /// <summary>
        /// Both path-based constructors locate the item from a single path string, one taking the
        /// tenant object and the other only its numeric ID, and the base class resolves the path.
        /// </summary>
        public OneDriveItemPermissionManagement(TenantMgmt tenantInfo, string siteItemPath) : base(tenantInfo, siteItemPath) { }
        public OneDriveItemPermissionManagement(int tenantId, string siteItemPath) : base(tenantId, siteItemPath) { }
        public OneDriveItemPermissionManagement(TenantMgmt tenantInfo, string siteId, string driveId, string itemId) : base(tenantInfo, siteId, driveId, itemId) { }

        public OneDriveItemPermissionManagement(TenantMgmt tenantInfo, string siteId, string subsiteId, string driveId, string itemId) :
            base(tenantInfo, siteId, subsiteId, driveId, itemId) { }
        /// <summary>
        /// Copies another instance through the base copy constructor, so only the state held by the
        /// base class is carried over.
        /// </summary>
        public OneDriveItemPermissionManagement(OneDriveItemPermissionManagement itemMgmt) : base(itemMgmt) { }
    }
}
