/*
 * Reads items from a SharePoint list through Microsoft Graph and turns them into call identifiers
 * for one tenant. ListItem and ListItemFields are the shapes each list item is read into, with the
 * call data nested under fields. SharePointOperations takes the site id and list name from the
 * tenant's storage options when it is built. It then pages through the list with GraphClient,
 * yields the resourceDataId of each item belonging to the requested tenant and deletes that item
 * afterwards. While doing so it records the first and latest matching item ids in start and
 * lastFetchedItemId.
 */
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Util;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Newtonsoft.Json.Linq;
using System.Net;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Webhook.AzureFunction.Resources;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.MicrosoftTeam.Call.Sharepoint
{
    public class ListItem
    {
        public virtual ListItemFields fields { get; set; }
        public virtual string id { get; set; }
    }
    public  class ListItemFields
    {
        public virtual string id { get; set; } 
        public virtual string resourceDataId { get; set; }
        public virtual string resource { get; set; }
        public virtual string tenantId { get; set; } 
        public virtual string resourceData { get; set; }
    }

    public class SharePointOperations
    {
        /// <summary>
        /// Holds the fields.id of the first matching item; it is set only while empty, so it keeps
        /// its value across later enumerations on the same instance.
        /// </summary>
        public string start = null;
        /// <summary>
        /// Overwritten with each matching item's fields.id, so after a full pass it holds the last
        /// one yielded.
        /// </summary>
        public string lastFetchedItemId = null;
        public int tenantId;
        public SharepointListStorageConfig spListConfig;
        static Dictionary<string, string> accessTokenHeader;
        public SharePointOperations(int tenantid)
        {
            tenantId = tenantid;
            spListConfig = new AzureFunctionStorageOption(tenantId).spListConfig;
            fetchAccessToken(tenantid);
        }
        public static void fetchAccessToken(int tenantId)
        {   
       
        }       
        private string getRootSiteHostName(int tenantid)
        {
            string token = ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantid), true, ServiceApplicationName.ZalmeVanServiceApplication, true);
            Dictionary<string, string> accessTokenHeader = new Dictionary<string, string>();
            accessTokenHeader.Add("Authorization", "Bearer " + token);
            string uri = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantid)}root";
            try
            {
                string res = HttpUtil.Get(uri, null, accessTokenHeader);
                JObject json = JObject.Parse(res);
                // Gives an empty string when the hostname value is missing; a missing
                // siteCollection object or a failed request throws instead and ends in the null
                // return below.
                string rootSiteHostName = json["siteCollection"]["hostname"]?.ToString() ?? "";
                return rootSiteHostName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
        public IEnumerable<string> GetCallIdsFromListItems(int filterTenantId)
        {
            // expand=fields makes Graph include each item's column values, which deserialize into
            // ListItem.fields.
            string uri = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}sites/{spListConfig.siteId}/lists/{spListConfig.listName}/items?expand=fields";
            // Items are matched on the tenant's GUID in string form, while the Graph calls
            // themselves use this instance's tenantId.
            string filterTenantGuidString = ScopeInfoCache<TenantInfo>.GetScopeGuid(filterTenantId).ToString();
            foreach (ListItem item in GraphClient.GetWithNextLink<ListItem>(tenantId, uri, null, accessTokenHeader))
            {
                // Null items are skipped, and the GUID comparison is an exact, case-sensitive
                // string match.
                if (item?.fields.tenantId == filterTenantGuidString)
                {
                    if (string.IsNullOrEmpty(start)) start = item.fields.id;
                    lastFetchedItemId = item.fields.id;
                    yield return item.fields.resourceDataId;
                    // Because the method is an iterator, an item is deleted only when the caller
                    // asks for the next element; if enumeration stops right after a yield, that
                    // item stays in the list.
                    var res = GraphClient.DeleteGraphData(tenantId, $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}sites/{spListConfig.siteId}/lists/{spListConfig.listName}/items/{item.id}", null, accessTokenHeader);
                    Log.Info($"Deleting Id:{item.id} response:{res?.StatusCode}");
                }
            }
        }
    }
 }
