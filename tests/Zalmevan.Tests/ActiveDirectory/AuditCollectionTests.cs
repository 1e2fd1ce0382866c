using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Operations.Activity;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.ActiveDirectory
{
    /// <summary>
    /// Active Directory auditing (job 13): the audit collection (ActiveDirectoryAuditSyncJob) reads the Security log of the
    /// domain stand-in's controller (stubs/System.Diagnostics.Eventing.Reader over stubs/System.DirectoryServices) into
    /// the audit reports.
    /// </summary>
    [Collection("Product start")]
    public class AuditCollectionTests
    {
        private readonly RealStart start;

        public AuditCollectionTests(RealStart start, ProductStart product) => this.start = start;

        /// <summary>
        /// bob's department changed through multiRowsEdit, the controller (an audit machine by a tracking rule of the
        /// domain's computers) logs 4738, which the next audit collection brings into AD User Account Management (202501),
        /// with the administrator who changed it.
        /// </summary>
        [Fact]
        public void AChangeAtTheControllerIsInItsAuditReport()
        {
            var client = start.Client;
            var tenantId = AddDomainTests.AddedDomain(client);
            Assert.Equal("true", client.GetStringAsync($"/ActiveDirectory/serviceApps/enableModule?tenantId={tenantId}&module=64").Result);
            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            JsonObject Machines() => JsonNode.Parse(client.GetStringAsync($"/activedirectory/audit/adAuditMachines?domainId={tenantId}").Result).AsObject();
            if (Machines().Count == 0)
            {
                AddDomainTests.TrackDomainControllers(client, tenantId);
                for (var i = 0; i < 60 && Machines().Count == 0; i++) Thread.Sleep(1000);
            }
            Assert.True(Machines().ContainsKey("DC01"));

            // A collection under way (the one a new audit machine starts) ends first.
            JsonNode Info() => client.GetStringAsync($"/api/task/taskInfo/listByTask/ActiveDirectoryAuditSyncJob/{tenantId}").Result is var info && info.Length > 0 ? JsonNode.Parse(info) : null;
            Thread.Sleep(3000);
            for (var i = 0; i < 120 && (int?)Info()?["runStatus"] is 2 or 3 or 7; i++) Thread.Sleep(1000);
            var edit = new HttpRequestMessage(HttpMethod.Post, "/api/management/action/multiRowsEdit?reportId=201501")
            {
                Content = new StringContent("[{\"data\":{\"201001\":" + tenantId + ",\"201014\":\"CN=Bob Stone,OU=Sales,DC=corp,DC=example,DC=local\",\"201003\":\"bob\"},"
                    + "\"toUpdate\":{\"201009\":{\"newValue\":\"Audited\"}}}]", Encoding.UTF8, "application/json")
            };
            edit.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[101]}");
            Assert.Equal("true", client.SendAsync(edit).Result.Content.ReadAsStringAsync().Result);
            // The collection's window ends at the whole second before its start.
            Thread.Sleep(3000);
            var before = (string)Info()?["lastRunTime"];
            client.GetStringAsync($"/api/task/execute/ActiveDirectoryAuditSyncJob/{tenantId}").Wait();
            for (var i = 0; i < 120 && (string)Info()?["lastRunTime"] == before; i++) Thread.Sleep(1000);

            // The rows' values are masked without a licence; the report's filter (EQ 86) finds the event.
            JsonObject Rule(int id, string value) => new JsonObject { ["id"] = id, ["condition"] = 86, ["value"] = value };
            var rules = new JsonObject { ["unSavedFilterRules"] = new JsonArray(Rule(202004, "4738"), Rule(202005, "bob"), Rule(202007, "Administrator"), Rule(202009, "dc01.corp.example.local")) };
            Assert.NotEmpty(DirectoryCollectionTests.Rows(client, 202501, rules));
        }

        /// <summary>
        /// A run that found no events ends its window in the middle of a second, its filter at the whole second before
        /// (12:00:00 for 12:00:00.5, inclusive). The next run starts at the stored time plus one second, in whole seconds
        /// and inclusive, so it must start at 12:00:00 and take the event logged at 12:00:00.7.
        /// </summary>
        [Fact]
        public void TheNextWindowStartsAtTheSecondTheEmptyWindowEndedIn()
        {
            var startDate = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
            var endDate = new DateTime(2026, 1, 5, 12, 0, 0, 500, DateTimeKind.Utc);
            var recentDataTime = new Dictionary<string, DateTime>();
            ActiveDirectoryActivityClient.setRecordTime(recentDataTime, startDate, startDate, endDate, "CredentialValidation");
            var nextStart = recentDataTime["CredentialValidation"].AddSeconds(1);
            Assert.Equal("2026-01-05T12:00:00", nextStart.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// With the domain's password no longer the account's, the controller refuses the collection's session: the machine's
        /// collection ends failed, with the code's message for it.
        /// </summary>
        [Fact]
        public void ARefusedSessionFailsTheMachinesCollection()
        {
            var tenantId = ADManagementFunctionTests.AddedDomain();
            using (DelegationContext.App)
            using (MicroserviceContext.ForProduct(101))
            {
                var machine = DBService.FetchDatabaseFirstItem<ADComputersEntity>(Restrictions.Eq("DnsHostName", "dc01.corp.example.local"));
                if (machine == null)
                {
                    machine = new ADComputersEntity { MachineId = 9001, TenantId = tenantId, ScopeId = tenantId, MachineName = "DC01", DnsHostName = "dc01.corp.example.local" };
                    Assert.True(DBService.Insert(machine));
                }
                var domain = TableCache.Get<ADDomains>(tenantId.ToString());
                var password = domain.PassWord;
                domain.PassWord = SecurityHelper.EncryptToString("not-the-password");
                try
                {
                    var task = TaskInfo.Get<ActiveDirectoryAuditSyncJob>(-machine.MachineId, 0);
                    task.PrepareNew(0, "Active Directory Audit Sync");
                    using (TaskContext.SetTaskContext(task))
                        Assert.False(ActiveDirectoryActivityClient.FetchEvents(machine, true).StatusFlag);
                }
                finally
                {
                    domain.PassWord = password;
                }
                machine = DBService.FetchDatabaseFirstItem<ADComputersEntity>(Restrictions.Eq("MachineId", machine.MachineId));
                Assert.Equal((int)ADComputersEntity.SyncStatus.FAILED, machine.IsPreviousSyncSuccess);
                Assert.Equal("The Password is wrong or might be changed. Kindly change your credentails.", machine.StatusMessage);
            }
        }
    }
}
