using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tracking
{
    [Collection("Product start")]
    public class EntityTrackerRuleTests
    {
        private readonly RealStart real;

        public EntityTrackerRuleTests(ProductStart start, RealStart real) => this.real = real;

        // The tracking rule of one monitoring entity config on one scope is read through api/entity/tracker/getRule:
        // it answers the management profiles stored under that rule's profile, and nothing for a scope with no rule.
        [Fact]
        public void GetRuleAnswersTheManagementProfilesOfTheStoredRule()
        {
            var scopeId = new Random().Next(1_000_000, 1_000_000_000);
            var profileId = scopeId;
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new EntityTrackingProfileInfo
                {
                    monitoringEntityConfigId = 1, ScopeType = 1, ScopeId = scopeId, profileId = profileId, profileType = (int)ConfigurationProfileType.EntityTrackingProfile,
                    name = "Track licensed users", creationTime = DateTime.UtcNow, updateTime = DateTime.UtcNow
                }));
                foreach (var itemId in new[] { 1, 2 })
                    Assert.True(DBService.Insert(new ManagementProfileDetail
                    {
                        profileType = (int)ConfigurationProfileType.EntityTrackingProfile, profileId = profileId, itemId = itemId, name = "filter " + itemId,
                        filter = "[]", toInclude = true, createdTime = DateTime.UtcNow
                    }));

                var rule = Assert.IsType<List<ManagementProfileDetail>>(new EntityTrackerController().GetRule(1, scopeId, 1));
                Assert.Equal(new[] { 1, 2 }, rule.ConvertAll(d => d.itemId).ToArray());
                Assert.Null(new EntityTrackerController().GetRule(1, scopeId + 1, 1));
            }
        }

        // A tenants rule (monitoring entity config 2, over AllTenantsView) on the server that RealStart set up: its first
        // start drops every view and makes again those of the plugins' ViewsInCode sheets, the tenants' view among them.
        [Fact]
        public void TenantsRuleValidatesAfterTheFirstStart()
        {
            var rule = "{\"configurationProfileInfo\":{\"monitoringEntityConfigId\":2,\"name\":\"Track all tenants\"},"
                + "\"managementProfiles\":[{\"itemId\":1,\"name\":\"all tenants\",\"filter\":\"[]\",\"toInclude\":true}]}";
            var answer = real.Client.PostAsync("/api/entity/tracker/validateRule", new StringContent(rule, Encoding.UTF8, "application/json")).Result;
            Assert.Equal("Success", (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["status"]);
        }

        // A mailbox rule (monitoring entity config 4, over ExchangeUserView) on the tenant that RealStart added, after its
        // Exchange sync: api/entity/stats/get counts, on the tenant's scope, every mailbox of the Mailboxes report.
        [Fact]
        public void MailboxRuleTracksTheMailboxesOfTheExchangeSync()
        {
            var client = real.Client;
            var tenant = DirectoryCollectionTests.TenantId(client);
            Assert.Equal("Success", (string)JObject.Parse(client.GetStringAsync("/office365/tenant/management/enableAdvanceReporting?tenantId=" + tenant).Result)["status"]);
            DirectoryCollectionTests.Collect(client, "ExchangeSyncJob", tenant);
            var mailboxes = (int)JObject.Parse(client.PostAsync("/api/reports/default?reportId=8201&pageIndex=1&pageSize=10&getCount=true",
                new StringContent("{}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["pagedList"]["TotalCount"];
            Assert.Equal(2, mailboxes);

            var rule = "{\"configurationProfileInfo\":{\"ScopeType\":1,\"ScopeId\":" + tenant + ",\"monitoringEntityConfigId\":4,\"name\":\"Track all mailboxes\"},"
                + "\"managementProfiles\":[{\"itemId\":1,\"name\":\"all mailboxes\",\"filter\":\"[]\",\"toInclude\":true,"
                + "\"filterPersistentModel\":\"Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserView\"}]}";
            var answer = client.PostAsync("/api/entity/tracker/createRule", new StringContent(rule, Encoding.UTF8, "application/json")).Result;
            Assert.Equal("Success", (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["status"]);
            // The rule runs as a management task after the answer.
            int? Tracked() => (int?)JArray.Parse(client.GetStringAsync("/api/entity/stats/get").Result)
                .Single(a => (int)a["MonitoringEntityConfigId"] == 4)["TrackingEntities"]?["1"]?[tenant.ToString()];
            for (var i = 0; i < 60 && Tracked() != mailboxes; i++) Thread.Sleep(1000);
            Assert.Equal(mailboxes, Tracked());
        }
    }
}
