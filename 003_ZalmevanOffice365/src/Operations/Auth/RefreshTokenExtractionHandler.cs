using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Auth
{
    /// <summary>
    /// The handler of RefreshTokenExtractorMsalV2ClientFactory: MSAL does not hand out refresh tokens,
    /// so every token-endpoint reply that passes through here leaves its refresh_token in
    /// _refreshToken. Requests are sent unchanged.
    /// </summary>
    public class RefreshTokenExtractionHandler : DelegatingHandler
    {
        public string _refreshToken;

        public RefreshTokenExtractionHandler()
        {
            InnerHandler = new HttpClientHandler();
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri.ToString().Contains("oauth2/v2.0/token"))
            {
                // A reply without a refresh_token leaves _refreshToken unchanged.
                string body = await response.Content.ReadAsStringAsync();
                ExceptionUtil.Try(() => _refreshToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(body)["refresh_token"].ToString());
            }
            return response;
        }
    }
}
