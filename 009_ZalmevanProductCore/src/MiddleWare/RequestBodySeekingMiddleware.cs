/*
 * Registers a middleware that runs before the rest of the pipeline. It turns on request-body
 * buffering, reads the body through to its end and rewinds it to the start, so later components
 * can read or seek the body again.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
namespace Zalmevan.ProductCore.MiddleWare;

public static class RequestBodySeekingMiddlewareExtensions
{
    public static IApplicationBuilder UseRequestSeeking(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<RequestBodySeekingMiddleware>();
    }
}

public class RequestBodySeekingMiddleware
{
    private readonly RequestDelegate _next;

    public RequestBodySeekingMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var request = context.Request;
        await ReadRequestBody(request);
        await _next(context);
    }

    private async Task<string> ReadRequestBody(HttpRequest request)
    {
        request.EnableBuffering();
        var body = request.Body;
        try
        {
            // leaveOpen is true, so disposing the reader does not close the request body; the
            // other arguments enable byte-order-mark detection and a 1024-byte buffer.
            using var reader = new StreamReader(body, System.Text.Encoding.UTF8, true, 1024, true);
            return await reader.ReadToEndAsync();
        }
        finally
        {
            // The rewind runs even if reading fails.
            body.Seek(0, SeekOrigin.Begin);
        }
    }
}
