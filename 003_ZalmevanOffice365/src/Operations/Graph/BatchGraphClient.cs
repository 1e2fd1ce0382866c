/*
 * Sends a JSON batch of Graph requests to the tenant's v1.0 `$batch` endpoint and parses the reply
 * into a BatchResponseCollection. Send takes its headers either from a caller-supplied dictionary
 * or from ServiceApplicationInfoCache, then writes the serialized BatchRequestCollection as the
 * POST body. Any failure is logged and yields null. The request and response classes use lowercase
 * property names so Json.NET maps them directly to the batch payload fields. The file also defines
 * the types for reading a batch as a stream: per-record events, a result holder, validated timeout
 * limits, and a TextReader wrapper that counts characters.
 */
using System.Net;
using System.IO;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Operations.LocalCache;
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using System.Numerics;
using System.Net.NetworkInformation;

namespace Zalmevan.Office365.Operations.Graph
{
    public class BatchGraphClient
    {
        /// <summary>
        /// Returns the parsed collection on success and null on any exception, so callers must
        /// null-check. A non-null customAccessTokenHeader replaces the cached auth headers entirely
        /// rather than adding to them.
        /// </summary>
        public static BatchResponseCollection Send(BatchRequestCollection req, int tenantId, ServiceApplicationName appName, bool isAppContext, string resource, Dictionary<string, string> customAccessTokenHeader = null)
        {
            BatchResponseCollection resp = new BatchResponseCollection();
            try
            {
                // "$batch" is appended directly, with no separator added here.
                string url = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "$batch";
                Dictionary<string, string> headers = new Dictionary<string, string>();
                // Caller-supplied headers are copied one by one, and the cache is not consulted at
                // all.
                if (customAccessTokenHeader != null)
                {
                    foreach (var header in customAccessTokenHeader)
                    {
                        headers.Add(header.Key, header.Value);
                    }
                }
                else
                {
                    // This lookup replaces the empty dictionary, and the null check below guards
                    // its result.
                    headers = ServiceApplicationInfoCache.GetAuthHeader(tenantId, resource, false, appName, isAppContext);
                }
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                if (headers != null)
                {
                    foreach (var hName in headers.Keys)
                    {
                        // HttpWebRequest treats Accept as a restricted header, and Headers.Add
                        // throws for it, so it goes through the property instead. The name match
                        // ignores case.
                        if (hName.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                            httpWebRequest.Accept = headers[hName];
                        else
                            httpWebRequest.Headers.Add(hName, headers[hName]);
                    }
                }
                // Set before GetRequestStream, because headers on an HttpWebRequest cannot change
                // once the request stream is opened.
                httpWebRequest.ContentType = "application/json";
                // With no request object, an empty POST goes out with Content-Length 0.
                if (req != null)
                {
                    // Disposing the writer closes the request stream, which has to happen before
                    // GetResponse is called.
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        var json = req.ToJsonString();
                        streamWriter.Write(json);
                    }
                }
                else
                {
                    httpWebRequest.ContentLength = 0;
                }
                // GetResponse throws WebException for non-success HTTP statuses, so those replies
                // end up in the catch below.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var dataStream = httpResponse.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string sResposnse = reader.ReadToEnd();
                // Each response keeps the id of its request, so results are matched to requests by
                // id.
                resp = JsonConvert.DeserializeObject<BatchResponseCollection>(sResposnse);
            }
            catch (WebException ex)
            {
                // Only HTTP-level failures carry a response. A connection failure has none and
                // goes straight to returning null.
                HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    using (var errorStream = ex.Response?.GetResponseStream())
                    {
                        if (errorStream != null)
                        {
                            using (StreamReader reader = new StreamReader(errorStream))
                            {
                                // The error body is logged, but resp is then dropped, so the
                                // caller sees only null.
                                resp.error = reader.ReadToEnd();
                                Log.Info("ERROR : " + resp.error);
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                // Other failures, such as an error while deserializing, are logged and also return
                // null.
                Log.Exception(e);
                return null;
            }

            return resp;
        }
    }

    public class BatchRequest
    {
        public virtual string id { get; set; }
        public virtual string method { get; set; }
        public virtual string url { get; set; }
        public virtual dynamic body { get; set; }
        public virtual Dictionary<string, string> headers { get; set; }

        /// <summary>
        /// The body is dynamic, so any object Json.NET can serialize is accepted.
        /// </summary>
        public static BatchRequest Create(string id, string method, string url, dynamic body, Dictionary<string, string> headers)
        {
            BatchRequest request = new BatchRequest
            {
                id = id,
                method = method,
                url = url,
                body = body,
                headers = headers
            };
            return request;
        }
    }

    public class BatchRequestCollection
    {
        public virtual List<BatchRequest> requests { get; set; }
    }

    public class BatchResponse
    {
        public virtual string id { get; set; }
        public virtual int status { get; set; }
        public virtual dynamic headers { get; set; }
        public virtual dynamic body { get; set; }
    }

    public class BatchResponseCollection
    {
        /// <summary>
        /// Filled during deserialization when the reply JSON has an error property.
        /// </summary>
        public virtual string error { get; set; }
        public virtual List<BatchResponse> responses { get; set; }
    }

    /// <summary>
    /// A single record or event extracted from a batch response stream.
    /// </summary>
    public class BatchStreamEvent<T> where T : class
    {
        public BatchStreamEventKind kind;
        /// <summary>The batch request id this event belongs to.</summary>
        public string responseId;
        /// <summary>HTTP status code for this request.</summary>
        public int status;
        public T item;
        public long sizeBytes;
        public string nextLink;
        public string deltaLink;
        public int retryAfterSeconds;
        public string errorCode;
        public string errorMessage;
    }

    /// <summary>
    /// Result of reading a batch stream.
    /// </summary>
    public class BatchStreamResult<T> where T : class
    {
        public int status;
        public int httpStatus;
        public string error;
        public WebHeaderCollection responseHeaders;
        public IEnumerable<BatchStreamEvent<T>> items;
        public bool streamFailed;
    }

    /// <summary>Per-request time limits for a batch stream; IsValid rejects the nonsensical combinations.</summary>
    public sealed class BatchStreamTimeouts
    {
        /// <summary>The default set.</summary>
        public static readonly BatchStreamTimeouts Default = new BatchStreamTimeouts();

        /// <summary>Maximum wait for the response's header block.</summary>
        public TimeSpan Headers { get; init; } = TimeSpan.FromMinutes(2);

        /// <summary>Maximum gap between reads of the body.</summary>
        public TimeSpan Idle { get; init; } = TimeSpan.FromMinutes(3);

        /// <summary>Overall bound for the request. Default infinite.</summary>
        public TimeSpan Total { get; init; } = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// Checks run in order and the first failure sets the reason. Headers and Idle must be
        /// positive and fit in int milliseconds. Total may also be InfiniteTimeSpan. Example: with
        /// Headers at 2 min, Idle at 3 min and Total at 150 s, Idle (180 s) is over Total, so the
        /// exceed reason is returned and the result is false.
        /// </summary>
        internal bool IsValid(out string reason)
        {
            reason = !IsFiniteLimit(Headers) ? $"Headers {Headers}"
                   : !IsFiniteLimit(Idle) ? $"Idle {Idle}"
                   : !(IsFiniteLimit(Total) || Total == Timeout.InfiniteTimeSpan) ? $"Total {Total}" : null;
            if (reason == null && Total != Timeout.InfiniteTimeSpan && (Headers > Total || Idle > Total)) reason = $"Headers {Headers} / Idle {Idle} exceed Total {Total}";
            return reason == null;
        }
        /// <summary>
        /// InfiniteTimeSpan is -1 ms, so it fails the positive test. Zero is rejected too.
        /// </summary>
        private static bool IsFiniteLimit(TimeSpan limit) => limit > TimeSpan.Zero && limit.TotalMilliseconds <= int.MaxValue;

        public override string ToString() => $"headers {Describe(Headers)}, idle {Describe(Idle)}, total {Describe(Total)}";
        /// <summary>
        /// A 2-minute limit is described as "120s".
        /// </summary>
        private static string Describe(TimeSpan limit) => limit == Timeout.InfiniteTimeSpan ? "unlimited" : $"{limit.TotalSeconds}s";
    }

    /// <summary>Counts every char pulled through it.</summary>
    internal sealed class CountingTextReader : TextReader
    {
        private readonly TextReader _inner;
        /// <summary>
        /// This counts characters, not bytes. The end-of-stream result -1 is never counted.
        /// </summary>
        public long TotalCharsRead;
        public CountingTextReader(TextReader inner) { _inner = inner; }

        public override int Read() { var c = _inner.Read(); if (c != -1) TotalCharsRead++; return c; }
        public override int Read(char[] buffer, int index, int count) { var n = _inner.Read(buffer, index, count); if (n > 0) TotalCharsRead += n; return n; }
        /// <summary>
        /// Peek does not consume a character, so it leaves the count unchanged.
        /// </summary>
        public override int Peek() => _inner.Peek();
        /// <summary>
        /// Disposing the wrapper also disposes the wrapped reader.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}
