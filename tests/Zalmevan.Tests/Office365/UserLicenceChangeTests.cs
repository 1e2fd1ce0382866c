using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Office365.Mgmt.Functions;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class UserLicenceChangeTests
    {
        public UserLicenceChangeTests(ProductStart start) { }

        /// <summary>Microsoft Graph as the test sees it: every request is kept, the user read answers with its licences.</summary>
        private class GraphEndpoint : HttpMessageHandler
        {
            public readonly List<(HttpMethod method, string path, string body)> requests = new();
            public string user;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                requests.Add((request.Method, request.RequestUri.AbsolutePath, request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(user, Encoding.UTF8, "application/json") };
            }
        }

        // A licence change sets the user's licences to the new set: the direct licences left out of it are removed,
        // and a licence that a group assigns is never removed from the user.
        [Fact]
        public void LicenceChangeAssignsTheNewSetAndRemovesOnlyDirectLicencesLeftOut()
        {
            var userId = Guid.NewGuid().ToString();
            Guid dropped = Guid.NewGuid(), kept = Guid.NewGuid(), byGroup = Guid.NewGuid(), added = Guid.NewGuid();
            var graph = new GraphEndpoint
            {
                user = JsonConvert.SerializeObject(new
                {
                    id = userId,
                    licenseAssignmentStates = new object[]
                    {
                        new { skuId = dropped, assignedByGroup = (string)null, state = "Active" },
                        new { skuId = kept, assignedByGroup = (string)null, state = "Active" },
                        new { skuId = byGroup, assignedByGroup = Guid.NewGuid().ToString(), state = "Active" }
                    }
                })
            };

            using (DelegationContext.App)
            {
                var user = new UserManagement(1, userId);
                user.graphClient = new GraphServiceClient(new HttpClient(graph), new AnonymousAuthenticationProvider(), "https://graph.test/v1.0");

                user.UpdateLicense(JsonConvert.SerializeObject(new[] { new { skuId = kept }, new { skuId = added } }));
                Assert.True(user.Execute());
            }

            Assert.Equal($"/v1.0/users/{userId}", graph.requests[0].path);
            var assign = graph.requests.Single(r => r.method == HttpMethod.Post);
            Assert.Equal($"/v1.0/users/{userId}/assignLicense", assign.path);
            var body = JObject.Parse(assign.body);
            Assert.Equal(new[] { kept, added }, body["addLicenses"].Select(l => (Guid)l["skuId"]));
            Assert.Equal(new[] { dropped }, body["removeLicenses"].Select(id => (Guid)id));
        }
    }
}
