/*
 * Turns data service request failures into a readable message by reading the OData error JSON
 * carried by a DataServiceClientException, and otherwise falls back to the inner exception's
 * message.
 */
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.Services.Client;

namespace Zalmevan.Office365.Util
{
    public class DataServiceExceptionUtil
    {
        public static string Parse(AggregateException exception)
        {
            // Only the first inner DataServiceRequestException that wraps a
            // DataServiceClientException is parsed; for example, a message of
            // {"odata.error":{"message":{"value":"Denied"}}} returns Denied.
            foreach (Exception e in exception.InnerExceptions)
            {
                if (e is DataServiceRequestException)
                {
                    if (e.InnerException is DataServiceClientException)
                    {
                        var jsonObject = JsonConvert.DeserializeObject<JObject>(e.InnerException.Message);
                        string message = (string)jsonObject["odata.error"]["message"]["value"];
                        Log.Error("DataServiceClientException in " + Log.GetMethodInfo(1));
                        Log.Exception(e.InnerException, jsonObject.ToString());
                        return message;
                    }
                }
            }
            // With no such inner exception, the aggregate's own InnerException message is
            // returned, which is that of its first inner exception.
            return exception.InnerException.Message;
        }

        public static string Parse(DataServiceRequestException exception)
        {
            // Uses the same parsing as the aggregate overload, for a request exception caught
            // directly.
            if (exception.InnerException is DataServiceClientException)
            {
                var jsonObject = JsonConvert.DeserializeObject<JObject>(exception.InnerException.Message);
                string message = (string)jsonObject["odata.error"]["message"]["value"];
                Log.Error("DataServiceClientException in " + Log.GetMethodInfo(1));
                Log.Exception(exception.InnerException, jsonObject.ToString());
                return message;
            }
            else
                return exception.InnerException.Message;
        }
    }
}
