/*
 * Authenticates each Kiota request by adding an Authorization header with the bearer token fixed
 * at construction. Nothing here refreshes or checks that token, and every call returns an already
 * completed task.
 */
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Zalmevan.Office365.Util;
public class SimpleAuthProvider : IAuthenticationProvider
{
    private readonly string _accessToken;

    public SimpleAuthProvider(string accessToken)
    {
        _accessToken = accessToken;
    }

    public Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        request.Headers.Add("Authorization", $"Bearer {_accessToken}");
        return Task.CompletedTask;
    }
}
