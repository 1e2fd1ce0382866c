/*
 * Builds ServerResponse envelopes that hold a status code, a message and a payload, and turns them
 * into bytes. ServerResponseUtil builds the generic type from the payload's runtime type through
 * reflection. The implicit byte[] conversion goes through the Serialize extension, so the type
 * registrations there decide the wire format. The MessagePack keys 0 to 2 fix the field order on
 * the wire.
 */
using System.Net;
using Zalmevan.Common.Extensions;
using MessagePack;

namespace Zalmevan.Common.FlurlClient;

public class ServerResponseUtil
{
    public static byte[] CreateSuccessResponseAsByte(object data,string message = null)
    {
        var genericType = typeof(ServerResponse<>).MakeGenericType(data.GetType());
        // Throws if data is null, because GetType needs an instance.
        dynamic serverResponse = Activator.CreateInstance(genericType, data, message, HttpStatusCode.OK);
        
        // Returning the dynamic value as byte[] calls the implicit conversion, which serializes
        // the envelope.
        return serverResponse;
    }

    public static byte[] CreateCustomResponseAsByte(object data,string message, HttpStatusCode httpStatusCode)
    {
        var genericType = typeof(ServerResponse<>).MakeGenericType(data.GetType());
        dynamic serverResponse = Activator.CreateInstance(genericType, data, message, httpStatusCode);

        return serverResponse;
    }
}
    
[MessagePackObject]
public class ServerResponse<T>
{
    public ServerResponse() { }

    public static implicit operator byte[](ServerResponse<T> serverResponse)
        => serverResponse.Serialize();
    
    public ServerResponse(T data, string message, HttpStatusCode httpStatusCode)
    {
        Data = data;
        HttpStatusCode = httpStatusCode;
        Message = message;
    }

    public ServerResponse(string message, HttpStatusCode httpStatusCode)
    {
        HttpStatusCode = httpStatusCode;
        Message = message;
    }

    /// <summary>
    /// Always builds a ServerResponse&lt;string&gt; whatever T is, with Data left null.
    /// </summary>
    public static dynamic CreateErrorResponse(Exception ex)
        => new ServerResponse<string>(ex.Message, System.Net.HttpStatusCode.InternalServerError);

    public static byte[] CreateErrorResponseAsByte(Exception ex)
        => ServerResponseUtil.CreateCustomResponseAsByte(string.Empty,ex.Message, System.Net.HttpStatusCode.InternalServerError);

    [Key(0)]
    public HttpStatusCode? HttpStatusCode { get; set; }
    
    [Key(1)]
    public string Message { get; set; }
    
    [Key(2)]
    public T Data { get; set; }
}
