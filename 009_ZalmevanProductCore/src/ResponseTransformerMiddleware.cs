/*
 * Captures response output in memory and, when the encode/decode feature is on, rewrites
 * successful textual responses as the output of Encoder.XorEncryptWithBase64, sent as text/plain.
 * Endpoints carrying SkipResponseTransformAttribute and paths containing dataSyncHub skip the
 * capture entirely. Non-2xx responses, responses already started and non-textual content types are
 * copied back byte for byte. The real response stream is restored in finally whatever happens
 * downstream.
 */
using Zalmevan.ProductCore.Filters;
using Zalmevan.ProductCore.Filters.Encode;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Newtonsoft.Json;

public class ResponseTransformerMiddleware
{
    private readonly RequestDelegate _next;

    public ResponseTransformerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var endpoint = context.GetEndpoint();
        if (endpoint?.Metadata.GetMetadata<SkipResponseTransformAttribute>() != null)
        {
            await _next(context);
            return;
        }

        if (!EncodeDecodeUtils.IsEnabled() || (context.Request.Path.Value?.Contains("dataSyncHub") ?? false))
        {
            await _next(context);
            return;
        }

        var originalBodyStream = context.Response.Body;
        try
        {
            using var newBodyStream = new MemoryStream();
            context.Response.Body = newBodyStream;
            await _next(context);
            // Already-started responses and any status outside 200–299, such as 404 or 500, are
            // copied through unencoded.
            if (context.Response.HasStarted || context.Response.StatusCode < 200 || context.Response.StatusCode >= 300)
            {
                newBodyStream.Seek(0, SeekOrigin.Begin);
                await newBodyStream.CopyToAsync(originalBodyStream);
                return;
            }

            newBodyStream.Seek(0, SeekOrigin.Begin);
            var responseText = await new StreamReader(newBodyStream, System.Text.Encoding.UTF8).ReadToEndAsync();

            if (IsEncodableContentType(context.Response.ContentType))
            {
                // The action method's declared return type goes to the encoder; without a
                // controller action, string is used.
                Type returnType = typeof(string);
                var controllerAction = endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>();
                if (controllerAction != null)
                {
                    returnType = controllerAction.MethodInfo.ReturnType;
                }

                var encodedResponse = Encoder.XorEncryptWithBase64(responseText, returnType);

                // The encoded text has a different length, so any declared length is cleared, and
                // both headers are set before the first write sends them.
                context.Response.ContentLength = null;
                context.Response.ContentType = "text/plain";

                await using var encodingStream = new StreamWriter(originalBodyStream, System.Text.Encoding.UTF8, leaveOpen: true);
                await encodingStream.WriteAsync(encodedResponse);
            }
            else
            {
                newBodyStream.Seek(0, SeekOrigin.Begin);
                await newBodyStream.CopyToAsync(originalBodyStream);
            }
        }
        finally
        {
            context.Response.Body = originalBodyStream;
        }
    }

    /// <summary>
    /// Prefix matching accepts content types with parameters, e.g. application/json; charset=utf-8;
    /// null or empty gives false.
    /// </summary>
    private bool IsEncodableContentType(string contentType)
    {
        if (string.IsNullOrEmpty(contentType)) return false;

        var encodableTypes = new[]
        {
            "application/json",
            "application/problem+json",
            "application/xml",
            "application/problem+xml",
            "text/json",
            "text/xml",
            "text/plain"
        };

        return encodableTypes.Any(type => contentType.StartsWith(type, StringComparison.OrdinalIgnoreCase));
    }
}
