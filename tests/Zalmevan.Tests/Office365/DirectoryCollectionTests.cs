using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class DirectoryCollectionTests
    {
        private readonly RealStart start;

        public DirectoryCollectionTests(RealStart start) => this.start = start;

        /// <summary>The tenant that RealStart added.</summary>
        internal static int TenantId(HttpClient client) =>
            (int)JsonNode.Parse(client.GetStringAsync("/office365/tenant/report/list").Result)["tenant"][0]["TenantId"];

        /// <summary>
        /// Runs a collection through api/task/execute, once a run of it that is under way (the set-up's, another test's) has
        /// ended, and waits until its task info counts one more run.
        /// </summary>
        internal static void Collect(HttpClient client, string type, int tenantId)
        {
            JsonNode Info() => JsonNode.Parse(client.GetStringAsync($"/api/task/taskInfo/listByTask/{type}/{tenantId}").Result);
            int Runs() => (int?)Info()?["triggerCount"] ?? 0;
            // api/task/execute refuses a task that is queued, running or in preparation ("Already Running"); a route such as
            // enableAdvanceReporting may queue a run just after the wait, which is then waited for too.
            var before = 0;
            for (var attempt = 0; attempt < 30; attempt++, Thread.Sleep(1000))
            {
                for (var i = 0; i < 300 && (int?)Info()?["runStatus"] is 2 or 3 or 7; i++) Thread.Sleep(1000);
                before = Runs();
                if ((bool)JsonNode.Parse(client.GetStringAsync($"/api/task/execute/{type}/{tenantId}").Result)["isSuccess"]) break;
            }
            for (var i = 0; i < 300 && Runs() == before; i++) Thread.Sleep(1000);
            // Other runs of the same collection (the set-up's, another test's) may count too.
            Assert.True(Runs() > before);
        }

        /// <summary>The rows of a report of the tenant as api/reports/default answers them (their values are masked without a licence).</summary>
        internal static JsonArray Rows(HttpClient client, int reportId, JsonObject reportDetails = null)
        {
            var page = client.PostAsync($"/api/reports/default?reportId={reportId}&pageIndex=1&pageSize=100", new StringContent((reportDetails ?? new JsonObject()).ToJsonString(), Encoding.UTF8, "application/json")).Result;
            return JsonNode.Parse(page.Content.ReadAsStringAsync().Result)["pagedList"]["CompactItems"].AsArray();
        }

        /// <summary>A Graph read of the stand-in's directory, on its plain HTTP port, with the seed app's token.</summary>
        internal static JsonNode Directory(RealStart start, string path)
        {
            var port = new Uri(start.Env["UrlConfig__hostURL"]).Port;
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            var token = new HttpRequestMessage(HttpMethod.Post, "/6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60/oauth2/v2.0/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "client_credentials", ["client_id"] = "f6000000-0000-4000-8000-000000000001", ["client_secret"] = "portal-secret-1",
                    ["scope"] = "https://graph.microsoft.com/.default"
                })
            };
            token.Headers.Host = "login.microsoftonline.com";
            var read = new HttpRequestMessage(HttpMethod.Get, "/v1.0/" + path);
            read.Headers.Host = "graph.microsoft.com";
            read.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                (string)JsonNode.Parse(http.SendAsync(token).Result.Content.ReadAsStringAsync().Result)["access_token"]);
            return JsonNode.Parse(http.SendAsync(read).Result.Content.ReadAsStringAsync().Result);
        }

        // The signed-in super admin runs the Entra collection of the tenant that RealStart added (api/task/execute/
        // AzureSyncJob): it reads the stand-in's directory through its delta rounds, and the All Users, All Groups and
        // Licenses reports then hold a row for each of the directory's users, groups and subscribed licences, and the run
        // ends successfully, named after its display name in config/office365/syncSource.xls ("Entra Data Sync"). The
        // admin's product user row keeps its object id through the collection: a new sign-in through /Login ends on the
        // portal; another user of the directory has no account and is refused (errorId 1).
        [Fact]
        public void CollectionBringsTheDirectoryIntoItsReports()
        {
            var client = start.Client;
            Collect(client, "AzureSyncJob", TenantId(client));
            var info = JsonNode.Parse(client.GetStringAsync("/api/task/taskInfo/listByTask/AzureSyncJob/" + TenantId(client)).Result);
            Assert.True((bool)info["isLastRunSuccess"]);
            Assert.Equal("Entra Data Sync", (string)info["taskName"]);

            Assert.Equal(Directory(start, "users").AsObject()["value"].AsArray().Count, Rows(client, 812501).Count);
            Assert.Equal(Directory(start, "groups").AsObject()["value"].AsArray().Count, Rows(client, 812502).Count);
            Assert.Equal(Directory(start, "subscribedSkus").AsObject()["value"].AsArray().Count, Rows(client, 812503).Count);
            Assert.Equal("/", start.SignIn(start.NewClient(), RealStart.Admin).RequestMessage.RequestUri.AbsolutePath);
            Assert.StartsWith("/login/retry/?errorId=1&", start.SignIn(start.NewClient(), "carol.chen@example.org").RequestMessage.RequestUri.PathAndQuery);
        }
    }
}
