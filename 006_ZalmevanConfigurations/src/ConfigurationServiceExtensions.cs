/*
 * Fills the static AppHostedEnvironment.HostEnvironment with a WebHostEnvironment instance during
 * service setup. It builds a private container holding that instance and lets ActivatorUtilities
 * construct AppHostedEnvironment from it, whose constructor stores the environment. The caller's
 * collection receives no registrations and is returned as given.
 */
using Zalmevan.Common.Utils;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using System;

namespace Zalmevan.Configurations
{
    public static class ConfigurationServiceExtensions
    {
        /// <summary>
        /// For instantiating Webhost environmets
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddWebHostEnvironment(this IServiceCollection services)
        {
            try
            {
                ServiceCollection serviceCollection = new ServiceCollection();
                serviceCollection.AddSingleton<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>(new Configurations.WebHostEnvironment());

                var serviceProvider = serviceCollection.BuildServiceProvider();
                // Only the constructor's side effect matters: it writes the injected environment
                // into the static property.
                var msgService = ActivatorUtilities.CreateInstance<AppHostedEnvironment>(serviceProvider);

                return services;
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, leaving HostEnvironment unchanged while
                // setup continues.
                Log.Exception(e);
                return services;
            }
        }
    }
}
