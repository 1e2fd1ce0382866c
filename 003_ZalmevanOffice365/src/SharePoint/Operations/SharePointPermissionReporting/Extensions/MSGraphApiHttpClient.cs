using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

/// <summary>
/// Sends a list of keyed Graph requests through the $batch endpoint, at most 20 per batch (the
/// $batch limit), and yields every sub-response as it comes. Requests answered 429 are sent again,
/// after the longest Retry-After of their batch, up to maxRetries times; after that the throttled
/// responses are yielded like any other failure.
/// </summary>
public static class MSGraphApiHttpClient
{
    private const int batchSize = 20;
    private const int maxRetries = 5;

    /// <summary>
    /// One $batch call for the given request urls; response ids are their 1-based positions.
    /// </summary>
    public static BatchResponse<T> GetBatch<T>(int tenantId, HttpMethod method, string url, List<string> requestUrls, Dictionary<string, string> headers)
        => new Batch<T>(tenantId).CallAsync(method, url, requestUrls, null, headers);

    /// <summary>
    /// One Graph GET page through the Graph client's retrying GET.
    /// </summary>
    public static GraphResponse<T> GetV2<T>(int tenantId, string url, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null) where T : class
        => GraphClient.GetWithRetry<T>(tenantId, url, queryParams, headers);

    public static GraphResponse<T> GetWithRetryV3<T>(int tenantId, string url, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, bool logUri = true, bool isJsonResponse = true, int retryCount = 5,
        bool singleObjectResponse = false, int PageSize = 0, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true, string resource = null) where T : class
        => GraphClient.GetWithRetry<T>(tenantId, url, queryParams, headers, logUri, isJsonResponse, retryCount, singleObjectResponse, PageSize, appName, isAppContext, resource);

    public static IEnumerable<Response<T>> GetBatchWithPagingV2<T>(int tenantId, HttpMethod method, string url, List<KeyValuePair<string, string>> requests, Dictionary<string, string> headers = null)
        => GetBatchWithPaging<T>(tenantId, method, url, requests, headers, 0);

    public static IEnumerable<Response<T>> GetBatchWithPaging<T>(int tenantId, HttpMethod method, string url, List<KeyValuePair<string, string>> requests, Dictionary<string, string> headers, int retryCount)
    {
        var batch = new Batch<T>(tenantId);
        for (int i = 0; i < requests.Count; i += batchSize)
        {
            var page = requests.Skip(i).Take(batchSize).ToList();
            var result = batch.CallAsyncV2(method, url, page, null, headers);
            var throttled = new List<Response<T>>();
            foreach (var response in result?.responses ?? new List<Response<T>>())
            {
                if (response.status == (int)HttpStatusCode.TooManyRequests && retryCount < maxRetries)
                    throttled.Add(response);
                else
                    yield return response;
            }
            if (throttled.Count == 0)
                continue;

            WaitForRetry(tenantId, throttled.Max(x => Math.Max(x.retryAfter, x.headers?.retryAfter ?? 0)), throttled.Count);
            var ids = throttled.Select(x => x.id).ToHashSet();
            foreach (var response in GetBatchWithPaging<T>(tenantId, method, url, page.Where(x => ids.Contains(x.Key)).ToList(), headers, retryCount + 1))
                yield return response;
        }
    }

    public static IEnumerable<SingleObjectResponse<T>> GetBatchWithPagingForSingleObjectV2<T>(int tenantId, HttpMethod method, string url, List<KeyValuePair<string, string>> requests)
        => GetBatchWithPagingForSingleObject<T>(tenantId, method, url, requests, 0);

    public static IEnumerable<SingleObjectResponse<T>> GetBatchWithPagingForSingleObject<T>(int tenantId, HttpMethod method, string url, List<KeyValuePair<string, string>> requests, int retryCount)
    {
        var batch = new Batch<T>(tenantId);
        for (int i = 0; i < requests.Count; i += batchSize)
        {
            var page = requests.Skip(i).Take(batchSize).ToList();
            var httpResponse = batch.Request(method, url, JsonConvert.SerializeObject(batch.Create(page))).Result;
            var content = httpResponse.Content.ReadAsStringAsync().Result;
            if (!httpResponse.IsSuccessStatusCode)
                Log.Error($"T:{tenantId} Batch call to {url} failed with {(int)httpResponse.StatusCode}: {content}");
            var result = httpResponse.IsSuccessStatusCode ? JsonConvert.DeserializeObject<BatchReseponseForSingleObject<T>>(content) : null;

            var throttled = new List<SingleObjectResponse<T>>();
            foreach (var response in result?.responses ?? new List<SingleObjectResponse<T>>())
            {
                if (response.status == (int)HttpStatusCode.TooManyRequests && retryCount < maxRetries)
                    throttled.Add(response);
                else
                    yield return response;
            }
            if (throttled.Count == 0)
                continue;

            WaitForRetry(tenantId, throttled.Max(x => Math.Max(x.retryAfter, x.headers?.retryAfter ?? 0)), throttled.Count);
            var ids = throttled.Select(x => x.id).ToHashSet();
            foreach (var response in GetBatchWithPagingForSingleObject<T>(tenantId, method, url, page.Where(x => ids.Contains(x.Key)).ToList(), retryCount + 1))
                yield return response;
        }
    }

    /// <summary>
    /// A throttled answer without Retry-After waits one second.
    /// </summary>
    private static void WaitForRetry(int tenantId, int retryAfterSeconds, int count)
    {
        Log.Info($"T:{tenantId} {count} batch requests throttled, retrying after {Math.Max(retryAfterSeconds, 1)}s");
        Thread.Sleep(TimeSpan.FromSeconds(Math.Max(retryAfterSeconds, 1)));
    }
}
