using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.ActiveDirectory
{
    /// <summary>
    /// Adding a domain through api/ADUsnPws/values, as the portal's add-domain page does, against the domain stand-in
    /// (stubs/System.DirectoryServices, seeded with corp.example.local), and its sync.
    /// </summary>
    [Collection("Product start")]
    public class AddDomainTests
    {
        private readonly RealStart start;

        public AddDomainTests(RealStart start, ProductStart product) => this.start = start;

        static string Post(HttpClient client, string path, string domain, string user, string password) =>
            client.PostAsync(path, new StringContent(new JsonObject { ["DomainName"] = domain, ["UserName"] = user, ["password"] = password }.ToJsonString(), Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result;

        /// <summary>The domain added by the seed's administrator (or already there, by another test of this start); its id.</summary>
        internal static int AddedDomain(HttpClient client)
        {
            var added = Post(client, "/api/ADUsnPws/values", "corp.example.local", "administrator", "Zalmevan#Admin1");
            Assert.True(added == "true" || added.Contains("already Present"), added);
            var tenant = JsonNode.Parse(client.GetStringAsync("/ActiveDirectory/tenant/report/list").Result)["tenant"][0];
            Assert.Equal("corp.example.local", (string)tenant["TenantName"]);
            return (int)tenant["TenantId"];
        }

        /// <summary>The seed's administrator adds the domain; the sync then fills the AD users report with the seed's users.</summary>
        [Fact]
        public void AddsTheDomainAndSyncsItsUsers()
        {
            var client = start.Client;
            var tenantId = AddedDomain(client);

            // A user who is no administrator of the domain may not add one once a domain exists.
            Assert.Equal("Unable to add domain. Please enter credentials with administrative privileges.",
                Post(client, "/api/ADUsnPws/values", "corp.example.local", "alice", "Alice#Pass1"));

            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            var info = JsonNode.Parse(client.GetStringAsync($"/api/task/taskInfo/listByTask/ActiveDirectorySyncJob/{tenantId}").Result);
            Assert.True((bool)info["isLastRunSuccess"]);
            // Administrator, alice, bob, carol and dave (disabled); the controller and WS01 are computers.
            Assert.Equal(5, DirectoryCollectionTests.Rows(client, 201501).Count);
            Assert.Equal(2, DirectoryCollectionTests.Rows(client, 201503).Count);
        }

        /// <summary>
        /// A group's description changed (and a member removed) through multiRowsEdit on the AD groups report (management
        /// turned on) is in the report after the next sync, the incremental one by the domain controller's DirSync cookie.
        /// </summary>
        [Fact]
        public void TheNextSyncBringsAGroupChange()
        {
            var client = start.Client;
            var tenantId = AddedDomain(client);
            Assert.Equal("true", client.GetStringAsync($"/ActiveDirectory/serviceApps/enableModule?tenantId={tenantId}&module=64").Result);
            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            var edit = new HttpRequestMessage(HttpMethod.Post, "/api/management/action/multiRowsEdit?reportId=201502")
            {
                Content = new StringContent("[{\"data\":{\"201101\":" + tenantId + ",\"201107\":\"CN=Engineering Staff,OU=Engineering,DC=corp,DC=example,DC=local\"},\"toUpdate\":{\"201105\":{\"newValue\":\"Builders\"},"
                    + "\"activedirectory.group:memberslist\":{\"newValue\":[\"CN=WS01,CN=Computers,DC=corp,DC=example,DC=local\"]}}}]", Encoding.UTF8, "application/json")
            };
            edit.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[101]}");
            Assert.Equal("true", client.SendAsync(edit).Result.Content.ReadAsStringAsync().Result);
            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            for (var i = 0; i < 120 && (int?)JsonNode.Parse(client.GetStringAsync($"/api/task/taskInfo/listByTask/ActiveDirectorySyncJob/{tenantId}").Result)["runStatus"] is not 1; i++) Thread.Sleep(1000);
            // The rows' values are masked without a licence; the report's filter (EQ 86) finds the group by its new description.
            var rules = new JsonObject { ["unSavedFilterRules"] = new JsonArray(new JsonObject { ["id"] = 201105, ["condition"] = 86, ["value"] = "Builders" }) };
            Assert.Single(DirectoryCollectionTests.Rows(client, 201502, rules));
        }

        /// <summary>A tracking rule of the audit computers (config 8) on the domain's scope, over the Domain Controllers OU; its answer.</summary>
        internal static string TrackDomainControllers(HttpClient client, int tenantId)
        {
            var rule = "{\"configurationProfileInfo\":{\"ScopeType\":50,\"ScopeId\":" + tenantId + ",\"monitoringEntityConfigId\":8,\"name\":\"Audit the domain controllers\"},"
                + "\"managementProfiles\":[{\"itemId\":1,\"name\":\"domain controllers\",\"filter\":\"[{\\\"id\\\":201210,\\\"condition\\\":6,\\\"value\\\":\\\"Domain Controllers\\\"}]\","
                + "\"toInclude\":true,\"filterPersistentModel\":\"Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers\"}]}";
            var answer = client.PostAsync("/api/entity/tracker/createRule", new StringContent(rule, Encoding.UTF8, "application/json")).Result;
            answer.EnsureSuccessStatusCode();
            return answer.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A tracking rule of the audit computers (monitoring entity config 8) on the domain's scope, over the computers of
        /// the Domain Controllers OU, makes the controller an audit machine; the AD sync runs the rule again at its end.
        /// </summary>
        [Fact]
        public void ATrackingRuleMakesTheControllerAnAuditMachine()
        {
            var client = start.Client;
            var tenantId = AddedDomain(client);
            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            Assert.Equal("Success", (string)JsonNode.Parse(TrackDomainControllers(client, tenantId))["status"]);
            DirectoryCollectionTests.Collect(client, "ActiveDirectorySyncJob", tenantId);
            Assert.True((bool)JsonNode.Parse(client.GetStringAsync($"/api/task/taskInfo/listByTask/ActiveDirectorySyncJob/{tenantId}").Result)["isLastRunSuccess"]);
            var machines = JsonNode.Parse(client.GetStringAsync($"/activedirectory/audit/adAuditMachines?domainId={tenantId}").Result).AsObject();
            Assert.Equal(new[] { "DC01" }, machines.Select(m => m.Key).ToArray());
        }

        /// <summary>A wrong password answers the domain controller's logon failure (verify/credential of the added domain: once
        /// a test of this start has added it, verify/domain answers "Your Domain is already Present").</summary>
        [Fact]
        public void RefusesAWrongPassword()
        {
            var body = new JsonObject { ["DomainName"] = "corp.example.local", ["UserName"] = "administrator", ["password"] = "not-the-password", ["TenantID"] = AddedDomain(start.Client) };
            var answer = start.Client.PostAsync("/api/ADUsnPws/verify/credential", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("The user name or password is incorrect.", answer);
            Assert.Contains("0x8007052E", answer);
        }

        /// <summary>A signed-in technician who is no super admin may not check a domain's credentials or list its
        /// controllers (verify/credential, verify/domain), as he may not add or update a domain.</summary>
        [Fact]
        public void RefusesVerifyingToATechnician()
        {
            var technician = new Account
            {
                id = 7421, objectId = Guid.NewGuid(), displayName = "Domain Technician", loginName = "domain.tech@example.com",
                isSuperAdmin = false, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var domainId = ADManagementFunctionTests.AddedDomain();
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(technician));
            var credentials = new AdExecutionParams { DomainName = "corp.example.local", UserName = "administrator", password = "Zalmevan#Admin1", TenantID = domainId };
            using (new SignedInRequest(technician.id))
            {
                Assert.Equal("You do not have sufficient privileges to verify the domain credentials.", new SignInController().verifyCredential(credentials));
                Assert.Equal("You do not have sufficient privileges to verify a domain.", new SignInController().verifyDomain(credentials));
            }
        }
    }
}
