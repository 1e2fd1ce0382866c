using System;
using ActiveDirectory.Operations.Delegation;
using Xunit;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tenants
{
    [Collection("Product start")]
    public class AdDomainManagementTests
    {
        public AdDomainManagementTests(ProductStart start) { }

        // A signed-in super admin makes a stored domain the default one through
        // ActiveDirectory/tenant/management/default/{tenantId}; management/default then answers that domain.
        [Fact]
        public void SignedInSuperAdminSetsTheDefaultDomain()
        {
            int id;
            var admin = new Account
            {
                id = 7163, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Domain Admin", loginName = "domain.admin@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                id = SequenceIdGenerator.GetNextInt<AdTenantInfo>();
                Assert.True(DBService.Insert(new AdTenantInfo
                {
                    TenantId = id, TenantGuid = Guid.NewGuid(), TenantFriendlyName = "domain" + id + ".example.com", TenantName = "domain" + id + ".example.com",
                    ScopeType = ActiveDirectoryDelegationControl.Tenant.id, CostingStatus = (int)CostingStatus.Enable,
                    TenantConfigureTime = DateTime.UtcNow, ScheduledDeleteTime = DateTime.UtcNow
                }));
                ScopeInfoCache<AdTenantInfo>.Initialize();
                UserScopeCache.Initialize();
            }

            using (new SignedInRequest(admin.id))
            {
                Assert.Equal(ApiResponse.SUCCESS, new AdTenantController().Default(id).status);
                Assert.Equal(id, new AdTenantController().Default());
            }
        }
    }
}
