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
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Tests.Start
{
    [Collection("Product start")]
    public class AutoStartTests
    {
        public AutoStartTests(ProductStart start) { }

        [Fact]
        public void AutoStartSetsUpDatabaseSchemaAndPersistence()
        {
            using (DelegationContext.App)
            {
                foreach (var plugin in new[] { Plugin.Database, Plugin.Persistence, Plugin.Essentials, Plugin.ActiveDirectory })
                    Assert.True(File.Exists(plugin.configDirectory + "\\init.info"), plugin.name);
                Assert.False(DBService.isOnError);

                // Tables are named after the part of the product that holds the class.
                var manager = PersistentManager.NHibernatePersistentManager;
                Assert.Equal("ProductCore_persistent_model_relation", manager.GetTableName(typeof(PersistentModelRelation)));

                // A value longer than a plain varchar column holds (the cache's columns are unbounded).
                var key = "autostart-test-" + Guid.NewGuid();
                var value = new string('v', 1000);
                using (var session = manager.GetSessionFactory().OpenSession())
                using (var transaction = session.BeginTransaction())
                {
                    Assert.Equal(1L, Convert.ToInt64(session.CreateSQLQuery("select count(*) from information_schema.tables where table_name = :name")
                        .SetParameter("name", "productcore_persistent_model_relation").UniqueResult()));
                    session.Save(new PersistentCache(key, value));
                    transaction.Commit();
                }
                using (var session = manager.GetSessionFactory().OpenSession())
                {
                    var stored = session.Get<PersistentCache>(key);
                    Assert.Equal(value, Newtonsoft.Json.JsonConvert.DeserializeObject<string>(stored.value));
                    Assert.Equal(typeof(string).AssemblyQualifiedName, stored.type);
                }
            }
        }
    }
}
