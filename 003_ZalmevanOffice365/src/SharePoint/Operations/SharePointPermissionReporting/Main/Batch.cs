/*
 * Sends a list of relative Graph request URLs as one JSON batch, blocks until the reply arrives
 * and turns it into a typed batch response. Each public call runs the same path: Create builds the
 * batch body with one GET entry per URL, Request posts it with a bearer token, and the reply text
 * is deserialized, after which the ids of sub-responses that did not return 200 are gathered into
 * failedIds. The token comes from the caller's headers when given, otherwise from the token cache
 * for the tenantId passed to the constructor.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.Operations.LocalCache;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Text;
using System.Threading.Tasks;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    public class Batch<T>
    {
        /// <summary>
        /// Read by Request only when no headers are passed, to fetch a Graph token for this tenant.
        /// </summary>
        public int tenantId;

        public Batch(int Id)
        {
            this.tenantId = Id;
        }

        public HashSet<string> failedIds { get; set; }

        public BatchResponse<T> CallAsync(HttpMethod method, string url, List<string> requestUrls, string Json = null, Dictionary<string, string> pHeaders = null)
        {
            BatchRequest batch = Create(requestUrls);

            // Despite the name, the call blocks: Wait and the Result reads hold the thread until
            // the whole reply body is in memory.
            Task<HttpResponseMessage> response = Request(method, url, JsonConvert.SerializeObject(batch), pHeaders);
            response.Wait();
            string question = response.Result.Content.ReadAsStringAsync().Result;

            // Sub-response ids match the ids Create gave each request, so failedIds can be mapped
            // back to inputs; any status other than exactly 200, including other 2xx codes, counts
            // as failed.
            BatchResponse<T> bres = JsonConvert.DeserializeObject<BatchResponse<T>>(question);

            //getting sites that threw exceptions
            bres.failedIds = (bres.responses.Where(x => x.status != 200).Select(x => x.id)).ToList();

            return bres;
        }

        public BatchResponse<T> CallAsyncV2(HttpMethod method, string url, List<KeyValuePair<string, string>> requestUrls, string Json = null, Dictionary<string, string> pHeaders = null)
        {
            BatchRequest batch = Create(requestUrls);

            Task<HttpResponseMessage> response = Request(method, url, JsonConvert.SerializeObject(batch), pHeaders);

            response.Wait();
            string responseContent = response.Result.Content.ReadAsStringAsync().Result;

            BatchResponse<T> bres = JsonConvert.DeserializeObject<BatchResponse<T>>(responseContent);

            //getting sites that threw exceptions
            bres.failedIds = (bres.responses.Where(x => x.status != 200).Select(x => x.id)).ToList();

            return bres;
        }

        public BatchReseponseForSingleObject<T> CallAsync(HttpMethod method, string url, List<string> requestUrls, bool isSingleObjectResponse, Dictionary<string, string> pHeaders = null)
        {
            BatchRequest batch = Create(requestUrls);

            Task<HttpResponseMessage> response = Request(method, url, JsonConvert.SerializeObject(batch), pHeaders);
            response.Wait();
            string question = response.Result.Content.ReadAsStringAsync().Result;

            // Same flow as the list overload, but the reply is read as a single-object batch
            // response.
            BatchReseponseForSingleObject<T> bres = JsonConvert.DeserializeObject<BatchReseponseForSingleObject<T>>(question);

            //getting sites that threw exceptions
            bres.failedIds = (bres.responses.Where(x => x.status != 200).Select(x => x.id)).ToList();

            return bres;
        }

        /// <summary>
        /// Ids are assigned in list order starting at "1", e.g. ["a","b"] gives ids "1" and "2";
        /// callers rely on this to find an input from a reply id.
        /// </summary>
        public BatchRequest Create(List<string> urls)
        {
            int count = 1;
            BatchRequest batch = new BatchRequest();
            batch.requests = new List<Request>();

            foreach (string url in urls)
            {
                Request req = new Request();
                req.id = (count++).ToString();
                req.method = "GET";
                req.url = url;
                batch.requests.Add(req);
            }

            return batch;
        }


        /// <summary>
        /// The caller's keys become the request ids unchanged, so keys should be unique if replies
        /// are matched back to them.
        /// </summary>
        public BatchRequest Create(List<KeyValuePair<string, string>> urls)
        {
            BatchRequest batch = new BatchRequest();
            batch.requests = new List<Request>();

            foreach (var item in urls)
            {
                Request req = new Request();
                req.id = item.Key;
                req.method = "GET";
                req.url = item.Value;
                batch.requests.Add(req);
            }

            return batch;
        }


        public Task<HttpResponseMessage> Request(HttpMethod pMethod, string pUrl, string pJsonContent, Dictionary<string, string> pHeaders = null)
        {

            var httpClient = new HttpClient();
            // When headers are given they must contain a "Bearer" key holding the token, or the
            // dictionary lookup throws.
            if (pHeaders != null)
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(MsGraphSharepointConstants.HeaderNameBearer, pHeaders[MsGraphSharepointConstants.HeaderNameBearer].ToString());
            else
            {
                // Result blocks until the cached or fetched token is available.
                var AccessToken = ServiceApplicationInfoCache.GetTokenForGraph(tenantId, false); //default
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(MsGraphSharepointConstants.HeaderNameBearer, AccessToken.Result);
            }

            var httpRequestMessage = new HttpRequestMessage();

            httpRequestMessage.Method = pMethod;
            httpRequestMessage.RequestUri = new Uri(pUrl);

            #region set default request headers
            // Every supplied header is also copied onto the request, including the "Bearer" entry
            // used above.
            if (pHeaders != null)
                foreach (var pair in pHeaders)
                    httpRequestMessage.Headers.Add(pair.Key, pair.Value);
            #endregion


            // Only POST carries a body; for any other method pJsonContent is not sent.
            switch (pMethod.Method)
            {
                case "POST":
                    HttpContent content = new StringContent(pJsonContent, Encoding.UTF8, "application/json");
                    httpRequestMessage.Content = content;
                    break;
            }

            // Returns the pending send; the callers in this class wait on it.
            return httpClient.SendAsync(httpRequestMessage);

        }
    }

}
