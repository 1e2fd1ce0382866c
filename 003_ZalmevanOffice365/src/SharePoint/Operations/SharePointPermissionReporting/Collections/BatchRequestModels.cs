/*
 * Plain JSON models for a batched request and response exchange, serialized with Newtonsoft.Json.
 * Each outgoing Request carries an id, an HTTP method and a url, and a BatchRequest groups them.
 * Each response echoes an id with a status, headers and a body: Response<T> holds a
 * DeltaCollection<T> body, and SingleObjectResponse<T> holds a single T. BatchResponse<T> and
 * BatchReseponseForSingleObject<T> gather the responses of one batch together with a list of
 * failed ids and a highest retry time.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class Request
    {
        public virtual string id { get; set; }
        public virtual string method { get; set; }
        public virtual string url { get; set; }
    }

    public class BatchRequest
    {
        public virtual List<Request> requests { get; set; }
    }

    public class Headers
    {
        /// <summary>
        /// JsonProperty binds the hyphenated header names, which cannot be C# identifiers, to these
        /// properties.
        /// </summary>
        [JsonProperty("Cache-Control")]
        public string cacheControl { get; set; }
        [JsonProperty("OData-Version")]
        public string odataVersion { get; set; }
        [JsonProperty("Content-Type")]
        public string contentType { get; set; }
        /// <summary>
        /// Retry-After and the RateLimit headers are typed int, so their JSON values must parse as
        /// integers; when a header is absent the property stays 0.
        /// </summary>
        [JsonProperty("Retry-After")]
        public int retryAfter { get; set; }
        [JsonProperty("RateLimit-Limit")]
        public int rateLimitLimit { get; set; }
        [JsonProperty("RateLimit-Remaining")]
        public int rateLimitRemaining { get; set; }
        [JsonProperty("RateLimit-Reset")]
        public int rateLimitReset { get; set; }
    }
    public class Body<T>
    {
        [JsonProperty("@odata.context")]
        public string odataContext { get; set; }
        [JsonProperty("@odata.deltaLink")]
        public string odataDeltaLink { get; set; }
        public List<T> value { get; set; }
    }

    public class Response<T>
    {
        public string id { get; set; }
        public int status { get; set; }
        public Headers headers { get; set; }
        /// <summary>
        /// Unlike SingleObjectResponse&lt;T&gt;, the body here is deserialized as a
        /// DeltaCollection&lt;T&gt; rather than as a single T.
        /// </summary>
        public DeltaCollection<T> body { get; set; }

        /// <summary>
        /// Obsolete makes the compiler warn wherever this property is used.
        /// </summary>
        [Obsolete]
        public string responseReferenceId { get; set; }
        public int retryAfter { get; set; }
    }

    public class SingleObjectResponse<T>
    {
        public string id { get; set; }
        public int status { get; set; }
        public Headers headers { get; set; }
        public T body { get; set; }

        [Obsolete]
        public string responseReferenceId { get; set; }
        public int retryAfter { get; set; }
    }

    public class BatchReseponseForSingleObject<T>
    {
        public int highestRetryTime { get; set; }
        /// <summary>
        /// These lists are created with the object, so a newly built batch result can be added to
        /// directly without a null check.
        /// </summary>
        public List<SingleObjectResponse<T>> responses { get; set; } = new List<SingleObjectResponse<T>>();
        public List<string> failedIds { get; set; } = new List<string>();
    }
    public class BatchResponse<T>
    {
        public int highestRetryTime { get; set; }
        public List<Response<T>> responses { get; set; } = new List<Response<T>>();
        public List<string> failedIds { get; set; } = new List<string>();
    }
}
