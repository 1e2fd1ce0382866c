/*
 * Deserialization shape for a Microsoft Graph OData response. The items sit in Value, and the
 * annotation properties carry the context, the type, and the next-page and delta links used to
 * continue reading.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Office365Handler.GraphSchema;

public class GraphApiResponse<T> where T : class
{
    //example. microsoft.graph.application
    [JsonProperty("@odata.type")]
    public string MetaData {
        get; set;
    }

    [JsonProperty("@odata.context")]
    public string Context {
        get; set;
    }

    [JsonProperty("@odata.nextLink")]
    public string NextLink {
        get; set;
    }

    [JsonProperty("@odata.deltaLink")]
    public string DeltaLink {
        get; set;
    }

    public List<T> Value {
        get; set;
    }
}
