using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class SignInCollectionTests
    {
        private readonly RealStart start;

        public SignInCollectionTests(ProductStart product, RealStart start) => this.start = start;

        // With advanced reporting on (office365/tenant/management/enableAdvanceReporting), a background collection of
        // the last day's sign-ins (office365/audit/createAzureSignInsBackgroundSync) run through api/task/execute/
        // SignInSyncJob brings the stand-in's sign-in log into the Sign-ins report: the admin's sign-ins through the
        // sign-in page of RealStart are there, and the background collection is done.
        [Fact]
        public void SignInCollectionBringsTheSignInLogIntoItsReport()
        {
            var client = start.Client;
            var tenantId = DirectoryCollectionTests.TenantId(client);
            Assert.Equal("Success", (string)JsonNode.Parse(client.GetStringAsync($"/office365/tenant/management/enableAdvanceReporting?tenantId={tenantId}").Result)["status"]);
            var now = DateTime.UtcNow;
            var period = new JsonObject
            {
                ["tenantId"] = tenantId, ["NewestSignInsFetchedTime"] = now.AddDays(-1), ["OldestSignInsFetchedTime"] = now, ["ToCollectUpto"] = now.AddDays(-1),
                ["LastRiskDetectionUpdatedDateTime"] = now.AddDays(-1), ["SignInsNextLink"] = "", ["RiskDetectionNextLink"] = "", ["isBackground"] = true
            };
            Assert.Equal("AzureSignIns background sync created successfully", client.PostAsync("/office365/audit/createAzureSignInsBackgroundSync",
                new StringContent(period.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

            DirectoryCollectionTests.Collect(client, "SignInSyncJob", tenantId);

            var log = DirectoryCollectionTests.Directory(start, "auditLogs/signIns?$filter=signInEventTypes/any(t: t eq 'interactiveUser') and createdDateTime lt " + now.ToString("o")).AsObject()["value"].AsArray();
            Assert.NotEmpty(log);
            Assert.Equal(log.Count, DirectoryCollectionTests.Rows(client, 812504).Count);
            Assert.Equal("No AzureSignIns background sync found", client.GetStringAsync($"/office365/audit/getAzureSignInsBackgroundSync?tenantId={tenantId}").Result);
        }

        // A collected sign-in of an application the product has not seen yet (its app id a GUID, as Graph gives it)
        // adds that application's name to the application names.
        [Fact]
        public void ASignInOfANewApplicationRecordsItsName()
        {
            var app = Guid.NewGuid();
            using (DelegationContext.App)
            {
                new AzureSignIns { TenantId = 1, appId = app.ToString(), appDisplayName = "Sign-in test app", createdDateTime = DateTime.UtcNow }.Transform();
            }
            Assert.Equal("Sign-in test app", ApplicationNameCollection.Get(app));
        }
    }
}
