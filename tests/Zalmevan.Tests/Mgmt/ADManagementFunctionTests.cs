using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Mgmt.Functions;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace Zalmevan.Tests.Mgmt
{
    /// <summary>
    /// AD management (job 34) on the domain stand-in's domain (corp.example.local), added as api/ADUsnPws/values adds
    /// it and with management turned on: a user's department and title changed through multiRowsEdit on the AD users
    /// report, and a computer disabled through the AD computers report, are at the domain controller; the functions that api/management/action/selective stops before at its
    /// licence check, run where the route hands them on (its executor), create a group and a user, refuse a name in use,
    /// move the user to another OU and delete the group.
    /// </summary>
    [Collection("Product start")]
    public class ADManagementFunctionTests
    {
        private const string Domain = "DC=corp,DC=example,DC=local";
        private static readonly Account Admin = DirectoryManagementFunctionTests.Admin;

        public ADManagementFunctionTests(ProductStart start) { }

        /// <summary>The domain as adding it leaves it, with management turned on (ActiveDirectory/serviceApps/enableModule).</summary>
        internal static int AddedDomain()
        {
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(Admin));
            using (new SignedInRequest(Admin.id))
            using (MicroserviceContext.ForProduct(101))
            {
                if (DBService.FetchDatabaseFirstItem<AdTenantInfo>(Restrictions.Eq("TenantName", "corp.example.local")) == null)
                {
                    AlignDomainIds();
                    Assert.Null(SignInController.SetDomainDetails(new AdExecutionParams { DomainName = "corp.example.local", UserName = "Administrator", password = "Zalmevan#Admin1", moduleMode = ADModuleType.CommonMode }));
                }
                var id = DBService.FetchDatabaseFirstItem<AdTenantInfo>(Restrictions.Eq("TenantName", "corp.example.local")).TenantId;
                Assert.True(AdTenantInfo.EnableModule(id, ADModuleType.ManagementMode));
                return id;
            }
        }

        /// <summary>
        /// The product keeps a domain's id (AdTenantInfo's, from its sequence) and its ADDomains row's id (an identity) equal
        /// by adding both together; other tests of this shared start store rows of either alone, so the one behind is
        /// brought up to the other before the add.
        /// </summary>
        private static void AlignDomainIds()
        {
            int Spare()
            {
                var row = new ADDomains { DomainName = "spare.example.com" };
                Assert.True(DBService.Insert(row));
                DBService.Delete(row);
                return row.id;
            }
            var tenantId = SequenceIdGenerator.GetNextInt<AdTenantInfo>();
            var rowId = Spare();
            while (rowId < tenantId) rowId = Spare();
            while (tenantId < rowId) tenantId = SequenceIdGenerator.GetNextInt<AdTenantInfo>();
        }

        /// <summary>An object of the domain controller, read with the domain's administrator.</summary>
        private static SearchResult Find(string filter)
        {
            using var root = new DirectoryEntry("LDAP://corp.example.local/" + Domain, "Administrator", "Zalmevan#Admin1");
            using var searcher = new DirectorySearcher(root, filter, new[] { "distinguishedName", "department", "title", "userAccountControl", "pwdLastSet" });
            return searcher.FindOne();
        }

        /// <summary>The action as the route's executor runs it for one row; the task's detail (isSuccess, message).</summary>
        private static JsonNode Run(int actionId, int reportId, Row row, Row toUpdate)
        {
            var executorType = typeof(ManagementActionController).Assembly.GetType("Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementActionExecutor");
            using (new SignedInRequest(Admin.id))
            using (MicroserviceContext.ForProduct(101))
            {
                var executor = Activator.CreateInstance(executorType, actionId, toUpdate, null, true);
                var detail = executorType.GetMethod("Execute", new[] { typeof(int), typeof(List<Row>) }).Invoke(executor, new object[] { reportId, new List<Row> { row } });
                return JsonNode.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(detail));
            }
        }

        [Fact]
        public void MultiRowsEditChangesAUserAndDisablesAComputerAtTheDomain()
        {
            var domainId = AddedDomain();
            var edit = new Dictionary<string, object>
            {
                ["data"] = new Row { ["201001"] = domainId, ["201014"] = "CN=Bob Stone,OU=Sales," + Domain, ["201003"] = "bob" },
                ["toUpdate"] = new Row { ["201009"] = new Row { ["newValue"] = "Marketing" }, ["201010"] = new Row { ["newValue"] = "Account Director" } }
            };
            // A computer (reached by its distinguished name) disabled: its userAccountControl gets the disabled bit.
            var disable = new Dictionary<string, object>
            {
                ["data"] = new Row { ["201201"] = domainId, ["201209"] = "CN=WS01,CN=Computers," + Domain, ["201204"] = "WS01$" },
                ["toUpdate"] = new Row { ["201212"] = new Row { ["newValue"] = true } }
            };
            int Control() => Convert.ToInt32(Find("(sAMAccountName=WS01$)").Properties["userAccountControl"][0]);
            using (new SignedInRequest(Admin.id))
            using (MicroserviceContext.ForProduct(101))
            {
                Assert.True((bool)new ManagementActionController().MultiRowsEdit(201501, new List<Dictionary<string, object>> { edit }));
                Assert.True((bool)new ManagementActionController().MultiRowsEdit(201503, new List<Dictionary<string, object>> { disable }));
                for (var i = 0; i < 60 && ((string)Find("(sAMAccountName=bob)").Properties["department"][0] != "Marketing" || (Control() & 2) == 0); i++) Thread.Sleep(500);
            }
            var bob = Find("(sAMAccountName=bob)");
            Assert.Equal("Marketing", (string)bob.Properties["department"][0]);
            Assert.Equal("Account Director", (string)bob.Properties["title"][0]);
            Assert.Equal(2, Control() & 2);
        }

        [Fact]
        public void CreatedObjectsAreMovedAndDeletedAndANameInUseIsRefused()
        {
            var domainId = AddedDomain();
            var name = "Project" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var sales = "LDAP://corp.example.local/OU=Sales," + Domain;

            Assert.True((bool)Run(2016203, 201502, new Row(), new Row
            {
                ["activedirectory.tenant:id"] = domainId, ["activedirectory.group:name"] = name, ["activedirectory.group:samaccountname"] = name,
                ["activedirectory.group:grouptype"] = -2147483646, ["activedirectory.group:groupoupath"] = sales
            })["isSuccess"]);
            var user = new Row
            {
                ["activedirectory.tenant:id"] = domainId, ["activedirectory.user:givenname"] = "Frank", ["activedirectory.user:displayname"] = "Frank " + name,
                ["activedirectory.user:userprincipalname"] = "frank." + name + "@corp.example.local", ["activedirectory.user:samaccountname"] = "frank" + name,
                ["activedirectory.user:password"] = "Frank#Pass1", ["activedirectory.user:useroupath"] = sales, ["activedirectory.user:accountdisabled"] = false
            };
            Assert.True((bool)Run(2016103, 201501, new Row(), user)["isSuccess"]);
            Assert.Equal("CN=Frank " + name + ",OU=Sales," + Domain, (string)Find("(sAMAccountName=frank" + name + ")").Properties["distinguishedName"][0]);

            // The same display name (the new user's CN) again in that OU is refused.
            user["activedirectory.user:samaccountname"] = "frank2" + name;
            var refused = Run(2016103, 201501, new Row(), user);
            Assert.False((bool)refused["isSuccess"], refused.ToJsonString());
            Assert.Contains("The object already exists.", (string)refused["message"]);
            Assert.Null(Find("(sAMAccountName=frank2" + name + ")"));

            // The user moved to the Engineering OU, the group deleted.
            Assert.True((bool)Run(2016110, 201501, new Row { ["201001"] = domainId, ["201014"] = "CN=Frank " + name + ",OU=Sales," + Domain, ["201003"] = "frank" + name },
                new Row { ["activedirectory.user:useroupath"] = "LDAP://corp.example.local/OU=Engineering," + Domain })["isSuccess"]);
            Assert.Equal("CN=Frank " + name + ",OU=Engineering," + Domain, (string)Find("(sAMAccountName=frank" + name + ")").Properties["distinguishedName"][0]);
            Assert.True((bool)Run(2016209, 201502, new Row { ["201101"] = domainId, ["201107"] = "CN=" + name + ",OU=Sales," + Domain }, new Row())["isSuccess"]);
            Assert.Null(Find("(sAMAccountName=" + name + ")"));
        }

        /// <summary>
        /// A user who must change the password at the next logon (pwdLastSet 0), set through the users' update function
        /// not to have to: pwdLastSet at the domain controller no longer holds 0.
        /// </summary>
        [Fact]
        public void ClearingChangePasswordAtNextLogonReachesTheDomain()
        {
            var domainId = AddedDomain();
            var name = "gina" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((bool)Run(2016103, 201501, new Row(), new Row
            {
                ["activedirectory.tenant:id"] = domainId, ["activedirectory.user:givenname"] = "Gina", ["activedirectory.user:displayname"] = "Gina " + name,
                ["activedirectory.user:userprincipalname"] = name + "@corp.example.local", ["activedirectory.user:samaccountname"] = name,
                ["activedirectory.user:password"] = "Gina#Pass12", ["activedirectory.user:useroupath"] = "LDAP://corp.example.local/OU=Sales," + Domain,
                ["activedirectory.user:accountdisabled"] = false
            })["isSuccess"]);
            var dn = "CN=Gina " + name + ",OU=Sales," + Domain;
            using (var entry = new DirectoryEntry("LDAP://corp.example.local/" + dn, "Administrator", "Zalmevan#Admin1"))
            {
                entry.Properties["pwdLastSet"].Value = 0;
                entry.CommitChanges();
            }
            Assert.Equal("0", Find("(sAMAccountName=" + name + ")").Properties["pwdLastSet"][0].ToString());

            var detail = Run(2016102, 201501, new Row { ["201001"] = domainId, ["201014"] = dn, ["201003"] = name },
                new Row { ["activedirectory.user:userchangepwdatnxtlogon"] = false });
            Assert.True((bool)detail["isSuccess"], detail.ToJsonString());
            Assert.NotEqual("0", Find("(sAMAccountName=" + name + ")").Properties["pwdLastSet"][0].ToString());
        }

        /// <summary>
        /// A password expiry date that has passed, set through the users' management class, expires the password at once:
        /// pwdLastSet at the domain controller holds 0, one of the two values (0, -1) a domain controller takes for it.
        /// </summary>
        [Fact]
        public void PassedPasswordExpiryDateExpiresThePassword()
        {
            var domainId = AddedDomain();
            var name = "hugo" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((bool)Run(2016103, 201501, new Row(), new Row
            {
                ["activedirectory.tenant:id"] = domainId, ["activedirectory.user:givenname"] = "Hugo", ["activedirectory.user:displayname"] = "Hugo " + name,
                ["activedirectory.user:userprincipalname"] = name + "@corp.example.local", ["activedirectory.user:samaccountname"] = name,
                ["activedirectory.user:password"] = "Hugo#Pass12", ["activedirectory.user:useroupath"] = "LDAP://corp.example.local/OU=Sales," + Domain,
                ["activedirectory.user:accountdisabled"] = false
            })["isSuccess"]);
            Assert.NotEqual("0", Find("(sAMAccountName=" + name + ")").Properties["pwdLastSet"][0].ToString());

            using (new SignedInRequest(Admin.id))
            using (MicroserviceContext.ForProduct(101))
                new ADUserManagement(new ADTenantMgmt(domainId), "CN=Hugo " + name + ",OU=Sales," + Domain, name).PwdSetExpiryDate(DateTime.Now.AddDays(-1));
            Assert.Equal("0", Find("(sAMAccountName=" + name + ")").Properties["pwdLastSet"][0].ToString());
        }

        /// <summary>
        /// The audit computers' management class (ADComputersEntityManagement, job 13) as the route's executor runs it: an
        /// audit computer of the domain, reached on report 201505 by its scope, machine and domain, is set to configure its
        /// audit automatically.
        /// </summary>
        [Fact]
        public void AnAuditComputerIsSetToConfigureItsAuditAutomatically()
        {
            var domainId = AddedDomain();
            var machineId = new Random().Next(1_000_000, 2_000_000);
            using (DelegationContext.App)
                Assert.True(DBService.Insert(new ADComputersEntity { MachineId = machineId, TenantId = domainId, ScopeType = 50, ScopeId = domainId, Name = "DC01", MachineName = "DC01", IsUnderTracking = true }));
            var detail = Run(2016603, 201505, new Row { ["201701"] = 50, ["201702"] = domainId, ["201703"] = machineId, ["201704"] = domainId },
                new Row { ["activedirectory.auditcomputer:canconfigure"] = true });
            Assert.True((bool)detail["isSuccess"], detail.ToJsonString());
            using (DelegationContext.App)
                Assert.True(DBService.FetchDatabaseFirstItem<ADComputersEntity>(Restrictions.Eq("MachineId", machineId)).IsAutomaticConfigEnabled);
        }
    }
}
