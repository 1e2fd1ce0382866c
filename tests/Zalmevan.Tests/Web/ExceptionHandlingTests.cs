using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalmevan.ProductCore.MiddleWare;

namespace Zalmevan.Tests.Web
{
    public class ExceptionHandlingTests
    {
        // A handler that throws after the pipeline's ExceptionHandlingMiddleware: the client is told
        // of the error by status 500 and a JSON body, not a 200.
        [Fact]
        public void AHandlerThatThrowsAnswers500()
        {
            var context = new DefaultHttpContext();
            context.Response.Body = new MemoryStream();
            var middleware = new ExceptionHandlingMiddleware(_ => throw new InvalidOperationException("no such report"), NullLogger<ExceptionHandlingMiddleware>.Instance);

            middleware.InvokeAsync(context).Wait();

            Assert.Equal(500, context.Response.StatusCode);
            Assert.Contains("no such report", System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
        }
    }
}
