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
        // sidebar's node items (api/staticData/nodeItems) hold each report of the Office 365 board (1111).
        [Fact]
        public void CatalogueAndSidebarListTheReports()
        {
            var reports = JsonNode.Parse(start.Client.GetStringAsync("/office365/o365/getO365Reports").Result).AsObject();
            Assert.Equal("All Users", (string)reports["812501"]["reportName"]);
            Assert.Equal("Mailboxes", (string)reports["8201"]["reportName"]);
            Assert.Equal("Admin actions", (string)reports["880101"]["reportName"]);

            var count = start.Client.PostAsync("/api/staticData/getTotalReportsCount?appname=office365", new StringContent("[]", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(reports.Count(r => (string)r.Value["packName"] != "Internal"), (int)JsonNode.Parse(count.Content.ReadAsStringAsync().Result)["totalReportsWithoutInternal"]);

            var nodes = JsonNode.Parse(start.Client.GetStringAsync("/api/staticData/nodeItems").Result)["nodeIdForItem"].AsObject();
            foreach (var id in new[] { 812501, 812504, 8201, 8202, 8301, 880101 })
                Assert.True(nodes.ContainsKey("1111/1/" + id), id.ToString());
        }
    }
}
