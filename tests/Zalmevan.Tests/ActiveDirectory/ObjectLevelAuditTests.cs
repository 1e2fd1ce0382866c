using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using Xunit;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.ActiveDirectory
{
    /// <summary>
    /// Object-level audit (activedirectory/auditPreConfig/changeObjectLevelAuditConfig, ConfigureObjectLevelAudit1) on the
    /// domain stand-in: the audit rules of config/activedirectory/objectLevelAuditConfig.xls are in the SACLs of the
    /// objects it names at the domain controller, and the domain is marked as configured for audit.
    /// </summary>
    [Collection("Product start")]
    public class ObjectLevelAuditTests
    {
        private const string Domain = "DC=corp,DC=example,DC=local";

        public ObjectLevelAuditTests(ProductStart start) { }

        [Fact]
        public void WritesTheAuditRulesAtTheDomainController()
        {
            var domainId = ADManagementFunctionTests.AddedDomain();
            using (new SignedInRequest(DirectoryManagementFunctionTests.Admin.id))
            using (MicroserviceContext.ForProduct(101))
            {
                var (success, message) = ADAuditPreConfiguration.ConfigureObjectLevelAudit1(domainId);
                Assert.True(success, message);
                Assert.True(ScopeInfoCache<AdTenantInfo>.Get(domainId).ConfigureAudit);
            }
            // The domain stand-in's SecurityIdentifier (the test project also sees the package's, which throws off Windows).
            var sid = typeof(ActiveDirectoryAuditRule).Assembly.GetType("System.Security.Principal.SecurityIdentifier");
            foreach (var dn in new[] { Domain, "CN=Password Settings Container,CN=System," + Domain, "CN=Schema,CN=Configuration," + Domain, "CN=MicrosoftDNS,DC=ForestDNSZones," + Domain })
            {
                using var entry = new DirectoryEntry("LDAP://corp.example.local/" + dn, "Administrator", "Zalmevan#Admin1");
                var rules = entry.ObjectSecurity.GetAuditRules(true, false, sid).Cast<ActiveDirectoryAuditRule>();
                Assert.Contains(rules, r => r.IdentityReference.Value == "S-1-1-0" && r.AuditFlags == AuditFlags.Success
                    && r.ActiveDirectoryRights.HasFlag(ActiveDirectoryRights.WriteProperty) && r.InheritanceType == ActiveDirectorySecurityInheritance.All);
            }
        }
    }
}
