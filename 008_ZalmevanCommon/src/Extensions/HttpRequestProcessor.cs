/*
 * Reads a request body into memory and turns its JSON into either a typed object or a formatted
 * string. Both methods copy the body into a MemoryStream, rewind it and hand it to Newtonsoft.Json
 * readers. Every failure is caught and becomes default or null. The typed path logs the error
 * through Log, and the listener path writes it to the console.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Common.Extensions
{
    public class HttpRequestProcessor
    {
        public static T ExtractObjectFromHttpRequest<T>(HttpRequest request)
        {
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                using (var buffer = new MemoryStream())
                {
                    // Wait() blocks the calling thread until the whole body has been copied, so
                    // the method stays synchronous.
                    request.Body.CopyToAsync(buffer).Wait();
                    // The copy leaves the buffer positioned at its end, so without rewinding the
                    // reader would see no input.
                    buffer.Seek(0, SeekOrigin.Begin);
                    // MaxDepth null removes the reader's nesting limit, so deeply nested bodies
                    // are copied rather than rejected.
                    using (var jsonReader = new JsonTextReader(new StreamReader(buffer, Encoding.UTF8)) { MaxDepth = null })
                    {
                        var sb = new StringBuilder();
                        using (StringWriter sw = new StringWriter(sb))
                        {
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                writer.WriteToken(jsonReader);
                            }
                        }

                        // Only non-empty copied text is deserialized; otherwise default(T) is
                        // returned.
                        if (sb != null && sb.Length > 0)
                            return sb.ToString().DeserializeFromJson<T>(true, false);
                        return default(T);
                    }
                }
            }
            catch (Exception ex)
            {
                // The ArgumentNullException thrown above also lands here, so a null request, a
                // malformed body and an empty body all come back as default(T).
                Log.Exception(ex);
                return default(T);

            }
        }

        public static string ExtractDataFromHttpListenerRequest(HttpListenerRequest listenerRequest)
        {
            try
            {
                if (listenerRequest == null)
                {
                    throw new ArgumentNullException(nameof(listenerRequest));
                }

                using (var buffer = new MemoryStream())
                {
                    listenerRequest.InputStream.CopyToAsync(buffer).Wait();
                    buffer.Seek(0, SeekOrigin.Begin);
                    using (StreamReader sr = new StreamReader(buffer, Encoding.UTF8))
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {

                        var serializer = new JsonSerializer();
                        // Reading into JObject expects the top-level value to be a JSON object; a
                        // body holding some other value throws into the catch.
                        var jsonObject = serializer.Deserialize<JObject>(reader);
                        
                        // ToString writes the object back as indented JSON, so the caller gets
                        // reformatted text rather than the raw body bytes.
                        if (jsonObject != null)
                            return jsonObject.ToString();
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is printed and then falls through to the null return below.
                Console.WriteLine(ex.ToString());
            }
            return null;
        }

    }
}
