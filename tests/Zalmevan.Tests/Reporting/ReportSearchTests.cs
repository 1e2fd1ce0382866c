using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ReportSearchTests
    {
        private readonly RealStart start;

        public ReportSearchTests(RealStart start) => this.start = start;

        private int Count(string searchStr) =>
            (int)JsonNode.Parse(start.Client.PostAsync("/api/reports/default?reportId=880101&pageIndex=1&pageSize=100",
                new StringContent(new JsonObject { ["searchStr"] = searchStr }.ToJsonString(), Encoding.UTF8, "application/json")).Result
                .Content.ReadAsStringAsync().Result)["pagedList"]["TotalCount"];

        // On the started server, the search box of the admin actions (searchStr) keeps the actions whose action, target or
        // done by holds the text (the report's search columns in essentials reportConfig.xls), though their values come
        // back masked without a licence: the set-up's login is among them, and a text that no action holds finds none.
        [Fact]
        public void SearchNarrowsTheAdminActions()
        {
            Assert.InRange(Count("Login"), 1, Count(null) - 1);
            Assert.Equal(0, Count("zzzz"));
        }
    }
}
