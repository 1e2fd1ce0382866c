/*
 * Fetches the document libraries (drives) of SharePoint sites and the permissions of drive items
 * through batched Graph calls, using the shared Graph batch endpoint. Site lists come either from
 * the database, from the table cache or from the caller, and each site becomes a relative
 * "/sites/{id}/Drives" request. Responses carry a reference back to their site, either set after
 * the call from the batch id or carried as the request key in the paged variants.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    public class DriveDataCollector
    {
        /// <summary>
        /// Returns only the per-request responses of one batch, with no paging; urls should not
        /// exceed the 20-request chunk used below.
        /// </summary>
        public static List<Response<DriveCollection>> GetDrivesBatch(int tenantId, bool oneDriveSync, List<string> urls)
        {
            var batchResponse = MSGraphApiHttpClient.GetBatch<DriveCollection>(tenantId, HttpMethod.Post, MsGraphSharepointConstants.batchUrlV1, urls, null);
            var driveCollectionList = batchResponse.responses;
            return driveCollectionList;
        }
        /// <summary>
        /// Lazy iterator: nothing is fetched until enumeration starts, and each chunk is requested
        /// only when the previous one has been consumed.
        /// </summary>
        public static IEnumerable<Response<DriveCollection>> GetDrivesForAllSites(int tenantId, bool oneDriveSync)
        {
            var allSites = DBService.FetchDatabaseItems<SiteCollection>(Restrictions.Eq("tenantId", tenantId), null, 1000).ToList();

            var urls = allSites.Select(x => _FormUrl(x.id)).ToList();

            //Batch max is 20
            //while there are still elements to process, take them in chunks of 20 if possible, else take the rest and process them

            for (int i = 0; i < urls.Count;)
            {
                int batchSize = 0;
                // For 45 URLs the chunks are 0–19, 20–39 and then 40–44, where 40 + 20 is not
                // below 45 so the size becomes 45 − 40 = 5.
                if (i + 20 < urls.Count)
                {
                    batchSize = 20;
                }
                else
                {
                    batchSize = urls.Count - i;
                }

                var currentSetOfUrls = urls.GetRange(i, batchSize);

                var res = GetDrivesBatch(tenantId, oneDriveSync, currentSetOfUrls);

                foreach (var item in res)
                {
                    // Assumes batch ids run "1", "2", … within each chunk in URL order; at i = 20,
                    // id "3" maps to allSites[22].
                    var siteIndex = i + int.Parse(item.id) - 1;
                    item.responseReferenceId = allSites[siteIndex].hexId.ToString();
                    yield return item;
                }
                // Steps by 20 even after a short final chunk, which then ends the loop since i
                // passes Count.
                i += 20;
            }
        }

        /// <summary>
        /// use to get drives with paging, either for all sites of the tenant or for the given sites.
        /// </summary>
        /// <returns>responses whose ids are the site hexId for all sites, or the given site ids.</returns>
        public static IEnumerable<Response<T>> getWithPaging<T>(int tenantId,
            bool oneDriveSync, IEnumerable<string> specificSites = null)
            where T : class
        {
            List<KeyValuePair<string, string>> urls = new List<KeyValuePair<string, string>>();

            //decide if sites are given or not.
            if (specificSites is null)
            {
                // Keys are site hexIds, so each paged response can be tied back to its site.
                Cache.SpodTableCache.GetSitesForTenant(tenantId).ToList().ForEach(x => urls.Add(new KeyValuePair<string, string>(x.hexId, _FormUrl(x.id))));
            }
            else
            {
                foreach (var site in specificSites)
                {
                    // Given site ids serve as both the key and the id in the URL.
                    urls.Add(new KeyValuePair<string, string>(site, _FormUrl(site)));
                }
            }

            var drivesFromGraph = MSGraphApiHttpClient.GetBatchWithPaging<T>(tenantId, HttpMethod.Post, MsGraphSharepointConstants.batchUrlV1, urls, null, 0);

            return drivesFromGraph;
        }

        public static IEnumerable<Response<FilePermissionCollection>> testDriveItems(Zalmevan.Office365.Operations.Graph.GraphResponse<DriveItem> driveItemCollection, DriveCollection drive)
        {
            List<KeyValuePair<string, string>> urls = new List<KeyValuePair<string, string>>();

            // One permissions request per drive item, keyed by the item id, all scoped to the
            // given drive.
            driveItemCollection.value.ForEach(x => urls.Add(new KeyValuePair<string, string>(x.id, $"Drives/{drive.id}/items/{x.id}/permissions")));
            var permissions = MSGraphApiHttpClient.GetBatchWithPaging<FilePermissionCollection>(drive.tenantId, HttpMethod.Post, MsGraphSharepointConstants.batchUrlV1, urls, null, 0);
            return permissions;
        }


        /// <summary>
        /// Relative URL for a batch entry; the select adds sharepointIds to the default drive
        /// fields.
        /// </summary>
        private static string _FormUrl(string id) => $"/sites/{id}/Drives?select=*,sharepointIds";
    }

}
