/*
 * Wraps the rest of the pipeline in a catch-all. Any exception is logged with the request's
 * display URL through the shared Log utility and turned into a JSON error response. If the
 * response has already begun, nothing more is written, since the status and headers can no longer
 * change.
 */
using Microsoft.AspNetCore.Http;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.MiddleWare
{
    public class ExceptionHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public ExceptionHandlingMiddleware(RequestDelegate requestDelegate, ILogger<ExceptionHandlingMiddleware> logger)
        {
            // A null next delegate fails at construction rather than on the first request.
            _next = requestDelegate ?? throw new ArgumentNullException(nameof(requestDelegate));
        }

        /// <summary>
        /// To Invoke the middleware.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>task</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            // Exceptions are logged and answered with a 500 JSON error response,
            // unless the response has already started.
            try
            {
                await this._next(context);
         
            }
            catch (Exception ex)
            {
                var path = context.Request.GetDisplayUrl();
                Log.Error("API ENDPOINT : " + path);
                Log.Exception(ex);
                await HandleExceptionAsync(context, ex);
            }
        }

        /// <summary>
        /// Handle Exceptions
        /// </summary>
        /// <param name="context"></param>
        /// <param name="exception"></param>
        /// <returns>Task</returns>
        private static Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            // Once headers are sent the status code cannot change, so the partial response is left
            // as it is.
            if (context.Response.HasStarted)
            {
                return Task.CompletedTask;
            }

            // Serialized, this gives {"Message":"An unexpected error
            // occurred.","ErrorDetails":<exception message>,"ErrorTrace":<stack trace>}.
            var result = new
            {
                Message = "An unexpected error occurred.",
                ErrorDetails = exception.Message,
                ErrorTrace = exception.StackTrace
            };


            string json = JsonConvert.SerializeObject(result);

            // Clear discards headers and any buffered body so the error JSON is the whole
            // response.
            context.Response.Clear();
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = 500;
            return context.Response.WriteAsync(json);
        }
    }
}
