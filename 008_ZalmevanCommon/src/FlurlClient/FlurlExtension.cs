/*
 * Builds service URLs from the application configuration and adds path segments, query parameters
 * and headers to Flurl URLs and requests. The request helpers read the defaults held by
 * FlurlClientRegistration for default headers and the bearer token, so registration must happen
 * before they run. The POST and GET helpers turn a response into a three-way OneOf result.
 * ComputeResponseAsync maps the HTTP status first. On 200 the body is read as quoted base64,
 * decoded, deserialized into a ServerResponse envelope and checked again against the envelope's
 * own status code.
 */
using Zalmevan.Common.Extensions;

using Zalmevan.Common.Utils;
using Flurl;
using Flurl.Http;
using Flurl.Util;
using OneOf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zalmevan.Common.FlurlClient;

/// <summary>
/// Path segment pairs appended to the configured base addresses; most are passed whole to
/// AppendPathSegments, while the users pair is appended one element at a time.
/// </summary>
internal class CPMServiceConfiguration
{
    internal static readonly object[] PathSegmentsForPersistentApi = { "api", "persistent" };
    internal static readonly object[] PathSegmentsForClientApi = { "api", "client" };
    internal static readonly object[] PathSegmentsForDirectroyApi = { "api", "directory" };
    internal static readonly object[] PathSegmentsForDirectoryUsersApi = { "api","users"};
}

public static class FlurlExtension
{
    /// <summary>
    /// Appends api then persistent to CpmUrl, so the base gains the path /api/persistent; the Url
    /// that AppendPathSegments returns converts implicitly back into the string variable.
    /// </summary>
    public static Url GetPersistentFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().CpmUrl;
        baseAddress = baseAddress.AppendPathSegments(CPMServiceConfiguration.PathSegmentsForPersistentApi);
        return baseAddress;
    }

    /// <summary>
    /// Returns the configured CpmUrl with no path segments added.
    /// </summary>
    public static Url GetCpmFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().CpmUrl;
        return baseAddress;
    }

    /// <summary>
    /// Same pattern on DirectoryUrl, giving the base plus /api/directory.
    /// </summary>
    public static Url GetDirectoryServicesFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().DirectoryUrl;
        baseAddress = baseAddress.AppendPathSegments(CPMServiceConfiguration.PathSegmentsForDirectroyApi);
        return baseAddress;
    }

    /// <summary>
    /// Applies the client segments to DirectoryUrl, giving /api/client; GetClientFlurlUrl applies
    /// the same segments to CpmUrl instead.
    /// </summary>
    public static Url GetDirectoryClientFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().DirectoryUrl;
        baseAddress = baseAddress.AppendPathSegments(CPMServiceConfiguration.PathSegmentsForClientApi);
        return baseAddress;
    }
    public static Url GetDirectoryUserControlFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().DirectoryUrl;
        // Appends each users segment separately; the result is the same as appending the pair at
        // once, the base plus /api/users.
        foreach (var urlSegment in CPMServiceConfiguration.PathSegmentsForDirectoryUsersApi)
            baseAddress = baseAddress.AppendPathSegments(new[] { urlSegment });
        return baseAddress;
    }

    public static Url GetClientFlurlUrl()
    {
        String baseAddress = AppConfiguration.Get().CpmUrl;
        baseAddress = baseAddress.AppendPathSegments(CPMServiceConfiguration.PathSegmentsForClientApi);
        return baseAddress;
    }

    /// <summary>
    /// Appends the segments in list order, each as its own path segment; an empty list returns the
    /// URL unchanged, and a null list throws when the loop enumerates it.
    /// </summary>
    public static Url AppendListOfPathSegments(this Url url, List<string> segments)
    {
        foreach (var segment in segments)
            url = url.AppendPathSegment(segment);
        return url;
    }

    /// <summary>
    /// Adds the record's path segments first, then pairs QueryParams[i] with objects[i] by
    /// position, so values must be passed in the order of the names. Example: names [page, size]
    /// with objects (2, 50) yield ?page=2&amp;size=50. Fewer objects than names throws
    /// IndexOutOfRangeException; extra objects are ignored.
    /// </summary>
    public static Url AppendQueryParamsAndPathSegmentsFromUrlSegmentsRecord(this Url url, UrlSegments urlSegments, params object[] objects)
    {
        url = AppendListOfPathSegments(url, urlSegments.PathSegments);
        for (int i = 0; i < urlSegments.QueryParams.Count; i++)
            url = url.AppendQueryParam(urlSegments.QueryParams[i], objects[i]);
        return url;
    }

    /// <summary>
    /// Adds each dictionary entry as a query parameter, in the dictionary's enumeration order.
    /// </summary>
    public static Url AppendQueryParams(this Url url,Dictionary<string, object> queryParams)
    {
        foreach ( var query in queryParams)
            url = url.AppendQueryParam(query.Key, query.Value);
        return url;
    
    }

    /// <summary>
    /// Adds each dictionary entry as a request header, feeding each WithHeader result into the next
    /// step.
    /// </summary>
    public static IFlurlRequest AppendHeaders(this IFlurlRequest url, Dictionary<string, object> header)
    {
        foreach (var queryParams in header)
            url = url.WithHeader(queryParams.Key, queryParams.Value);
        return url;
    }

}

public static class InternalFlurlExtension {
    /// <summary>
    /// Blocks the calling thread until the task finishes and returns its result; a failure surfaces
    /// as the task's own exception rather than an AggregateException.
    /// </summary>
    public static T WaitAndGetResult<T>(this Task<T> task)
    {
        return task.ConfigureAwait(false).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Reads the registered defaults on every call and invokes each header's value delegate now, so
    /// values are computed per request; throws NullReferenceException if no defaults were
    /// registered.
    /// </summary>
    public static IFlurlRequest AppendDefaultHeaders(this IFlurlRequest url)
    {
        foreach (var header in FlurlClientRegistration.GetFlurlClientDefaults().GetDefaultHeader())
            url = url.WithHeader(header.Key,header.Value());
        return url;
    }
    /// <summary>
    /// Fetches the access token from the registered defaults at call time and sets it as an OAuth
    /// bearer Authorization header.
    /// </summary>
    public static IFlurlRequest AppendOAuthHeader(this IFlurlRequest url)
    {
        url = url.WithOAuthBearerToken(FlurlClientRegistration.GetFlurlClientDefaults().GetAccessToken());
        return url;
    }
    public static async Task<OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError
        , ExceptionModels.InternalServerError>>
        PostAsByteArrayContentAndReturnResponse<T>(this IFlurlRequest url, object data)
    {
        // Posts the data serialized to bytes, then maps the response through ComputeResponseAsync
        // with verifySignatureAlso left at its default of false.
        IFlurlResponse response = await url.PosyAsByteArrayContent(data);
        OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError, ExceptionModels.InternalServerError> returnResponse = await response.ComputeResponseAsync<T>();
        return returnResponse;
    }
    public static async Task<OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError
        , ExceptionModels.InternalServerError>>
        GetAndReturnResponse<T>(this IFlurlRequest url)
    {
        // Same mapping for a GET request with no body.
        IFlurlResponse response = await url.GetAsync();
        OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError, ExceptionModels.InternalServerError>
            returnResponse = await response.ComputeResponseAsync<T>();
        return returnResponse;
    }
    public static async Task<IFlurlResponse> PosyAsByteArrayContent(this IFlurlRequest flurlRequest, Object data)
    {
        // Wraps the bytes from the Serialize extension in ByteArrayContent; no content type header
        // is set here.
        IFlurlResponse response =  await flurlRequest.PostAsync(content: new System.Net.Http.ByteArrayContent(data.Serialize()), cancellationToken: default);
        return response;
    }
    public static async Task<OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError
        , ExceptionModels.InternalServerError>>
        ComputeResponseAsync<T>(this IFlurlResponse flurlResponse, bool verifySignatureAlso= false)
    {
        // Status codes without a case here are reported as an InternalServerError model.
        OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError, ExceptionModels.InternalServerError>
            returnData = new();
        // The response's integer status is compared against HttpStatusCode values cast to int.
        switch (flurlResponse.StatusCode)
        {
            // Only 200 reaches body decoding; any other success code, such as 201, falls to the
            // default case.
            case (int)HttpStatusCode.OK:
                returnData = await ProcessSuccessStatusCode<T>(flurlResponse, verifySignatureAlso);
                break;
            // A 400 is also reported as InternalServerError, with a hint about parameters and
            // content type.
            case (int)HttpStatusCode.BadRequest:
                returnData = new ExceptionModels.InternalServerError("received bad request error code please check params and the content type is valid in api request");
                break;
            // Only 401 produces UnAuthorizedAccessError; 403 goes to the default case.
            case (int)HttpStatusCode.Unauthorized:
                returnData = new ExceptionModels.UnAuthorizedAccessError();
                break;
            case (int)HttpStatusCode.InternalServerError:
                returnData = new ExceptionModels.InternalServerError("internal server error thrown in the api call this should be noticed...");
                break;
            default:
                returnData = new ExceptionModels.InternalServerError("unexpected status code received in api call: " + flurlResponse.StatusCode);
                break;
        }

        return returnData;
    }

    static async Task<OneOf<Models.CloudApiResponse, ExceptionModels.UnAuthorizedAccessError, ExceptionModels.InternalServerError>>
        ProcessSuccessStatusCode<T>(IFlurlResponse flurlResponse, bool verifySignatureAlso)
    {
        string strResponse= await flurlResponse.GetStringAsync();
        // Every double quote is stripped, so a body sent as a quoted string leaves bare base64
        // text for decoding.
        strResponse = strResponse.Replace("\"", string.Empty);
      
        // Throws FormatException if the remaining text is not valid base64; nothing here catches
        // it, so it reaches the caller.
        var response = System.Convert.FromBase64String(strResponse);
        var decompressedData = response.Deserialize<ServerResponse<T>>();
        // A transport-level 200 can still carry a failed inner status, which becomes
        // InternalServerError with the envelope's message.
        if(decompressedData.HttpStatusCode != HttpStatusCode.OK)
         return new ExceptionModels.InternalServerError(decompressedData.Message);
        // On success the envelope's Data and Message are wrapped in a Success CloudApiResponse.
        return  Models.CloudApiResponse.Success(decompressedData.Data, decompressedData.Message);
        
    }

    /// <summary>
    /// Returns the first content-signature header value, or null when the response has none.
    /// </summary>
    public static string GetSignature(this IFlurlResponse flurlResponse) => flurlResponse.Headers.FirstOrDefault("content-signature");
}
