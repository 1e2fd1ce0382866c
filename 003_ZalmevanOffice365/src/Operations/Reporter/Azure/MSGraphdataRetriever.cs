/*
 * Pages through a Microsoft Graph collection for a tenant as a lazy sequence of responses. Each
 * pass builds the initial URL, resumes from the previous page's nextLink or from a link stored in
 * MsGraphSyncInfo, and requests the page with a freshly fetched bearer token. A non-empty page is
 * yielded, and then the delta or next link is stored against the initial URL. The loop repeats
 * while a response reports errors or more pages. Because links are stored by initial URL,
 * IsInitialSync can tell whether a sync for that URL already has a saved position.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using static System.String;

namespace Zalmevan.Office365.Operations.Reporter.Azure
{
    public class MSGraphdataRetriever
    {
        /// <summary>
        /// Nothing runs until the result is enumerated. Since the position is stored after each
        /// yielded page, stopping early leaves a point to resume from.
        /// </summary>
        public static IEnumerable<GraphResponse<T>> GetMsGraphData<T>(int tenantId, string objectTypeName, bool isDelta = false,
            string version = "v1.0", bool hasPostAPICall = false, bool persistSyncInfo = false, bool isInitialSync = false,
            List<Guid> filterObjectsId = null, List<string> attributes = null, string filter = null, bool forceInitialSync = false) where T : class
        {
            GraphResponse<T> getObjectsResponse = null;
            string url = null;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            var resultCount = 0;
            string filterQuery = null;
            bool hasErrors = false;
            do
            {
                if (filterObjectsId != null)
                {
                    List<string> objectIds = new List<string>();
                    var deletedObjectCount = AppConfig.ReadConfig("deletedObjectCount", 15);
                    // The id filter is built only when the list has no more ids than the
                    // configured limit, which defaults to 15. Above that, no filter is added and
                    // the whole collection is requested. For example, ids a and b give
                    // "?$filter=id in('a','b')".
                    if (filterObjectsId?.Count <= deletedObjectCount)
                    {
                        foreach (var id in filterObjectsId)
                        {
                            string guid = "'" + id.ToString() + "'";
                            objectIds.Add(guid);
                        }
                        filterQuery = "?$filter=id in(" + String.Join(",", objectIds) + ")";
                    }

                    objectIds = null;
                }
                // Rebuilt on every pass because it is cleared at the end of the loop.
                url = GetInitLink(tenantId, PersistentModelInfo.GetClassNameFromPersistentModelFullName(objectTypeName), isDelta, version, hasPostAPICall);

                url += filterQuery;
                // The counter increases on every pass, retries included.
                Log.Info("T:" + tenantId + " - " + url + " - " + ++resultCount);
                // Within a run, the previous page's nextLink wins. On the first pass, a stored
                // link is used, which resumes a sync saved by an earlier run, unless the sync is
                // forced to start over.
                string nextLink = getObjectsResponse?.nextLink ?? (forceInitialSync ? null : GetNextLink(tenantId, url));
                string finalUrl = null;
                Dictionary<string, string> query1 = null;

                if (nextLink == null)
                {
                    finalUrl = url;
                    // $select and the contact expansion are added only when starting from the
                    // initial URL, since a next link already carries its own query. POST-style
                    // calls use the caller's attributes instead of the cache.
                    attributes = hasPostAPICall ? attributes : AttributesCache.GetMsGraphAttributesForObject(objectTypeName);
                    if (attributes != null && attributes.Count > 0)
                    {
                        query1 = new Dictionary<string, string>();
                        query1.Add("$select", String.Join(",", attributes));
                        if (objectTypeName == Office365.Constants.DirectoryObjectType.Contact.classType.FullName) query1.Add("$expand", "manager");
                    }
                }
                else
                {
                    finalUrl = nextLink;
                }

                // A token is requested on every pass, not once per call.
                headers["Authorization"] = "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId,
                    MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));

                getObjectsResponse = GraphClient.GetWithRetry<T>(tenantId, finalUrl, query1, headers);
                Log.Info(getObjectsResponse?.ToString());
                hasErrors = GraphClient.HandleGraphResponseError<T>(tenantId, url, getObjectsResponse);
                // An error skips yielding and storing. Because hasErrors keeps the loop condition
                // true, the pass runs again.
                if (hasErrors) continue;

                if (getObjectsResponse?.value?.Count > 0)
                {
                    yield return getObjectsResponse;
                }

                if (!hasPostAPICall || persistSyncInfo)
                {
                    // Stored against the initial URL, filter included. The completed flag is set
                    // when a delta link arrives, and that delta link is preferred over the next
                    // link.
                    MsGraphSyncInfo.StoreSyncInfo(tenantId, objectTypeName, url, getObjectsResponse?.deltaLink != null, getObjectsResponse?.deltaLink ??
                        getObjectsResponse?.nextLink, isInitialSync, isDelta);
                }

                url = null;
                finalUrl = null;
                query1 = null;
            }
            while (hasErrors || getObjectsResponse?.hasMorePages == true);
        }

        public static bool IsInitialSync(int tenantId, string objectTypeName, bool isDelta, string version = "v1.0")
        {
            // True when no position is stored for the initial URL. The lookup passes false for
            // logResult.
            if (GetNextLink(tenantId, GetInitLink(tenantId, objectTypeName, isDelta, version), false) == null)
            {
                return true;
            }
            return false;
        }

        private static string GetInitLink(int tenantId, string objectTypeName, bool isDelta, string version = "v1.0", bool hasPostAPICall = false)
        {
            var apiInitType = Office365.Constants.DirectoryObjectType.Parse(objectTypeName);
            // An unknown type becomes null. For non-POST calls the path then falls back to
            // objectTypeName; for POST calls NextAPI is used with no fallback.
            if (apiInitType.Equals(Office365.Constants.DirectoryObjectType.Unknown)) apiInitType = null;
            var msGraphEndpoint = MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId);
            // For example, version v1.0 with isDelta true gives "{endpoint}/v1.0/{segment}/delta".
            return $"{msGraphEndpoint}/{version}/{(hasPostAPICall ? apiInitType?.NextAPI : apiInitType?.graphEndpoint ?? objectTypeName)}{(isDelta ? "/delta" : "")}";
        }

        private static string GetNextLink(int tenantId, string initUrl, bool logResult = true)
        {
            var record = MsGraphSyncInfo.GetSyncInfo(tenantId, initUrl, logResult);
            // Null when nothing is stored, which the paging loop treats as starting from the
            // initial URL.
            return record?.nextLink;
        }
    }
}
