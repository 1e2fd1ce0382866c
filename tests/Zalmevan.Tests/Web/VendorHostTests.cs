using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Web
{
    [Collection("Product start")]
    public class VendorHostTests
    {
        private readonly RealStart start;

        public VendorHostTests(RealStart start) => this.start = start;

        // On the started server, signed in through the stand-in (RealStart): activating an order goes to the licence
        // host, which refuses it, and the product hands on its reason for that order. The product's own trial started
        // in the product when the tenant was added: 15 days.
        [Fact]
        public void AnActivationIsRefusedAndTheProductTrialRuns()
        {
            var client = start.Client;
            var order = Guid.NewGuid().ToString();
            var answer = JObject.Parse(client.PostAsync($"/api/license/v2/activateLicense?id={order}&installationId=0&isRenewal=false", null).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(0, (int)answer["statusCode"]);
            Assert.Contains(order, (string)answer["data"]["message"]);

            var trial = JObject.Parse(client.GetStringAsync("/api/license/getProductTrialConfig").Result)["O365"]["trialInfo"]["ProductTrial"];
            Assert.Equal(15, ((DateTime)trial[1] - (DateTime)trial[0]).Days);
        }

        // A plain-language question is refused before the AI host by the AI search usage limit, which no pack of this
        // source gives (IntelligentSqlComposer.CheckLimitAvailable): the route answers nothing.
        [Fact]
        public void AQuestionStopsAtTheAiSearchLimit()
        {
            var answer = start.Client.PostAsync("/api/reports/getReportDetails?userQuery=which%20admins%20disabled%20users",
                new StringContent("null", System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
        }
    }
}
