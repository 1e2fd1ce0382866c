using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class TeamsBotSetupTests
    {
        private readonly RealStart start;

        public TeamsBotSetupTests(RealStart start) => this.start = start;

        /// <summary>The consent of a module as the admin, from the product's link back to the product.</summary>
        private void Consent(HttpClient browser, HttpClient manual, int tenantId, int module)
        {
            var link = browser.GetStringAsync($"/office365/authorize/getDelegatedServiceAppAuthorizeEndpointForModules?tenantId={tenantId}&modulesString={module}").Result.Trim('"');
            start.Consent(browser, manual, link, RealStart.Admin).EnsureSuccessStatusCode();
        }

        internal static JsonNode Poll(HttpClient browser, string path, Func<JsonNode, bool> done, int seconds = 60)
        {
            JsonNode answer = null;
            for (var i = 0; i < seconds && !(answer != null && done(answer)); i++, Thread.Sleep(1000))
                answer = browser.GetStringAsync(path).Result is { Length: > 0 } text ? JsonNode.Parse(text) : null;
            return answer;
        }

        // Job 30 on the tenant that RealStart added: without the Teams set-up module's consent the set-up is refused by
        // the developer portal (false); the consent starts the set-up, which creates the bot's app, password, bot
        // registration and Teams app in the portal stand-in and downloads its package; with advanced reporting (the
        // service application) and the app catalog module's consent the package is uploaded to the tenant's catalog.
        [Fact]
        public void ConsentSetsUpTheBotAndUploadsItsAppToTheCatalog()
        {
            var (browser, manual) = start.ConsentBrowser();
            var tenantId = DirectoryCollectionTests.TenantId(browser);
            Assert.Equal("false", browser.PostAsync("/office365/teamsbot/setup?tenantId=" + tenantId, null).Result.Content.ReadAsStringAsync().Result);

            Consent(browser, manual, tenantId, 2);
            var progress = Poll(browser, "/office365/teamsbot/getSetupProgressInfo", p => (bool?)p?["IsCompleted"] == true);
            Assert.Equal("[1,2,3,4,5]", progress["CompletedStages"].ToJsonString());
            var bot = JsonNode.Parse(browser.GetStringAsync("/office365/teamsbotConfigStatus/getBasicBotConfigDetails").Result);
            Assert.True(Guid.TryParse((string)bot["Id"], out _));

            browser.GetStringAsync("/office365/tenant/management/enableAdvanceReporting?tenantId=" + tenantId).Wait();
            Consent(browser, manual, tenantId, 3);
            var status = Poll(browser, "/office365/teamsbotConfigStatus/getBotTenantConfigStatus?tenantId=" + tenantId, s => ((string)s?["UploadStatus"])?.EndsWith("uploaded") == true);
            Assert.Equal("ZalmeVan Agent successfully uploaded", (string)status["UploadStatus"]);
            Assert.True(Guid.TryParse((string)status["AppId"], out _));
        }
    }
}
