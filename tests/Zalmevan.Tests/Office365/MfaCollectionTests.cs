using System.Linq;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Xunit;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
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
        private readonly OnlineServicesStart online;

        public MfaCollectionTests(ProductStart start, OnlineServicesStart online) => this.online = online;

        [Fact]
        public void RegistrationDetailsAndMethodsOfTheDirectoryUsersAreCollected()
        {
            var tenantId = DirectoryManagementFunctionTests.Tenant(online);
            using (DelegationContext.App)
            {
                var tenant = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantId", tenantId));
                tenant.AdvancedReporting = true;
                Assert.True(DBService.Update(tenant));
                ScopeInfoCache<TenantInfo>.Initialize();
            }
            DirectoryManagementFunctionTests.RunTask("AzureSyncJob", tenantId);
            DirectoryManagementFunctionTests.RunTask("MFASyncJob", tenantId);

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

        // A registration detail as Graph sends it for an MFA-capable user whose one method is the Authenticator app (push),
        // as the directory's admin above: the app is a strong method, so the user is rated strong.
        [Fact]
        public void AnAuthenticatorPushUserIsRatedStrong()
        {
            var detail = JsonConvert.DeserializeObject<UserMfaRegistrationDetail>(@"{ ""isMfaCapable"": true, ""methodsRegistered"": [ ""microsoftAuthenticatorPush"" ],
                ""defaultMfaMethod"": ""microsoftAuthenticatorPush"", ""systemPreferredAuthenticationMethods"": [] }");
            detail.Transform();
            Assert.Equal((int)SecurityLevel.strong, detail.securityLevel);
        }
    }
}
