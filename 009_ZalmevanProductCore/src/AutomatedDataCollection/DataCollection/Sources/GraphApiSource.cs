/*
 * Fetches JSON over HTTP with a fixed Authorization header, takes the "value" property of the
 * response object, and passes its JSON text to JsonFileSource.ProcessData for parsing.
 * GetRawJsonResult is the static fetch helper: it appends encoded query parameters, adds headers,
 * downloads the body and returns it as UTF-8 text, or null on failure.
 */
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;


namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources
{
    public class GraphApiSource: JsonFileSource
    {
        public void ProcessData(string url, ViewInfo viewInfo)
        {
            string rawData = GetDataFromGraphAPI(url);
            base.ProcessData(rawData, viewInfo);
        }

        /// <summary>
        /// The response must be a JSON object with a "value" property, whose text is returned for
        /// parsing as an array.
        /// </summary>
        public string GetDataFromGraphAPI(string URL)
        {
            string bearerToken = "actual token goes here";
            var headers = new Dictionary<string, string>
            {
                { "Authorization", bearerToken ?? "" }
            };

            var response = GetRawJsonResult(URL, headers: headers);
            Log.Info("Graph api result is :: " + response);
            JObject jsonResponse = JObject.Parse(response);
            return jsonResponse["value"].ToString();
        }

        /// <summary>
        /// Returns null when the download throws (the exception is logged) or when isJsonResponse
        /// is false.
        /// </summary>
        public static string GetRawJsonResult(string url, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, bool logUri = true, bool isJsonResponse = true)
        {
            try
            {
               
                var webClient = new WebClient();
                if (queryParams != null)
                {
                    var rpParams = HttpUtility.ParseQueryString(string.Empty);
                    foreach (string queryParam in queryParams.Keys)
                    {
                        rpParams[queryParam] = queryParams[queryParam];
                    }

                    // Parameters are encoded by the ParseQueryString collection and appended after
                    // "?", e.g. {a:"1", b:"2"} gives url?a=1&b=2.
                    url = url + "?" + rpParams;
                }

                if (headers != null)
                {
                    foreach (string header in headers.Keys)
                    {
                        webClient.Headers.Add(header, headers[header]);
                    }
                }

              
                byte[] queryResult = webClient.DownloadData(url);


                if (queryResult != null)
                {
                    if (isJsonResponse)
                    {
                        var rawJson = Encoding.UTF8.GetString(queryResult);
                        return rawJson;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }

            return null;
        }
    }
}
