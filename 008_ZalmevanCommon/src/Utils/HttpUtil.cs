/*
 * Sends outbound HTTP GET, POST, form POST and DELETE requests from string URIs and optional
 * query, header and body dictionaries, and builds or writes server-side responses: file downloads,
 * query-string reading and raw listener output. Every outbound helper first appends its query
 * dictionary as a URL-encoded query string, then sends the request. Get, Post, PostAsForm and
 * PostAsync report failure by logging and returning null, but Post and PostAsForm return the
 * server's error body when one exists. Delete hands back the response whatever its status. No
 * state is shared between calls; each one creates its own request or client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Flurl.Http;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace Zalmevan.Common.Utils;

public class HttpUtil
{
    public static string Get(string uri,
        Dictionary<string, string> queryParams = null,
        Dictionary<string, string> headers = null,
        bool logUri = true,
        bool logException = false,
        Action<WebException> errorHandler = null,
        bool ignoreSsl = false)
    {
        try
        {
            // A null handler is replaced by the empty ErrorHandler, so the catch block can call
            // errorHandler without checking it.
            errorHandler = errorHandler ?? ErrorHandler;

            // The parameters are URL-encoded through the collection's ToString, so
            // {"page":"2","size":"10"} appends "?page=2&size=10". The "?" is added as is, so the
            // uri should not already hold a query string; an empty dictionary leaves a bare
            // trailing "?".
            if (queryParams != null)
            {
                var query = HttpUtility.ParseQueryString(string.Empty);
                foreach (var key in queryParams.Keys)
                {
                    query[key] = queryParams[key];
                }

                uri = uri + "?" + query;
            }

            byte[] data;
            // This branch uses HttpWebRequest so a certificate callback can be set. The other
            // branch uses WebClient, which has no such per-request hook.
            if (ignoreSsl)
            {
                var request = (HttpWebRequest) WebRequest.Create(uri);
                // The callback accepts the server certificate only when the TLS handshake reports
                // no policy errors at all.
                request.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                if (headers != null)
                {
                    foreach (var key in headers.Keys)
                    {
                        // Accept is a restricted header on HttpWebRequest, and Headers.Add throws
                        // for it, so it must go through the Accept property instead. The match is
                        // case-insensitive.
                        if (key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                            request.Accept = headers[key];
                        else
                            request.Headers.Add(key, headers[key]);
                    }
                }

                // The whole body is buffered into memory before decoding, and the nested usings
                // dispose the response and both streams even if copying fails.
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var memoryStream = new MemoryStream())
                {
                    responseStream.CopyTo(memoryStream);
                    data = memoryStream.ToArray();
                }
            }
            else
            {
                var client = new WebClient();

                if (headers != null)
                {
                    foreach (var key in headers.Keys)
                    {
                        client.Headers.Add(key, headers[key]);
                    }
                }

                data = client.DownloadData(uri);
            }

            // The bytes are always decoded as UTF-8, whatever charset the server declares.
            if (data != null) return Encoding.UTF8.GetString(data);
        }
        catch (WebException exception)
        {
            // Only WebException is caught here; any other exception leaves the method. The
            // caller's handler runs first, inside JustTry, before any logging.
            ExceptionUtil.JustTry(()=>errorHandler(exception));
            if (logException)
            {
                // Reading the error response is wrapped in JustTry because webException.Response
                // is null when no HTTP response arrived, for example on a DNS or connection
                // failure.
                ExceptionUtil.JustTry(()=>{
                    var webException = exception;
                    Log.Error(webException.Response.ToJsonString());
                    String text = new StreamReader(webException.Response.GetResponseStream()).ReadToEnd();
                    Log.Error("-->" + text);
                });
            }
            if (logUri) Log.Error(Log.GetMethodInfo() + " " + uri);
            Log.Error(Log.GetMethodInfo() + " " + exception.Message);
        }
        // Null is returned both after a caught WebException and when no data was read.
        return null;
    }

    private static void ErrorHandler(WebException obj)
    {
    }
    /// <summary>
    /// Decompresses the body only when Content-Encoding is gzip, compared case-insensitively
    /// through ToLower. Any other encoding is read as plain text, and the StreamReader detects or
    /// defaults the text encoding. Disposing responseStream also covers the GZipStream source.
    /// </summary>
    private static string GetContent(HttpWebResponse webResponse)
    {
        using (Stream responseStream = webResponse.GetResponseStream())
   
        {
            switch (webResponse.ContentEncoding.ToLower()) {
                case "gzip":
                    using (var gzipStream = new GZipStream(responseStream, CompressionMode.Decompress)) {
                        return new StreamReader(gzipStream).ReadToEnd();
                    }
                default:
                    return new StreamReader(responseStream).ReadToEnd();
            }
          
        }
    }
    public static string Post(string uri, Dictionary<string, string> queryParams = null,
        Dictionary<string, string> headers = null, object postData = null,
        string contentType = "application/json; utf-8", Action<WebException> errorHandler = null,
        int requestTimeOut = 0, bool throwException = false, bool addCloudFareToken = false)
    {
        try
        {
            errorHandler = errorHandler ?? ErrorHandler;
            if (queryParams != null)
            {
                var query = HttpUtility.ParseQueryString(string.Empty);
                foreach (var key in queryParams.Keys)
                {
                    query[key] = queryParams[key];
                }

                uri = uri + "?" + query;
            }

            var request = (HttpWebRequest) WebRequest.Create(uri);
            // requestTimeOut is given in seconds, so 30 becomes 30000 ms. Zero keeps the
            // HttpWebRequest default timeout.
            if (requestTimeOut != 0) request.Timeout = requestTimeOut * 1000; // Time in milliseconds
            request.Method = "POST";
            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    if (key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                        request.Accept = headers[key];
                    else
                        request.Headers.Add(key, headers[key]);
                }
            }

            if (addCloudFareToken) request.AddCloudFareToken();
            request.ContentType = contentType;
            // The body must be written before GetResponse, because writing to the request stream
            // after the request is sent is not allowed.
            if (postData != null)
            {
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    var json = postData.ToJsonString();
                    streamWriter.Write(json);
                }
            }
            else
            {
                // Without a body, an explicit zero length lets the POST go out with an empty body.
                request.ContentLength = 0;
            }
           
            // A non-success status makes GetResponse throw a WebException, so on this line only
            // successful responses reach GetContent.
            var httpResponse = (HttpWebResponse) request.GetResponse();

            return GetContent(httpResponse);
        }
        catch (WebException webEx)
        {
            // With throwException set, the WebException goes to the caller before any logging or
            // body recovery.
            if (throwException) throw webEx;
            Log.Info(webEx?.Message ?? "Some Issue while getting exception");

            // When the server did answer, its error body is read and returned like a success body,
            // so callers cannot tell the two apart by the return value alone. Transport failures
            // with no response fall through to return null.
            if (webEx.Response is HttpWebResponse errorResponse)
            {
                Log.Enabled(errorResponse.ToJsonString());
                return GetContent(errorResponse);
            }
        }
        catch (Exception exception)
        {
            // Other exception types, for example UriFormatException from WebRequest.Create, are
            // logged and then rethrown only if throwException is set.
            if (exception is WebException)
                ExceptionUtil.JustTry(() => errorHandler((WebException) exception));

            Log.Error(Log.GetMethodInfo() + " " + exception.Message);
            if (throwException) throw exception;
            Log.Error(Log.GetMethodInfo() + " " + exception.Message);
        }

        return null;
    }

    public static string PostAsForm(string uri, Dictionary<string, string> queryParams = null,
        Dictionary<string, string> headers = null, Dictionary<string, string> postData = null,
        int requestTimeOut = 0, bool throwException = false)
    {
        try
        {
            if (queryParams != null)
            {
                var query = HttpUtility.ParseQueryString(string.Empty);
                foreach (var key in queryParams.Keys)
                {
                    query[key] = queryParams[key];
                }

                uri = uri + "?" + query;
            }

            // Building a Uri first makes a malformed address throw UriFormatException here, and
            // the general catch below handles it.
            var myUri = new Uri(uri);
            var request = (HttpWebRequest) WebRequest.Create(myUri);
            if (requestTimeOut != 0) request.Timeout = requestTimeOut * 1000; // Time in milliseconds
            request.Method = "POST";
            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    if (key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                        request.Accept = headers[key];
                    else
                        request.Headers.Add(key, headers[key]);
                }
            }

            // A null body becomes an empty form, so the request still carries ContentLength 0 and
            // a valid content type.
            postData = postData ?? new Dictionary<string, string>();
            var finalPostData = HttpUtility.ParseQueryString(string.Empty);
            foreach (var key in postData.Keys)
            {
                finalPostData[key] = postData[key];
            }

            // The form is URL-encoded by the collection, which keeps it within ASCII. For example
            // {"a":"1","b":"x"} becomes "a=1&b=x", 7 bytes, and that count is sent as
            // ContentLength.
            var postBytes = Encoding.ASCII.GetBytes(finalPostData.ToString());

            request.ContentLength = postBytes.Length;
            request.ContentType = "application/x-www-form-urlencoded; utf-8";

            var requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            // The request stream must be closed before GetResponse so the body is complete when
            // the request is sent.
            requestStream.Close();


            // Get the response
            var response = (HttpWebResponse) request.GetResponse();
            var responseStream = response.GetResponseStream();
            var reader = new StreamReader(responseStream);
            var responseText = reader.ReadToEnd();
            return responseText; // Outputs the response from the server
        }
        catch (WebException webEx)
        {
            string responseBody = null;
            if (webEx.Response != null)
            {
                // The error body is read once here and then both logged and returned; it is null
                // when no response came back.
                using (var stream = webEx.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    responseBody = reader.ReadToEnd();
                }
            }

            Log.Error($"{Log.GetMethodInfo()} WebException: {webEx.Message}, Response: {responseBody ?? "no body"}");
            // A bare throw keeps the original stack trace of the WebException.
            if (throwException) throw;
            return responseBody;
        }
        catch (Exception exception)
        {
            Log.Error(Log.GetMethodInfo() + " " + exception.Message);
            if (throwException) throw exception;
        }

        return null;
    }

    public static async Task<string> PostAsync(string uri,
        Dictionary<string, string> queryParams = null,
        Dictionary<string, string> headers = null,
        Dictionary<string, string> postData = null)
    {
        try
        {
            // A new HttpClient is created and disposed on every call.
            using var client = new HttpClient();

            if (queryParams != null)
            {
                var query = HttpUtility.ParseQueryString(string.Empty);
                foreach (var key in queryParams.Keys)
                {
                    query[key] = queryParams[key];
                }

                uri = uri + "?" + query;
            }

            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(uri));

            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    // Headers are added to the request headers only, so content headers such as
                    // Content-Type throw here and end in the catch block, which returns null.
                    request.Headers.Add(key, headers[key]);
                }
            }

            // Each value is stored as a JSON string, so {"id":"5"} is sent as {"id":"5"} and never
            // as a number.
            if (postData != null)
            {
                var postValues = new JObject();
                foreach (var key in postData.Keys)
                {
                    postValues[key] = postData[key];
                }

                request.Content = new StringContent(JsonConvert.SerializeObject(postValues));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            var response = await client.SendAsync(request);
            if (response != null)
            {
                // A non-2xx status throws HttpRequestException, which is logged, and the method
                // returns null.
                response.EnsureSuccessStatusCode();
                var data = response.Content.ReadAsStringAsync().Result;
                return data;
            }
        }
        catch (Exception exception)
        {
            Log.Error(Log.GetMethodInfo() + " " + exception.Message);
        }

        return null;
    }

    
    /// <summary>
    /// Returns 200 with the file as an octet-stream attachment named downloadFileName, 404 when the
    /// file does not exist, and 500 if opening it fails. The FileStream stays open and belongs to
    /// the response content, which closes it when the response is disposed.
    /// </summary>
    public static HttpResponseMessage SendDownloadFile(string filePath,string downloadFileName)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var result = new HttpResponseMessage(HttpStatusCode.OK);
                var stream = new FileStream(filePath, FileMode.Open);
                result.Content = new StreamContent(stream);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = downloadFileName;
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The length is taken from the opened stream, so the header matches the file size
                // at the moment it was opened.
                result.Content.Headers.ContentLength = stream.Length;
                return result;
            }

            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "filePath{0} fileName:{1}".FormatWith(filePath, downloadFileName));
            return new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }
    }
    /// <summary>
    /// Copies each query key with its value into a new dictionary. A key that appears several times
    /// is joined into one comma-separated string through the StringValues conversion. A null
    /// context or an empty query gives an empty dictionary, and on an exception the entries added
    /// so far are returned.
    /// </summary>
    public static Dictionary<string, string> GetQueryParams(HttpContext context)
    {
        var result = new Dictionary<string, string>();
        try
        {
            if (context != null && context?.Request?.Query.Count != 0)
            {
                foreach (var element in context.Request.Query)
                {
                    result.Add(element.Key, element.Value);
                }
            }

            return result;
        }
        catch (Exception exception)
        {
            Log.Exception(exception, "unknown error occured while processing");
            return result;
        }
    }

    /// <summary>
    /// Writes output as UTF-8 and then closes the output stream, which ends the response. It can
    /// therefore be called only once per response and must be the last write to it.
    /// </summary>
    public static void WriteOutputToResponse(HttpListenerResponse response, string contentType, string output)
    {
        response.ContentType = contentType;
        var buffer = response.OutputStream;
        var data = Encoding.UTF8.GetBytes(output);
        buffer.Write(data, 0, data.Length);
        buffer.Close();
    }

    /// <summary>
    /// Blocks on SendAsync and returns the response for any status code, logging success or
    /// failure. The caller owns the returned message and must dispose it. Null is returned only
    /// after an HttpRequestException. headers must not be null, since it is enumerated directly.
    /// </summary>
    public static HttpResponseMessage Delete(string uri,
        Dictionary<string, string> headers)
    {
        using var httpClient = new HttpClient();
        Log.Info(uri);
        try
        {
            Log.Info(uri);
            var request = new HttpRequestMessage(HttpMethod.Delete, uri);
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
     
            var response = httpClient.SendAsync(request).GetAwaiter().GetResult();

            if (response.IsSuccessStatusCode)
            {
                Log.Info("successfully deleted.");
            }
            else
            {
                Log.Error($"Failed to delete. Status code: {response.StatusCode}");
            }
            return response;
        }
        catch (HttpRequestException ex)
        {
            Log.Exception(ex);
        }

        return null;
    }
}
