using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Mgmt
{
    [Collection("Product start")]
    public class DirectoryManagementTests
    {
        private readonly RealStart start;

        public DirectoryManagementTests(RealStart start) => this.start = start;

        private static string Post(HttpClient client, string path, JsonNode body) =>
            client.PostAsync(path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

        private static JsonArray Edit(int tenantId, string user, string department) => new JsonArray(new JsonObject
        {
            ["data"] = new JsonObject { ["812001"] = tenantId, ["812003"] = user },
            ["toUpdate"] = new JsonObject { ["812009"] = new JsonObject { ["newValue"] = department } }
        });

        // On the tenant that RealStart added, with management turned on (office365/serviceApps/enableModule, which
        // registers the service app in the stand-in's directory): creating a user through api/management/action/
        // selective stops at the licence check (false); a department changed through multiRowsEdit is in the stand-in's
        // directory, and in the All Users report after the next collection; the same change for a user that the
        // directory doesn't hold ends in the management task's error, Graph's answer for that user. A group's description
        // (its global ids, on the All Groups report) likewise, in a task named after the report's item ("Updated Group").
        [Fact]
        public void ManagementChangesTheDirectoryAndAnUnknownUserFails()
        {
            var client = start.Client;
            var tenantId = DirectoryCollectionTests.TenantId(client);
            // The portal's client names its product (the Office 365 portal, 1) on each request.
            client.DefaultRequestHeaders.Remove("ZalmeVan-PortalData");
            client.DefaultRequestHeaders.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            Assert.Equal("true", client.GetStringAsync($"/office365/serviceApps/enableModule?tenantId={tenantId}&module=64").Result);

            var create = new JsonObject
            {
                ["objectDetails"] = new JsonArray(new JsonObject()),
                ["toUpdate"] = new JsonObject
                {
                    ["o365.tenant:id"] = tenantId, ["o365.user:upn"] = "erin.evans@example.org", ["o365.user:displayname"] = "Erin Evans", ["o365.user:mailnickname"] = "erin.evans",
                    ["o365.user:accountenabled"] = true, ["o365.user:passwordprofile.forcechangepasswordnextsignin"] = true, ["o365.user:passwordprofile.password"] = "Pa55-word!"
                }
            };
            Assert.Equal("false", Post(client, "/api/management/action/selective?actionId=812611&reportId=812501", create));

            Assert.Equal("true", Post(client, "/api/management/action/multiRowsEdit?reportId=812501", Edit(tenantId, "carol.chen@example.org", "Marketing")));
            string Department() => (string)DirectoryCollectionTests.Directory(start, "users/carol.chen@example.org?$select=department")["department"];
            for (var i = 0; i < 60 && Department() != "Marketing"; i++) Thread.Sleep(1000);
            Assert.Equal("Marketing", Department());
            JsonArray Describe(string group) => new JsonArray(new JsonObject
            {
                ["data"] = new JsonObject { ["o365.tenant:id"] = tenantId, ["o365.group:id"] = group },
                ["toUpdate"] = new JsonObject { ["o365.group:description"] = new JsonObject { ["newValue"] = "Finance and audit" } }
            });
            Assert.Equal("true", Post(client, "/api/management/action/multiRowsEdit?reportId=812502", Describe("b2000000-0000-4000-8000-000000000001")));
            string Description() => (string)DirectoryCollectionTests.Directory(start, "groups/b2000000-0000-4000-8000-000000000001?$select=description")["description"];
            for (var i = 0; i < 60 && Description() != "Finance and audit"; i++) Thread.Sleep(1000);
            Assert.Equal("Finance and audit", Description());
            DirectoryCollectionTests.Collect(client, "AzureSyncJob", tenantId);
            var marketing = new JsonObject { ["easyFilterForServer"] = new JsonArray(new JsonObject { ["id"] = 812009, ["condition"] = 86, ["value"] = "Marketing" }) };
            Assert.Single(DirectoryCollectionTests.Rows(client, 812501, marketing));
            var audit = new JsonObject { ["easyFilterForServer"] = new JsonArray(new JsonObject { ["id"] = 812104, ["condition"] = 86, ["value"] = "Finance and audit" }) };
            Assert.Single(DirectoryCollectionTests.Rows(client, 812502, audit));

            JsonNode Failed(string name)
            {
                JsonNode failed = null;
                for (var i = 0; i < 60 && failed == null; i++, Thread.Sleep(1000))
                    failed = Enumerable.Range(1, 20).Select(id => JsonNode.Parse(client.GetStringAsync("/api/task/taskInfo/listByTask/ManagementActionTask/" + id).Result)["taskDetail"])
                        .FirstOrDefault(detail => ((string)detail?["message"])?.Contains(name) == true);
                Assert.False((bool)failed["isSuccess"]);
                Assert.Equal($"Resource '{name}' does not exist or one of its queried reference-property objects are not present.", (string)failed["message"]);
                return failed;
            }
            Assert.Equal("true", Post(client, "/api/management/action/multiRowsEdit?reportId=812501", Edit(tenantId, "nobody@example.org", "Marketing")));
            Assert.Equal("Updated User", (string)Failed("nobody@example.org")["taskName"]);
            Assert.Equal("true", Post(client, "/api/management/action/multiRowsEdit?reportId=812502", Describe("b2000000-0000-4000-8000-0000000000ff")));
            Assert.Equal("Updated Group", (string)Failed("b2000000-0000-4000-8000-0000000000ff")["taskName"]);
        }
    }
}
