/*
 * Builds the common API result object through static factories, each setting a status from
 * ApiResponseEnum plus data, a message, or both.
 */
using System;
using System.Text;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Models;

public class CloudApiResponse
{
    public ApiResponseEnum StatusCode { get; set; }

    public object Data { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// Keeps the data as given and also sets the message, unlike the other success factories, which
    /// leave Message null.
    /// </summary>
    public static CloudApiResponse Success(Object data, string message)
    {
        CloudApiResponse resp = new CloudApiResponse();
        resp.StatusCode = ApiResponseEnum.Success;
        resp.Data = data;
        resp.Message = message;
        return resp;
    }

    /// <summary>
    /// Stores the data's JSON string form from ToJsonString, not the object itself.
    /// </summary>
    public static CloudApiResponse CreateSuccessResponse(object data)
    {
        CloudApiResponse resp = new CloudApiResponse
        {
            Data = data.ToJsonString(), StatusCode = ApiResponseEnum.Success
        };
        return resp;
    }

    /// <summary>
    /// Decodes the bytes as UTF-8 text and stores that string as Data.
    /// </summary>
    public static CloudApiResponse CreateSuccessResponseForByte(byte[] data)
    {
        CloudApiResponse resp = new CloudApiResponse
        {
            Data = Encoding.UTF8.GetString(data),
            StatusCode = ApiResponseEnum.Success
        };
        return resp;
    }

    /// <summary>
    /// Returns a success response with Data left null, paired in a tuple with the untouched data
    /// object.
    /// </summary>
    public static Tuple<CloudApiResponse, object> CreateSuccessResponseAsObject(object data)
    {
        CloudApiResponse resp = new CloudApiResponse
        {
            StatusCode = ApiResponseEnum.Success
        };
        return new Tuple<CloudApiResponse, object>(resp, data);
    }

    public static CloudApiResponse CreateSuccessApiResponse(Object data)
    {
        CloudApiResponse resp = new CloudApiResponse
        {
            StatusCode = ApiResponseEnum.Success, Data = data
        };
        return resp;
    }

    /// <summary>
    /// The three error factories set only the status and the message; Data stays null.
    /// </summary>
    public static CloudApiResponse Error(String message)
    {
        CloudApiResponse resp = new CloudApiResponse();
        resp.StatusCode = ApiResponseEnum.InternalServerError;
        resp.Message = message;
        return resp;
    }

    public static CloudApiResponse ParamsMissingOrBadRequest(String message)
    {
        CloudApiResponse resp = new CloudApiResponse();
        resp.StatusCode = ApiResponseEnum.ParamsMissingOrBadRequest;
        resp.Message = message;
        return resp;
    }

    public static CloudApiResponse UnAuthorizedRequest(String message)
    {
        CloudApiResponse resp = new CloudApiResponse();
        resp.StatusCode = ApiResponseEnum.UnAuthorized;
        resp.Message = message;
        return resp;
    }
}
