using System;
using Xunit;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class AzureAppInfoTests
    {
        public AzureAppInfoTests(ProductStart start) { }

        // Storing a tenant's app again (Persist with isTenantBasedApp) replaces the tenant's stored app and drops its
        // sign-in record; another tenant's sign-in record for an app of the same name stays.
        [Fact]
        public void StoringATenantsAppAgainKeepsAnotherTenantsSignIn()
        {
            var name = "app-" + Guid.NewGuid().ToString("N");
            Guid tenant = Guid.NewGuid(), otherTenant = Guid.NewGuid();
            using (DelegationContext.App)
            {
                var app = new AzureAppInfo(tenant, name, Guid.NewGuid().ToString(), "https://graph.microsoft.com", true, true);
                app.Persist(true);
                var otherSignIn = new AzureAppAuthInfo
                {
                    appName = name, tenantId = otherTenant, appClientId = Guid.NewGuid(), appAuthorizerId = Guid.NewGuid(), tenantName = "fabrikam.example",
                    accessToken = "token", refreshToken = "refresh", idToken = "id", tokenValidity = DateTimeOffset.UtcNow.AddHours(1).UtcTicks, updateTime = DateTime.UtcNow
                };
                AzureAppAuthInfoCache.Put(otherSignIn);
                var newApp = new AzureAppInfo(tenant, name, Guid.NewGuid().ToString(), "https://graph.microsoft.com", true, true);
                try
                {
                    newApp.Persist(true);

                    Assert.Contains(otherSignIn, AzureAppAuthInfoCache.Items);
                }
                finally
                {
                    AzureAppAuthInfoCache.RemoveOldAuthInfo(otherSignIn);
                    DBService.Delete(app);
                    DBService.Delete(newApp);
                    AzureAppInfo.Items.Remove(name);
                }
            }
        }
    }
}
