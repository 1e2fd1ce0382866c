/*
 * Pulls paged Microsoft Graph results for a tenant through GraphClient.GetGraphData, following
 * each response's nextLink until no link is left. CollectData works eagerly and recursively: it
 * stamps each item with the tenant, runs its Transform with the caller's extra objects, can insert
 * it as a partition record, and appends later pages to the first page's list.
 * CollectDataEnumerable works lazily: it loops over pages in place and yields items one at a time,
 * so the next page is fetched only when the caller enumerates past the current one.
 */
using System.Net;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Auth;

namespace Zalmevan.Office365.Operations.Graph
{
    public class GraphDataCollector
    {
        public static List<T> CollectData<T>(int tenantId, string endPoint, object obj = null, object subObj = null, bool canCommit = false, Dictionary<string, string> headers = null)
            where T : ReportsAPI, IPartitionRecord
        {
            Log.Info($"T:{tenantId}  EndPoint : {endPoint}");

            var graphResponse =
                GraphClient.GetGraphData<T>(tenantId, endPoint, null, headers,
                    ServiceApplicationName.ZalmeVanServiceApplication);

            // A non-zero status marks a failed request, and it is only logged here; whatever value
            // list came back is still processed below.
            if (graphResponse != null && graphResponse.status != 0)
                Log.Info($"T:{tenantId}  Failed Request : {graphResponse.status} : {graphResponse.ToJsonString()}");

            // A null response or a missing value list makes the call return null rather than an
            // empty list, so callers must handle both.
            if (graphResponse?.value != null)
            {
                foreach (var item in graphResponse.value)
                {
                    item.TenantId = tenantId;
                    item.Transform(obj, subObj);

                    if (canCommit)
                        DBService.InsertPartitionRecord(item);
                }

                if (graphResponse.nextLink != null)
                {
                    // Each further page comes from a recursive call with the same arguments, so
                    // pages one, two and three end up concatenated into the first page's list, and
                    // each call has already committed its own items.
                    graphResponse.value.AddRange(CollectData<T>(tenantId, graphResponse.nextLink, obj, subObj, canCommit, headers));
                    return graphResponse.value;
                }
            }
            else return null;

            return graphResponse.value;
        }

        public static IEnumerable<T> CollectDataEnumerable<T>(int tenantId, string endPoint, Dictionary<string, string> headers = null)
            where T : class
        {
            Log.Enabled($"T:{tenantId} EndPoint : {endPoint}");

            GraphResponse<T> response = null;

            do
            {
                // On the first pass response is null, so the caller's endpoint is used, and later
                // passes switch to the previous page's nextLink.
                if (response?.nextLink != null) endPoint = response.nextLink;

                Log.Enabled($"T:{tenantId}  EndPoint : {endPoint}");

                response = GraphClient.GetGraphData<T>(tenantId, endPoint, null, headers,
                    ServiceApplicationName.ZalmeVanServiceApplication);

                // In a do-while, continue still jumps to the loop condition, so a page without
                // values ends the loop unless it carries a nextLink.
                if (response?.value == null) continue;

                foreach (var value in response.value)
                {
                    yield return value;
                }
            } while (response.nextLink != null);
        }
    }
}
