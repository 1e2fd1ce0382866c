/*
 * Starts the web portal host. It registers logging and the persistence, cache, sequence and table
 * services, then tunes the runtime. It configures MVC, CORS, forms authentication, health checks,
 * SignalR with Newtonsoft JSON, and a shared data-sync actor router. Finally it builds the app,
 * wires the pipeline and endpoints, and blocks in app.Run. Everything runs inside the
 * DelegationContext.App scope, and any failure during startup or while running is logged rather
 * than rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Web;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.WebPortal.Controllers;
using Zalmevan.WebPortal.Operations;
using Akka.Actor;
using Zalmevan.Office365.Controllers;
using ZalmeVan.Essentials.Core.DI;
using ZalmeVan.Essentials.Core.Logging.Abstract;
using ZalmeVan.Essentials.Core.Persistence.NHibernateORM.Abstract;
using NHibernate.Metadata;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Hooks;
using Zalmevan.Configurations.Serializers;


namespace Zalmevan.WebPortal
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Forces TLS 1.2 for outgoing connections that go through ServicePointManager.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Logging is registered first so the catch block below can record failures from
                // every later step.
                Log.RegisterLoggingService(new Log());

                // The context is disposed only after app.Run returns, so it stays alive for the
                // host's whole lifetime.
                using (DelegationContext.App)
                {
                    GCSettings.LatencyMode = GCLatencyMode.Interactive;
                    // CompactOnce compacts the large object heap at the next blocking full
                    // collection, after which the setting reverts to its default.
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    // Raises the number of parsed patterns kept for static Regex calls, so more
                    // distinct patterns are reused instead of being parsed again.
                    Regex.CacheSize = 1000;

                    var builder = WebApplication.CreateBuilder(args);

                    PersistentManager.RegisterPersistentManager(new PersistentManager());
                    CacheManager.RegisterPersistentCacheService(new CacheManager());
                    SequenceIdGenerator.RegisterSequenceIdGenerator(new SequenceIdGenerator());
                    TableCache.RegisterTableCacheService(new TableCache());

                    WebPortalApplicationEndHook.SetAppStartTime();

                    builder.AddAppContext();

                    Operations.NullableTypes.Register();

                    builder.Services.AddMvcService(true, typeof(Account).Assembly, typeof(AuthorizeController).Assembly, typeof(AdTenantController).Assembly);
                    builder.Services.AddCorsPolicy("allowany");
                    builder.Services.AddHttpsRedirectionIfExists();
                    builder.Services.AddWebHostEnvironment();
                    builder.Services.AddFormsAuthentication();
                    builder.Services.AddHealthChecks();

                    builder.Services.AddSignalR(options =>
                    {
                        // 102400000 bytes is about 97.7 MiB per incoming hub message.
                        options.MaximumReceiveMessageSize = 102400000L;
                        options.EnableDetailedErrors = true;
                        options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                        // The client timeout is four times the 15-second keep-alive, so a client
                        // is dropped only after several missed pings.
                        options.ClientTimeoutInterval = TimeSpan.FromSeconds(60);
                    })
                        .AddNewtonsoftJsonProtocol(options =>
                        {
                            // Ignore skips a property that would loop back to an object already
                            // being serialized instead of throwing.
                            options.PayloadSerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

                            var resolver = new IgnoreNullAndMissingResolver();

                            options.PayloadSerializerSettings.ContractResolver = resolver;
                        });

                    // The factory runs on first resolution. Because it is a singleton, exactly one
                    // actor system is created, and every consumer shares its push router.
                    builder.Services.AddSingleton<IActorRef>((provider) =>
                    {
                        var actorSystem = ActorSystem.Create("DataSyncActorSystem");
                        var pushRouter = actorSystem.ActorOf(Props.Create(() => new DataSyncPushRouterActor()), "push-router");

                        return pushRouter;
                    });

                    builder.Services.AddControllers().AddNewtonsoftJson(options =>
                    {
                        options.SerializerSettings.MaxDepth = 100;
                    });

                    // All service registrations must come before Build, because the service
                    // collection cannot be changed afterwards.
                    var app = builder.Build();

                    app.RegisterFormsAuthenticationExpireTimeChangeHook();

                    app.ConfigureHttpPipeLine();
                    app.UseUrlNormalization();
                    app.MapHealthChecks("/health");
                    app.MapSignalRHub<DataSyncHub>("/dataSyncHub");

                    app.AddAppDisposeHook();

                    AutoStart.Perform();
                    
                    // Blocks until the host shuts down.
                    app.Run();
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed, so Main returns normally even after a
                // failure.
                Log.Exception(exc);
            }
        }
    }
}
