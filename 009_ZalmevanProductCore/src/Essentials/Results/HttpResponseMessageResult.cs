/*
 * Lets an MVC action return an HttpResponseMessage by copying its status, reason phrase, headers
 * and body onto the ASP.NET Core response when the result runs. The message is disposed after
 * copying, so an instance can be executed only once.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;


namespace Zalmevan.ProductCore.Essentials.Results
{
  public  class HttpResponseMessageResult : IActionResult
    {
        private readonly HttpResponseMessage _responseMessage;

        public HttpResponseMessageResult(HttpResponseMessage responseMessage)
        {
            _responseMessage = responseMessage;
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;

            // Fails before any status or header is written to the outgoing response.
            if (_responseMessage == null)
            {
                string message = "Response message cannot be null";
                throw new InvalidOperationException(message);
            }

            using (_responseMessage)
            {
                response.StatusCode = (int)_responseMessage.StatusCode;

                // The reason phrase is set only when the server exposes IHttpResponseFeature.
                var responseFeature = context.HttpContext.Features.Get<IHttpResponseFeature>();
                if (responseFeature != null)
                {
                    responseFeature.ReasonPhrase = _responseMessage.ReasonPhrase;
                }

                var responseHeaders = _responseMessage.Headers;

                // Removes a lone chunked Transfer-Encoding so the server picks its own body
                // framing; a list with other encodings is copied unchanged.
                if (responseHeaders.TransferEncodingChunked == true && responseHeaders.TransferEncoding.Count == 1)
                {
                    responseHeaders.TransferEncoding.Clear();
                }

                foreach (var header in responseHeaders)
                {
                    response.Headers.Append(header.Key, header.Value.ToArray());
                }

                if (_responseMessage.Content != null)
                {
                    var contentHeaders = _responseMessage.Content.Headers;

                    // Reading ContentLength makes HttpContent compute it and add the
                    // Content-Length header when it can, so that header is included in the copy
                    // below.
                    var unused = contentHeaders.ContentLength;

                    foreach (var header in contentHeaders)
                    {
                        response.Headers.Append(header.Key, header.Value.ToArray());
                    }

                    // Runs after all headers are set, since writing the body starts sending the
                    // response.
                    await _responseMessage.Content.CopyToAsync(response.Body);
                }
            }
        }
    }
}
