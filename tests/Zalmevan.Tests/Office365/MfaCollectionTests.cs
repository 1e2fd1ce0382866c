using System.Linq;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    /// <summary>
    /// Job 14's MFA collection (MFASyncJob, advanced reporting on) on the tenant of the stand-in's directory, after
    /// its Entra collection: Graph's registration details of every user (reports/authenticationMethods/
    /// userRegistrationDetails) and, through $batch, the authentication methods of those registered.
    /// </summary>
    [Collection("Product start")]
    public class MfaCollectionTests : IClassFixture<OnlineServicesStart>
    {
        public MfaCollectionTests(ProductStart start, OnlineServicesStart online) { }

        /// <summary>A run of the job for the tenant, once the one before it (or one the collection started) has ended.</summary>
        private static void Run(string job, int tenantId)
        {
            UserScopeCache.RemoveProfile(DirectoryManagementFunctionTests.Admin.id);
            using (DelegationContext.User(DirectoryManagementFunctionTests.Admin.id))
            {
                // A run that an earlier test process ended midway is left in preparation (TaskInfo's start).
                if (TaskInfo.Get(job, tenantId) is { runStatus: (int)Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Preparation } left) left.SetIdleStatus();
                for (var i = 0; i < 600 && TaskInfo.Get(job, tenantId) is { runStatus: not 1 }; i++) Thread.Sleep(100);
                var before = TaskInfo.Get(job, tenantId)?.triggerCount ?? 0;
                Assert.True(TaskManager.Run(job, tenantId, DirectoryManagementFunctionTests.Admin.id).isSuccess);
                for (var i = 0; i < 600; i++, Thread.Sleep(100))
                    if (TaskInfo.Get(job, tenantId) is { runStatus: 1 } info && info.triggerCount != before) break;
            }
        }

        [Fact]
        public void RegistrationDetailsAndMethodsOfTheDirectoryUsersAreCollected()
        {
            var tenantId = DirectoryManagementFunctionTests.Tenant();
            using (DelegationContext.App)
            {
                var tenant = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantId", tenantId));
                tenant.AdvancedReporting = true;
                Assert.True(DBService.Update(tenant));
                ScopeInfoCache<TenantInfo>.Initialize();
            }
            Run("AzureSyncJob", tenantId);
            Run("MFASyncJob", tenantId);

            using (DelegationContext.App)
            {
                // The rows of the last collection (its partition).
                var registered = DBService.FetchDatabaseItems<UserMfaRegistrationDetail>(Restrictions.Eq("tenantId", tenantId)).GroupBy(r => r.partitionId).MaxBy(p => p.Key).ToList();
                Assert.True(registered.Single(r => r.userPrincipalName == "admin@example.org").isMfaRegistered);
                Assert.False(registered.Single(r => r.userPrincipalName == "bob.baker@example.org").isMfaRegistered);
                var methods = DBService.FetchDatabaseItems<UserAuthenticationMethodDetail>(Restrictions.Eq("tenantId", tenantId)).GroupBy(m => m.partitionId).MaxBy(p => p.Key).ToList();
                Assert.Equal("SoftwareTokenActivated", methods.Single(m => m.displayName == "Ada's phone").deviceTag);
            }
        }
    }
}
