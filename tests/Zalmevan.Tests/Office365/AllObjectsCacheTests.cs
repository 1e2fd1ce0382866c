using System;
using Xunit;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class AllObjectsCacheTests
    {
        public AllObjectsCacheTests(ProductStart start) { }

        // The set of a tenant's known directory objects is loaded from the stored objects of that tenant; another
        // tenant's stored object is not known to it.
        [Fact]
        public void ATenantKnowsItsOwnStoredObjectsOnly()
        {
            const int tenantId = 9201, otherTenantId = 9202;
            var tenantGuid = Guid.NewGuid();
            var own = new AzureApplication { tenantId = tenantId, id = Guid.NewGuid() };
            var other = new AzureApplication { tenantId = otherTenantId, id = Guid.NewGuid() };
            ScopeInfoCache<TenantInfo>.Initialize();
            ScopeInfoCache<TenantInfo>.Items[tenantId] = new TenantInfo { TenantId = tenantId, TenantGuid = tenantGuid };
            using (DelegationContext.App)
            {
                try
                {
                    Assert.True(DBService.Insert(own));
                    Assert.True(DBService.Insert(other));

                    var known = new AllObjectsCache(tenantGuid);

                    Assert.True(known.Has(own.id));
                    Assert.False(known.Has(other.id));
                }
                finally
                {
                    DBService.Delete(own);
                    DBService.Delete(other);
                    ScopeInfoCache<TenantInfo>.Items.Remove(tenantId);
                }
            }
        }
    }
}
