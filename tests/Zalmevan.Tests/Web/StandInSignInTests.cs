using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Web
{
    [Collection("Product start")]
    public class StandInSignInTests
    {
        private readonly RealStart start;

        public StandInSignInTests(RealStart start) => this.start = start;

        // On the started server, the seed's global admin signs in through /Login and the vendor relay's page of the
        // stand-in, reaches the welcome page and adds the tenant there (RealStart): the product is set up and the
        // session answers the signed-in routes as that admin. An account that the stand-in's directory lacks is
        // refused on the sign-in page.
        [Fact]
        public void TheSeedsAdminSignsInAndAddsTheTenantThroughTheStandIn()
        {
            Assert.Equal("true", start.Client.GetStringAsync("/office365/init/hasSetupFinished").Result);
            Assert.Contains("\"loginEmail\": \"" + RealStart.Admin + "\"", start.Client.GetStringAsync("/api/Settings/profile").Result);
            // The admin actions report (880101) holds what the set-up wrote: the admin added and enabled, its login, the tenant added.
            var report = start.Client.PostAsync("/api/reports/default?reportId=880101&pageIndex=1&pageSize=100", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, report.StatusCode);
            Assert.Matches("\"TotalCount\":[1-9]", report.Content.ReadAsStringAsync().Result);

            var refused = start.SignIn(start.NewClient(), "nobody@example.org");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("AADSTS50034", refused.Content.ReadAsStringAsync().Result);
        }
    }
}
