/*
 * Connects the builder's configuration to the common settings and global context, and adds the
 * settings JSON file and environment variables as configuration sources.
 */
using Zalmevan.Common.Abstract;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace Zalmevan.Common
{
    public static class WebApplicationBuilderExtension
    {
        public static WebApplicationBuilder AddAppContext(this WebApplicationBuilder builder)
        {
            Zalmevan.Common.Extensions.AppSettings.SetConfiguration(builder.Configuration);

            // A separate service provider, not the builder's own, is built just to construct
            // AppGlobalContext with IAppSettings. The instance it creates is not kept, so only its
            // construction has any effect.
            ServiceCollection services = new ServiceCollection();
            services.AddSingleton<IAppSettings, Zalmevan.Common.Extensions.AppSettings>();
            ServiceProvider serviceProviders = services.BuildServiceProvider();

            ActivatorUtilities.CreateInstance<Zalmevan.Common.Extensions.AppGlobalContext>(serviceProviders);

            return builder;
        }

        public static WebApplicationBuilder AddConfigurationFile(this WebApplicationBuilder builder)
        {
            // Environment variables are added after the JSON file, so they override JSON values
            // that use the same key.
            builder.Configuration.AddJsonFile(EnvironmentConstants.GetSettingsFileName).AddEnvironmentVariables();
            return builder;
        }
    }
}
