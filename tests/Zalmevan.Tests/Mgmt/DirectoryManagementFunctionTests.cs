using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;
using AzureUser = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.User;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace Zalmevan.Tests.Mgmt
{
    /// <summary>
    /// The management functions that api/management/action/selective stops before at its licence check (job 31), run
    /// where the route hands them on (its executor), on the tenant of the stand-in's directory: creating and licensing
    /// a user, creating a group and adding the user to it change the stand-in's directory, and the next collection
    /// brings the licensed user and the membership. (A user the directory doesn't hold: DirectoryManagementTests.)
    /// The Teams, channel, domain, guest, temporary access pass and group expiration functions each make a change that
    /// the stand-in holds (a team's settings, members, owners and roles, a team of a group, its clone, restore and renewal;
    /// private channels, their members, archive and moderation; the groups of the expiration policy), and a change that
    /// it refuses ends in the task's error, Graph's answer.
    /// </summary>
    [Collection("Product start")]
    public class DirectoryManagementFunctionTests : IClassFixture<OnlineServicesStart>
    {
        private const string Sku = "c7df2760-2c81-4ef7-b578-5b5392b571df";
        private readonly OnlineServicesStart online;

        public DirectoryManagementFunctionTests(ProductStart start, OnlineServicesStart online) => this.online = online;

        internal static readonly Account Admin = new Account
        {
            id = 7231, objectId = Guid.NewGuid(), displayName = "Directory Admin", loginName = "directory.admin@example.com",
            isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
        };

        /// <summary>
        /// The tenant of the stand-in's directory as adding it leaves it: configured and enabled, Office 365 and
        /// management turned on, the admin's sign-in of the first app (through the stand-in's sign-in page) and the
        /// service application with its secret.
        /// </summary>
        internal static int Tenant(OnlineServicesStart online)
        {
            var guid = Guid.Parse("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60");
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(Admin));
                var tenant = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantGuid", guid));
                var id = tenant?.TenantId ?? SequenceIdGenerator.GetNextInt<TenantInfo>();
                if (tenant == null)
                    Assert.True(DBService.Insert(tenant = new TenantInfo
                    {
                        TenantId = id, ScopeId = id, TenantGuid = guid, ScopeGuid = guid, TenantFriendlyName = "Example Org",
                        TenantName = "exampleorg.onmicrosoft.com", TenantConfigureTime = DateTime.UtcNow
                    }));
                // Configured and enabled, as adding a tenant leaves it: the admin's tenants and the collection's.
                tenant.IsConfigured = true;
                tenant.CostingStatus = (int)CostingStatus.Enable;
                Assert.True(DBService.Update(tenant));
                ScopeInfoCache<TenantInfo>.Initialize();
                // The tenant's Office 365 service turned on, as adding a tenant does; the admin's tenants are those.
                MicroserviceManager.EnableMicroserviceItems(Office365DelegationControl.Tenant.id, id,
                    new List<int> { (int)MicroserviceType.O365 }, true);
                var info = ScopeInfoCache<TenantInfo>.Get(id);
                info.enabledModules |= (long)Office365ModuleType.ManagementMode;
                ScopeInfoCache<TenantInfo>.Update(info);
                AzureAppAuthInfoCache.Put(new AzureAppAuthInfo
                {
                    appName = AzureAppInfo.FirstApp.name, tenantId = guid, tenantSequenceId = id, tenantName = "exampleorg.onmicrosoft.com", authorizerProfileId = Admin.id,
                    appClientId = Guid.Parse("f6000000-0000-4000-8000-000000000001"), appAuthorizerId = Guid.Parse("a1000000-0000-4000-8000-000000000001"), userEmail = "admin@example.org",
                    accessToken = online.UserToken(guid.ToString(), "admin@example.org", "https://graph.microsoft.com/.default"), refreshToken = "refresh", idToken = "id",
                    tokenValidity = DateTimeOffset.UtcNow.AddHours(1).UtcTicks, updateTime = DateTime.UtcNow
                });
                ServiceApplicationInfoCache.Persist(new ServiceAppInfo
                {
                    tenantId = id, tenantName = "exampleorg.onmicrosoft.com", displayName = "Reporting portal", clientId = Guid.Parse("f6000000-0000-4000-8000-000000000001"),
                    tenantGuid = guid, key = "portal-secret-1",
                    // Directory.ReadWrite.All granted, which makes the collection take the service app's token.
                    permissions = "[{\"resourceAppId\":\"00000003-0000-0000-c000-000000000000\",\"resourceAccess\":[{\"id\":\"19dbc75e-c2e2-444c-a770-ec69d8559fc7\",\"type\":\"Role\"}]}]",
                    keyValidity = DateTime.UtcNow.AddYears(1), status = "OK", version = "1",
                    createdOn = DateTime.UtcNow, updatedOn = DateTime.UtcNow, serviceAppType = (int)ServiceApplicationName.ZalmeVanServiceApplication
                });
                return id;
            }
        }

        /// <summary>The action as the route's executor runs it for one row; the task's detail (isSuccess, message).</summary>
        internal static JsonNode Run(int actionId, int reportId, Row row, Row toUpdate)
        {
            var executorType = typeof(ManagementActionController).Assembly.GetType("Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementActionExecutor");
            using (new SignedInRequest(Admin.id))
            using (MicroserviceContext.ForProduct(1))
            {
                var executor = Activator.CreateInstance(executorType, actionId, toUpdate, null, true);
                var detail = executorType.GetMethod("Execute", new[] { typeof(int), typeof(List<Row>) }).Invoke(executor, new object[] { reportId, new List<Row> { row } });
                return JsonNode.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(detail));
            }
        }

        /// <summary>
        /// A run of a collection task for the tenant by the admin, once the one before it (or one another collection
        /// started) has ended; it returns when this run has ended.
        /// </summary>
        internal static void RunTask(string job, int tenantId, Dictionary<string, object> taskData = null)
        {
            bool Ended(TaskInfo task) => task.runStatus is not ((int)TaskStatus.Running or (int)TaskStatus.Queued or (int)TaskStatus.Preparation);
            // (The admin's tenants are computed again, the tenant being enabled since they were first computed.)
            UserScopeCache.RemoveProfile(Admin.id);
            using (DelegationContext.User(Admin.id))
            {
                // A run that an earlier test process ended midway is left in preparation (TaskInfo's start).
                if (TaskInfo.Get(job, tenantId) is { runStatus: (int)TaskStatus.Preparation } left) left.SetIdleStatus();
                for (var i = 0; i < 600 && TaskInfo.Get(job, tenantId) is { } running && !Ended(running); i++) Thread.Sleep(100);
                var before = TaskInfo.Get(job, tenantId)?.triggerCount ?? 0;
                Assert.True(TaskManager.Run(job, tenantId, Admin.id, null, 0, taskData).isSuccess);
                for (var i = 0; i < 600 && (TaskInfo.Get(job, tenantId) is not { } run || run.triggerCount == before || !Ended(run)); i++) Thread.Sleep(100);
            }
        }

        private JsonNode Directory(string path) => online.Graph("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60", path);

        [Fact]
        public void CreatedLicensedUserJoinsACreatedGroup()
        {
            var tenantId = Tenant(online);
            var name = "erin" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var upn = name + "@example.org";
            var licence = new Row { ["o365.user:assignedlicenses"] = "[{\"skuId\":\"" + Sku + "\"}]", ["o365.user:usagelocation"] = "US" };

            Assert.True((bool)Run(812611, 812501, new Row(), new Row
            {
                ["o365.tenant:id"] = tenantId, ["o365.user:upn"] = upn, ["o365.user:displayname"] = "Erin Evans", ["o365.user:mailnickname"] = name, ["o365.user:accountenabled"] = true,
                ["o365.user:passwordprofile.forcechangepasswordnextsignin"] = true, ["o365.user:passwordprofile.password"] = "Pa55-word!"
            })["isSuccess"]);
            Assert.True((bool)Run(812612, 812501, new Row { ["812001"] = tenantId, ["812003"] = upn }, licence)["isSuccess"]);
            Assert.True((bool)Run(812621, 812502, new Row(), new Row { ["o365.tenant:id"] = tenantId, ["o365.group:displayname"] = "Project " + name, ["o365.group:mailnickname"] = name })["isSuccess"]);
            var groupId = (string)Directory("groups?$filter=displayName eq 'Project " + name + "'")["value"][0]["id"];
            Assert.True((bool)Run(812622, 812502, new Row { ["812101"] = tenantId, ["812102"] = groupId }, new Row { ["o365.group:memberslist"] = new List<string> { upn } })["isSuccess"]);

            var user = Directory("users/" + upn + "?$select=id,assignedLicenses,usageLocation");
            Assert.Equal(Sku, (string)user["assignedLicenses"][0]["skuId"]);
            Assert.Equal("US", (string)user["usageLocation"]);
            Assert.Equal(upn, (string)Directory("groups/" + groupId + "/members?$select=userPrincipalName")["value"][0]["userPrincipalName"]);

            // The next collection (the AzureSyncJob that adding a tenant queues) brings the user, licensed, and the membership.
            RunTask("AzureSyncJob", tenantId);
            using (DelegationContext.App)
            {
                var row = DBService.FetchDatabaseItems<AzureUser>(Restrictions.Eq("tenantId", tenantId)).Single(r => r.userPrincipalName == upn);
                Assert.True(row.isLicensed);
                Assert.Single(DBService.FetchDatabaseItems<DirectoryLink>(Restrictions.Eq("tenantId", tenantId)), l => l.sourceObjectId == Guid.Parse(groupId) && l.targetObjectId == row.objectId);
            }
        }

        /// <summary>An action's task detail when it ended in an error: Graph's message.</summary>
        private static void Done(JsonNode detail) => Assert.True((bool)detail["isSuccess"], detail.ToJsonString());

        /// <summary>Graph's refusal of an id it doesn't hold.</summary>
        private static string NotFound(string id) => "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present.";

        /// <summary>An action's task detail when it ended in an error: Graph's message.</summary>
        private static string Refused(JsonNode detail)
        {
            Assert.False((bool)detail["isSuccess"]);
            return (string)detail["message"];
        }

        [Fact]
        public void TeamsChannelsDomainsGuestsPassesAndExpirationChangeTheDirectory()
        {
            var tenantId = Tenant(online);
            var name = "Project " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Row Of(params (string key, object value)[] values) => values.Append(("o365.tenant:id", tenantId)).ToDictionary(v => v.key, v => v.value);

            // A team (of a new Microsoft 365 group), its description and settings, members and its archive state.
            Done(Run(812631, 812502, new Row(), Of(("o365.teams:displayname", name), ("o365.teams:description", "Plans"), ("o365.teams:visibility", 1), ("o365.teams:owner", "admin@example.org"))));
            var teamId = (string)Directory("groups?$filter=displayName eq '" + name + "'")["value"][0]["id"];
            var team = Of(("o365.teams:id", teamId));
            const string missing = "c0ffee00-0000-4000-8000-000000000000";
            JsonArray Members(string path) => Directory(path + "/members")["value"].AsArray();
            Done(Run(812632, 812502, team, new Row { ["o365.teams:description"] = "Plans for 2027", ["o365.teams:teammembersettings.allowdeletechannels"] = false,
                ["o365.teams:teamguestsettings.allowguestdeletechannels"] = true, ["o365.teams:teamfunsettings.giphycontentrating"] = 0 }));
            Done(Run(812635, 812502, team, new Row { ["o365.teams:memberslist"] = new List<string> { "bob.baker@example.org", "carol.chen@example.org" } }));
            Done(Run(812633, 812502, team, new Row()));
            Assert.Equal("Plans for 2027", (string)Directory("teams/" + teamId)["description"]);
            Assert.True((bool)Directory("teams/" + teamId)["isArchived"]);
            Assert.Contains(Directory("teams/" + teamId + "/members")["value"].AsArray(), m => (string)m["email"] == "bob.baker@example.org");
            var settings = Directory("teams/" + teamId);
            Assert.Equal((false, true, "strict"), ((bool)settings["memberSettings"]["allowDeleteChannels"], (bool)settings["guestSettings"]["allowDeleteChannels"], (string)settings["funSettings"]["giphyContentRating"]));
            // Bob made an owner, then removed as one; Carol removed as a member, and a second time refused.
            Done(Run(812691, 812502, team, new Row { ["o365.teams:userid"] = "bob.baker@example.org", ["o365.teams:roles"] = 1 }));
            Assert.Contains(Members("teams/" + teamId), m => (string)m["email"] == "bob.baker@example.org" && (string)m["roles"][0] == "owner");
            Done(Run(812690, 812502, team, new Row { ["o365.teams:ownerslist"] = new List<string> { "bob.baker@example.org" } }));
            var carol = new Row { ["o365.teams:memberslist"] = new List<string> { "carol.chen@example.org" } };
            Done(Run(812639, 812502, team, carol));
            Assert.DoesNotContain(Members("teams/" + teamId), m => (string)m["email"] is "bob.baker@example.org" or "carol.chen@example.org");
            Assert.Equal(NotFound("a1000000-0000-4000-8000-000000000003"), Refused(Run(812639, 812502, team, carol)));
            // A team of an existing Microsoft 365 group; of a group the directory lacks.
            Done(Run(812692, 812502, new Row(), Of(("o365.teams:groupid", "b2000000-0000-4000-8000-000000000001"))));
            Assert.Equal("Finance Team", (string)Directory("teams/b2000000-0000-4000-8000-000000000001")["displayName"]);
            Assert.Equal(NotFound(missing), Refused(Run(812692, 812502, new Row(), Of(("o365.teams:groupid", missing)))));
            Assert.Equal("Resource 'c0ffee00-0000-4000-8000-000000000000' does not exist or one of its queried reference-property objects are not present.",
                Refused(Run(812632, 812502, Of(("o365.teams:id", "c0ffee00-0000-4000-8000-000000000000")), new Row { ["o365.teams:description"] = "None" })));

            // A channel of the team; a second one of the same name is refused.
            var channel = Of(("o365.teams:id", teamId), ("o365.teams:channel.displayname", "Budget"), ("o365.teams:channel.description", "Numbers"));
            Done(Run(812641, 812502, new Row(), channel));
            Assert.Contains(Directory("teams/" + teamId + "/channels")["value"].AsArray(), c => (string)c["displayName"] == "Budget" && (string)c["description"] == "Numbers");
            Assert.Equal("Channel name already existed, please use other name.", Refused(Run(812641, 812502, new Row(), channel)));
            string ChannelId(string channelName) => (string)Directory("teams/" + teamId + "/channels")["value"].AsArray().First(c => (string)c["displayName"] == channelName)["id"];

            // A private channel with its owner (a shared one of the same name refused), Dan added to it, made an owner and removed; the channel archived
            // (one the team lacks refused); the moderation of Budget.
            Done(Run(812645, 812502, new Row(), Of(("o365.teams:id", teamId), ("o365.teams:channel.displayname", "Board"), ("o365.teams:channel.description", "Private"),
                ("o365.teams:channel.ownerslist", new List<string> { "admin@example.org" }))));
            Assert.Equal("Channel name already existed, please use other name.", Refused(Run(812646, 812502, new Row(), Of(("o365.teams:id", teamId),
                ("o365.teams:channel.displayname", "Board"), ("o365.teams:channel.ownerid", "admin@example.org")))));
            var board = Of(("o365.teams:id", teamId), ("o365.teams:channel.id", ChannelId("Board")));
            Done(Run(812647, 812502, board, new Row { ["o365.teams:channel.memberslist"] = new List<string> { "dan.diaz@example.org" } }));
            Done(Run(812694, 812502, board, new Row { ["o365.teams:channel.userid"] = "dan.diaz@example.org", ["o365.teams:roles"] = 1 }));
            Assert.Contains(Members("teams/" + teamId + "/channels/" + board["o365.teams:channel.id"]), m => (string)m["email"] == "dan.diaz@example.org" && (string)m["roles"][0] == "owner");
            Done(Run(812650, 812502, board, new Row { ["o365.teams:channel.ownerslist"] = new List<string> { "dan.diaz@example.org" } }));
            Assert.Equal("admin@example.org", (string)Members("teams/" + teamId + "/channels/" + board["o365.teams:channel.id"]).Single()["email"]);
            Assert.Equal(NotFound("nobody@example.org"), Refused(Run(812647, 812502, board, new Row { ["o365.teams:channel.memberslist"] = new List<string> { "nobody@example.org" } })));
            var archive = new Row { ["o365.teams:channel.shouldsetspositereadonlyformembers"] = true };
            Done(Run(812695, 812502, board, archive));
            Assert.True((bool)Directory("teams/" + teamId + "/channels/" + board["o365.teams:channel.id"])["isArchived"]);
            Assert.Equal(NotFound("19:none@thread.tacv2"), Refused(Run(812695, 812502, Of(("o365.teams:id", teamId), ("o365.teams:channel.id", "19:none@thread.tacv2")), archive)));
            Done(Run(812697, 812502, Of(("o365.teams:id", teamId), ("o365.teams:channel.id", ChannelId("Budget"))), new Row { ["o365.teams:channel.usernewmessagerestriction"] = 2,
                ["o365.teams:channel.replyrestriction"] = 2, ["o365.teams:channel.allownewmessagefrombots"] = false, ["o365.teams:channel.allownewmessagefromconnectors"] = false }));
            Assert.Equal("moderators", (string)Directory("teams/" + teamId + "/channels/" + ChannelId("Budget"))["moderationSettings"]["userNewMessageRestriction"]);

            // A clone of the team with its settings and channels (of a team the directory lacks refused), deleted, restored and renewed; a team that isn't
            // deleted isn't restored.
            var clone = new Row { ["o365.teams:displayname"] = name + " copy", ["o365.teams:description"] = "Copy", ["o365.teams:mailnickname"] = "copy" + teamId.Substring(0, 6),
                ["o365.teams:visibility"] = 1, ["o365.teams:partstoclone"] = 12L };
            Done(Run(812693, 812502, team, clone));
            Assert.Equal(NotFound(missing), Refused(Run(812693, 812502, Of(("o365.teams:id", missing)), clone)));
            var copy = Of(("o365.teams:id", (string)Directory("groups?$filter=displayName eq '" + name + " copy'")["value"][0]["id"]));
            Assert.Contains(Directory("teams/" + copy["o365.teams:id"] + "/channels")["value"].AsArray(), c => (string)c["displayName"] == "Board");
            Done(Run(812637, 812502, copy, new Row()));
            Done(Run(812698, 812502, copy, new Row()));
            Done(Run(812699, 812502, copy, new Row()));
            Assert.NotNull(Directory("groups/" + copy["o365.teams:id"])["renewedDateTime"]);
            Assert.Equal(NotFound(teamId), Refused(Run(812698, 812502, team, new Row())));

            // A domain's password validity; a domain the tenant doesn't hold.
            var validity = new Row { ["o365.domain:passwordvalidityperiodindays"] = 90 };
            Done(Run(812651, 812502, Of(("o365.domain:id", "example.org")), validity));
            Assert.Equal(90, (int)Directory("domains/example.org")["passwordValidityPeriodInDays"]);
            Assert.Equal("Resource 'unknown.example.net' does not exist or one of its queried reference-property objects are not present.",
                Refused(Run(812651, 812502, Of(("o365.domain:id", "unknown.example.net")), validity)));

            // A guest invited; an address that is none.
            var guest = "g" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@partner.example";
            Row Invitation(string address) => Of(("o365.invitation:inviteduseremailaddress", address), ("o365.invitation:sendinvitationmessage", false), ("o365.invitation:invitedusertype", 2));
            Done(Run(812661, 812501, new Row(), Invitation(guest)));
            Assert.Equal("Guest", (string)Directory("users?$filter=mail eq '" + guest + "'")["value"][0]["userType"]);
            Assert.Equal("The invited user email address is invalid.", Refused(Run(812661, 812501, new Row(), Invitation("not-an-address"))));

            // A temporary access pass of a user; of a user the directory doesn't hold.
            var pass = new Row
            {
                ["o365.userauthenticationmethoddetail:startdatetime"] = DateTime.UtcNow, ["o365.userauthenticationmethoddetail:lifetimeinminutes"] = 120,
                ["o365.userauthenticationmethoddetail:isusableonce"] = true
            };
            Done(Run(812671, 812501, new Row { ["812001"] = tenantId, ["812003"] = "carol.chen@example.org" }, pass));
            Assert.Equal(120, (int)Directory("users/carol.chen@example.org/authentication/temporaryAccessPassMethods")["value"][0]["lifetimeInMinutes"]);
            Assert.Equal("Resource 'nobody@example.org' does not exist or one of its queried reference-property objects are not present.",
                Refused(Run(812671, 812501, new Row { ["812001"] = tenantId, ["812003"] = "nobody@example.org" }, pass)));

            // The tenant's group expiration policy set, a lifetime under 30 days refused, and the policy deleted.
            Row Expiration(int days, int types = 2) => Of(("o365.groupexpiration:grouplifetimeindays", days), ("o365.groupexpiration:alternatenotificationemails", new List<string> { "admin@example.org" }),
                ("o365.groupexpiration:managedgrouptypes", types));
            Done(Run(812681, 812502, new Row(), Expiration(180)));
            var policy = Directory("groupLifecyclePolicies")["value"][0];
            Assert.Equal((180, "All", "admin@example.org"), ((int)policy["groupLifetimeInDays"], (string)policy["managedGroupTypes"], (string)policy["alternateNotificationEmails"]));
            Assert.Equal("Invalid value specified for property 'groupLifetimeInDays' of resource 'GroupLifecyclePolicy'.", Refused(Run(812681, 812502, new Row(), Expiration(10))));
            // The team's group added to the policy of selected groups and removed again; a group the directory lacks refused.
            Done(Run(812681, 812502, new Row(), Expiration(180, 1)));
            Row Groups(string id) => Of(("o365.groupexpiration:grouplist", new List<string> { id }));
            Done(Run(812683, 812502, new Row(), Groups(teamId)));
            Assert.Single(Directory("groups/" + teamId + "/groupLifecyclePolicies")["value"].AsArray());
            Done(Run(812685, 812502, new Row(), Groups(teamId)));
            Assert.Empty(Directory("groups/" + teamId + "/groupLifecyclePolicies")["value"].AsArray());
            Assert.Equal(NotFound(missing), Refused(Run(812683, 812502, new Row(), Groups(missing))));
            Done(Run(812682, 812502, new Row(), Of()));
            Assert.Empty(Directory("groupLifecyclePolicies")["value"].AsArray());

            // The next collection brings the guest into the users (the All Users report).
            RunTask("AzureSyncJob", tenantId);
            using (DelegationContext.App)
            {
                Assert.Single(DBService.FetchDatabaseItems<AzureUser>(Restrictions.Eq("tenantId", tenantId)), u => u.mail == guest);
            }
        }

        // After a collection, a selective full collection of the users (taskData "type" and "isFull", as the 6000.10 patch
        // starts it) clears the tenant's users and collects them all again; the users of another tenant stay.
        [Fact]
        public void SelectiveFullUserCollectionReplacesOnlyTheTenantsUsers()
        {
            var tenantId = Tenant(online);
            RunTask("AzureSyncJob", tenantId);
            var stale = new AzureUser { tenantId = tenantId, objectId = Guid.NewGuid() };
            var other = new AzureUser { tenantId = tenantId + 100000, objectId = Guid.NewGuid() };
            using (DelegationContext.App) Assert.True(DBService.Insert(stale) && DBService.Insert(other));

            RunTask("AzureSyncJob", tenantId, new Dictionary<string, object> { ["type"] = typeof(AzureUser), ["isFull"] = true });
            using (DelegationContext.App)
            {
                var users = DBService.FetchDatabaseItems<AzureUser>(Restrictions.Eq("tenantId", tenantId));
                Assert.DoesNotContain(users, u => u.objectId == stale.objectId);
                Assert.Contains(users, u => u.userPrincipalName == "admin@example.org");
                Assert.Contains(DBService.FetchDatabaseItems<AzureUser>(Restrictions.Eq("tenantId", other.tenantId)), u => u.objectId == other.objectId);
            }
        }

        // The recount of one tenant's links (TestController RecomputeGroupSize) retires and counts only that tenant's links
        // to deleted users; another tenant's link to its deleted user stays live.
        [Fact]
        public void LinkRecountRetiresOnlyTheTenantsLinksToDeletedUsers()
        {
            var tenantId = Random.Shared.Next(700000, 800000);
            using (DelegationContext.App)
            {
                foreach (var tenant in new[] { tenantId, tenantId + 1 })
                {
                    var user = new AzureUser { tenantId = tenant, objectId = Guid.NewGuid(), aad_isDeleted = true };
                    Assert.True(DBService.Insert(user) && DBService.Insert(new DirectoryLink
                    {
                        tenantId = tenant, associationType = DirectoryLinkType.Member.id, sourceObjectId = Guid.NewGuid(), targetObjectId = user.objectId
                    }));
                }
                Assert.Equal(1, LinkManager.RecomputeLinksAndCount(tenantId));
                Assert.False(DBService.FetchDatabaseItems<DirectoryLink>(Restrictions.Eq("tenantId", tenantId + 1)).Single().aad_isDeleted);
            }
        }
    }
}
