/*
 * Holds one Microsoft Graph reply in the OData shape, with the page's items in value and the
 * paging cursors in nextLink and deltaLink, plus raw data, status and error fields for other kinds
 * of replies. Parse turns a response body into this object. Non-JSON bodies are kept as raw text,
 * a JSON array becomes the item list, a single object can be wrapped as a one-item list, and any
 * other body is deserialized as the envelope. Hooks kept in GraphClient's registries, keyed by the
 * item type's name, can replace envelope deserialization or post-process the item list.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Quartz.Util;
using System.Net;
using System.Web;

namespace Zalmevan.Office365.Operations.Graph
{
    public class GraphResponse<T> where T : class
    {
        [JsonProperty("@odata.type")] public string metadata = null;

        [JsonProperty("@odata.context")] public string context;

        [JsonProperty("@odata.nextLink")] public string nextLink;

        [JsonProperty("@odata.deltaLink")] public string deltaLink;

        public List<T> value = null;
        public string data;
        public WebHeaderCollection responseHeaders;
        public int status;
        public int httpStatus; //Used for scrips, to check which http request the response is obtained by.
        public object error;
        public int hResult;

        /// <summary>
        /// Used in Provider Batch response.
        /// </summary>
        public List<T> responses;

        /// <summary>
        /// True when a further page link exists; an empty string counts as no more pages, the same
        /// as null.
        /// </summary>
        public bool hasMorePages => !nextLink.IsNullOrEmpty();

        /// <summary>
        /// Sample Graph Response Object:
        /// {
        ///   "@odata.context": "https://graph.microsoft.com/qfcontext",
        ///   "@odata.deltaLink": "https://graph.microsoft.com/qfdeltaLink",
        ///   "@odata.nextLink": "https://graph.microsoft.com/qfnextLink",
        ///   "@odata.type": "metadata",
        ///   "@microsoft.graph.conflictBehavior": "replace",
        ///   "@microsoft.graph.downloadUrl": "https://graph.microsoft.com/qfdownloadUrl",
        ///   "value": [
        ///     qf
        ///   ],
        ///   "error":  qf
        /// }
        /// </summary>
        public override string ToString() => $"GraphResponse:: Hash:{GetHashCode()} - metadata: {metadata} - hasNextLink: {!nextLink.IsNullOrEmpty()} - hasDeltaLink: {!deltaLink.IsNullOrEmpty()} - resultCount: {value?.Count}";

        /// <summary>
        /// Parses response as per the range.
        /// </summary>
        internal static GraphResponse<T> Parse(string data, bool isJsonResponse = true, bool singleObjectResponse = false)
        {            
            var graphResponse = new GraphResponse<T>();

            // Null or empty input gives an empty response object with a null value list rather
            // than null, so callers can read its fields without a null check.
            if (data.IsNullOrEmpty())
            {
                Log.Info("Graph response parsing Skipped as data is null or empty");

                return graphResponse;
            }

            if (isJsonResponse)
            {
                // Only the first character is checked: a body starting with '[' is a bare JSON
                // array with no envelope, so nextLink and deltaLink stay unset and the array
                // becomes the list directly.
                if (data[0] == '[')
                {
                    graphResponse = new GraphResponse<T>();
                    graphResponse.value = data.DeserializeFromJson<List<T>>();
                }

                else
                {
                    if (singleObjectResponse)
                    {
                        var singleObject = data.DeserializeFromJson<T>();
                        graphResponse.value = new List<T>() { singleObject };
                    }

                    else
                    {
                        // A pre-parsing function registered under the item type's name receives
                        // the whole raw body and returns a single item, so envelope fields such as
                        // nextLink stay unset.
                        if (GraphClient.registeredPreParsingFunction.ContainsKey(typeof(T).Name))
                        {
                            graphResponse.value = new List<T>();
                            graphResponse.value.Add((T)GraphClient.registeredPreParsingFunction[typeof(T).Name](data));
                        }
                        else
                        {
                            graphResponse = data.DeserializeFromJson<GraphResponse<T>>();

                            // When the envelope deserializes to null, an object carrying an error
                            // is returned in its place, so the caller still gets a non-null
                            // response.
                            if (graphResponse == null)
                            {
                                graphResponse = new GraphResponse<T>() {error = "Hi Dev, Failure in Deserializing Json Response" };
                            }

                            if (singleObjectResponse)
                            {
                                var singleObject = data.DeserializeFromJson<T>();
                                graphResponse.value = new List<T>() { singleObject };
                            }


                            // A registered parsing function receives the deserialized item list as
                            // an object and must return a List<T>, because its result is cast
                            // back; it runs after the envelope has been parsed.
                            if (GraphClient.registeredParsingFuntion.ContainsKey(typeof(T).Name))
                                graphResponse.value = (List<T>)GraphClient.registeredParsingFuntion[typeof(T).Name].Invoke(graphResponse.value);
                        }
                    }                    
                }
            }
            else
                graphResponse.data = data;

            return graphResponse;
        }

    }
}
