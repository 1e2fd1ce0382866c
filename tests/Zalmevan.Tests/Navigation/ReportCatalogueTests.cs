using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Navigation
{
    [Collection("Product start")]
    public class ReportCatalogueTests
    {
        private readonly RealStart start;

        public ReportCatalogueTests(RealStart start) => this.start = start;

        // On the started server the report catalogue (office365/o365/getO365Reports) lists this source's reports, the
        // catalogue's count (api/staticData/getTotalReportsCount) counts those outside the Internal pack, and the
        // sidebar's node items (api/staticData/nodeItems) hold each report of the Office 365 board (1111). The static data
        // the web client takes at its start (api/staticData/enum) holds the Office 365 section: its dashboards
        // (config/office365/dashboardConfig.ads, without which the section is empty), the attributes of the recipient
        // lists' model (report 111000) and the sync jobs' task info (syncSource.xls: the Entra sync, "Entra Data").
        [Fact]
        public void CatalogueAndSidebarListTheReports()
        {
            var reports = JsonNode.Parse(start.Client.GetStringAsync("/office365/o365/getO365Reports").Result).AsObject();
            Assert.Equal("All Users", (string)reports["812501"]["reportName"]);
            Assert.Equal("Mailboxes", (string)reports["8201"]["reportName"]);
            Assert.Equal("Admin actions", (string)reports["880101"]["reportName"]);

            // The count is of the web client's current product (its header), the Office 365 service's and the common reports.
            var countRequest = new HttpRequestMessage(HttpMethod.Post, "/api/staticData/getTotalReportsCount?appname=office365") { Content = new StringContent("[]", Encoding.UTF8, "application/json") };
            countRequest.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            var count = start.Client.SendAsync(countRequest).Result;
            Assert.Equal(reports.Count(r => (string)r.Value["packName"] != "Internal"), (int)JsonNode.Parse(count.Content.ReadAsStringAsync().Result)["totalReportsWithoutInternal"]);
            // With the AD header the count is the Active Directory service's (MicroserviceConfig.ads names it as its reports
            // are filed): leaving out the four directory reports 201501-201504 counts four fewer.
            int AdCount(string leftOut)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/api/staticData/getTotalReportsCount?appname=ActiveDirectory") { Content = new StringContent(leftOut, Encoding.UTF8, "application/json") };
                request.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[101]}");
                return (int)JsonNode.Parse(start.Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["totalReportsWithoutDepricated"];
            }
            Assert.Equal(4, AdCount("[]") - AdCount("[201501,201502,201503,201504]"));

            var nodes = JsonNode.Parse(start.Client.GetStringAsync("/api/staticData/nodeItems").Result)["nodeIdForItem"].AsObject();
            foreach (var id in new[] { 812501, 812504, 8201, 8202, 8301, 880101 })
                Assert.True(nodes.ContainsKey("1111/1/" + id), id.ToString());

            var section = JsonNode.Parse(start.Client.GetStringAsync("/api/staticData/enum?appname=office365").Result)["office365"];
            Assert.Equal(812501, (int)section["dashboards"]["1001"]["reportsUsed"][0]);
            Assert.Equal("profileId", (string)section["attributes"]["Zalmevan.ProductCore.Essentials.Notification.Config.Notify"]["111000001"]["attributeName"]);
            Assert.Equal("Entra Data", (string)section["syncTaskInfo"]["AzureSyncJob"]["DisplayName"]);
        }
    }
}
