/*
 * Buffers the whole response in memory so it can be sent with an explicit Content-Length header
 * instead of streaming with an unknown length. The downstream pipeline writes into a MemoryStream.
 * Afterwards its length is recorded, the buffer is copied to the real response stream, and the
 * real stream is put back.
 */
using Microsoft.AspNetCore.Http;
namespace Zalmevan.ProductCore.MiddleWare;

public class DeChunkerMiddleware
{
    private readonly RequestDelegate _next;

    public DeChunkerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var originalBodyStream = context.Response.Body;
        using (var responseBody = new MemoryStream())
        {
            context.Response.Body = responseBody;
            long length = 0;
            // The lambda reads length when headers go out, which happens during the copy below,
            // after length has been set.
            context.Response.OnStarting(() =>
            {
                context.Response.Headers.ContentLength = length;
                return Task.CompletedTask;
            });
            try
            {
                await _next(context);
                length = context.Response.Body.Length;
                context.Response.Body.Seek(0, SeekOrigin.Begin);
                await responseBody.CopyToAsync(originalBodyStream);
            }
            finally
            {
                // Restored even if the pipeline throws, so outer components write to the real
                // stream.
                context.Response.Body = originalBodyStream;
            }
        }
    }
}
