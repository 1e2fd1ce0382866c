/*
 * Plain data classes that Newtonsoft.Json turns into a batched request body and fills back from
 * the batch response. A BatchRequest holds a list of TranslateAPIRequest entries. Each entry is a
 * Request with an id, method and url, plus headers and a body that gives input ids and the source
 * and target id types. A Response pairs an id and status with headers and a Body whose value list
 * holds TranslateAPI results, each with a sourceId, a targetId and an error object. There is no
 * logic or shared state.
 */
using Zalmevan.Common;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
 
namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class BatchRequest
    {
        /// <summary>
        /// Entries are typed as TranslateAPIRequest, so every batched item serializes with that
        /// headers-and-body shape.
        /// </summary>
        public virtual List<TranslateAPIRequest> requests { get; set; }
    }
    public class Request
    {
        public virtual string id { get; set; }
        public virtual string method { get; set; }
        public virtual string url { get; set; }
    }
    public class TranslateAPIRequest:Request
    {
        public virtual Headers headers { get; set; }
        public virtual TranslateAPIBody body { get; set; }

    }
    public class Headers
    {
        /// <summary>
        /// JsonProperty maps these properties to hyphenated JSON names that cannot be C#
        /// identifiers; Location keeps its own name.
        /// </summary>
        [JsonProperty(PropertyName = "Content-Type")]
        public virtual string ContentType { get; set; }
        [JsonProperty(PropertyName = "Cache-Control")]
        public virtual string CacheControl { get; set; }
        [JsonProperty(PropertyName = "OData-Version")]
        public virtual string ODataVersion { get; set; }
        public virtual string Location { get; set; }
    }
    public class Response
    {
        public virtual string id { get; set; }
        public virtual int status { get; set; }
        public virtual Headers headers { get; set; }
        public virtual Body body { get; set; }


    }
    public class TranslateAPIBody
    {
        public virtual string[] inputIds { get; set; }
        public virtual string sourceIdType { get; set; }
        public virtual string targetIdType { get; set; }
    }
    public class Body
    {
        [JsonProperty(PropertyName = "@odata.context")] 
        public virtual string odatacontext { get; set; }
        public virtual List<TranslateAPI> value { get; set; }



    }
    public class TranslateAPI
    {
        public virtual string sourceId { get; set; }
        public virtual string targetId { get; set; }
        public virtual error error { get; set; }

    }
    public class error
    {
        public virtual string code { get; set; }
        public virtual string message { get; set; }
        public virtual innererror innerError { get; set; }
    }

    public class innererror
    {
        /// <summary>
        /// Kept as a string, so deserialization does no date parsing.
        /// </summary>
        public virtual string date { get; set; }
        [JsonProperty(PropertyName = "request-id")]
        public virtual string requestid { get; set; }
        [JsonProperty(PropertyName = "client-request-id")]
        public virtual string clientrequestid { get; set; }
    }
    
}
