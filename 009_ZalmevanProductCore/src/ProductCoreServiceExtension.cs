/*
 * Registers the host's services and builds its request pipeline. The IServiceCollection extensions
 * add MVC, HTTPS redirection, cookie authentication, session and CORS. MVC is added twice, once
 * for controllers with views and once for API controllers, each with the same global filters and
 * Newtonsoft settings. AddHttpsRedirectionIfExists sets the static IsHttpsEnabled flag, and
 * ConfigureHttpPipeLine later reads it to decide on HSTS, so registration must run first. The
 * pipeline uses the CORS policy "allowany", the same as AddCorsPolicy's default name. Most methods
 * log any exception and rethrow it.
 */
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.MiddleWare;
using System.Net.NetworkInformation;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.CallContext;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Authorization;
using Zalmevan.ProductCore.Filters;

namespace Zalmevan.ProductCore
{
    /// <summary>
    ///     Extension class for register services like controllers, session etc..
    /// </summary>
    public static class ProductCoreServiceExtension
    {
        /// <summary>
        /// Shared static state: false until AddHttpsRedirectionIfExists finds a configured HTTPS
        /// port.
        /// </summary>
        public static bool IsHttpsEnabled = false;

        /// <summary>
        ///     Extension method to register controller services.
        /// </summary>
        /// <param name="services">Collection of service</param>
        /// <param name="AddAuthorizeCheck">Determines whether the authenticated user should be authorized for accessing an MVC action.</param>
        /// <param name="assemblies">Required assemblies for controller service</param>
        /// <returns>Collection of service</returns>
        public static IServiceCollection AddMvcService(this IServiceCollection services, bool AddAuthorizeCheck = true, params Assembly[] assemblies)
        {

            try
            {
                // The discard exists only so AddAuthorization runs when AddAuthorizeCheck is true.
                _ = AddAuthorizeCheck == true ? services.AddAuthorization() : null;

                var mvcBuilderForWebApp = services
                                            .AddControllersWithViews(opt =>
                                            {

                                                // Global filters for controllers with views. The
                                                // same list is repeated for API controllers below,
                                                // so any change must be made in both places.
                                                opt.Filters.Add<SessionFilterAttribute>();
                                                opt.Filters.Add<HttpContextFilterAttribute>();
                                                opt.Filters.Add<Essentials.Delegation.DelegationExecutingContext>();
                                                opt.Filters.Add<CallContextInitializer>();
                                                /* For Anti-Clickjacking*/
                                                opt.Filters.Add<XFrameActionFilterAttribute>();
                                                // Non-nullable reference-type properties are not
                                                // treated as implicitly required during model
                                                // validation.
                                                opt.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;

                                                // An AuthorizeFilter with no policy requires an
                                                // authenticated user on every action, except those
                                                // marked AllowAnonymous.
                                                if (AddAuthorizeCheck)
                                                    opt.Filters.Add(new AuthorizeFilter());
                                            })
                                            .AddNewtonsoftJson(options =>
                                            {
                                                // Reference loops are skipped during serialization
                                                // instead of raising an error.
                                                options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                                                var contractResolver = new Zalmevan.Configurations.Serializers.IgnoreNullAndMissingResolver();
                                                options.SerializerSettings.ContractResolver = contractResolver;
                                            })
                                            .ConfigureApiBehaviorOptions(options =>
                                            {
                                                // Turns off the automatic 400 response for
                                                // ApiController actions, so actions still run when
                                                // the model state is invalid.
                                                options.SuppressModelStateInvalidFilter = true;
                                            });

                // A null assemblies array counts as none. Each assembly is added as an application
                // part so its controllers are discovered.
                foreach (var assembly in assemblies ?? Array.Empty<Assembly>())
                    mvcBuilderForWebApp.AddApplicationPart(assembly);

                //Added separately for mvc-api
                //https://github.com/dotnet/aspnetcore/issues/24839
                var mvcBuilderForAPI = services
                                           .AddControllers(opt =>
                                           {
                                               // Same filters and options as the
                                               // controllers-with-views builder above.
                                               opt.Filters.Add<SessionFilterAttribute>();
                                               opt.Filters.Add<HttpContextFilterAttribute>();
                                               opt.Filters.Add<Essentials.Delegation.DelegationExecutingContext>();
                                               opt.Filters.Add<CallContextInitializer>();
                                               /* For Anti-Clickjacking*/
                                               opt.Filters.Add<XFrameActionFilterAttribute>();
                                               opt.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;

                                               if (AddAuthorizeCheck)
                                                   opt.Filters.Add(new AuthorizeFilter());
                                           })
                                           .AddNewtonsoftJson(options =>
                                           {
                                               var contractResolver = new Zalmevan.Configurations.Serializers.IgnoreNullAndMissingResolver();
                                               options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                                               options.SerializerSettings.ContractResolver = contractResolver;
                                           })
                                           .ConfigureApiBehaviorOptions(options =>
                                           {
                                               options.SuppressModelStateInvalidFilter = true;
                                           });

                // The same assemblies are added to the API builder as well.
                foreach (var assembly in assemblies ?? Array.Empty<Assembly>())
                    mvcBuilderForAPI.AddApplicationPart(assembly);

                // TryAdd keeps any IHttpContextAccessor registered earlier; otherwise
                // HttpContextAccessorProxy becomes the singleton accessor.
                services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessorProxy>();

                return services;
            }
            catch (Exception ex)
            {
                // Logs the exception, then rethrows it with its original stack trace.
                Zalmevan.Common.Utils.Log.Exception(ex);
                throw;
            }
        }

        /// <summary>
        ///     Method to register for https redirection service
        /// </summary>
        /// <param name="services">Collection of  service</param>
        /// <returns>Collection of service</returns>
        public static IServiceCollection AddHttpsRedirectionIfExists(this IServiceCollection services)
        {
            // Looks up the HTTPS port configured for this installation's site name; PORT is valid
            // only when this returns true.
            var isHttpsPortExists = Zalmevan.ProductCore.Essentials.Settings.PortalSetting.TryGetPortIfHttpsConfigured(Zalmevan.Configurations.InstallationConfig.siteName, out var PORT);

            // Must run before ConfigureHttpPipeLine, which reads this flag to decide whether to
            // add HSTS.
            IsHttpsEnabled = isHttpsPortExists;

            if (isHttpsPortExists == false)
            {
                Log.Info("https port is not exists,https redirection rule will note be applied...");
                return services;
            }

            Log.Info($"https port found {PORT} redirection rule wil be applied");

            // Pins the redirect target to the configured port.
            services.AddHttpsRedirection(options =>
            {
                options.HttpsPort = PORT;
            });

            return services;


        }

        
        /// <summary>
        /// Makes cookie authentication the default scheme for authenticate, sign-in and challenge.
        /// Arguments left at their defaults fall back to the cookie name ".ASPX_AUTH", the login
        /// path "/" and the session timeout from the config file.
        /// </summary>
        public static IServiceCollection AddFormsAuthentication(this IServiceCollection services,  string cookieName = null, int expireInMinutes = 0, string loginPath = null, SameSiteMode sameSiteMode = SameSiteMode.Unspecified)
        {
            try
            {
                // The config file is read even when expireInMinutes is given, so a failure here
                // throws in every case.
                double sessionTimeOut = PortalSetting.GetSessionTimeOutFromConfigFile();

                Log.Info($"session timeout is configured as {sessionTimeOut} minutes...");

                services.AddAuthentication(options => {
                    options.DefaultAuthenticateScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                    options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                })
                .AddCookie(options => {
                    options.Cookie.Name = cookieName ?? ".ASPX_AUTH";
                    options.LoginPath = (loginPath == null ? "/" : loginPath);
                    // Zero means "use the config". For example, expireInMinutes 0 with a
                    // configured timeout of 20 gives 20 minutes, while expireInMinutes 45 gives
                    // 45.
                    var expiryInMinutes = expireInMinutes == 0 ? sessionTimeOut : expireInMinutes;
                    options.ExpireTimeSpan = TimeSpan.FromMinutes(expiryInMinutes);
                    // Sliding expiration reissues the cookie once more than half the window has
                    // passed, so active users stay signed in.
                    options.SlidingExpiration = true;
                    options.Cookie.SameSite = sameSiteMode;
                });

                services.AddAuthorization();

                return services;

            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
                throw;
            }

        }

        /// <summary>
        ///     Method to register session service
        /// </summary>
        /// <param name="services">Collection of service</param>
        /// <param name="sessionName">Name of the session and cookie</param>
        /// <param name="IsHttponly">HttpOnly status of the session cookie</param>
        /// <param name="IsEssential">Determines if the cookie is essential for the application to function correctly.</param>
        /// <returns>Colection of service</returns>
        public static IServiceCollection AddCoreSession(this IServiceCollection services, string sessionName = "ASP.NET_SessionId", bool IsHttponly = true, bool IsEssential = true)
        {

            try
            {
                // The session cookie takes the given name, HttpOnly flag and essential flag;
                // everything else keeps the framework defaults.
                services.AddSession(options =>
                {
                    options.Cookie.Name = sessionName;
                    options.Cookie.HttpOnly = IsHttponly;
                    options.Cookie.IsEssential = IsEssential;
                });

                return services;

            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
                throw;
            }

        }


        /// <summary>
        ///     Register the default CORS policy service provider
        /// </summary>
        /// <param name="services">Collection of service</param>
        /// <param name="policyName">CORS policy name</param>
        /// <param name="origins">Origins</param>
        /// <returns>Collection of service</returns>
        public static IServiceCollection AddCorsPolicy(this IServiceCollection services, string policyName = "allowany", params string[] origins)
        {

            try
            {

                origins ??= new string[] { "*" };

                services.AddCors(o => o.AddPolicy(policyName, builder =>
                {
                    // An empty list, or any list containing "*", allows every origin; otherwise
                    // only the listed origins are allowed.
                    if (origins.Length == 0 || origins.Contains("*"))
                        builder.AllowAnyOrigin();
                    else
                        builder.WithOrigins(origins);
                    // Methods and headers are always unrestricted, whatever origins are chosen.
                    builder.AllowAnyMethod()
                           .AllowAnyHeader();
                }));
                return services;

            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
                throw;
            }
        }

        /// <summary>
        ///     Mehtod to register controller middlewares
        /// </summary>
        /// <param name="webApplication">Application host configured with the services</param>
        /// <param name="DefaultController">Default controller for url routiing</param>
        /// <returns>Application host configured with the services</returns>
        public static WebApplication ConfigureHttpPipeLine(this WebApplication webApplication, string DefaultController = null)    
            {
                try
                {

                    // Added first so it wraps all later middleware; failures are re-executed
                    // against "/error?status=404".
                    webApplication.UseExceptionHandler("/error?status=404");
                    // Redirection is always added; HSTS is added only when
                    // AddHttpsRedirectionIfExists found a port.
                    webApplication.UseHttpsRedirection();
                    if(IsHttpsEnabled)
                        webApplication.UseHsts();
                    webApplication.UseAuthentication();
                    // Files from the web root are answered here, before routing and before the
                    // authorization middleware runs.
                    webApplication.UseStaticFiles();

                // Used for serving the template management files
                var pathToTemplateManagementFolder = Path.Combine(AppHostedEnvironment.HostEnvironment.ContentRootPath, "Template Management");
                // The folder is created if absent, because PhysicalFileProvider requires its root
                // directory to exist.
                Zalmevan.Common.Utils.DirectoryUtil.CreateDirectoryIfNotExist(pathToTemplateManagementFolder);
                // Files under the content root's "Template Management" folder are served at the
                // URL prefix "/Template Management".
                webApplication.UseStaticFiles(new StaticFileOptions()
                {
                    FileProvider = new PhysicalFileProvider(pathToTemplateManagementFolder),
                    RequestPath = new PathString("/Template Management")
                });

                webApplication.UseRouting();
                // Both middlewares come after UseRouting, so the selected endpoint is already
                // known when they run.
                webApplication.UseMiddleware<ExceptionHandlingMiddleware>();
                webApplication.UseMiddleware<ResponseTransformerMiddleware>();

                // The policy name is fixed, so AddCorsPolicy must register "allowany" for this to
                // apply. It sits between routing and authorization.
                webApplication.UseCors("allowany");
                    webApplication.UseAuthorization();
                    // With DefaultController "Portal", "/" maps to Portal.Index, and
                    // "/Orders/Edit/5" maps to Orders.Edit with id 5.
                    webApplication.MapControllerRoute(
                            name: "default",
                            pattern: "{controller=" + (DefaultController ?? "Home") + "}/{action=Index}/{id?}");

                    return webApplication;

                }
                catch (Exception ex)
                {
                    Zalmevan.Common.Utils.Log.Exception(ex);
                    throw;
                }
            }


        /// <summary>
        /// Must be called before ConfigureHttpPipeLine so the rewritten path is what routing
        /// matches.
        /// </summary>
        public static WebApplication UseUrlNormalization(this WebApplication webApplication)
        {
            webApplication.Use(async (context, next) =>
            {
                var path = context.Request.Path.Value;

                if (!string.IsNullOrEmpty(path))
                {
                    // Block encoded slashes '%2F' or '%5C' causing redirection.
                    // Not all encodings are blocked. https://owasp.org/www-community/Improper_Data_Validation
                    if (path.Contains("\\") || path.Contains(":/"))
                    {
                        // Ends the request with an empty 400 and skips later middleware. For
                        // example, "/a\b" or "/x:/y" stop here.
                        context.Response.StatusCode = 400;
                        return;
                    }

                    // Check URL starts with "//" before normalizing
                    if (path.StartsWith("//"))
                    {
                        // Exactly "//" gets a permanent redirect to "/". Any other path starting
                        // with "//", such as "//host/page", gets 404.
                        if (path == "//")
                        {
                            context.Response.Redirect("/", true);
                            return;
                        }
                        context.Response.StatusCode = 404;
                        return;
                    }

                    if (path.Contains("//"))
                    {
                        // Normalize URL in-place for the remaining middleware.
                        var normalizedPath = Regex.Replace(path, "/{2,}", "/");
                        // Only the path is replaced; the query string is untouched. For example,
                        // "/a//b///c" becomes "/a/b/c".
                        context.Request.Path = new PathString(normalizedPath);
                    }
                }

                // Empty paths and paths that were left unchanged also reach the next middleware.
                await next();
            });

            return webApplication;
        }

        /// <summary>
        ///     Mehtod to register controller middlewares for cloud.
        /// </summary>
        /// <param name="webApplication">Application host configured with the services</param>
        /// <returns>Application host configured with the services</returns>
        public static WebApplication ConfigureHttpPipeLineForCloud(this WebApplication webApplication, string DefaultController = null)
        {

            // Unlike ConfigureHttpPipeLine, this adds no HSTS, no CORS and none of the custom
            // middleware; the error page is used only outside Development.
            if (!webApplication.Environment.IsDevelopment())
            {
                webApplication.UseExceptionHandler("/Home/Error"); 
            }

            webApplication.UseHttpsRedirection();

            webApplication.UseAuthentication();
            webApplication.UseStaticFiles();
            webApplication.UseRouting();
            webApplication.UseAuthorization();
            webApplication.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=" + (DefaultController ?? "Home") + "}/{action=Index}/{id?}");

            // Also maps attribute-routed controllers, in addition to the conventional default
            // route.
            webApplication.MapControllers();
            return webApplication;
        }

        ///     This method will read encode_body field and store it in context.Items["enc_body"]
        public static WebApplication UseEncodeDecode(this WebApplication webApplication)
        {
            try
            {
                // The try block covers only registration; errors raised while a request runs
                // propagate from the middleware itself.
                webApplication.Use(async (context, next) =>
                {

                    // Checked on every request, before any header is read.
                    if (EncodeDecodeUtils.IsEnabled())
                    {
                        var headers = context.Request.Headers;

                        // The value is parsed with bool.Parse, so "true" or "True" enables
                        // buffering, and a non-boolean value throws FormatException during the
                        // request.
                        var isBodyEncoded = headers.ContainsKey("enc_body") ? bool.Parse(headers["enc_body"]) : false;
                        if (isBodyEncoded)
                        {
                            // The whole body is buffered in memory so it can be read as text and
                            // then replayed.
                            var requestBodyStream = new MemoryStream();
                            await context?.Request?.Body.CopyToAsync(requestBodyStream);
                            requestBodyStream.Seek(0, SeekOrigin.Begin);
                            var body = await new StreamReader(requestBodyStream).ReadToEndAsync();
                            // The raw body text is stored under the Items key "enc_body" for later
                            // stages of the same request.
                            context.Items["enc_body"] = body;
                            requestBodyStream.Seek(0, SeekOrigin.Begin);
                            // Rewinding and swapping in the buffer lets later readers see the full
                            // body from its start.
                            context.Request.Body = requestBodyStream;
                        }
                    }

                    await next();
                });
                return webApplication;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
        #region SignalR config
        /// <summary>
        ///     Mehtod to register Hub for realtime communication 
        /// </summary>
        /// <param name="webApplication">Application host configured with the services</param>
        /// <param name="endPoint">URL endpoint for the hub</param>
        /// <returns>Application host configured with the services</returns>
        public static WebApplication MapSignalRHub<T>(this WebApplication webApplication, string endPoint = "/dataSyncHub") where T : Microsoft.AspNetCore.SignalR.Hub  
        {


            try
            {
                // Maps hub T at endPoint (default "/dataSyncHub") and allows WebSockets,
                // server-sent events and long polling, which clients negotiate between.
                // RequireAuthorization requires an authenticated user under the default policy.
                webApplication.MapHub<T>(endPoint, options =>
                {
                    options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets | Microsoft.AspNetCore.Http.Connections.HttpTransportType.ServerSentEvents | Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                }).RequireAuthorization();

                return webApplication;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }

        }
        #endregion

    }
}
