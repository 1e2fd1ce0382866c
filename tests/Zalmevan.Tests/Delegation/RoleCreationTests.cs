using System;
using System.Net.Http;
using System.Text;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Delegation
{
    [Collection("Product start")]
    public class RoleCreationTests
    {
        private readonly RealStart start;

        public RoleCreationTests(RealStart start) => this.start = start;

        // On the started server, the signed-in super admin submits a reader role of the Office 365 portal through
        // api/config/submit (the role's ManagementProfileInfo gets an id of its own) and finds it, with that id, in
        // api/delegation/roles/list.
        [Fact]
        public void SubmittedRoleIsListedWithItsId()
        {
            var name = "Readers " + Guid.NewGuid().ToString("N");
            var type = Uri.EscapeDataString("Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo, Zalmevan.Server");
            var role = "{\"name\":\"" + name + "\",\"profileType\":1,\"moduleType\":2,\"managementProfiles\":[{\"delegationId\":1005,\"toInclude\":true}]}";
            var submit = new HttpRequestMessage(HttpMethod.Post, "/api/config/submit?classTypeInfo=" + type) { Content = new StringContent(role, Encoding.UTF8, "application/json") };
            submit.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            var id = start.Client.SendAsync(submit).Result.Content.ReadAsStringAsync().Result;
            Assert.True(int.Parse(id) > 1000000, id);

            var list = new HttpRequestMessage(HttpMethod.Get, "/api/delegation/roles/list");
            list.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            Assert.Contains("\"id\":" + id + ",\"value\":" + id + ",\"name\":\"" + name + "\"", start.Client.SendAsync(list).Result.Content.ReadAsStringAsync().Result);
        }

        // A role submitted without managementProfiles (no filters yet) is stored as well and gets an id of its own.
        [Fact]
        public void RoleWithoutFiltersIsSubmitted()
        {
            var type = Uri.EscapeDataString("Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo, Zalmevan.Server");
            var role = "{\"name\":\"Empty " + Guid.NewGuid().ToString("N") + "\",\"profileType\":1,\"moduleType\":2}";
            var submit = new HttpRequestMessage(HttpMethod.Post, "/api/config/submit?classTypeInfo=" + type) { Content = new StringContent(role, Encoding.UTF8, "application/json") };
            submit.Headers.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            var id = start.Client.SendAsync(submit).Result.Content.ReadAsStringAsync().Result;
            Assert.True(int.TryParse(id, out var profileId) && profileId > 1000000, id);
        }
    }
}
