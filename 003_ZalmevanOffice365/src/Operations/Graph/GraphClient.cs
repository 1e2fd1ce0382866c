/*
 * Sends Microsoft Graph requests for a tenant and turns the replies into GraphResponse or
 * BatchStreamResult objects. It layers bearer-token headers, status-driven retries and paging over
 * three transports: WebClient for GETs, HttpWebRequest for POST and DELETE, and a shared
 * HttpClient that streams $batch envelopes. Public entry points resolve a scope through
 * FormatResource, add an Authorization header when the caller gives none, and hand off to
 * GetWithRetry, PostWithRetry or the v4 variants, which sleep and call themselves again on
 * retryable statuses. Get consults two static parser registries keyed by type name, and the batch
 * path returns a lazy event sequence that owns the HTTP response.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using static Zalmevan.Office365.ExchangeAnalytics.HelperClasses.ExchAnalyticsLogger;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.Office365.Operations.Graph
{
    public class GraphClient
    {
        /// <summary>
        /// Passed as the refresh argument to ServiceApplicationInfoCache.GetAuthToken wherever a
        /// first token is fetched for a request; the 401/403 retry paths pass true in that position
        /// instead.
        /// </summary>
        private static bool NewToken = false;

        /// <summary>
        /// Pre-parsers keyed by typeof(T).Name. Get hands one the raw JSON text of a
        /// collection-style body and stores its return value, cast to T, as the only element of
        /// value, so envelope fields such as nextLink stay unset. A type registered here also skips
        /// the GraphResponse deserialization and the post-parsers below.
        /// </summary>
        public static Dictionary<string, Func<string, object>> registeredPreParsingFunction = new Dictionary<string, Func<string, object>>();
        /// <summary>
        /// Post-parsers keyed by typeof(T).Name. After Get deserializes a GraphResponse&lt;T&gt;,
        /// it passes the List&lt;T&gt; from value in and casts the returned object back to
        /// List&lt;T&gt;. A function that returns anything else makes the cast fail; Get then logs
        /// it and returns the envelope with its original value.
        /// </summary>
        public static Dictionary<string, Func<object, object>> registeredParsingFuntion = new Dictionary<string, Func<object, object>>();

        /// <summary>
        /// Registers a pre-parser. The first registration for a class name wins: a later one for
        /// the same name is logged, returns false and leaves the existing entry in place. The name
        /// has to match typeof(T).Name as Get looks it up, which is the simple type name without
        /// its namespace.
        /// </summary>
        public static bool RegisterParsingFunction(String className, Func<string, Object> parsingFunction)
        {
            if (!registeredPreParsingFunction.ContainsKey(className))
            {
                registeredPreParsingFunction[className] = parsingFunction;
                return true;
            }
            else
            {
                Log.Error("Already Pre-ParsingMethod added for '" + className + "'");
                return false;
            }
        }
        /// <summary>
        /// Same first-wins rule for post-parsers. A lambda whose parameter is typed object binds to
        /// this overload and one typed string binds to the other, so both registries can hold an
        /// entry for the same class name.
        /// </summary>
        public static bool RegisterParsingFunction(String className, Func<object, Object> parsingFunction)
        {
            if (!registeredParsingFuntion.ContainsKey(className))
            {
                registeredParsingFuntion[className] = parsingFunction;
                return true;
            }
            else
            {
                Log.Error("Already ParsingMethod added for '" + className + "'");
                return false;
            }
        }

        // Dedicated HttpClient for $batch stream reading. HttpClient (not the WebRequest/WebClient stack) is used for
        // reading the batch envelope because it allows setting per-phase timeouts (headers / idle / total) on a live
        // stream and provides reliable stream-cancellation (BatchStreamTimeouts). The single-request/paginated/$value
        // reads keep their HttpWebRequest/WebClient behavior; only the envelope read path uses this client.
        private static readonly HttpClient batchStreamClient = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 256,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            // No client-wide timeout - per-phase timeouts are enforced via CancellationTokenSource (see TimeoutReadStream)
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>
        /// Fetches one usage-report response with the service-application token, up to five
        /// retries, JSON parsing and collection (not single-object) handling; T is limited to
        /// UsageReport subclasses.
        /// </summary>
        public static GraphResponse<T> GetUsageReport<T>(int id, string reportAPI, bool isBeta) where T : Reporter.MicrosoftGraph.ReportObject.UsageReport
        {

            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + GetGraphAccessTokenFromServiceApp(id) }
            };

            // Builds the request URI from endpoint E. With isBeta, a reportAPI of "/getFoo"
            // becomes E + "beta/reports/getFoo?$format=application/json", while a full URL already
            // starting with E + "beta/reports" passes through unchanged. Without isBeta the same
            // prefix test runs against E + "v1.0", giving E + "v1.0/getFoo". The path is
            // concatenated with no separator, so reportAPI supplies its own leading slash.
            string uri = isBeta ? 
                reportAPI.StartsWith(MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(id) + "beta/reports") ? reportAPI :
                MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(id) + "beta/reports" + reportAPI + "?$format=application/json" :

                reportAPI.StartsWith(MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(id) + "v1.0")? reportAPI :
                MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(id) + "v1.0" + reportAPI;


            // Uses the "Bearer " header built above from GetGraphAccessTokenFromServiceApp. GetWithRetry only
            // fetches its own "Bearer " token when no Authorization key is present.
            var results = GetWithRetry<T>(id, uri, null, headers, true, true, 5, false, 0, ServiceApplicationName.ZalmeVanServiceApplication);

            return results;

        }

        /// <summary>
        /// Token for the tenant's Graph full scope from the ZalmeVanServiceApplication app, with
        /// NewToken as the refresh flag, obtained inside ExceptionUtil.Try. GetUsageReport and
        /// GetPhoto place it in their own Authorization header, so GetWithRetry keeps that header
        /// for the first attempt instead of fetching one.
        /// </summary>
        private static string GetGraphAccessTokenFromServiceApp(int tenantId)
            => ExceptionUtil.Try(() => ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), NewToken, ServiceApplicationName.ZalmeVanServiceApplication));

        /// <summary>
        /// Marked Obsolete with error set to true, so any call to it fails to compile. Each pass
        /// picks a URI (an explicit url, a stored continuation link, or the initial link with
        /// $select), fetches it through GetWithRetry, yields non-empty pages and records progress
        /// with MsGraphSyncInfo.StoreSyncInfo. A 410 reply clears the stored sync info for the
        /// requested URI.
        /// </summary>
        [Obsolete("This is moved to MSGraphDataRetreiver class", true)]
        public static IEnumerable<GraphResponse<T>> GetMsGraphData<T>(int tenantId, String objectTypeName, bool isDelta = false, String version = "v1.0", String filterObject = null, List<Guid> filterObjectsId = null, String url = null, List<String> attributes = null, String filter = null, bool forceInitialSync = false) where T : class
        {
            GraphResponse<T> nextResponse = null;
            String nextLink = null;

            Dictionary<string, string> queryParams = new Dictionary<string, string>();


            // callCount only feeds the log line below, numbering each request built from the
            // initial link.
            int callCount = 0;
            string uri;
            Log.Info($"Tenant ID {tenantId} Entered GetMsGraphData<{typeof(T).Name}>");
            do
            {
                
                uri = null;
                Dictionary<string, String> query = null;
                String deletedParam = "";
                // With no explicit url the URI comes from stored or initial links; a
                // caller-supplied url bypasses all of that and is fetched without any $select.
                if (url == null)
                {
                    if (filterObject != null)
                    {

                        List<string> deletedObjectIds = new List<string>();
                        var deletedObjectCount = AppConfig.ReadConfig<int>("deletedObjectCount", 15);

                        // The id filter is only built when filterObjectsId has at most
                        // deletedObjectCount entries (a configuration value, default 15); with
                        // more ids the request goes out with no $filter at all. filterObjectsId
                        // has to be non-null whenever filterObject is.
                        if (filterObjectsId.Count <= deletedObjectCount)
                        {
                            foreach (Guid deleted in filterObjectsId)
                            {
                                var id = "'" + deleted + "'";
                                deletedObjectIds.Add(id);
                            }
                            // Example: ids a and b produce "?$filter=id in('a','b')", appended to
                            // the initial link below; each Guid is written in its default
                            // hyphenated form.
                            deletedParam = "?$filter=id in(" + string.Join(",", deletedObjectIds) + ")";
                        }


                    }
                    uri = GetInitLink(tenantId, objectTypeName, isDelta, version);
                    uri = uri + deletedParam;

                    Log.Info($"T:{tenantId} - {uri} - {++callCount}");

                    // On the first pass nextResponse is null and the link stored for this initial
                    // URI is used; on later passes the previous page's nextLink wins over the
                    // stored one.
                    nextLink = nextResponse?.nextLink ??
                               GetNextLink(tenantId, uri);

                    // A forced initial sync, or no stored link, starts from the initial URI and is
                    // the only case that adds $select; a resumed link is sent as is with no query
                    // added.
                    if (forceInitialSync || nextLink == null)
                    {
                        if (attributes == null)
                        {
                            // Attributes fall back to the cached MS Graph attribute list for the
                            // object type; a null or empty list leaves query null, so no $select
                            // is sent.
                            attributes = AttributesCache.GetMsGraphAttributesForObject(objectTypeName);

                        }

                        if (null != attributes && attributes.Count > 0)
                        {
                            query = new Dictionary<string, String>();
                            query.Add("$select", String.Join(",", attributes));
                           // Contacts additionally expand their manager in the same request.
                           if(objectTypeName== DirectoryObjectType.Contact.name)
                                query.Add("$expand","manager");
                        }
                    }
                    else
                    {
                        uri = nextLink;
                    }

                }
                else
                {
                    uri = url;
                }

                // query is null unless built above, and GetWithRetry fetches its own token because
                // no headers are passed.
                nextResponse = GetWithRetry<T>(tenantId, uri, query, null, true, true);
                Log.Info(nextResponse?.ToString());
                // A 410 reply deletes the sync info stored under the requested URI. The continue
                // jumps to the while test, which reads the nextLink of that 410 response, so the
                // loop ends here unless that response carries one.
                if (HandleGraphResponseError(tenantId, uri, nextResponse))
                {
                    uri = null;
                    nextLink = null;
                    continue;
                }

                // Only pages with at least one item are yielded; the consumer receives whole
                // pages, not single items.
                if (nextResponse?.value?.Count > 0)
                {
                    yield return nextResponse;
                }

                //when no more page; stored latest delta link
                if (nextResponse?.value == null || nextResponse?.value?.Count == 0)
                {
                    // A null or empty value marks the last page: its deltaLink, if present, is
                    // stored against the requested URI, and the loop stops.
                    if (nextResponse?.deltaLink != null)
                    {
                        MsGraphSyncInfo.StoreSyncInfo(tenantId, objectTypeName, uri, false, nextResponse?.deltaLink, false, false);
                    }

                    break;
                }

                //When there are more pages; for each page, stored next link.
                MsGraphSyncInfo.StoreSyncInfo(tenantId, objectTypeName,
                        uri, nextResponse?.deltaLink != null,
                        nextResponse?.deltaLink ?? nextResponse?.nextLink, false, false);

                //continues parsing by next link.
                uri = nextResponse.nextLink;

            } while (nextResponse.nextLink != null);
        }

        /// <summary>
        /// Also Obsolete with error set. Returns true exactly when MsGraphSyncInfo has no stored
        /// nextLink for the initial URI built from this object type, delta flag and version.
        /// </summary>
        [Obsolete("This is moved to MSGraphDataRetreiver class", true)]
        public static bool IsInitialSync(int tenantId, String objectTypeName, bool isDelta, String version = "v1.0")
        {
            String initUrl = GetInitLink(tenantId, objectTypeName, isDelta, version);
            return GetNextLink(tenantId, initUrl) == null ? true : false;
        }

        /// <summary>
        /// Builds "E/version/path", where path is the parsed DirectoryObjectType's graphEndpoint,
        /// or the raw objectTypeName when the name parses to Unknown. Example: an unknown name
        /// "foo" with isDelta true and v1.0 gives "E/v1.0/foo/delta"; a known type with
        /// graphEndpoint P gives "E/v1.0/P/delta".
        /// </summary>
        [Obsolete("This is moved to MSGraphDataRetreiver class", true)]
        private static String GetInitLink(int tenantId, String objectTypeName, bool isDelta, String version = "v1.0")
        {
            DirectoryObjectType directoryObjectType = DirectoryObjectType.Parse(objectTypeName);
            if (directoryObjectType.Equals(DirectoryObjectType.Unknown))
                directoryObjectType = null;

            return $"{MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId)}/{version}/{directoryObjectType?.graphEndpoint ?? objectTypeName}{(isDelta ? "/delta" : "")}";
        }

        /// <summary>
        /// The stored record is keyed by tenant and initial URI; null when nothing is stored, which
        /// IsInitialSync and GetMsGraphData read as starting from scratch.
        /// </summary>
        [Obsolete("This is moved to MSGraphDataRetreiver class", true)]
        private static String GetNextLink(int tenantId, String initUrl)
        {
            var data = MsGraphSyncInfo.GetSyncInfo(tenantId, initUrl);
            return data?.nextLink;
        }
        /// <summary>
        /// Deletes the stored sync info for this tenant and URI and returns
        /// MsGraphSyncInfo.DeleteSyncInfo's result unchanged.
        /// </summary>
        public static bool ResetSync(int tenantId, String initUrl)
        {
            return MsGraphSyncInfo.DeleteSyncInfo(tenantId, initUrl);
        }

        /// <summary>
        /// Only status 410 is acted on: the stored sync info for initUrl is deleted and true tells
        /// the caller to restart. Any other status, or a null results, returns false and leaves the
        /// sync info alone.
        /// </summary>
        public static bool HandleGraphResponseError<T>(int tenantId, String initUrl, GraphResponse<T> results)
            where T : class
        {
            if (results?.status == 410)
            {
                Log.Error("We received a 410 error code, so we initiating a full sync.");
                ResetSync(tenantId, initUrl);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Downloads a photo with isJsonResponse false, so Get returns the raw body Base64-encoded
        /// in data instead of parsed items; the caller supplies the full URL.
        /// </summary>
        public static GraphResponse<T> GetPhoto<T>(int tenantId, string url) where T : class
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + GetGraphAccessTokenFromServiceApp(tenantId) }
            };

            var results = GetWithRetry<T>(tenantId, url, null, headers, true, false);

            return results;
        }

        /// <summary>
        /// Single GET with token handling and recursive retries. The resource is resolved first so
        /// that a token refreshed on retry uses the same scope. The caller's header dictionary is
        /// copied, so tokens written here never leak back; each recursion receives the copy holding
        /// the latest token. Any exception inside is logged and turns into null.
        /// </summary>
        internal static GraphResponse<T> GetWithRetry<T>(int tenantId, String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, bool logUri = true, bool isJsonResponse = true, int retryCount = 5,
                                        bool singleObjectResponse = false, int PageSize = 0, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true, string resource = null,
                                        DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            try
            {
                resource = FormatResource(tenantId, resource);

                //Get the authentication header value
                var headersLocal = headers != null ? new Dictionary<string, string>(headers) : new Dictionary<string, string>();

                // A caller-supplied Authorization header is kept as is; otherwise a token is
                // fetched without forcing a refresh.
                if (!headersLocal.ContainsKey("Authorization"))
                {
                    headersLocal["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, false, appName, isAppContext, module);
                }
                //Invoke Get.
                GraphResponse<T> response = Get<T>(uri, queryParams, headersLocal, logUri, isJsonResponse, singleObjectResponse);

                // Base wait in seconds; the retry branches below add to it before sleeping.
                int retryAfter = 1;

                Log.Enabled($"Response Status Code: {response?.status}");
                // 401 or 403 swaps in a token fetched with the refresh flag true and raises the
                // base wait to 50 seconds; the request itself is retried by the general branch
                // below because the status is positive.
                if (response != null && response.status.EqualsAnyOf(403, 401))
                {
                    headersLocal.Remove("Authorization");
                    retryAfter = 50;
                    headersLocal["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, true, appName, isAppContext, module);
                }

                //Fix - Mailbox no longer exists on Office 365, Hence no retry is required
                if (response != null && response.status.EqualsAnyOf(404))
                {
                    // The 404 goes back without any wait, with status, headers and error body as
                    // Get filled them.
                    Log.Info($"Special status code for not to retry found. Status Code :{response.status}");
                    return response;
                }

                // Get fills status only on a WebException: the HTTP code, or -1 when no HTTP
                // response arrived, and it sets headers only on success or an HTTP error. The
                // check below therefore retries any HTTP error other than 410, any reply carrying
                // Retry-After, and network errors; 410 goes back to callers such as
                // HandleGraphResponseError.
                bool hasRetryAfter = response?.responseHeaders?.AllKeys?.Contains("Retry-After") == true;

                //Retried on error status codes or Retry-After (except 410), and on network errors (-1).
                if ((response?.status > 0 || hasRetryAfter) && !response.status.EqualsAnyOf(410) || response.status == -1)
                {
                    if (retryCount > 0)
                    {
                        Log.Error($"response status: {response.status},Error msg : {response.error?.ToJsonString() ?? "unknown"} ");
                        Log.Error($"response has retry after: {response.responseHeaders?.AllKeys.Contains("Retry-After")}");
                        // With Retry-After the wait is base + value + 1 seconds and retryCount is
                        // left unchanged. Example: a 429 with Retry-After 30 sleeps 1 + 30 + 1 =
                        // 32 s. A value that does not parse as an integer counts as 0 through the
                        // defaultValue given to ExceptionUtil.Try.
                        if (response.responseHeaders != null && response.responseHeaders.AllKeys.Contains("Retry-After"))
                        {
                            int delay = ExceptionUtil.Try(() => int.Parse(response.responseHeaders["Retry-After"]), defaultValue: 0);
                            Log.Info("Retry-After:" + delay);
                            retryAfter += delay + 1;
                        }
                        else
                        {
                            // Without Retry-After the wait grows with the remaining budget.
                            // Starting from retryCount 5, repeated 500s sleep 51, 41, 31, 21 and
                            // 11 s; at 0 the last response is returned. After a 401/403 the base
                            // is 50, so the first such wait is 100 s.
                            retryAfter += 10 * retryCount;
                            retryCount--;
                        }
                        Thread.Sleep(retryAfter * 1000);
                        // The recursion passes headersLocal, so the retry reuses the refreshed
                        // token and the same scope; each retry adds one stack frame.
                        return GetWithRetry<T>(tenantId, uri, queryParams, headersLocal, logUri, isJsonResponse, retryCount, singleObjectResponse, PageSize, appName, isAppContext, resource, module);
                    }
                    else
                    {
                        // With the budget spent the last failed response is returned rather than
                        // null, so callers still see its status and error.
                        Log.Error($"Unable to sync. Retry limit reached. T:{tenantId} - U: {uri}");
                        Log.Error($"RCode:{response.status}");
                        return response;
                    }
                }
                else
                {
                    //Error: not retried as the status code not in the retry list.
                    return response;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        #region HttpMethods

        /// <summary>
        /// One HttpWebRequest call with any method (POST by default) returning one GraphResponse.
        /// Query parameters are appended after a "?", so uri must not already contain a query. On
        /// success only httpStatus and headers are set on top of the parsed body; on an HTTP error
        /// status, httpStatus, headers and the error body are filled, and PostWithRetry decides
        /// retries from status.
        /// </summary>
        private static GraphResponse<T> Post<T>(String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null,
            object postData = null, bool logUri = true, bool isJsonResponse = true, bool singleObjectResponse = false, string method = "POST",
            string contentType = "application/json") where T : class
        {

            GraphResponse<T> response = new GraphResponse<T>();

            // Add the query string parameters, if any.
            if (null != queryParams)
            {
                // ParseQueryString(string.Empty) gives a collection whose ToString URL-encodes
                // names and values, so {"a":"x y","b":"1"} becomes "a=x+y&b=1".
                NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                // Add the query string to the URI.
                foreach (string key in queryParams.Keys)
                {
                    nvc[key] = queryParams[key];
                }
                uri = uri + "?" + nvc;
            }
            try
            {
                // Create the web request.
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                    webRequest.Method = method;

                    // Add the request headers, if any.
                    if (null != headers)
                    {
                        foreach (string key in headers.Keys)
                        {
                            // Accept has to go through the property because HttpWebRequest refuses
                            // it in Headers.Add. Other restricted names such as Content-Type also
                            // throw there; that exception is not a WebException, so it reaches the
                            // outer catch and the method returns null.
                            if (key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                                webRequest.Accept = headers[key];
                            else
                                webRequest.Headers.Add(key, headers[key]);
                        }
                    }

                    // The content type is set on every request, even one without a body.
                    webRequest.ContentType = contentType;

                    // Write the post data, if any.
                    if (null != postData)
                    {
                        // Byte arrays are written raw with an explicit ContentLength; strings go
                        // out unchanged and any other object as its ToJsonString output, through a
                        // StreamWriter using its default UTF-8 encoding.
                        if (postData is Byte[])
                        {
                            Log.Info("post data is bytearray");
                            Byte[] post = (Byte[])postData;
                            webRequest.ContentLength = post.Length;
                            Stream webStream = webRequest.GetRequestStream();
                            webStream.Write(post, 0, post.Length);
                            webStream.Close();
                        }
                        else
                        {
                            using (StreamWriter writer = new StreamWriter(webRequest.GetRequestStream()))
                            {
                                string jsonPayload = postData.GetType() == typeof(string) ? (string)postData : postData.ToJsonString();
                                writer.Write(jsonPayload);
                            }
                        }
                    }
                    else
                    {
                        // With no body, ContentLength is set to 0 explicitly.
                        webRequest.ContentLength = 0;
                    }

                    // Make the web request and get the response.
                    var webResponse = (HttpWebResponse)webRequest.GetResponse();
                    // The whole body is read into memory and parsed by GraphResponse<T>.Parse with
                    // the JSON and single-object flags.
                    Stream responseStream = webResponse.GetResponseStream();
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        string responseData = reader.ReadToEnd();
                        response = GraphResponse<T>.Parse(responseData, isJsonResponse, singleObjectResponse);
                    }
                    response.httpStatus = (int)webResponse.StatusCode;
                    response.responseHeaders = webResponse.Headers;
                }
                catch (WebException wex)
                {
                    // An HTTP error status arrives as a WebException carrying the response: its
                    // code fills status and httpStatus, and its body becomes error for the retry
                    // logs.
                    if (wex.Response is HttpWebResponse webResponse)
                    {
                        response.status = (int)webResponse.StatusCode;
                        response.httpStatus = (int)webResponse.StatusCode;
                        response.responseHeaders = wex.Response.Headers;
                        Stream errorStream = wex.Response?.GetResponseStream();
                        if (errorStream != null)
                        {
                            using (StreamReader reader = new StreamReader(errorStream))
                            {
                                response.error = reader.ReadToEnd();
                            }
                        }
                    }
                }
                return response;
            }
            catch (Exception e)
            {
                // Exceptions other than WebException, such as a bad URI, a restricted header or a
                // parse failure, are logged with the URI when logUri is set and give null.
                Log.Exception(e, logUri ? uri : "");
                return null;
            }
        }

        /// <summary>
        /// $batch POST whose response envelope is read as a stream and enumerated item by item.
        /// </summary>
        public static BatchStreamResult<T> PostBatchStream<T>(String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, object postData = null, bool logUri = true, bool isJsonResponse = true, bool singleObjectResponse = false, string method = "POST",
            string contentType = "application/json", BatchStreamTimeouts timeouts = null) where T : class
        {
            // The $batch read path is JSON only; non-JSON (raw stream) batching is not supported by this method.
            if (!isJsonResponse)
            {
                Log.Error("PostBatchStream supports only JSON responses - use Post for non-JSON content. " + (logUri ? uri : ""));
                return null;
            }

            if (timeouts == null)
            {
                timeouts = BatchStreamTimeouts.Default;
            }
            else
            {
                string why;
                // Invalid timeouts do not fail the call: they are logged with the reason from
                // IsValid and replaced by BatchStreamTimeouts.Default.
                if (!timeouts.IsValid(out why))
                {
                    Log.Error($"PostBatchStream: invalid timeouts ({why}) - using defaults ({BatchStreamTimeouts.Default}). {(logUri ? uri : "")}");
                    timeouts = BatchStreamTimeouts.Default;
                }
            }

            BatchStreamResult<T> result = new BatchStreamResult<T>();
            // Created before the try so both the failure-path returns and a handed-off stream can share it; once the
            // item stream has been returned on result.items its lifetime is handed to the consumer, so this method
            // disposes the response/cts only when it did NOT hand off.
            CancellationTokenSource totalCts = null;
            HttpResponseMessage httpResponse = null;
            // handedOff becomes true only once the TimeoutReadStream exists; from then on the
            // finally block leaves httpResponse and totalCts to that stream.
            bool handedOff = false;
            try
            {
                // Add the query string parameters, if any.
                if (null != queryParams)
                {
                    NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                    // Add the query string to the URI.
                    foreach (string key in queryParams.Keys)
                    {
                        nvc[key] = queryParams[key];
                    }
                    // Same query-string encoding as Post; uri must not already contain a query.
                    uri = uri + "?" + nvc;
                }

                // totalCts starts counting here, so the Total budget covers header wait,
                // error-body read and body reading together. Example: with Headers 60 s and Total
                // 600 s, whichever expires first cancels the header wait.
                totalCts = new CancellationTokenSource(timeouts.Total);

                // The request message is disposed when this block ends; the HttpResponseMessage
                // returned by Send stays usable afterwards and is released by the finally block or
                // by the item stream.
                using (HttpRequestMessage httpRequest = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    // Add the post data, if any. The content is set before headers are added so that content headers
                    // carried in the supplied header bag can be applied to it.
                    if (null != postData)
                    {
                        // Strings are sent as given, any other object as its ToJsonString output;
                        // StringContent encodes the text as UTF-8.
                        string jsonPayload = postData.GetType() == typeof(string) ? (string)postData : postData.ToJsonString();
                        httpRequest.Content = new StringContent(jsonPayload);
                        // StringContent defaults to text/plain; set the caller's content type (e.g. application/json) on
                        // the content itself so it is sent even if the caller did not also add it to the header dictionary.
                        httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                    }

                    // Add the request headers, if any. Request headers (Authorization, etc.) go via TryAddWithoutValidation;
                    // content headers (Content-Type, etc.) are applied to httpRequest.Content. A header that cannot be added is logged.
                    if (null != headers)
                    {
                        foreach (KeyValuePair<string, string> header in headers)
                        {
                            // HttpRequestHeaders.TryAddWithoutValidation returns false for content
                            // header names such as Content-Type; only those fall through to the
                            // content-header attempt below.
                            if (httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value))
                            {
                                continue;
                            }

                            // Content headers are applied only when a body is present.
                            if (httpRequest.Content != null)
                            {
                                // Remove any prior value first - a re-add is a no-op if the header is already present.
                                if (httpRequest.Content.Headers.Contains(header.Key))
                                    httpRequest.Content.Headers.Remove(header.Key);

                                // Example: a Content-Type entry in headers replaces the
                                // contentType set above, because the existing value is removed
                                // first.
                                if (httpRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value))
                                    continue;
                            }

                            // The header is dropped and logged, and the request still goes out
                            // without it.
                            Log.Error("PostBatchStream: header '" + header.Key + "' not sent (invalid name, or a content header with no body). " + (logUri ? uri : ""));
                        }
                    }

                    // Header retrieval - bounded by a dedicated CTS linked to the total budget. A timeout is reported
                    // as a 504 envelope status so that the caller's envelope retry applies.
                    string limitHit = null;
                    try
                    {
                        // The Register callback runs when headersCts cancels and records which
                        // limit fired: if totalCts is not yet cancelled it was the Headers limit,
                        // otherwise the Total budget. Example: no headers after a 60 s Headers
                        // limit within a 600 s Total logs "headers limit 60s".
                        using (CancellationTokenSource headersCts = CancellationTokenSource.CreateLinkedTokenSource(totalCts.Token))
                        using (headersCts.Token.Register(() => limitHit = (!totalCts.IsCancellationRequested) ? $"headers limit {timeouts.Headers.TotalSeconds}s" : $"total budget {timeouts.Total.TotalSeconds}s"))
                        {
                            headersCts.CancelAfter(timeouts.Headers);
                            // Send with ResponseHeadersRead returns as soon as the headers are in,
                            // leaving the body unread on the connection; this is the synchronous
                            // HttpClient.Send.
                            httpResponse = batchStreamClient.Send(httpRequest, HttpCompletionOption.ResponseHeadersRead, headersCts.Token);
                        }
                    }
                    catch (OperationCanceledException ex)
                    {
                        // The header timeout becomes status 504 with no items set, a status
                        // PostWithRetryv4 retries; the finally block then disposes totalCts since
                        // nothing was handed off.
                        Log.Error($"PostBatchStream: no response headers - {limitHit} reached - reporting as 504 for envelope retry. {(logUri ? uri : "")} : {ex.Message}");
                        result.status = 504;
                        result.httpStatus = 504;
                        return result;
                    }
                }

                // httpStatus and the copied headers are set for every response that arrived,
                // errors included, so the envelope's Retry-After and request ids reach the retry
                // logic.
                result.httpStatus = (int)httpResponse.StatusCode;
                result.responseHeaders = ToWebHeaderCollection(httpResponse);

                // HTTP-level failure (per-subrequest failures arrive inside the stream). Surface it via the envelope
                // for the normal retry validation and stop.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    // status is set only on this failure path; a successful envelope leaves status
                    // as constructed and reports problems through streamFailed and
                    // per-sub-response events instead.
                    result.status = (int)httpResponse.StatusCode;
                    string limitHit = null;
                    using (CancellationTokenSource errorCts = CancellationTokenSource.CreateLinkedTokenSource(totalCts.Token))
                    using (errorCts.Token.Register(() => limitHit = (!totalCts.IsCancellationRequested) ? $"idle limit {timeouts.Idle.TotalSeconds}s" : $"total budget {timeouts.Total.TotalSeconds}s"))
                    {
                        // The error body is read under the Idle limit, still linked to the Total
                        // budget; if either fires, error holds a note naming the limit instead of
                        // the body, and the envelope status is returned unchanged.
                        errorCts.CancelAfter(timeouts.Idle);
                        try
                        {
                            result.error = httpResponse.Content.ReadAsStringAsync(errorCts.Token).GetAwaiter().GetResult();
                        }
                        catch (OperationCanceledException)
                        {
                            result.error = "(error body not received - " + limitHit + " reached)";
                        }
                    }
                    // request-id and client-request-id come from the copied headers; a missing one
                    // prints empty, since the WebHeaderCollection indexer returns null for an
                    // absent name.
                    Log.Error($"PostBatchStream: envelope status {result.status} (request-id: {result.responseHeaders["request-id"]}, client-request-id: {result.responseHeaders["client-request-id"]}) {(logUri ? uri : "")} - {result.error}");
                    return result;
                }

                // The response body is wrapped together with httpResponse, totalCts and the Idle
                // and Total limits, and from here that stream is responsible for all of them.
                var timedStream = new TimeoutReadStream(httpResponse.Content.ReadAsStream(totalCts.Token), httpResponse, totalCts, timeouts.Idle, timeouts.Total);
                handedOff = true;
                // EnumerateBatchStream is an iterator, so nothing is read yet: result goes back at
                // once and reading starts when the consumer enumerates items. The consumer has to
                // enumerate to the end or dispose the enumerator for the disposals inside
                // EnumerateBatchStream to run.
                result.items = EnumerateBatchStream<T>(timedStream, result, uri, singleObjectResponse);

                return result;
            }
            catch (Exception e)
            {
                // Any other exception returns null, and the finally block disposes the response
                // and budget because handedOff is still false unless the stream was already
                // wrapped.
                Log.Exception(e, logUri ? uri : "");
                return null;
            }
            finally
            {
                //It is stream reader that will dispose the underlying HttpResponseMessage
                if (!handedOff)
                {
                    httpResponse?.Dispose();
                    totalCts?.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the HTTP response headers (and the Content headers) into a WebHeaderCollection so the
        /// rest of the pipeline (envelope Retry-After check, error diagnostics) reads them via the familiar WebHeaderCollection API.
        /// </summary>
        private static WebHeaderCollection ToWebHeaderCollection(HttpResponseMessage response)
        {
            // Multi-valued headers are joined with commas, so two Vary values A and B become
            // "A,B". Content headers such as Content-Type are copied into the same collection.
            WebHeaderCollection collection = new WebHeaderCollection();
            foreach (var header in response.Headers)
                collection.Add(header.Key, string.Join(",", header.Value));
            foreach (var header in response.Content.Headers)
                collection.Add(header.Key, string.Join(",", header.Value));
            return collection;
        }

        /// <summary>
        /// Safe wrapper around jr.Read(), false when stream/timeout fails.
        /// </summary>
        private static bool SafeRead(JsonTextReader jr, string uri, out bool advanced)
        {
            // Any exception from Read counts as a stream failure, including JsonReaderException
            // for malformed text, so callers turn bad tokens met while reading into status 504
            // rather than 500. advanced is false both at end of input and on failure; the return
            // value tells the two apart.
            try
            {
                advanced = jr.Read();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                advanced = false;
                return false;
            }
        }

        /// <summary>
        /// Safe wrapper around jr.Skip(), false when stream/timeout fails.
        /// </summary>
        private static bool SafeSkip(JsonTextReader jr, string uri)
        {
            // Callers use this only on StartObject or StartArray, where Skip moves past the whole
            // container. A failure is logged and reported as false, which callers treat as a
            // stream failure.
            try
            {
                jr.Skip();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, null);
                return false;
            }
        }

        /// <summary>
        /// Reads the current value as a string (objects and arrays as truncated JSON), false when stream/timeout fails.
        /// </summary>
        private static bool SafeReadValueAsString(JsonTextReader jr, string uri, out string value)
        {
            try
            {
                // Containers are loaded with JToken.ReadFrom, which leaves the reader on their
                // closing token, and rendered without indentation; text over 500 characters keeps
                // the first 500 plus "…(truncated)". Scalars use Value's ToString, so a number 5
                // becomes "5" and a JSON null becomes null.
                if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                {
                    String json = JToken.ReadFrom(jr).ToString(Formatting.None);
                    value = json.Length > 500 ? json.Substring(0, 500) + "…(truncated)" : json;
                }
                else
                {
                    value = jr.Value?.ToString();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed reading a value as string on " + uri);
                value = null;
                return false;
            }
        }

        /// <summary>
        /// The three outcomes map onto sub-response statuses in EnumerateBatchStream: Ok yields the
        /// item, JsonError ends the sub-response with 500, and StreamError ends it with 504.
        /// </summary>
        private enum DeserializeResult { Ok, JsonError, StreamError }

        /// <summary>
        /// Deserialize consumes the whole object the reader is on. A JsonException (malformed or
        /// mistyped content) and a null result both give JsonError; any other exception, such as a
        /// read timeout or I/O failure from the underlying stream, gives StreamError.
        /// </summary>
        private static DeserializeResult SafeDeserialize<T>(JsonSerializer serializer, JsonTextReader jr, string uri, string subId, out T parsed) where T : class
        {
            try
            {
                parsed = serializer.Deserialize<T>(jr);
                if (parsed == null)
                {
                    Log.Error("Post deserialize returned null without exception in sub-response " + subId + " on " + uri);
                    return DeserializeResult.JsonError;
                }
                return DeserializeResult.Ok;
            }
            catch (JsonException ex)
            {
                Log.Exception(ex, "Post JSON error in sub-response " + subId + " on " + uri);
                parsed = null;
                return DeserializeResult.JsonError;
            }
            catch (Exception e)
            {
                Log.Error($"Post stream failure during deserialize in sub-response {subId} on {uri}: {e.Message}");
                parsed = null;
                return DeserializeResult.StreamError;
            }
        }

        /// <summary>
        /// Enumerates the $batch response envelope, yielding a start event, the item events and an end event for each
        /// sub-response of the top-level "responses" array. Items are deserialized one at a time as the stream is read,
        /// so the full response body is never buffered.
        /// A stream or timeout failure marks the owning result as streamFailed and ends the sub-response with status 504;
        /// malformed JSON ends it with status 500. Enumeration stops after either.
        /// </summary>
        private static IEnumerable<BatchStreamEvent<T>> EnumerateBatchStream<T>(
            Stream responseStream, BatchStreamResult<T> owner, string uri, bool singleObjectResponse = false) where T : class
        {
            // The readers are disposed in reverse order, the response stream last. This happens
            // when enumeration finishes or breaks early, or when the enumerator is disposed.
            using (responseStream)
            using (var sr = new StreamReader(responseStream))
            using (var counting = new CountingTextReader(sr))
            using (var jr = new JsonTextReader(counting))
            {
                // NullValueHandling.Ignore leaves properties that arrive as JSON null at T's
                // defaults instead of assigning null to them.
                var serializer = new JsonSerializer {NullValueHandling = NullValueHandling.Ignore};
                bool foundResponses = false;
                bool more;

                // Scan top-level properties and position on the "responses" array.
                while (true)
                {
                    // Phase one reads tokens until a property named "responses" whose value opens
                    // an array. A read failure marks the owner streamFailed and ends the sequence.
                    // An envelope without that property, or whose "responses" is not an array,
                    // ends the sequence with no events and no failure flag.
                    if (!SafeRead(jr, uri, out more)) { owner.streamFailed = true; yield break; }
                    if (!more) break;
                    if (jr.TokenType == JsonToken.PropertyName && (string)jr.Value == "responses")
                    {
                        if (!SafeRead(jr, uri, out more)) { owner.streamFailed = true; yield break; }
                        if (!more || jr.TokenType != JsonToken.StartArray) yield break;
                        foundResponses = true;
                        break;
                    }
                }

                if (!foundResponses) yield break;

                // Phase two walks the array one sub-response object at a time. Stray non-object
                // tokens are passed over, and the closing bracket or end of input ends the
                // sequence normally.
                while (true)
                {
                    if (!SafeRead(jr, uri, out more)) { owner.streamFailed = true; yield break; }
                    if (!more) yield break;
                    if (jr.TokenType == JsonToken.EndArray) yield break;
                    if (jr.TokenType != JsonToken.StartObject) continue;

                    // One sub-response object {..}
                    string subId = null;
                    // Per-object state is declared inside the loop, so each sub-response starts
                    // with status 0, no links, no error and retryAfterSeconds 0.
                    int subStatus = 0;
                    string nextLink = null, deltaLink = null;
                    int retryAfterSeconds = 0;
                    string errorCode = null, errorMessage = null;
                    bool subStartEmitted = false, streamFailed = false, jsonErrored = false;

                    // Properties of one sub-response are read in whatever order they arrive.
                    // Running out of input inside the object counts as malformed JSON (500); a
                    // failed read counts as a stream failure (504).
                    while (true)
                    {
                        if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                        if (!more) { jsonErrored = true; break; }
                        if (jr.TokenType == JsonToken.EndObject) break;
                        if (jr.TokenType != JsonToken.PropertyName) continue;

                        string propName = (string)jr.Value;
                        if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                        if (!more) { jsonErrored = true; break; }

                        // status is converted with Convert.ToInt32, so a numeric 429 gives 429; id
                        // keeps its text form.
                        if (propName == "id") subId = jr.Value?.ToString();
                        else if (propName == "status") subStatus = Convert.ToInt32(jr.Value);
                        else if (propName.Equals("body", StringComparison.OrdinalIgnoreCase) && jr.TokenType == JsonToken.StartObject)
                        {
                            // The start event is sent the first time a body object is met and
                            // carries the id and status read so far. If body arrives before
                            // status, the start event reports 0, while the end event later reports
                            // the real status.
                            if (!subStartEmitted) { yield return new BatchStreamEvent<T> { kind = BatchStreamEventKind.SubResponseStart, responseId = subId, status = subStatus }; subStartEmitted = true; }

                            if (singleObjectResponse)
                            {
                                // Profile: the body IS the object - deserialize directly and yield.
                                long before = counting.TotalCharsRead;
                                // In single-object mode the body itself is deserialized as one T
                                // and yielded as a single item event.
                                var dr = SafeDeserialize<T>(serializer, jr, uri, subId, out T parsed);
                                if (dr == DeserializeResult.StreamError) streamFailed = true;
                                else if (dr == DeserializeResult.JsonError) jsonErrored = true;
                                else
                                {
                                    // sizeBytes estimates two bytes per character consumed while
                                    // deserializing, so an object spanning 1,500 characters
                                    // reports 3,000.
                                    long delta = counting.TotalCharsRead - before;
                                    yield return new BatchStreamEvent<T> { kind = BatchStreamEventKind.Item, responseId = subId, item = parsed, sizeBytes = delta * 2L };
                                }
                            }
                            else
                            {
                                // Collection: walk {value:[...], @odata.nextLink, error}.
                                while (true)
                                {
                                    // Collection bodies are walked property by property: value
                                    // items are yielded as they are deserialized, links and error
                                    // fields are captured, and any other nested value is skipped
                                    // so the reader stays aligned.
                                    if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                    if (!more) { jsonErrored = true; break; }
                                    if (jr.TokenType == JsonToken.EndObject) break;
                                    if (jr.TokenType != JsonToken.PropertyName) continue;

                                    string bodyProp = (string)jr.Value;
                                    if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                    if (!more) { jsonErrored = true; break; }

                                    if (bodyProp.Equals("value", StringComparison.OrdinalIgnoreCase) && jr.TokenType == JsonToken.StartArray)
                                    {
                                        // Item slice [deserialize, yield]
                                        while (true)
                                        {
                                            // Each element object is deserialized and yielded
                                            // before the next is read, so this loop materializes
                                            // one item at a time. The first failure in the array
                                            // ends the body walk and, below, the whole
                                            // enumeration.
                                            if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                            if (!more) { jsonErrored = true; break; }
                                            if (jr.TokenType == JsonToken.EndArray) break;
                                            if (jr.TokenType != JsonToken.StartObject) continue;
                                            long before = counting.TotalCharsRead;
                                            var dr = SafeDeserialize<T>(serializer, jr, uri, subId, out T parsed);
                                            if (dr == DeserializeResult.StreamError) { streamFailed = true; break; }
                                            if (dr == DeserializeResult.JsonError) { jsonErrored = true; break; }
                                            long sizeBytes = (counting.TotalCharsRead - before) * 2L;
                                            yield return new BatchStreamEvent<T> { kind = BatchStreamEventKind.Item, responseId = subId, item = parsed, sizeBytes = sizeBytes };
                                        }
                                    }
                                    else if (bodyProp == "@odata.nextLink") nextLink = jr.Value?.ToString();
                                    else if (bodyProp.Equals("@odata.deltaLink", StringComparison.OrdinalIgnoreCase)) deltaLink = jr.Value?.ToString();
                                    else if (bodyProp.Equals("error", StringComparison.OrdinalIgnoreCase) && jr.TokenType == JsonToken.StartObject)
                                    {
                                        // The error object is scanned for code and message,
                                        // matched case-insensitively. If either arrives as an
                                        // object or array it is captured as truncated raw JSON and
                                        // logged; other nested values are skipped. The captured
                                        // pair is sent on the end event.
                                        while (true)
                                        {
                                            if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                            if (!more) { jsonErrored = true; break; }
                                            if (jr.TokenType == JsonToken.EndObject) break;
                                            if (jr.TokenType != JsonToken.PropertyName) continue;
                                            string errProp = (string)jr.Value;
                                            if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                            if (!more) { jsonErrored = true; break; }
                                            bool isCode = errProp.Equals("code", StringComparison.OrdinalIgnoreCase);
                                            if (isCode || errProp.Equals("message", StringComparison.OrdinalIgnoreCase))
                                            {
                                                string errValue;
                                                if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                                                {
                                                    if (!SafeReadValueAsString(jr, uri, out errValue)) { streamFailed = true; break; }
                                                    Log.Error($"Sub-response {subId} error '{errProp}' arrived as {jr.TokenType} on {uri} - captured raw: {errValue}");
                                                }
                                                else errValue = jr.Value?.ToString();
                                                // The captured text goes to errorCode or
                                                // errorMessage according to the property matched.
                                                if (isCode) errorCode = errValue; else errorMessage = errValue;
                                                errValue = null;
                                            }
                                            else if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                                            {
                                                if (!SafeSkip(jr, uri)) { streamFailed = true; break; }
                                            }
                                        }
                                    }
                                    else if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                                    {
                                        if (!SafeSkip(jr, uri)) { streamFailed = true; break; }
                                    }

                                    // A failure in any nested walk stops the body walk here, and
                                    // the check further down stops the property loop too.
                                    if (streamFailed || jsonErrored) break;
                                }
                            }
                        }
                        else if (propName == "headers" && jr.TokenType == JsonToken.StartObject)
                        {
                            // Capture the throttle window
                            while (true)
                            {
                                // The sub-response headers are scanned only for Retry-After,
                                // matched case-insensitively. A value such as "120" becomes 120
                                // seconds; text that does not parse as an integer, or a value that
                                // is an object or array, defaults to 30 seconds.
                                if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                if (!more) { jsonErrored = true; break; }
                                if (jr.TokenType == JsonToken.EndObject) break;
                                if (jr.TokenType != JsonToken.PropertyName) continue;
                                string headerName = (string)jr.Value;
                                if (!SafeRead(jr, uri, out more)) { streamFailed = true; break; }
                                if (!more) { jsonErrored = true; break; }
                                if (headerName.Equals("Retry-After", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                                    {
                                        string headerValue;
                                        if (!SafeReadValueAsString(jr, uri, out headerValue)) { streamFailed = true; break; }
                                        Log.Error($"Sub-response {subId} Retry-After arrived as {jr.TokenType} on {uri} - header present, value unreadable, captured raw: {headerValue}, defaulting to 30s");
                                        retryAfterSeconds = 30;
                                        headerValue = null;
                                    }
                                    else
                                    {
                                        string hv = jr.Value?.ToString();
                                        if (!int.TryParse(hv, out retryAfterSeconds))
                                        {
                                            Log.Error($"Sub-response {subId} Retry-After '{hv}' on {uri} did not parse as seconds - defaulting to 30s");
                                            retryAfterSeconds = 30;
                                        }
                                    }
                                }
                                else if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                                {
                                    if (!SafeSkip(jr, uri)) { streamFailed = true; break; }
                                }
                            }
                        }
                        else if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray)
                        {
                            // Skip anything else
                            if (!SafeSkip(jr, uri)) { streamFailed = true; break; }
                        }

                        // After a failure the property loop stops, leaving the reader wherever the
                        // failure left it.
                        if (streamFailed || jsonErrored) break;
                    }

                    // A stream failure flags the whole result through owner.streamFailed, which
                    // the consumer can read once enumeration is over.
                    if (streamFailed)
                    {
                        owner.streamFailed = true;
                        // A sub-response whose id was never read cannot be reported.
                        if (subId == null) yield break;
                    }
                    // A sub-response with no body object, such as a throttled one, gets its start
                    // event here, just before its end event. Example:
                    // {"id":"3","status":429,"headers":{"Retry-After":"10"}} yields Start(3, 429),
                    // then End(3, 429) with retryAfterSeconds 10.
                    if (!subStartEmitted) { yield return new BatchStreamEvent<T> { kind = BatchStreamEventKind.SubResponseStart, responseId = subId, status = subStatus }; }
                    // The end status is 504 after a stream failure, 500 after malformed JSON, and
                    // otherwise the sub-response's own status; the links, Retry-After and error
                    // fields are sent on this event.
                    yield return new BatchStreamEvent<T> { kind = BatchStreamEventKind.SubResponseEnd, responseId = subId, status = streamFailed ? 504 : jsonErrored ? 500 : subStatus, nextLink = nextLink, deltaLink = deltaLink, retryAfterSeconds = retryAfterSeconds, errorCode = errorCode, errorMessage = errorMessage };
                    // After either failure the reader position no longer matches the JSON
                    // structure, so enumeration stops and later sub-responses in the envelope are
                    // never reported.
                    if (streamFailed || jsonErrored) yield break;
                    subId = nextLink = deltaLink = errorCode = errorMessage = null;
                }
            }
        }

        /// <summary>
        /// Sends a DELETE request and returns the raw response.
        /// </summary>
        public static HttpWebResponse Delete(String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null)
        {
            // The returned HttpWebResponse belongs to the caller, who has to dispose it. An HTTP
            // error status comes back as the error's response instead of an exception; a failure
            // with no HTTP response, or any other exception, yields null.
            try
            {
                // Add the query string parameters, if any.
                if (null != queryParams)
                {
                    NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                    // Add the query string to the URI.
                    foreach (string key in queryParams.Keys)
                    {
                        nvc[key] = queryParams[key];
                    }
                    uri = uri + "?" + nvc;
                }

                // Create the web request.
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                    webRequest.Method = "DELETE";

                    // Add the request headers, if any.
                    if (null != headers)
                    {
                        foreach (string key in headers.Keys)
                        {
                            // Accept goes through the property; other restricted names throw from
                            // Headers.Add, reach the outer catch and give null.
                            if (key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                                webRequest.Accept = headers[key];
                            else
                                webRequest.Headers.Add(key, headers[key]);
                        }
                    }

                    // Make the web request and get the response.
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                    return webResponse;
                }
                catch (WebException wex)
                {
                    Log.Exception(wex, uri);
                    return wex.Response as HttpWebResponse;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, uri);
                return null;
            }
        }

        /// <summary>
        /// Downloads a single page and converts it to a typed response.
        /// </summary>
        /// <param name="isJsonResponse">When false, the raw body is returned as Base64 in data.</param>
        private static GraphResponse<T> Get<T>(String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, bool logUri = true, bool isJsonResponse = true, bool singleObjectResponse = false) where T : class
        {
            // WebClient path used by GetWithRetry and GetWithRetryv4. Success sets httpStatus to
            // 200 because DownloadData does not expose the real code, and leaves status as
            // constructed; only failures write status.
            try
            {
                WebClient webClient = new WebClient();

                // Add the query string parameters, if any.
                if (null != queryParams)
                {
                    NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                    // Add the query string to the URI.
                    foreach (string key in queryParams.Keys)
                    {
                        nvc[key] = queryParams[key];
                    }
                    // Same query-string encoding as Post; uri must not already contain a query.
                    uri = uri + "?" + nvc;
                }

                // Add the request headers, if any.
                if (null != headers)
                {
                    foreach (string key in headers.Keys)
                    {
                        // The Authorization header added by the retry methods travels through this
                        // collection together with any caller headers.
                        webClient.Headers.Add(key, headers[key]);
                    }
                }

                var response = new GraphResponse<T>();
                try
                {
                    // Make the request and get the response.
                    var downloaded = webClient.DownloadData(uri);
                    response.httpStatus = 200;

                    if (downloaded != null)
                    {
                        if (isJsonResponse)
                        {
                            string responseData = Encoding.UTF8.GetString(downloaded);
                            // The body is classified by shape. A body starting with '[' is a bare
                            // JSON array deserialized straight into value, with no paging fields.
                            // An empty body throws when index 0 is read; the inner catch logs it
                            // and the response returns with httpStatus 200 and nothing else set.
                            if (responseData[0] == '[')
                            {
                                response = new GraphResponse<T>();
                                response.value = responseData.DeserializeFromJson<List<T>>();
                            }
                            //profile api response handling
                            else if (!responseData.Contains("\"value\":[") & singleObjectResponse)
                            {
                                // Single-object mode applies when the body lacks the literal text
                                // "value":[ and parses the text twice: once as GraphResponse<T>,
                                // which supplies envelope fields such as nextLink if present, and
                                // once as T, which becomes the single element of value.
                                response = responseData.DeserializeFromJson<GraphResponse<T>>();
                                var t = responseData.DeserializeFromJson<T>();
                                List<T> list = new List<T>();
                                list.Add(t);
                                response.value = list;
                            }
                            else
                            {
                                // Otherwise a registered pre-parser replaces deserialization
                                // entirely. Without one, the body becomes a GraphResponse<T> and a
                                // registered post-parser may then rewrite its value.
                                if (registeredPreParsingFunction.ContainsKey(typeof(T).Name))
                                {
                                    response.value = new List<T>();
                                    response.value.Add((T)registeredPreParsingFunction[typeof(T).Name](responseData));
                                }
                                else
                                {
                                    response = responseData.DeserializeFromJson<GraphResponse<T>>();
                                    if (registeredParsingFuntion.ContainsKey(typeof(T).Name))
                                        response.value = (List<T>)registeredParsingFuntion[typeof(T).Name](response.value);
                                }
                            }
                        }
                        else
                            response.data = Convert.ToBase64String(downloaded);

                        // Headers are captured only when bytes came back, after value has been
                        // built.
                        response.responseHeaders = webClient.ResponseHeaders;
                    }
                    else
                    {
                        String reporterLogMsg = "This should not be executed:Null Response: " + webClient.ToJsonString();
                        Log.Info(reporterLogMsg);
                    }
                }
                catch (WebException wex)
                {
                    // An HTTP error fills status, httpStatus, headers, HResult and the error body.
                    // With no HTTP response at all (for example a refused connection or a
                    // timeout), status becomes -1 with a message naming the WebExceptionStatus,
                    // which GetWithRetry retries as a network error.
                    if (wex.Response is HttpWebResponse webResponse)
                    {
                        response.status = (int)webResponse.StatusCode;
                        response.httpStatus = (int)webResponse.StatusCode;
                        response.responseHeaders = wex.Response.Headers;
                        response.hResult = wex.HResult;
                        Stream errorStream = wex.Response?.GetResponseStream();
                        if (errorStream != null)
                        {
                            using (StreamReader reader = new StreamReader(errorStream))
                            {
                                response.error = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        Log.Exception(wex, null);
                        response.status = -1;
                        response.hResult = wex.HResult;
                        response.error = $"Network error ({wex.Status}): {wex.Message}";
                    }
                    
                }
                catch (Exception e)
                {
                    // Any other failure, such as a parse error, a throwing pre-parser or a failed
                    // post-parser cast, is logged and the partly filled response is returned
                    // rather than null.
                    Log.Exception(e, null);
                }

                return response;
            }
            catch (Exception e)
            {
                // Only failures outside the inner try, for example while building the client or
                // adding a header, return null.
                Log.Exception(e, logUri ? uri : "");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// A null resource becomes the tenant's Graph full scope and any non-null value passes
        /// through, so applying it again to its own output changes nothing.
        /// </summary>
        private static string FormatResource(int tenantId, string resource)
            => resource ?? MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId);

        # region v2 API method


        /// <summary>
        /// Collection-style GET: forwards with isSingleResponse false, and the overload resolves
        /// the already resolved resource again with the same result.
        /// </summary>
        public static GraphResponse<T> GetGraphData<T>(int id, string reportAPI, Dictionary<string, string> param = null,
            Dictionary<string, string> headers = null, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication,
            bool isAppContext = true, string resource = null, int retryCount = 5,
            DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            resource = FormatResource(id, resource);

            return GetGraphData<T>(id, reportAPI, param, headers, false, appName, isAppContext, resource, retryCount, module);
        }

        /// <summary>
        /// Fetches a token only when headers is null. Caller headers without Authorization still
        /// get one, because GetWithRetry adds it when missing; GetWithRetry works on a copy, so the
        /// dictionary given here is never modified.
        /// </summary>
        public static GraphResponse<T> GetGraphData<T>(int id, string reportAPI, Dictionary<string, string> param, Dictionary<string, string> headers, bool isSingleResponse,
            ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true,
            string resource = null, int retryCount = 5, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            resource = FormatResource(id, resource);

            if (headers == null)
            {
                var token = ServiceApplicationInfoCache.GetAuthToken(id, resource, NewToken, appName, isAppContext, module);
                headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            }

            return GetWithRetry<T>(id, reportAPI, param, headers, true, true, retryCount, isSingleResponse, 0, appName, isAppContext, resource, module);
        }
        # endregion

        # region To Get UsageReport using v2 API

        /// <summary>
        /// POST shorthand with the method fixed to "POST" and the content type to application/json.
        /// </summary>
        public static GraphResponse<T> PostGraphData<T>(int id, string reportAPI, Dictionary<string, string> param = null,
            Dictionary<string, string> headers = null, object postData = null, bool singleObjectResponse = false,
            ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true, 
            string resource = null, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
            => PostGraphData<T>("POST", id, reportAPI, param, headers, postData, singleObjectResponse, appName, isAppContext, resource, "application/json", module);

        /// <summary>
        /// Any method with a body, through PostWithRetry with the retry budget fixed at 5.
        /// PostWithRetry never adds an Authorization header itself, so caller-supplied headers must
        /// already contain one.
        /// </summary>
        public static GraphResponse<T> PostGraphData<T>(string method, int id, string reportAPI, Dictionary<string, string> param = null,
            Dictionary<string, string> headers = null, object postData = null, bool singleObjectResponse = false,
            ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true,
            string resource = null, string contentType = "application/json",
            DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            resource = FormatResource(id, resource);

            if (headers == null)
            {
                var token = ServiceApplicationInfoCache.GetAuthToken(id, resource, NewToken, appName, isAppContext, module);
                headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            }

            return PostWithRetry<T>(id, reportAPI, param, headers, postData, method, true, true, 5, singleObjectResponse, appName, isAppContext, resource, contentType, module);
        }

        /// <summary>
        /// DELETE with the same token rule and no retry; the returned HttpWebResponse may be null,
        /// and the caller has to dispose it when it is not.
        /// </summary>
        public static HttpWebResponse DeleteGraphData(int id, string reportAPI, Dictionary<string, string> param = null,
            Dictionary<string, string> headers = null, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, 
            bool isAppContext = true, string resource = null, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None)
        {
            resource = FormatResource(id, resource);

            if (headers == null)
            {
                var token = ServiceApplicationInfoCache.GetAuthToken(id, resource, NewToken, appName, isAppContext, module);
                headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            }
            return Delete(reportAPI, param, headers);
        }
        # endregion

        /// <summary>
        /// Sends through Post and retries on 502, on throttling, authorization and timeout
        /// statuses, and on Retry-After. scope here plays the part that resource plays in the GET
        /// methods.
        /// </summary>
        private static GraphResponse<T> PostWithRetry<T>(int id, String uri, Dictionary<string, string> queryParams,
            Dictionary<string, string> headers, object postData, string method, bool logUri = true, bool isJsonResponse = true, int retryCount = 5,
            bool singleObjectResponse = false, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication,
            bool isAppContext = true, string scope = null, string contentType = "application/json",
            DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            try
            {
                scope = FormatResource(id, scope);

                GraphResponse<T> response = Post<T>(uri, queryParams, headers, postData, logUri, isJsonResponse, singleObjectResponse, method, contentType);

                int retryAfter = 1;
                // A 403 fetches a refreshed token and replaces headers with a dictionary holding
                // only Authorization, so any other caller header is absent from every retry; the
                // base wait rises to 50 s.
                if (response != null && response.status.EqualsAnyOf(403))
                {
                    string token = ServiceApplicationInfoCache.GetAuthToken(id, scope, true, appName, isAppContext, module);
                    headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                    retryAfter = 50;
                }

                var maxRetry = 4;
                var currentRetry = 0;

                // A 502 gets its own fast loop before the general check below: up to four more
                // attempts, four seconds apart. Example: a first 502 followed by two more 502s and
                // then a success costs three sleeps, 12 s.
                for (; response.status == 502 && currentRetry < maxRetry; currentRetry++)
                {
                    System.Threading.Thread.Sleep(4000);
                    Log.Info($"Retrying for {currentRetry} times for the tenant {id} for the request {uri}");
                    response = Post<T>(uri, queryParams, headers, postData, logUri, isJsonResponse, singleObjectResponse, method, contentType);
                }


                // Retry-After adds its value to the base without consuming retryCount; otherwise
                // the wait is base + 10 × retryCount and retryCount drops by one. Example: from
                // retryCount 5, a 429 without the header sleeps 51 s and a 403 sleeps 100 s. Once
                // retryCount is 0 the last response is returned as is.
                if (response != null && (response.status.EqualsAnyOf(429, 403, 401, 504) || response.responseHeaders != null && response.responseHeaders.AllKeys.Contains("Retry-After")))
                {
                    if (retryCount > 0)
                    {
                        if (response.responseHeaders.AllKeys.Contains("Retry-After"))
                            retryAfter += ExceptionUtil.Try(() => int.Parse(response.responseHeaders["Retry-After"]), defaultValue: 0);
                        else
                        {
                            retryAfter += 10 * retryCount;
                            retryCount--;
                        }
                        Thread.Sleep(retryAfter * 1000);
                        // The recursion carries the possibly replaced headers and the same scope.
                        return PostWithRetry<T>(id, uri, queryParams, headers, postData, method, logUri, isJsonResponse,
                            retryCount, singleObjectResponse, appName, isAppContext, scope, contentType, module);
                    }
                }
                return response;
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        /// <summary>
        /// Iterate the next link for collection fetching.
        /// </summary>
        /// <param name="graphSyncInfo">If not null, the next page uri is persisted during each iteration</param>
        public static IEnumerable<T> GetWithNextLink<T>(int tenantId, string uri, Dictionary<String, String> query, Dictionary<string, string> headers, string resource, IDeltalink graphSyncInfo = null, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true, int retryCount = 5, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            // A missing header dictionary gets a token here; a supplied one is used as given, and
            // GetWithRetry adds Authorization if it is missing.
            resource = FormatResource(tenantId, resource);

            if (headers == null)
            {
                string accessToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, NewToken, appName, isAppContext, module);
                headers = new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } };
            }


            // Starts as an empty response, and the loop body runs before the nextLink test, so at
            // least one request is always made.
            var graphresponse = new GraphResponse<T>();

            do
            {
                try
                {
                    graphresponse = GraphClient.GetWithRetry<T>(tenantId, uri, query, headers, true, true, retryCount, false, 0, appName, isAppContext, resource, module);
                    // A 410 means the link in use is gone. With sync info present, the request is
                    // repeated once from graphSyncInfo.GetResumableLinkWhenNextLinkOnError;
                    // without it, the 410 response carries no items and ends the loop below.
                    if (graphresponse.status == 410)
                    {
                        Log.Info($"{uri} <=> {graphresponse.status}");

                        //The link has expired; resume from the link provided by the sync info.

                        if (graphSyncInfo != null)
                        {
                            uri = graphSyncInfo.GetResumableLinkWhenNextLinkOnError();
                            graphresponse = GraphClient.GetWithRetry<T>(tenantId, uri, query, headers, true, true, retryCount, false, 0, appName, isAppContext, resource, module);
                        }

                    }

                    // The query is sent with the first request only; later requests use the
                    // nextLink URI as returned.
                    query = null;
                } catch (Exception exception)
                {
                    Log.Exception(exception);
                }
                

                // Items are yielded one by one, so callers can stop early, but each page is fully
                // downloaded before its first item is yielded.
                if (graphresponse?.value != null)

                {
                    foreach (T item in graphresponse.value)

                        yield return item;

                }

                //when no more page; stored latest delta link
                if (graphresponse?.value == null || graphresponse?.value?.Count == 0)

                {

                    // An empty or missing page ends the loop; its deltaLink is copied into
                    // graphSyncInfo with isDeltaLink true, with no Update call on this path. A
                    // null from GetWithRetry ends the loop the same way.
                    if (graphresponse?.deltaLink != null && graphSyncInfo != null)
                    {
                        graphSyncInfo.nextLink = graphresponse.deltaLink;

                        graphSyncInfo.isDeltaLink = true;
                    }

                    break;
                }

                if (graphSyncInfo != null)

                {
                    // After every non-empty page the sync info is advanced and persisted with
                    // Update, preferring deltaLink, then nextLink, then the previous value.
                    // Example: a page with nextLink N stores N with isDeltaLink false; a last page
                    // with items and deltaLink D stores D with isDeltaLink true.
                    graphSyncInfo.nextLink = graphresponse?.deltaLink ??
                                             graphresponse?.nextLink ??
                                             graphSyncInfo.nextLink;

                    graphSyncInfo.isDeltaLink = graphresponse?.deltaLink != null;

                    graphSyncInfo.Update();

                }

                // The loop continues only while the page just read has a nextLink.
                uri = graphresponse.nextLink;

            } while (graphresponse.nextLink != null);

        }

        /// <summary>
        /// Iterates all pages, with the token of the given scope (else the default Graph resource).
        /// </summary>
        public static IEnumerable<T> GetWithNextLink<T>(int tenantId, string uri, Dictionary<String, String> query = null, Dictionary<string, string> preferHeader = null, IDeltalink graphSyncInfo = null, ServiceApplicationName app = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext = true, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None, string scope = null) where T : class
        => GetWithNextLink<T>(tenantId, uri, query, preferHeader, scope, graphSyncInfo, app, isAppContext, 5, module);


        #region V4 function


        /// <summary>
        /// GET with retries for the v4 path. headers is passed by ref: the caller's dictionary is
        /// filled in place with Authorization, and on a 401 or a MailboxMessages 504 the variable
        /// is replaced with a new dictionary that the caller then sees. The first token is always
        /// fetched with the refresh flag true. When the budget is spent, the MsGraphException
        /// thrown below is caught by this method's own catch, so callers receive null.
        /// </summary>
        internal static GraphResponse<T> GetWithRetryv4<T>(int tenantId, String uri,
            ref Dictionary<string, string> headers, Dictionary<string, string> queryParams = null,
            bool logUri = true, bool isJsonResponse = true, int retryCount = 5, bool singleObjectResponse = false, int PageSize = 0,
            ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, 
            bool isAppContext = true, string resource = null, DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None) where T : class
        {
            try
            {
                resource = FormatResource(tenantId, resource);

                headers = headers ?? new Dictionary<string, string>();

                if (!headers.ContainsKey("Authorization"))
                    headers["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, true, appName, isAppContext, module);

                //Invoke Get.
                var response = Get<T>(uri, queryParams, headers, logUri, isJsonResponse, singleObjectResponse);

                headers = headers ?? new Dictionary<string, string>();

                int retryAfter = 1;


                // A 403 swaps the token in the same dictionary and sets the base wait to 50 s; the
                // retry itself happens in the general branch below.
                if (response != null && response.status.EqualsAnyOf(403))
                {
                    headers.Remove("Authorization");
                    retryAfter = 50;
                    headers["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, true, appName, isAppContext, module);

                }

                //Fix - Mailbox no longer exists on Office 365, Hence no retry is required
                try
                {
                    // A 404 goes back at once, with no wait and no retry.
                    if (response?.status == 404)
                    {
                        ExchLog.Error($" Error : Status is {response?.status} -> {uri}");
                        return response;
                    }

                    // Any non-zero status other than 410 or 401 on a response with neither deltaLink
                    // nor nextLink is rewritten to 504. This sends it down the 504 retry path below, and for
                    // MailboxMessages that path also shrinks the page size.
                    if (response?.status != null && response?.status != 0 && !response.status.EqualsAnyOf(410, 401) && response.deltaLink == null && response.nextLink == null)
                    {

                        // A genuine 504 is only logged, showing the last five characters of the
                        // URI.
                        if (response.status == 504)
                        {
                            ExchLog.Error($" Error : Retry as Status is {response?.status} -> {uri.Substring(uri.Length - 5)}");

                        }
                        else
                        {
                            ExchLog.Error($" Error : Retry as Status is {response?.status} -> GraphResponse : {response.ToJsonString()}");
                            response.status = 504;
                        }
                    }
                }
                catch (Exception e)
                {
                    // If inspecting the response throws, the response is forced to status 504 so
                    // the retry path takes it.
                    ExchLog.Error(" Error : " + e.Message + " -  GraphResponse : " + response.ToJsonString());
                    response.status = 504;
                }

                bool hasRetryAfter = response?.responseHeaders?.AllKeys?.Contains("Retry-After") == true;
                // Anything with a positive status other than 410, or with Retry-After, is retried;
                // 410 and responses without a status are returned as they are.
                if ((response?.status > 0 || hasRetryAfter) && response.status != 410)
                {
                    
                    
                    if (retryCount > 0)
                    {
                        // Retry-After adds its value to the base of 1 (or 50 after a 403) and,
                        // unlike in GetWithRetry, consumes one retry. Example: a 429 with
                        // Retry-After 20 sleeps 21 s.
                        if ( response?.responseHeaders != null && response.responseHeaders.AllKeys.Contains("Retry-After"))
                        {

                            int delay = ExceptionUtil.Try(() => int.Parse(response.responseHeaders["Retry-After"]), defaultValue: 0);
                            ExchLog.Info($"Retry-After:{delay} - for Response {response?.status}");
                            retryAfter += delay;
                            retryCount--;

                        }
                        else if ((response.status == 504 && typeof(T) == typeof(MailboxMessages)) || response.status == 401)
                        {
                            //Reset the waiting time

                            retryAfter = 10;

                            //Update Page size for SubscriptionGetLatestZeroMessages
                            if (response.status == 504)
                            {
                                // Page size shrinks with each such 504: values under 50 become 1,
                                // exactly 50 becomes 10, and anything else loses 100. From 250 the
                                // sequence is 150, 50, 10, 1, 1; from the default 0 it becomes 1
                                // at once.
                                PageSize = PageSize < 50 ? 1 : PageSize == 50 ? 10 : PageSize - 100;

                                ExchLog.Info($" Notice : Retry Count : {retryCount} -  Page Size Reduced by 50 - Current Page Size : {PageSize} ");
                            }
                            
                            //Update the Auth token
                            string token = ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, true, appName, isAppContext);
                            // The new dictionary replaces the caller's: only Authorization and the
                            // Prefer header with the current maxpagesize remain, and the token
                            // call here uses the default module.
                            headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                            headers.Add("Prefer", $"IdType =\"ImmutableId\",odata.maxpagesize={PageSize}");
                            retryCount--;

                        }
                        else
                        {
                            // Other statuses wait base + 10 × retryCount; from 5 that is 51, 41,
                            // 31, 21 and 11 s.
                            retryAfter += 10 * retryCount;
                            retryCount--;
                        }
                        ExchLog.Info($"Retrying for {retryCount} times..Will be retried after {retryAfter} seconds.");
                        Thread.Sleep(retryAfter * 1000);
                        // The recursive call passes appName, isAppContext, resource and module as
                        // the values this call received.
                        return GetWithRetryv4<T>(tenantId, uri, ref headers, queryParams, logUri, isJsonResponse, retryCount,
                            singleObjectResponse, PageSize, appName, isAppContext, resource, module);
                    }
                    else
                    {
                        ExchLog.Error($"Unable to sync. Retry limit reached. T:{tenantId} - U: {uri}");
                        throw new MsGraphException($"RCode:{response.status}");
                    }
                }
                else
                {
                    //Error: not retried as the status code not in the retry list.
                    return response;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        /// <summary>
        /// $batch POST through the streaming call, with envelope-level retries on throttling (429), authorization
        /// failures (401/403), timeouts (504) and Retry-After responses.
        /// </summary>
        internal static BatchStreamResult<T> PostWithRetryv4<T>(int id, String uri, Dictionary<string, string> queryParams, ref Dictionary<string, string> headers,
            object postData, string method = "POST", bool logUri = true, bool isJsonResponse = true, int retryCount = 5, bool singleObjectResponse = false, 
            int PageSize = 250, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, 
            bool isAppContext = true, string scope = null, string contentType = "application/json",
            DelegatedServiceApp.Module module = DelegatedServiceApp.Module.None, Func<object> rebuildBatchBodyOnTimeout = null,
            BatchStreamTimeouts timeouts = null) where T : class
        {
            try
            {
                // Same by-ref header rules as GetWithRetryv4. Only the envelope status is judged
                // here; stream failures and per-sub-response statuses appear later, while the
                // caller enumerates items, and are not retried by this method. A null from
                // PostBatchStream is returned as null, and exhausted retries throw into this
                // method's own catches, so callers receive null.
                scope = FormatResource(id, scope);

                headers = headers ?? new Dictionary<string, string>();

                if (headers.NotContainsKey("Authorization"))
                    headers["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(id, scope, true, appName, isAppContext, module);

                // Cancellation of the current task is checked before each attempt, recursive
                // retries included, and ends in the OperationCanceledException catch below, which
                // returns null.
                if (TaskContext.GetCurrent()?.IsCancellationRequested() ?? false)
                    throw new OperationCanceledException();

                // PostBatchStream handles $batch streaming
                var response = PostBatchStream<T>(uri, queryParams, headers, postData, logUri, isJsonResponse, singleObjectResponse, method, contentType, timeouts);


                int retryAfter = 1; 

                //Fix - Token needs to be Refreshed.
                if (response != null && response.status.EqualsAnyOf(403))
                {

                    // A 403 puts a refreshed token into the same dictionary and sets the base wait
                    // to 50 s.
                    retryAfter = 50;
                    if (headers.ContainsKey("Authorization"))
                    {
                        headers.Remove("Authorization");
                    }
                    headers["Authorization"] = "Bearer " + ServiceApplicationInfoCache.GetAuthToken(id, scope, true, appName, isAppContext, module);
                }

                // A retry needs a positive status and either 429, 403, 401 or 504, or a
                // Retry-After header; the 504 that PostBatchStream reports for a header timeout
                // lands here.
                if (response?.status > 0 && (response.status.EqualsAnyOf(429, 403, 401, 504) || response.responseHeaders != null && response.responseHeaders.AllKeys.Contains("Retry-After")))
                {

                    if (retryCount > 0)
                    {
                        ExchLog.Info($" Notice : Encountered Status Code {response.status} ");

                        // Retry-After adds its value to the base and consumes one retry.
                        if (response?.responseHeaders != null && response.responseHeaders.AllKeys.Contains("Retry-After"))
                        {

                            int delay = ExceptionUtil.Try(() => int.Parse(response.responseHeaders["Retry-After"]), defaultValue: 0);
                            Log.Info($"Retry-After:{delay}");
                            retryAfter += delay;
                            retryCount--;

                        }
                        else if ((response.status == 504 && typeof(T) == typeof(MailboxMessages)) || response.status == 401)
                        {
                            //Reset the waiting time
                            retryAfter = 10;

                            //Update Page size for SubscriptionGetLatestZeroMessages
                            if (response.status == 504)
                            {
                                // With rebuildBatchBodyOnTimeout, a 504 replaces postData with the
                                // callback's result and leaves PageSize untouched; without it
                                // PageSize shrinks as in GetWithRetryv4. Either way the new
                                // headers below carry the current PageSize in Prefer.
                                if (rebuildBatchBodyOnTimeout != null)
                                {
                                    // Batch envelope timed out - rebuild the body with reduced per-folder page sizes.
                                    postData = rebuildBatchBodyOnTimeout();

                                    ExchLog.Info($" Notice : Retry Count : {retryCount} - $batch envelope 504 - rebuilt body with reduced per-folder page sizes");
                                }
                                else
                                {
                                    //Non-batch request, where PageSize maps to a single request.
                                    PageSize = PageSize < 50 ? 1 : PageSize == 50 ? 10 : PageSize - 100;

                                    ExchLog.Info($" Notice : Retry Count : {retryCount} -  Page Size Reduced by 50 - Current Page Size : {PageSize} ");
                                }


                            }

                            //Update the Auth token
                            string token = ServiceApplicationInfoCache.GetAuthToken(id, scope, true, appName, isAppContext);
                            // The caller's dictionary is replaced by one holding only the fresh
                            // token and the Prefer header.
                            headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                            headers.Add("Prefer", $"IdType =\"ImmutableId\",odata.maxpagesize={PageSize}");
                            retryCount--;

                        }

                        else
                        {
                            // Other statuses wait base + 10 × retryCount; from 5 that is 51, 41,
                            // 31, 21 and 11 s.
                            retryAfter += 10 * retryCount;
                            retryCount--;
                        }

                        Log.Error($"Response Status: {response?.status} - Retrying for {retryCount} times..Will be retried after {retryAfter} seconds.");
                        Thread.Sleep(retryAfter * 1000);
                        // The recursion passes the possibly rebuilt postData together with the
                        // same callback and timeouts, so the next attempt sends the new body under
                        // the same limits.
                        return PostWithRetryv4<T>(id, uri, queryParams, ref headers, postData, method, logUri, isJsonResponse,
                            retryCount, singleObjectResponse, PageSize, appName, isAppContext, scope, contentType, module, rebuildBatchBodyOnTimeout, timeouts);

                    }
                    else
                    {
                        Log.Error($"Unable to sync. Retry limit reached. T:{id} - U: {uri}");

                        ExchLog.Error($" Error : $batch envelope retries exhausted - status {response.status} - {response.error??"(no detail)"}");


                        throw new MsGraphException($"RCode:{response.status} - {response.error}");
                    }
                }
                else
                {
                    //Error: not retried as the status code not in the retry list.
                    return response;
                }
            }
            catch (OperationCanceledException)
            {
                // The task type only selects an extra analytics log line; null is returned either
                // way.
                TaskInfo taskContext = TaskContext.GetCurrent();

                if (taskContext?.taskType == "EmailAnalyticsSyncJob") {
                    ExchLog.Error("Sync interrupted, Mailbox was removed from tracking");
                }

                Log.Error(taskContext?.taskName + " Sync interrupted with cancellation request");
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Item-by-item GET over pages that continues while hasMorePages is true and maxLimit
        /// allows. maxLimit is post-decremented only when more pages exist: 2 permits up to three
        /// pages (the checks see 2, 1, then 0 and stop), and the default -1 never reaches 0, so
        /// paging is unlimited.
        /// </summary>
        public static IEnumerable<T> GetWithNextLinkForBatch<T>(int tenantId, String uri, Dictionary<String, String> query,
            Dictionary<string, string> headers, string resource, GraphResponse<T> forDeltaLink = null,
            ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication,
            bool isAppContext = true, int retryCount = 5, int maxLimit = -1) where T : class
        {
            resource = FormatResource(tenantId, resource);

            if (headers == null)
            {

                // Without headers the token comes from AzureAppInfo.GetTokenForMicrosoftGraphApp
                // rather than ServiceApplicationInfoCache, and GetWithRetry keeps it for the first
                // attempt.
                String accessToken = AzureAppInfo.GetTokenForMicrosoftGraphApp(tenantId);
                headers = new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } };
            }

            GraphResponse<T> graphresponse = new GraphResponse<T>();

            do
            {
                try
                {
                    graphresponse = GraphClient.GetWithRetry<T>(tenantId, uri, query, headers, true, true, retryCount, false, 0, appName, isAppContext, resource);

                    // The query is sent with the first request only; later pages follow the
                    // nextLink URI.
                    query = null;
                }
                catch (Exception exception)
                {
                    Log.Exception(exception);
                }

                // Each page's items are yielded one by one once the page is downloaded.
                if (graphresponse?.value != null)
                {
                    foreach (T item in graphresponse.value)

                        yield return item;
                }

                // A null response leaves uri null and makes the hasMorePages test false, ending
                // the loop.
                uri = graphresponse?.nextLink;

            } while ((graphresponse?.hasMorePages ?? false) && maxLimit-- != 0);

        }
    }
}
