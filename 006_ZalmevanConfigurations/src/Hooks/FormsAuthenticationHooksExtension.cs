/*
 * Connects FormsAuthenticationHooks to ASP.NET Core cookie authentication by registering a getter
 * and a setter for the cookie scheme's ExpireTimeSpan. Both lambdas resolve options from
 * app.Services each time they run, not at registration, so they read and change the live values.
 * Returning the app allows chaining.
 */
using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;


namespace Zalmevan.Configurations.Hooks
{
    public static class FormsAuthenticationHooksExtension
    {

        public static IApplicationBuilder RegisterFormsAuthenticationExpireTimeChangeHook(this WebApplication app)
        {
            try
            {
                // Registering Hook to Get expiretime
                FormsAuthenticationHooks.RegisterGetFormsAppExpireTime(() => {
                    var opt = app.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>();
                    var cookieConfig = opt.Get(Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationDefaults.AuthenticationScheme);
                    return cookieConfig.ExpireTimeSpan;
                });
                
                // Registering Hook to ChangeExpireTime
                FormsAuthenticationHooks.RegisterExpirationTimeHook((time) => {
                    // Dynamic AuthCookie Management: Watch for dynamic settings getting changed and implement the changed settings dynamically
                    // Option Monitor to catch the changes made on auth cookie
                    var opt = app.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>();
                    var cookieConfig = opt.Get(Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationDefaults.AuthenticationScheme);
                    // Get returns the monitor's cached named instance for the cookie scheme, so
                    // this assignment changes what later reads of that scheme see.
                    cookieConfig.ExpireTimeSpan = time;

                    // IOptions<T>.Value is the unnamed instance, a different object from the named
                    // scheme one, so it gets the same value to keep both in step.
                    var other = app.Services.GetRequiredService<IOptions<CookieAuthenticationOptions>>();
                    other.Value.ExpireTimeSpan = cookieConfig.ExpireTimeSpan;
                });
                
                return app;
            }
            catch (Exception)
            {
                // throw; rethrows the caught exception with its stack trace intact.
                throw;
            }

        }


    }
}
