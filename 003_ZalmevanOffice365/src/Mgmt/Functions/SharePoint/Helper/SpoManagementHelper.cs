/*
 * Resolves Microsoft Graph identifiers for SharePoint and OneDrive items and builds endpoint URLs
 * from them. Given a web location, the constructor encodes it as a share token and queries the
 * shares endpoint for the site and the drive item, filling SiteId, DriveId, ItemId and ItemType.
 * The other constructors take the IDs directly. The endpoint getters fill tenant-specific
 * templates with these fields, so the IDs must be set first. A sharing link is turned into ShareId
 * and then PermissionId, with a fallback that scans the item's permissions.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Utils;
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Text;
using Item = Zalmevan.Office365.Mgmt.ManagementObjects.SiteItem;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper
{
    public class SpoManagementHelper
    {

        /// <summary>
        /// No slash is inserted before "personal", so the base URL given as the first argument must
        /// end with one.
        /// </summary>
        public static readonly string OneDriveSiteFormat = "{0}personal/{1}/documents/";
        public static readonly string CreateUploadSessionEndpointFormat = "{0}:/{1}:/createUploadSession";
        int tenantId;
        string webLocation;
        public string SiteId;
        public string DriveId;
        public string ItemId;
        public string ShareId;
        public string PermissionId;
        public ItemType ItemType;
       

        public SpoManagementHelper(int tenantId)
        {
            this.tenantId = tenantId;
        }


        public SpoManagementHelper(int tenantId, string webLocation)
        {
            this.tenantId = tenantId;
            this.webLocation = webLocation;
            InitializeByWebLocation();
        }

        public SpoManagementHelper(int tenantId, string siteId, string driveId, string itemId)
        {
            this.tenantId = tenantId;
            SiteId = siteId;
            DriveId = driveId;
            ItemId = itemId;
        }



        public void InitializeByWebLocation()
        {            
            // Builds the Graph sharing token: the UTF-8 bytes in Base64 with the trailing '='
            // removed, '+' turned into '-' and '/' into '_', prefixed with "u!".
            string encodedUrl = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(webLocation)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            try
            {
                Item item = HttpClientUtil.Get<Item>(GetSharesEndpoint(encodedUrl) + "/site", tenantId);
                SiteId = item.Id;


                Item sharedDriveItem = HttpClientUtil.Get<Item>(GetSharesEndpoint(encodedUrl) + "/driveItem", tenantId);
                // DriveId is read from the parent reference, because the drive item's own Id is
                // the item ID.
                DriveId = sharedDriveItem.ParentReference.DriveId;
                ItemId = sharedDriveItem.Id;

                // ItemType stays at its default when the item has neither a file nor a folder
                // facet.
                if (sharedDriveItem.File != null) ItemType = ItemType.File;
                else if (sharedDriveItem.Folder != null) ItemType = ItemType.Folder;
            }
            catch (Exception e)
            {
                // Failures are only logged: fields set before the failing call keep their values
                // and the others stay null, so the endpoint getters format with null IDs.
                Log.Exception(e, "ItemUrl : " + webLocation);
            }
        }


        public string GetSiteEndpoint() => MicrosoftEndpointUtil.GetSiteByIdEndpoint(tenantId).FormatWith(SiteId);
        public string GetDriveEndpoint() => MicrosoftEndpointUtil.GetDriveByIdEndpoint(tenantId).FormatWith(SiteId, DriveId);
        /// <summary>
        /// Needs SiteId, DriveId and ItemId all set; the site and drive getters need only their
        /// leading IDs.
        /// </summary>
        public string GetItemEndpoint() => MicrosoftEndpointUtil.GetItemByIdEndpoint(tenantId).FormatWith(SiteId, DriveId, ItemId);
        public string GetRootFolderEndpoint() => MicrosoftEndpointUtil.GetRootFolderEndpoint(tenantId).FormatWith(SiteId, DriveId);
        public string GetItemIdEndpoint(string itemUrl) => MicrosoftEndpointUtil.GetRootFolderByIdEndpoint(tenantId).FormatWith(SiteId, DriveId, itemUrl);
        /// <summary>
        /// Targets the beta Graph version, and expects an already encoded share token.
        /// </summary>
        public string GetSharesEndpoint(string encodedUrl) => MicrosoftEndpointUtil.GetItemSharesEndpoint(tenantId, GraphVersion.Beta).FormatWith(encodedUrl);


        /// <summary>
        /// SetShareIdUsingSharingLink
        /// </summary>
        /// <param name="sharingLink"></param>
        public void SetShareIdUsingSharingLink(string sharingLink)
        {
            try
            {
                string encodedUrl = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(sharingLink)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                ShareId = encodedUrl;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// SetPermissionId Using SharingLink
        /// </summary>
        /// <param name="sharingLink"></param>
        public void SetPermissionIdUsingSharingLink(string sharingLink)
        {
             // An existing ShareId is reused as it is, so a later call with a different link still
             // looks up the first link.
             if(ShareId == null)  SetShareIdUsingSharingLink(sharingLink);   
            try
            { 
                Permission permission = HttpClientUtil.Get<Permission>(GetSharesEndpoint(ShareId) + "/permission", tenantId, true);
                PermissionId = permission.Id;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Unable to retrieve Permission Id using ShareId");
                //if permission parameter endpoint failed then use item permission endpoint to get permission id
                try {
                    // Fallback that lists the item's permissions and takes the first one whose
                    // link URL matches the sharing link after both are URL-decoded; if none
                    // matches, PermissionId becomes null.
                    GraphResponse<Permission> graphResponse = HttpClientUtil.Get<GraphResponse<Permission>>(GetItemEndpoint() + "/permissions", tenantId, true);
                    PermissionId = graphResponse.value.FirstOrDefault(permission => permission.Link != null && System.Net.WebUtility.UrlDecode(permission.Link.WebUrl).IsEqual(System.Net.WebUtility.UrlDecode(sharingLink), false))?.Id;                   
                }
                catch (Exception ex) {
                    Log.Exception(ex);
                }
            }
        }
    }
}
