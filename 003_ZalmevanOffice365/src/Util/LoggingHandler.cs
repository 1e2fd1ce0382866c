using Zalmevan.Common.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace Zalmevan.Office365.Util
{
    /// <summary>
    /// Logs HTTP calls that throw, then passes the exception on to the caller.
    /// </summary>
    public class LoggingHandler : DelegatingHandler
    {

        public LoggingHandler()
        {
            // Create the primary HTTP message handler to use in the pipeline
            this.InnerHandler = new HttpClientHandler();
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequest, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            try
            {
                response = await base.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The inner exception message is preferred, since it usually holds the socket or
                // TLS cause.
                string message = (e.InnerException == null) ? e.Message : e.InnerException.Message;
                Log.Exception(e, "$"+message);
                // Response is still null when base.SendAsync throws, so this read and the error
                // log only record an empty response.
                if(response?.Content != null)
                    await response.Content.ReadAsByteArrayAsync();

                Log.Error($"{response}");
                throw;
            }
            // Sending succeeded here, so the response is returned to the caller.
            return response;
        }
    }
   
}
