/*
 * Wraps HttpClient for GET, POST, PATCH, PUT and DELETE calls and for file downloads. Each verb
 * has four overloads: two skip the tenant id and bearer token and two take them, and each pair has
 * a form returning the raw HttpResponseMessage and a generic form returning the body as a string
 * or JSON-deserialized T. All of them end in ExecuteHttpRequest, which builds and sends one
 * request. The typed forms pass its result to GetContentFromResponse, which may throw
 * HttpClientUtilException on failure. FileInfo supplies raw bytes, optionally limited to a byte
 * range, for upload bodies.
 */
using System.Reflection;
using System.Text;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Utils {
    public class HttpClientUtil {
        /// <summary>
        /// Tenant-less overloads go through Get(endpoint, 0, false, headers), so GetAccessToken is
        /// not called and no Authorization header is sent.
        /// </summary>
        public static T? Get<T>(string endpoint, Dictionary<string, object>? headers = null,
            bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Get(endpoint, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Get(string endpoint, Dictionary<string, object>? headers = null)
        {
            return Get(endpoint, 0, false, headers);
        }

        /// <summary>
        /// With isAccessTokenRequired left at true, a service-app token for tenantId is fetched on
        /// every call and sent as a bearer token.
        /// </summary>
        public static T? Get<T>(string endpoint, int tenantId, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null, bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Get(endpoint, tenantId, isAccessTokenRequired, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Get(string endpoint, int tenantId, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null) {
            return ExecuteHttpRequest(HttpAction.Get, endpoint, tenantId, isAccessTokenRequired, headers);
        }

        /// <summary>
        /// requestBody, fileInfo and bodyContent may all be given, but the request keeps only one
        /// body: fileInfo wins over bodyContent, which wins over the JSON of requestBody.
        /// </summary>
        public static T? Post<T>(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null,
            bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Post(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Post(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null) {

            return Post(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
        }

        public static T? Post<T>(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null, bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Post(endpoint, tenantId, requestBody, fileInfo, bodyContent,
                isAccessTokenRequired, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Post(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null) {
            return ExecuteHttpRequest(HttpAction.Post, endpoint, tenantId, isAccessTokenRequired,
                headers, requestBody, fileInfo, bodyContent);
        }

        /// <summary>
        /// Follows the same overload pattern as Post; only the HTTP verb differs.
        /// </summary>
        public static T? Patch<T>(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null,
            bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Patch(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Patch(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null) {
            return Patch(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
        }

        public static T? Patch<T>(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null, bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Patch(endpoint, tenantId, requestBody, fileInfo, bodyContent,
                isAccessTokenRequired, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Patch(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null) {
            return ExecuteHttpRequest(HttpAction.Patch, endpoint, tenantId, isAccessTokenRequired,
                headers, requestBody, fileInfo, bodyContent);
        }

        /// <summary>
        /// Follows the same overload pattern as Post and Patch, sending PUT.
        /// </summary>
        public static T? Put<T>(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null,
            bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Put(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Put(string endpoint, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, Dictionary<string, object>? headers = null) {
            return Put(endpoint, 0, requestBody, fileInfo, bodyContent, false, headers);
        }

        public static T? Put<T>(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null, bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Put(endpoint, tenantId, requestBody, fileInfo, bodyContent,
                isAccessTokenRequired, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Put(string endpoint, int tenantId, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null) {
            return ExecuteHttpRequest(HttpAction.Put, endpoint, tenantId, isAccessTokenRequired,
                headers, requestBody, fileInfo, bodyContent);
        }

        /// <summary>
        /// Delete overloads send no body; otherwise they follow the Get pattern.
        /// </summary>
        public static T? Delete<T>(string endpoint, Dictionary<string, object>? headers = null,
            bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Delete(endpoint, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Delete(string endpoint, Dictionary<string, object>? headers = null)
        {
            return Delete(endpoint, 0, false, headers);
        }

        public static T? Delete<T>(string endpoint, int tenantId, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null, bool throwExceptionIfFailed = true) where T : class {
            var httpResponseMessage = Delete(endpoint, tenantId, isAccessTokenRequired, headers);
            return GetContentFromResponse<T>(endpoint, httpResponseMessage, throwExceptionIfFailed);
        }

        public static HttpResponseMessage? Delete(string endpoint, int tenantId, bool isAccessTokenRequired = true,
            Dictionary<string, object>? headers = null) {
            return ExecuteHttpRequest(HttpAction.Delete, endpoint, tenantId, isAccessTokenRequired, headers);
        }

        /// <summary>
        /// Saves the response of a tokenless GET to downloadLocation and returns true, or logs and
        /// returns false on any failure.
        /// </summary>
        public static bool Download(string endpoint, string downloadLocation, bool overWriteOldFile = true, Dictionary<string, object>? headers = null)
        {
            try
            {
                // If the send failed, ExecuteHttpRequest returns null, and EnsureSuccessStatusCode
                // then throws on the null response, as it does for a non-success status; both
                // paths end in the catch and return false.
                using var result = Get(endpoint, headers);
                result.EnsureSuccessStatusCode();
                // A Content-Disposition file name means the body is the file itself, so it is
                // streamed to disk. With overWriteOldFile false, FileMode.CreateNew throws if the
                // file already exists, and the method returns false.
                if (result.Content.Headers.ContentDisposition != null && !string.IsNullOrEmpty(result.Content.Headers.ContentDisposition.FileName))
                {
                    using var contentStream = result.Content.ReadAsStreamAsync().Result;
                    using Stream outputStream = new FileStream(downloadLocation,
                                            overWriteOldFile ? FileMode.Create : FileMode.CreateNew,
                                            FileAccess.Write,
                                            FileShare.None);
                    contentStream.CopyTo(outputStream);
                }
                else
                {
                    // Otherwise the body is taken as base64 text, possibly sent as a JSON string;
                    // surrounding double quotes are trimmed before DirectoryUtil writes the
                    // decoded file.
                    var result1 = result.Content.ReadAsStringAsync().Result;
                    var fileData = result1.Trim('"');
                    DirectoryUtil.ConvertBase64ToFile(fileData, downloadLocation, overWriteOldFile);
                }
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds one request from the arguments, sends it and returns the response. Any exception
        /// while building or sending, token lookup included, is logged with the endpoint and turns
        /// into null, which callers treat as failure.
        /// </summary>
        private static HttpResponseMessage? ExecuteHttpRequest(HttpAction httpAction, string endpoint, int tenantId,
           bool isAccessTokenRequired = true, Dictionary<string, object>? headers = null, object? requestBody = null,
            FileInfo? fileInfo = null, string? bodyContent = null) {
            try {
                // A new HttpClient is created for every call and disposed with it, and the call
                // blocks on .Result; the response body is read in before SendAsync completes.
                using var httpClient = new HttpClient();
                using var request = new HttpRequestMessage();
                // new Uri throws for a relative or malformed endpoint, so endpoints must be
                // absolute URLs.
                request.RequestUri = new Uri(endpoint);
                request.Method = new HttpMethod(GetHttpMethod(httpAction));

                // Values are turned into strings with ToString. HttpRequestHeaders.Add rejects
                // content headers such as Content-Type, which would make the whole call return
                // null.
                if (headers != null)
                    foreach (var header in headers)
                        request.Headers.Add(header.Key, header.Value.ToString());

                // The token is requested from Office365Connector for each call; nothing is cached
                // here.
                if (isAccessTokenRequired)
                    request.Headers.Add("Authorization", "Bearer " + GetAccessToken(tenantId));

                // Bodies are assigned in order, each replacing the previous one: JSON requestBody,
                // then form-encoded bodyContent, then fileInfo bytes.
                if (requestBody != null) {
                    var requestContent = JsonConvert.SerializeObject(requestBody, GetJsonSerializerSettings());
                    var content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                    request.Content = content;
                }

                if (bodyContent != null)
                    request.Content = new StringContent(bodyContent, Encoding.UTF8, "application/x-www-form-urlencoded");

                // Copies ByteLength bytes starting at CopyContentFrom. For ByteRange (10, 19) that
                // is 10 bytes from index 10; with no range set, it is the whole array from index
                // 0.
                if (fileInfo != null) {
                    var data = fileInfo.FileData;
                    var fileDataBytes = new byte[fileInfo.ByteLength];
                    Array.Copy(data, fileInfo.CopyContentFrom, fileDataBytes, 0, fileInfo.ByteLength);
                    var bytesContent = new ByteArrayContent(fileDataBytes);
                    request.Content = bytesContent;

                    var extn = fileInfo.FileExtention;
                    // The media type is "application/" plus the extension without its dot, so .pdf
                    // gives application/pdf. A file name with no extension makes Substring(1)
                    // throw, which ends in the catch and a null response.
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/" + extn.Substring(1));

                    // These entries go to the content headers rather than the request headers, so
                    // content-only headers are accepted here.
                    if (fileInfo.ContentHeaders != null) {
                        foreach (var header in fileInfo.ContentHeaders)
                            request.Content.Headers.Add(header.Key, header.Value.ToString());
                    }
                }

                var result = httpClient.SendAsync(request).Result;
                return result;
            } catch (Exception ex) {
                Log.Exception(ex, "An exception occurred on endpoint: " + endpoint + ".");
                return null;
            }
        }

        /// <summary>
        /// Maps the enum to a method string for HttpMethod. An unlisted value yields null, and new
        /// HttpMethod(null) throws, so such a request ends as a null response.
        /// </summary>
        private static string GetHttpMethod(HttpAction httpAction) {
            switch (httpAction) {
                case HttpAction.Get:
                    return "GET";

                case HttpAction.Post:
                    return "POST";

                case HttpAction.Put:
                    return "PUT";

                case HttpAction.Patch:
                    return "PATCH";

                case HttpAction.Delete:
                    return "DELETE";

                default:
                    return null;
            }
        }

        private static string GetAccessToken(int tenantId) {
            var accessToken = Office365Connector.GetServiceAppAccessToken(tenantId);
            return accessToken;
        }

        /// <summary>
        /// Serializes request bodies indented, leaving out null members, with camel-cased names
        /// except where a JsonProperty name is given.
        /// </summary>
        private static JsonSerializerSettings GetJsonSerializerSettings() {
            var jsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented, ContractResolver = new CustomContractResolver() };
            return jsonSettings;
        }

        /// <summary>
        /// Null or empty content gives null even for a successful response. When T is string, the
        /// raw text is returned; any other T is deserialized from JSON. With throwExceptionIfFailed
        /// false, an error body is deserialized as T too.
        /// </summary>
        private static T? GetContentFromResponse<T>(string endpoint, HttpResponseMessage? httpResponseMessage, bool throwExceptionIfFailed = true) where T : class {
            var content = GetContentFromResponse(endpoint, httpResponseMessage, throwExceptionIfFailed);
            if (content.IsNullOrEmpty())
                return null;
            if (typeof(T) == typeof(string))
                return content as T;
            return content.DeserializeFromJson<T>();
        }

        /// <summary>
        /// Returns the body text on success. A null response throws HttpClientUtilException with
        /// NotFound, and any other failure logs the body and throws with the real status code. With
        /// throwExceptionIfFailed false, it returns null or the error body instead.
        /// </summary>
        private static string GetContentFromResponse(string endpoint, HttpResponseMessage? httpResponseMessage, bool throwExceptionIfFailed = true) {
            if (httpResponseMessage == null) {
                if (throwExceptionIfFailed)
                    throw new HttpClientUtilException(System.Net.HttpStatusCode.NotFound, "HttpResponseMessage was null");
                return null;
            }
            var content = httpResponseMessage.Content.ReadAsStringAsync().Result;
            if (httpResponseMessage.IsSuccessStatusCode)
                return content;
            if (throwExceptionIfFailed) {
                Log.Error("Endpoint: " + endpoint + " \nResponse content: " + content);
                throw new HttpClientUtilException(httpResponseMessage.StatusCode, content);
            }
            return content;
        }

        /// <summary>
        /// Camel-cases property names, so FirstName becomes firstName. A name set with
        /// [JsonProperty] is written back as given, because the camel-case naming strategy would
        /// otherwise rename it as well.
        /// </summary>
        public class CustomContractResolver : CamelCasePropertyNamesContractResolver {

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization) {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                var att = member.GetCustomAttribute<JsonPropertyAttribute>();
                if (att?.PropertyName != null) {
                    property.PropertyName = att.PropertyName;
                }
                return property;
            }
        }
    }

    /// <summary>
    /// Upload payload for ExecuteHttpRequest; inside this namespace the name refers to this class,
    /// not System.IO.FileInfo. It holds the raw bytes, the extension that sets the media type, an
    /// optional byte range and extra content headers.
    /// </summary>
    public class FileInfo {

        /// <summary>
        /// Reads the whole file into memory at construction; File.ReadAllBytes throws if the path
        /// does not exist.
        /// </summary>
        public FileInfo(string filepath) {
            FilePath = filepath;
            FileData = File.ReadAllBytes(FilePath);
            FileExtention = Path.GetExtension(FilePath);
        }

        /// <summary>
        /// Takes bytes already in memory; fileName only supplies the extension.
        /// </summary>
        public FileInfo(string fileName, byte[] data) {
            FilePath = fileName;
            FileData = data;
            FileExtention = Path.GetExtension(FilePath);
        }

        public string FilePath { get; set; } = string.Empty;
        public string FileExtention { get; set; } = string.Empty;
        /// <summary>
        /// Inclusive range, with Key as the first byte index and Value as the last; the default
        /// pair (0, 0) counts as no range.
        /// </summary>
        public KeyValuePair<int, int> ByteRange { get; set; } = new KeyValuePair<int, int>();
        public byte[] FileData { get; private set; }
        public Dictionary<string, object> ContentHeaders { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// For ByteRange (10, 19) this is 19 - 10 + 1 = 10 bytes; for the default pair it is
        /// FileData.Length.
        /// </summary>
        public int ByteLength {
            get => ByteRange.Equals(new KeyValuePair<int, int>()) ? FileData.Length : ByteRange.Value - ByteRange.Key + 1;
        }

        public int CopyContentFrom {
            get => ByteRange.Equals(new KeyValuePair<int, int>()) ? 0 : ByteRange.Key;
        }
    }
}
