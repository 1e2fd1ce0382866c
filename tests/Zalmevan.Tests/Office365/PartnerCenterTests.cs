using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class PartnerCenterTests
    {
        private const string HarborBakery = "7d2e4f60-8a1b-4c3d-9e5f-2b3c4d5e6f71";

        private static JsonNode Poll(HttpClient browser, string path, Func<JsonNode, bool> done) => TeamsBotSetupTests.Poll(browser, path, done, 300);

        // Job 9, on a start of its own (the customer tenant it adds would be counted by the tests of the shared start):
        // once the set-up's first Entra sync has ended, msp/authorize makes the added tenant the MSP's and answers the
        // Partner Center module's consent (through the stand-in's sign-in page); refreshCustomerList then collects the
        // partner's customers from the stand-in's Partner Center API, page by page, into `customer`. addcustomertenants
        // with one customer's id consents the partner's delegated app in that customer's directory, takes the customer
        // tenant's token through MSAL and the proxy (PartnerCenterServiceProvider's RefreshTokenExtractionHandler) and
        // adds the tenant, added by the MSP, whose Entra sync brings its users into All Users (812501).
        [Fact]
        public void TheCustomersAreListedAndOneIsAddedAsATenant()
        {
            using var start = new RealStart();
            var (browser, manual) = start.ConsentBrowser();
            var tenant = DirectoryCollectionTests.TenantId(browser);
            Poll(browser, "/api/task/taskInfo/listByTask/AzureSyncJob/" + tenant, s => (bool?)s["isLastRunSuccess"] == true);
            var link = browser.GetStringAsync($"/office365/partner/msp/authorize?tenantId={tenant}&returnUrl=/").Result.Trim('"');
            Assert.StartsWith(start.Env["UrlConfig__authHostUrl"] + "auth/handler?", link);
            start.Consent(browser, manual, link, RealStart.Admin).EnsureSuccessStatusCode();
            Assert.True((bool)JsonNode.Parse(browser.GetStringAsync("/office365/partner/GetPartnerInfo").Result)["isParterConfigured"]);

            browser.GetAsync($"/office365/partner/refreshCustomerList?tenantId={tenant}").Result.EnsureSuccessStatusCode();
            var customers = Poll(browser, $"/office365/partner/customer?tenantId={tenant}", c => c.AsArray().Count >= 2).AsArray()
                .Select(c => ((string)c["customerId"], (string)c["domain"], (string)c["companyName"])).Distinct().OrderBy(c => c.Item3);
            Assert.Equal(new[] { (HarborBakery, "harborbakery.onmicrosoft.com", "Harbor Bakery"), ("8e3f5a71-9b2c-4d4e-8f60-3c4d5e6f7a82", "lakesidedental.onmicrosoft.com", "Lakeside Dental") }, customers);

            browser.PostAsync($"/office365/partner/addcustomertenants/{tenant}/", new StringContent("[\"" + HarborBakery + "\"]", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            var added = Poll(browser, "/office365/tenant/report/list", l => l["tenant"].AsArray().Any(t => (string)t["TenantGuid"] == HarborBakery))["tenant"].AsArray()
                .Single(t => (string)t["TenantGuid"] == HarborBakery);
            Assert.True((bool)added["isAddedByMsp"]);
            var id = (int)added["TenantId"];
            Assert.True((bool)Poll(browser, "/api/task/taskInfo/listByTask/AzureSyncJob/" + id, s => (bool?)s["isLastRunSuccess"] == true)?["isLastRunSuccess"]);
            var rule = new JsonObject { ["easyFilterForServer"] = new JsonArray(new JsonObject { ["id"] = 812001, ["condition"] = (int)ComparisonOperator.EQ, ["value"] = id.ToString() }) };
            // The seed's two users of Harbor Bakery.
            Assert.Equal(2, DirectoryCollectionTests.Rows(browser, 812501, rule).Count);
        }
    }
}
