using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Tests.Start
{
    /// <summary>
    /// The product started once, as 007 Program.cs starts it, for the tests that run on it; its PostgreSQL
    /// cluster is stopped at the end.
    /// </summary>
    public class ProductStart : IDisposable
    {
        public ProductStart()
        {
            // The install root is the parent of the output folder, laid out by scripts/install-root.sh. The first
            // run is the product's first-time setup: its own PostgreSQL cluster (initdb, pg_ctl start on the
            // next free port from 40000), the database and the schema. The product leaves its PostgreSQL
            // running when it stops, and stops it itself at the next start; the tests stop it when they end.
            var root = Directory.GetParent(AppContext.BaseDirectory.TrimEnd('/')).FullName;
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "scripts"))) repo = Directory.GetParent(repo.TrimEnd('/')).FullName;
            Process.Start("bash", new[] { Path.Combine(repo, "scripts/install-root.sh"), root }).WaitForExit();
            RealStart.KeepClusterPort(root);
            Environment.SetEnvironmentVariable(ProductFolder.installedRootMacroName, root);
            // netsh, which the product's proxy setting runs: its stand-in (stubs/netsh).
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs/netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // What 007 Program.cs does before AutoStart.Perform.
            Log.RegisterLoggingService(new Log());
            using (DelegationContext.App)
            {
                PersistentManager.RegisterPersistentManager(new PersistentManager());
                CacheManager.RegisterPersistentCacheService(new CacheManager());
                SequenceIdGenerator.RegisterSequenceIdGenerator(new SequenceIdGenerator());
                TableCache.RegisterTableCacheService(new TableCache());
                WebPortalApplicationEndHook.SetAppStartTime();
                new ServiceCollection().AddWebHostEnvironment();

                AutoStart.Perform();
            }
        }

        // As the uninstaller stops it: first the product's monitor, which starts a stopped cluster again.
        public void Dispose()
        {
            PgSqlMonitor.Stop();
            PgsqlManager.Stop();
        }
    }

    [CollectionDefinition("Product start")]
    public class ProductStartCollection : ICollectionFixture<ProductStart>, ICollectionFixture<RealStart> { }
}
