/*
 * Holds one page of an OData delta response: Json.NET binds the @odata context, delta and
 * next-page links to Uris and the items to value, while responseHeaders is a plain field with no
 * JSON attribute.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DeltaCollection<T>
    {
        [JsonProperty("@odata.context")]
        public Uri OdataContext { get; set; }
        [JsonProperty("@odata.deltaLink")]
        public Uri OdataDeltaLink { get; set; }
        [JsonProperty("@odata.nextLink")]
        public Uri OdataNextLink { get; set; }
        public List<T> value { get; set; }
        public WebHeaderCollection responseHeaders;
    }
}
