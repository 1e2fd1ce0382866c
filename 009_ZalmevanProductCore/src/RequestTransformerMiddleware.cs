/*
 * For POST requests routed to a controller action while the encode/decode feature is on, replaces
 * the request body with the output of Decoder.CustomDecode applied to the body read as UTF-8 text,
 * so later handlers read the decoded form. All other requests pass through untouched.
 */
using System.Diagnostics;
using Zalmevan.ProductCore.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Newtonsoft.Json;

public class RequestTransformerMiddleware
{
    private readonly RequestDelegate _next;

    public RequestTransformerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        if (context.Request.Method != HttpMethods.Post ||
            !EncodeDecodeUtils.IsEnabled())
        {
            await _next(context);
            return;
        }

        var endpoint = context.GetEndpoint();
        var controllerAction = endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>();

        if (controllerAction == null)
        {
            await _next(context);
            return;
        }

        // Buffering lets the body be read here and rewound to position 0 for later readers.
        context.Request.EnableBuffering();
        var stopwatch = Stopwatch.StartNew();

        using var reader = new StreamReader(context.Request.Body, System.Text.Encoding.UTF8, true);
        var encodedBody = await reader.ReadToEndAsync();
        context.Request.Body.Position = 0;

        // An empty body is left as it is; otherwise a new in-memory stream holding the decoded
        // text, UTF-8 encoded, replaces it.
        if (!string.IsNullOrEmpty(encodedBody))
        {
            var decodedBody = Decoder.CustomDecode(encodedBody);
            stopwatch.Stop();

            var newBody = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(decodedBody));
            context.Request.Body = newBody;
            context.Request.Body.Position = 0;
        }

        await _next(context);
    }
}
