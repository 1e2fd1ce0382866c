using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Database
{
    [Collection("Product start")]
    public class RetentionRunTests
    {
        public RetentionRunTests(ProductStart start) { }

        // A super admin enables the "Analytics SignIns" retention schedule that the Office 365 setup creates and runs
        // it now (api/dbRetConfig/toggleStatus, runNow): the background run deletes the sign-ins older than the
        // schedule's retention period, keeps the recent ones, and stores its run in the retention history.
        [Fact]
        public void RunNowDeletesTheSignInsPastTheRetentionPeriod()
        {
            var admin = new Account
            {
                id = 7403, objectId = Guid.NewGuid(), displayName = "Database Admin", loginName = "database.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var tenantId = 940000 + new Random().Next(10000);
            var started = DateTime.Now.AddSeconds(-1);
            RetentionConfig config;
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                config = RetentionConfig.GetConfigList().Single(c => c.ConfigName == "Analytics SignIns");
                Assert.True(DBService.Insert(new AzureSignIns { TenantId = tenantId, id = "old", createdDateTime = DateTime.UtcNow.AddDays(-config.RetentionDays - 30) }));
                Assert.True(DBService.Insert(new AzureSignIns { TenantId = tenantId, id = "recent", createdDateTime = DateTime.UtcNow.AddDays(-1) }));
            }

            using (DelegationContext.User(admin.id))
            {
                var controller = new DbRetentionController();
                try
                {
                    Assert.Equal(ApiResponse.SUCCESS, controller.ToggleStatus(config.ConfigId, true).status);
                    Assert.Equal(ApiResponse.SUCCESS, controller.PerformRetentionNow(config.ConfigId).status);

                    RetentionOperationHistory run = null;
                    for (var i = 0; i < 120 && run == null; i++)
                    {
                        Thread.Sleep(500);
                        run = DBService.GetSession().QueryOver<RetentionOperationHistory>()
                            .Where(h => h.ConfigId == config.ConfigId && h.StartedTime >= started && h.RecordsDeleted >= 1).List().FirstOrDefault();
                    }
                    Assert.NotNull(run);
                    var left = DBService.GetSession().QueryOver<AzureSignIns>().Where(s => s.TenantId == tenantId).List().Select(s => s.id);
                    Assert.Equal(new[] { "recent" }, left);
                }
                finally { controller.ToggleStatus(config.ConfigId, false); }
            }
        }

        // A retention run records the oldest date left in a table on the table's stat row. When the table was
        // dropped and recreated (two stat rows under its name, the new one with the higher oid), the date goes
        // to the row of the current table.
        [Fact]
        public void OldestRecordDateIsStoredOnTheRecreatedTablesStat()
        {
            var tableName = "retention_stat_" + Guid.NewGuid().ToString("N");
            var oldest = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new PgsqlTableStat { tableOid = 1001, tableName = tableName }));
                Assert.True(DBService.Insert(new PgsqlTableStat { tableOid = 1002, tableName = tableName }));

                PgsqlTableStat.UpdateOldestRecordDate(tableName, oldest);

                var stats = PgsqlTableStat.GetByTableNames(new List<string> { tableName });
                Assert.Equal(oldest, stats.Single(s => s.tableOid == 1002).oldestRecordDate);
                Assert.Null(stats.Single(s => s.tableOid == 1001).oldestRecordDate);
            }
        }

        // A table kept by date whose child table declares two foreign keys (one to it, one to another table): when
        // the advanced retention run stops on an error, the child gets back the key to the table that the run had
        // dropped, beside its other key.
        [Fact]
        public void AdvancedRetentionRestoresEachForeignKeyOfAChildWithTwo()
        {
            var name = "retention_fk_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (DelegationContext.App)
            {
                var session = DBService.GetSession();
                session.CreateSQLQuery($@"create table {name}_p (id int primary key, created timestamp);
                    create table {name}_q (id int primary key);
                    create table {name}_c (id int primary key, p_id int references {name}_p(id) on delete cascade, q_id int references {name}_q(id))").ExecuteUpdate();
                try
                {
                    typeof(AdvancedRetentionExecutor).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name + "_p", "created", "2024-01-01" });

                    var keys = DBService.GetSession().CreateSQLQuery("select cast(cast(confrelid as regclass) as text) from pg_constraint where conrelid = cast(:c as regclass) and contype = 'f' order by 1")
                        .SetParameter("c", name + "_c").List<string>();
                    Assert.Equal(new[] { name + "_p", name + "_q" }, keys);
                }
                finally { DBService.GetSession().CreateSQLQuery($"drop table {name}_c, {name}_q, {name}_p").ExecuteUpdate(); }
            }
        }
    }
}
