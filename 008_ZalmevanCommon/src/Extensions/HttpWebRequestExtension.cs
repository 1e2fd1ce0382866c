/*
 * Keeps one static set of header name/value pairs and adds every pair to an outgoing
 * HttpWebRequest.
 */
using System.Collections.Generic;
using System.Net;

namespace Zalmevan.Common.Extensions
{
    public static class HttpWebRequestExtension
    {
        static Dictionary<string, string> CloudFareToken { get; set; } = new Dictionary<string, string>();

        public static void AssignCloudFareKeys(Dictionary<string, string> cloudFareKeys)
        {
            // Stores the caller's dictionary reference itself, so later edits to that dictionary
            // appear on requests made afterwards.
            CloudFareToken = cloudFareKeys;
        }

        public static void AddCloudFareToken(this HttpWebRequest webRequest)
        {            
            foreach (KeyValuePair<string,string> kvp in CloudFareToken)
            {
                webRequest.Headers.Add(kvp.Key, kvp.Value);
            }
        }        
    }
}
