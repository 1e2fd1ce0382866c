/*
 * Holds process-wide static state: the authentication schemes captured by ExtractSchemes and an
 * auth cookie name, each read back through its getter.
 */
#nullable enable
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace Zalmevan.Common.Extensions;

public static class ServicesExtension
{
    /// <summary>
    /// Stays empty until SetAuthCookieName is called.
    /// </summary>
    private static string _authCookieName = string.Empty;

    private static IEnumerable<AuthenticationScheme>? _enabledAuthenticationSchemes = null;

    /// <summary>
    /// Must be called after services.Configure(...)
    /// </summary>
    public static IServiceCollection ExtractSchemes(this IServiceCollection serviceCollection)
    {
        // Builds a separate provider from the registrations present at this moment and blocks on
        // the async scheme lookup with .Result; GetAuthenticationSchemes returns null until this
        // has run.
        ServiceProvider provider = serviceCollection.BuildServiceProvider();
        var authenticationSchemeProvider = provider.GetRequiredService<IAuthenticationSchemeProvider>();
        IEnumerable<AuthenticationScheme> schemes = authenticationSchemeProvider.GetRequestHandlerSchemesAsync().Result;
        _enabledAuthenticationSchemes = schemes;
        return serviceCollection;
    }

    public static IEnumerable<AuthenticationScheme>? GetAuthenticationSchemes()
    {
        return _enabledAuthenticationSchemes;
    }

    public static String GetAuthCookieName()
    {
        return _authCookieName;
    }

    public static void SetAuthCookieName(string cookieName)
    {
        _authCookieName = cookieName;
    }
}
