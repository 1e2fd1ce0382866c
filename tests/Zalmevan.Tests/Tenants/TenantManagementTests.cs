using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Setup.Tenant.Eums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tenants
{
    [Collection("Product start")]
    public class TenantManagementTests
    {
        public TenantManagementTests(ProductStart start) { }

        // A signed-in super admin schedules the deletion of one of two enabled tenants through
        // office365/tenant/management/delete: the stored tenant is marked for deletion by that admin, and the
        // tenant search (report/search) then finds both tenants by name, highest id first, only the scheduled one marked.
        [Fact]
        public void SignedInSuperAdminSchedulesTheDeletionOfATenant()
        {
            int id, other;
            var name = "tenant-" + Guid.NewGuid().ToString("N");
            var admin = new Account
            {
                id = 7162, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Tenant Admin", loginName = "tenant.admin@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                id = SequenceIdGenerator.GetNextInt<TenantInfo>();
                other = SequenceIdGenerator.GetNextInt<TenantInfo>();
                foreach (var tenantId in new[] { id, other })
                {
                    var guid = Guid.NewGuid();
                    Assert.True(DBService.Insert(new TenantInfo
                    {
                        TenantId = tenantId, ScopeId = tenantId, TenantGuid = guid, ScopeGuid = guid, TenantFriendlyName = name + tenantId, TenantName = name + tenantId,
                        CostingStatus = (int)CostingStatus.Enable, TenantConfigureTime = DateTime.UtcNow, ScheduledDeleteTime = DateTime.UtcNow
                    }));
                }
                ScopeInfoCache<TenantInfo>.Initialize();
            }

            using (new SignedInRequest(admin.id))
            {
                var response = new TenantController().Delete(id);
                Assert.Equal(ApiResponse.SUCCESS, response.status);
                var found = (List<TenantInfo>)((Dictionary<string, object>)new TenantController().Search(name))["tenant"];
                Assert.Equal(new[] { other, id }, found.ConvertAll(t => t.TenantId).ToArray());
                Assert.Equal(new[] { false, true }, found.ConvertAll(t => t.IsDeleteScheduled).ToArray());
            }

            using (DelegationContext.App)
            {
                var stored = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantId", id));
                Assert.True(stored.IsDeleteScheduled);
                Assert.Equal(admin.id, stored.DeleteInitiatedBy);
                Assert.False(DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantId", other)).IsDeleteScheduled);
            }
        }

        // A tenant in management mode is not taken back to report mode: TenantManagement refuses that mode
        // change, and its Execute, whose answer FunctionManager.FinalExecute reports as the task's outcome, is false.
        [Fact]
        public void ARefusedModeChangeFailsTheExecution()
        {
            var name = "tenant-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                var id = SequenceIdGenerator.GetNextInt<TenantInfo>();
                var guid = Guid.NewGuid();
                Assert.True(DBService.Insert(new TenantInfo
                {
                    TenantId = id, ScopeId = id, TenantGuid = guid, ScopeGuid = guid, TenantFriendlyName = name, TenantName = name,
                    CostingStatus = (int)CostingStatus.Enable, TenantConfigureTime = DateTime.UtcNow, ScheduledDeleteTime = DateTime.UtcNow,
                    tenantMode = (long)(TenantMode.ReportMode | TenantMode.ManagementMode)
                }));
                ScopeInfoCache<TenantInfo>.Initialize();

                var management = new TenantManagement(id);
                management.UpdateTenantMode((long)TenantMode.ReportMode);
                Assert.False(management.Execute());
            }
        }
    }
}
