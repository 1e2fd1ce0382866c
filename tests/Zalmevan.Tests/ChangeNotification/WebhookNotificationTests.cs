using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Office365.ChangeNotificationInstance.Controllers;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;
using Notification = Zalmevan.Office365.ChangeNotificationInstance.Data.ChangeNotification;

namespace Zalmevan.Tests.ChangeNotification
{
    [Collection("Product start")]
    public class WebhookNotificationTests
    {
        public WebhookNotificationTests(ProductStart start) { }

        private static WebhookNotificationController Controller(string query, string body)
        {
            var context = new DefaultHttpContext();
            context.Request.QueryString = new QueryString(query);
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            return new WebhookNotificationController { ControllerContext = new ControllerContext { HttpContext = context } };
        }

        // Graph posts a batch of change notifications; each carries the Azure AD tenant as "tenantId". Only those of
        // a tenant the product knows are stored, under the product's own tenant id.
        [Fact]
        public void NotificationsOfAKnownTenantAreStoredUnderItsTenantId()
        {
            const int tenantId = 9101;
            var tenantGuid = Guid.NewGuid();
            var subscriptionId = Guid.NewGuid();
            ScopeInfoCache<TenantInfo>.Initialize();
            ScopeInfoCache<TenantInfo>.Items[tenantId] = new TenantInfo { TenantId = tenantId, TenantGuid = tenantGuid };
            try
            {
                var payload = $@"{{ ""value"": [
                    {{ ""subscriptionId"": ""{subscriptionId}"", ""changeType"": ""created"", ""clientState"": ""state-1"",
                       ""resource"": ""communications/callRecords/c1"", ""tenantId"": ""{tenantGuid}"",
                       ""subscriptionExpirationDateTime"": ""2026-12-16T10:00:00+00:00"",
                       ""resourceData"": {{ ""@odata.type"": ""#microsoft.graph.callRecord"", ""id"": ""c1"" }} }},
                    {{ ""subscriptionId"": ""{subscriptionId}"", ""changeType"": ""created"", ""clientState"": ""state-1"",
                       ""resource"": ""communications/callRecords/c2"", ""tenantId"": ""{Guid.NewGuid()}"" }} ] }}";

                // The tenant is known to the scope cache, which the app context reads.
                using (DelegationContext.App)
                    Assert.Equal("OK", Controller("", payload).Collect());

                var stored = DBService.FetchDatabaseItems<Notification>(Restrictions.Eq(nameof(Notification.subscriptionId), (Guid?)subscriptionId)).ToList();
                var notification = Assert.Single(stored);
                Assert.Equal(tenantId, notification.tenantId);
                Assert.Equal("communications/callRecords/c1", notification.resource);
                Assert.Equal("created", notification.changeType);
                Assert.Equal("state-1", notification.clientState);
            }
            finally
            {
                ScopeInfoCache<TenantInfo>.Items.Remove(tenantId);
            }
        }

        // When a subscription is made, Graph first calls with a validationToken, which must come back as it is.
        [Fact]
        public void TheValidationTokenOfANewSubscriptionIsEchoed()
        {
            Assert.Equal("token 1", Controller("?validationToken=token%201", "").Collect());
        }
    }
}
