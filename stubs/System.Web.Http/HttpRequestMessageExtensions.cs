// Stand-in for System.Net.Http.HttpRequestMessageExtensions.CreateResponse (ASP.NET Web API 2),
// called on ASP.NET Core's HttpRequest: a response message with the given status and no body.
using System.Net;

namespace System.Net.Http
{
    public static class HttpRequestMessageExtensions
    {
        public static HttpResponseMessage CreateResponse(this Microsoft.AspNetCore.Http.HttpRequest request, HttpStatusCode statusCode)
        {
            return new HttpResponseMessage(statusCode);
        }
    }
}
