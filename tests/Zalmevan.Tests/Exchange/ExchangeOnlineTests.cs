using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Exchange
{
    /// <summary>
    /// Exchange Online through the stand-in of Microsoft's hosts (stubs/OnlineServices, started by
    /// scripts/online-services.sh before any test reaches a Microsoft host): the tenant of a copy of its seed under an id
    /// of this run, signed up the way the tenant set-up leaves it (its service app, advanced reporting and management
    /// on), with the product's Exchange client on the admin API.
    /// </summary>
    public class ExchangeTenant
    {
        public static readonly Guid TenantGuid = Guid.NewGuid();
        private static Process standIn;
        public const long AdminId = 7241;
        public readonly int TenantId;

        // Before anything in the process makes a connection, which fixes its proxy and its trusted roots.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartStandIn()
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "scripts"))) repo = Directory.GetParent(repo.TrimEnd('/')).FullName;
            var run = Path.Combine(AppContext.BaseDirectory, "online-services");
            Directory.CreateDirectory(run);
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(repo, "stubs/OnlineServices/seed.json")));
            seed["tenants"][0]["id"] = TenantGuid.ToString();
            File.WriteAllText(Path.Combine(run, "seed.json"), seed.ToJsonString());
            var start = new ProcessStartInfo("bash", new[] { Path.Combine(repo, "scripts/online-services.sh"), run });
            start.Environment["ONLINE_SEED"] = Path.Combine(run, "seed.json");
            foreach (var port in new[] { "ONLINE_HTTP_PORT", "ONLINE_PROXY_PORT", "ONLINE_TLS_PORT" })
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                start.Environment[port] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                listener.Stop();
            }
            Process.Start(start).WaitForExit();
            standIn = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(run, "online-services.pid")).Trim()));
            AppDomain.CurrentDomain.ProcessExit += (_, _) => standIn.Kill();
            foreach (var line in File.ReadAllLines(Path.Combine(run, "online-services.env")))
            {
                var (name, value) = (line.Substring(7, line.IndexOf('=') - 7), line.Substring(line.IndexOf('=') + 1));
                // Also in the native environment, where OpenSSL reads SSL_CERT_FILE.
                if (name is "HTTPS_PROXY" or "NO_PROXY" or "SSL_CERT_FILE")
                {
                    Environment.SetEnvironmentVariable(name, value);
                    setenv(name, value, 1);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public ExchangeTenant()
        {
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(new Account
                {
                    id = AdminId, objectId = Guid.NewGuid(), displayName = "Exchange Admin", loginName = "exchange.admin@example.com",
                    isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
                }));
                // An id of the product's sequence that no stored tenant has.
                var stored = DBService.FetchDatabaseItems<TenantInfo>(null).Select(t => t.TenantId).ToHashSet();
                do TenantId = SequenceIdGenerator.GetNextInt<TenantInfo>(); while (stored.Contains(TenantId));
                Assert.True(DBService.Insert(new TenantInfo
                {
                    TenantId = TenantId, ScopeId = TenantId, TenantGuid = TenantGuid, ScopeGuid = TenantGuid, TenantFriendlyName = "Example Org",
                    TenantName = "exampleorg.onmicrosoft.com", CostingStatus = (int)CostingStatus.Enable, TenantConfigureTime = DateTime.UtcNow,
                    AdvancedReporting = true, IsConfigured = true,
                    enabledModules = (long)(Office365ModuleType.CommonMode | Office365ModuleType.AdvancedReporting | Office365ModuleType.ManagementMode)
                }));
                ScopeInfoCache<TenantInfo>.Initialize();
                ProfileTypeTenantManager.Put("InitialTenantName", ModulesEnum.Office365, "exampleorg", TenantId);
                // The seed's app registration of the product, as the tenant set-up stores it.
                Assert.True(ServiceApplicationInfoCache.Persist(new ServiceAppInfo
                {
                    tenantId = TenantId, tenantGuid = TenantGuid, clientId = Guid.Parse("f6000000-0000-4000-8000-000000000001"), key = "portal-secret-1",
                    status = "OK", serviceAppType = (int)ServiceApplicationName.ZalmeVanServiceApplication, createdOn = DateTime.UtcNow, updatedOn = DateTime.UtcNow
                }));
                OutlookClient.Initialize(TenantId);
            }
        }

        /// <summary>The tenant's Exchange sync (ExchangeSyncJob.Start) in the task context that TaskManager gives it.</summary>
        public void Collect()
        {
            using (DelegationContext.User(AdminId))
            {
                var task = TaskInfo.Get<ExchangeSyncJob>(TenantId).PrepareNew(AdminId, "Exchange");
                using (TaskContext.SetTaskContext(task))
                    new ExchangeSyncJob().Start(TenantId);
            }
        }

        /// <summary>The row count of a report for a signed-in super admin, with one filter rule.</summary>
        public long Count<T>(int reportId, string property, object value)
        {
            using (new SignedInRequest(AdminId))
            {
                var result = (ReportsResult)new ReportsController().reports(reportId, 1, 10, new ReportDetails
                {
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<T>(property, ComparisonOperator.EQ, value) }
                }, getCount: true);
                return ((IPagedList)result.pagedList).CompactItems.Count;
            }
        }

        /// <summary>A cmdlet as the product's Exchange client runs it.</summary>
        public List<PSObject> Run(string cmdlet, Dictionary<string, object> parameters)
        {
            using (var client = new ExchangeClient(TenantId))
                return client.Execute(cmdlet, parameters).ToList();
        }
    }

    [Collection("Product start")]
    public class ExchangeOnlineTests
    {
        private static readonly Lazy<ExchangeTenant> shared = new Lazy<ExchangeTenant>(() => new ExchangeTenant());
        private readonly ExchangeTenant tenant;

        public ExchangeOnlineTests(ProductStart start)
        {
            tenant = shared.Value;
        }

        // An Exchange sync of the tenant (job 14) takes the seed's two licensed users' mailboxes, with the statistics
        // and permissions each has, into the Mailboxes report (8201).
        [Fact]
        public void SyncBringsTheSeedMailboxesIntoTheMailboxReport()
        {
            tenant.Collect();
            Assert.Equal(1, tenant.Count<Mailbox>(8201, "PrimarySmtpAddress", "admin@example.org"));
            Assert.Equal(1, tenant.Count<Mailbox>(8201, "PrimarySmtpAddress", "bob.baker@example.org"));
            Assert.Equal(1, tenant.Count<Mailbox>(8201, "ItemCount", 962));
            Assert.Equal(0, tenant.Count<Mailbox>(8201, "PrimarySmtpAddress", "carol.chen@example.org"));
        }

        // Management actions (job 32) as api/management/action runs them past its licence check: a mailbox property set on
        // Bob, a distribution list created with Bob as member, each in the tenant's Exchange afterwards and in the reports
        // after the next sync; the same change on a mailbox that does not exist fails with Exchange's message.
        [Fact]
        public void ManagementActionsChangeExchangeAndTheReportsAfterTheNextSync()
        {
            var tag = "Finance-" + ExchangeTenant.TenantGuid.ToString("N").Substring(0, 8);
            var list = "ops-" + tag.Substring(8).ToLowerInvariant();
            var bob = new Dictionary<string, object> { ["o365.tenant:id"] = tenant.TenantId, ["o365.mailbox:userprincipalname"] = "bob.baker@example.org", ["o365.mailbox:recipienttypedetails"] = 1 };
            var nobody = new Dictionary<string, object>(bob) { ["o365.mailbox:userprincipalname"] = "nobody@example.org" };

            var changed = Execute(8210001, 8201, new Dictionary<string, object> { ["o365.mailbox:customattribute1"] = tag }, bob);
            Assert.True(changed.isSuccess, changed.message);
            var missing = Execute(8210001, 8201, new Dictionary<string, object> { ["o365.mailbox:customattribute1"] = tag }, nobody);
            Assert.False(missing.isSuccess);
            Assert.Equal("The operation couldn't be performed because object 'nobody@example.org' couldn't be found on 'example.org'.", missing.message);
            var created = Execute(8210002, 8202, new Dictionary<string, object>
            {
                ["o365.tenant:id"] = tenant.TenantId, ["o365.distributionlist:name"] = list, ["o365.distributionlist:description"] = "Operations",
                ["o365.distributionlist:primarysmtpaddress"] = list + "@example.org", ["o365.distributionlist:member"] = new List<string> { "bob.baker@example.org" }
            }, new Dictionary<string, object>());
            Assert.True(created.isSuccess, created.message);

            Assert.Equal(tag, tenant.Run("Get-Mailbox", new Dictionary<string, object> { ["Identity"] = "bob.baker@example.org" }).Single().Properties["CustomAttribute1"].Value);
            Assert.Equal("bob.baker@example.org", tenant.Run("Get-DistributionGroupMember", new Dictionary<string, object> { ["Identity"] = list }).Single().Properties["PrimarySmtpAddress"].Value);

            tenant.Collect();
            Assert.Equal(1, tenant.Count<Mailbox>(8201, "CustomAttribute1", tag));
            Assert.Equal(1, tenant.Count<DistributionList>(8202, "PrimarySmtpAddress", list + "@example.org"));
        }

        // office365/init/enableAudit (job 10) turns on the tenant's unified audit log in Exchange, and checkAuditStatus reads
        // it back with the opt-in time Exchange recorded.
        [Fact]
        public void EnableAuditTurnsTheAuditLogOnAndCheckReadsItBack()
        {
            using (new SignedInRequest(ExchangeTenant.AdminId))
            {
                Assert.False(new InitOffice365Controller().checkAuditStatus(tenant.TenantId).isEnabled);
                Assert.True(new InitOffice365Controller().enableAudit(tenant.TenantId).isEnabled);
            }
            var config = tenant.Run("Get-AdminAuditLogConfig", null).Single();
            Assert.True((bool)config.Properties["UnifiedAuditLogIngestionEnabled"].Value);
            using (new SignedInRequest(ExchangeTenant.AdminId))
            {
                var status = new InitOffice365Controller().checkAuditStatus(tenant.TenantId);
                Assert.True(status.isEnabled);
                Assert.Equal(((DateTime)config.Properties["UnifiedAuditLogFirstOptInDate"].Value).ToUniversalTime(), status.optInTime);
            }
        }

        /// <summary>
        /// A management action as ManagementActionController runs it once its licence check has passed: the product's
        /// executor, run to its end, answers the task's result.
        /// </summary>
        private TaskDetail Execute(int actionId, int reportId, Dictionary<string, object> toUpdate, Dictionary<string, object> source)
        {
            using (DelegationContext.User(ExchangeTenant.AdminId))
            {
                MicroserviceContext.ForProduct(1);
                var executor = typeof(ManagementTaskContext).Assembly.GetType("Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementActionExecutor");
                var instance = Activator.CreateInstance(executor, BindingFlags.Public | BindingFlags.Instance, null, new object[] { actionId, toUpdate, null, true }, null);
                return (TaskDetail)executor.GetMethod("Execute", new[] { typeof(int), typeof(List<Dictionary<string, object>>) })
                    .Invoke(instance, new object[] { reportId, new List<Dictionary<string, object>> { source } });
            }
        }
    }
}
