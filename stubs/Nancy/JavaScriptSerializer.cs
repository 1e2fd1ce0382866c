// Stands in for Nancy.Json.JavaScriptSerializer (Nancy is not served): Deserialize<T>, the one
// member the code calls. As in Nancy, a JSON object comes back as Dictionary<string, object>, an
// array as object[] and a scalar as its plain .NET value (string, long, double, bool or null), so
// callers can index and compare the result without any JSON library type. Parsing is done by
// Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy.Json
{
    public class JavaScriptSerializer
    {
        public T Deserialize<T>(string input)
        {
            if (typeof(T) != typeof(object))
                return JsonConvert.DeserializeObject<T>(input);
            return (T)ToPlain(JsonConvert.DeserializeObject<JToken>(input, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
        }

        private static object ToPlain(JToken token)
        {
            switch (token)
            {
                case null:
                    return null;
                case JObject obj:
                    var dictionary = new Dictionary<string, object>();
                    foreach (var property in obj.Properties())
                        dictionary[property.Name] = ToPlain(property.Value);
                    return dictionary;
                case JArray array:
                    return array.Select(ToPlain).ToArray();
                case JValue value:
                    return value.Value;
                default:
                    throw new ArgumentException("Unexpected JSON token " + token.Type);
            }
        }
    }
}
