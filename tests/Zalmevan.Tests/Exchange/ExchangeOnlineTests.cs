using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using NHibernate.Criterion;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Exchange
{
    /// <summary>
    /// Exchange Online on the started server (RealStart), signed in through the stand-in as the seed's admin, on the
    /// tenant it added: the stand-in's Exchange admin API holds the seed's mailboxes and the organization's audit
    /// configuration.
    /// </summary>
    [Collection("Product start")]
    public class ExchangeStartedServerTests
    {
        private readonly RealStart start;

        public ExchangeStartedServerTests(RealStart start) => this.start = start;

        /// <summary>The added tenant, with advanced reporting on (which brings its Exchange client up).</summary>
        private int Tenant()
        {
            var id = (int)JObject.Parse(start.Client.GetStringAsync("/office365/tenant/report/search?searchStr=").Result)["tenant"][0]["TenantId"];
            Assert.Equal("Success", (string)JObject.Parse(start.Client.GetStringAsync("/office365/tenant/management/enableAdvanceReporting?tenantId=" + id).Result)["status"]);
            return id;
        }

        /// <summary>The row count of the Mailboxes report (8201), with a rule on the primary address when one is given.</summary>
        private long Mailboxes(string address = null)
        {
            var rules = address == null ? "[]" : "[{\"id\":820108,\"condition\":" + (int)ComparisonOperator.EQ + ",\"value\":\"" + address + "\"}]";
            var answer = start.Client.PostAsync("/api/reports/default?reportId=8201&pageIndex=1&pageSize=10&getCount=true",
                new StringContent("{\"easyFilterForServer\":" + rules + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            return (long)JObject.Parse(answer)["pagedList"]["TotalCount"];
        }

        // Job 14: office365/sync/init of the Exchange sync takes the seed's two licensed users' mailboxes into the
        // Mailboxes report.
        [Fact]
        public void ExchangeSyncBringsTheSeedMailboxesIntoTheMailboxReport()
        {
            var tenant = Tenant();
            Assert.Equal("true", start.Client.GetStringAsync("/office365/sync/init?type=ExchangeSyncJob&tenantId=" + tenant).Result);
            // An earlier sync's rows may stand while this one (or the one enableAdvanceReporting queued) replaces them: wait
            // until no run is queued, in preparation or running and the report holds what the sync brings.
            bool Running() => (int?)JObject.Parse(start.Client.GetStringAsync("/api/task/taskInfo/listByTask/ExchangeSyncJob/" + tenant).Result)["runStatus"] is 2 or 3 or 7;
            for (var wait = Stopwatch.StartNew(); (Running() || Mailboxes("bob.baker@example.org") != 1 || Mailboxes() != 2) && wait.Elapsed < TimeSpan.FromMinutes(3); Thread.Sleep(2000)) { }
            Assert.Equal(1, Mailboxes("bob.baker@example.org"));
            Assert.Equal(1, Mailboxes("admin@example.org"));
            Assert.Equal(2, Mailboxes());
        }

        // Job 10: enableAudit turns the organization's unified audit log on in Exchange; checkAuditStatus, which read it
        // off before, reads it back with the opt-in time Exchange recorded.
        [Fact]
        public void EnableAuditTurnsTheAuditLogOnAndCheckAuditStatusReadsItBack()
        {
            var tenant = Tenant();
            Assert.False((bool)JObject.Parse(start.Client.GetStringAsync("/office365/init/checkAuditStatus?tenantId=" + tenant).Result)["isEnabled"]);
            var enabled = JObject.Parse(start.Client.GetStringAsync("/office365/init/enableAudit?tenantId=" + tenant).Result);
            Assert.True((bool)enabled["isEnabled"]);
            Assert.Equal("Enabled", (string)enabled["status"]);
            var status = JObject.Parse(start.Client.GetStringAsync("/office365/init/checkAuditStatus?tenantId=" + tenant).Result);
            Assert.True((bool)status["isEnabled"]);
            Assert.Equal((DateTime)enabled["optInTime"], (DateTime)status["optInTime"]);
        }

        // Job 8: office365/serviceAccounts/create makes the tenant's service account in the directory (and queues the
        // tenant's syncs, Exchange's among them); list shows it, without its password.
        [Fact]
        public void ServiceAccountIsCreatedAndListed()
        {
            var tenant = Tenant();
            Assert.Equal("true", start.Client.GetStringAsync("/office365/serviceAccounts/create?tenantId=" + tenant).Result);
            var account = JArray.Parse(start.Client.GetStringAsync("/office365/serviceAccounts/list").Result).Single(a => (int)a["tenantId"] == tenant);
            Assert.Equal("ServiceAccount_ZalmeVan@example.org", (string)account["accountName"]);
            Assert.Equal("OK", (string)account["status"]);
            Assert.Null((string)account["password"]);
        }
    }

    /// <summary>
    /// Exchange management (job 32) as api/management/action runs it past its licence check, which no pack passes here:
    /// the product's management executor, in this process, against the stand-in (OnlineServicesStart) on the tenant of
    /// its directory, set up as the tenant set-up leaves it with management turned on.
    /// </summary>
    [Collection("Product start")]
    public class ExchangeManagementTests : IClassFixture<OnlineServicesStart>
    {
        private const long Admin = 7241;
        private readonly int tenant;

        public ExchangeManagementTests(ProductStart start, OnlineServicesStart online)
        {
            var guid = Guid.Parse("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60");
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(new Account
                {
                    id = Admin, objectId = Guid.NewGuid(), displayName = "Exchange Admin", loginName = "exchange.admin@example.com",
                    isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
                }));
                var stored = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantGuid", guid));
                tenant = stored?.TenantId ?? SequenceIdGenerator.GetNextInt<TenantInfo>();
                if (stored == null)
                {
                    Assert.True(DBService.Insert(new TenantInfo
                    {
                        TenantId = tenant, ScopeId = tenant, TenantGuid = guid, ScopeGuid = guid, TenantFriendlyName = "Example Org",
                        TenantName = "exampleorg.onmicrosoft.com", TenantConfigureTime = DateTime.UtcNow
                    }));
                    ScopeInfoCache<TenantInfo>.Initialize();
                }
                var info = ScopeInfoCache<TenantInfo>.Get(tenant, false);
                info.AdvancedReporting = info.IsConfigured = true;
                info.enabledModules |= (long)(Office365ModuleType.CommonMode | Office365ModuleType.AdvancedReporting | Office365ModuleType.ManagementMode);
                ScopeInfoCache<TenantInfo>.Update(info);
                ProfileTypeTenantManager.Put("InitialTenantName", ModulesEnum.Office365, "exampleorg", tenant);
                if (ServiceApplicationInfoCache.Get(tenant) == null)
                    ServiceApplicationInfoCache.Persist(new ServiceAppInfo
                    {
                        tenantId = tenant, tenantGuid = guid, clientId = Guid.Parse("f6000000-0000-4000-8000-000000000001"), key = "portal-secret-1",
                        status = "OK", serviceAppType = (int)ServiceApplicationName.ZalmeVanServiceApplication, createdOn = DateTime.UtcNow, updatedOn = DateTime.UtcNow
                    });
                OutlookClient.Initialize(tenant);
            }
        }

        // A mailbox property set on Bob and a distribution list created with Bob as its member are in Exchange at once
        // and in the Mailboxes and Distribution Lists reports after the next sync; the same change on a mailbox that does
        // not exist fails with Exchange's message. So do the rows of the other Exchange classes: a contact, Bob's full
        // access, inbox rule, automatic reply and email apps, a transport rule, a mail-enabled security group (in the
        // Distribution Lists report after the sync) and a dynamic distribution group, each refused where Exchange refuses.
        [Fact]
        public void ManagementActionsReachExchangeAndTheReportsAfterTheNextSync()
        {
            var tag = "Finance-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var list = "ops-" + tag.Substring(8);
            var bob = new Dictionary<string, object> { ["o365.tenant:id"] = tenant, ["o365.mailbox:userprincipalname"] = "bob.baker@example.org", ["o365.mailbox:recipienttypedetails"] = 1 };
            var nobody = new Dictionary<string, object>(bob) { ["o365.mailbox:userprincipalname"] = "nobody@example.org" };

            var changed = Execute(8210001, 8201, new Dictionary<string, object> { ["o365.mailbox:customattribute1"] = tag }, bob);
            Assert.True(changed.isSuccess, changed.message);
            var missing = Execute(8210001, 8201, new Dictionary<string, object> { ["o365.mailbox:customattribute1"] = tag }, nobody);
            Assert.False(missing.isSuccess);
            Assert.Equal("The operation couldn't be performed because object 'nobody@example.org' couldn't be found on 'example.org'.", missing.message);
            var created = Execute(8210002, 8202, new Dictionary<string, object>
            {
                ["o365.tenant:id"] = tenant, ["o365.distributionlist:name"] = list, ["o365.distributionlist:description"] = "Operations",
                ["o365.distributionlist:primarysmtpaddress"] = list + "@example.org", ["o365.distributionlist:member"] = new List<string> { "bob.baker@example.org" }
            }, new Dictionary<string, object>());
            Assert.True(created.isSuccess, created.message);

            using (var exchange = new ExchangeClient(tenant))
            {
                Assert.Equal(tag, exchange.Execute("Get-Mailbox", new Dictionary<string, object> { ["Identity"] = "bob.baker@example.org" }).Single().Properties["CustomAttribute1"].Value);
                Assert.Equal("bob.baker@example.org", exchange.Execute("Get-DistributionGroupMember", new Dictionary<string, object> { ["Identity"] = list }).Single().Properties["PrimarySmtpAddress"].Value);
            }

            // Job 32, the other Exchange classes: each change read back in Exchange, each refusal ending in its message.
            var t = new Dictionary<string, object> { ["o365.tenant:id"] = tenant };
            Dictionary<string, object> With(Dictionary<string, object> a, params (string, object)[] more) { var d = new Dictionary<string, object>(a); foreach (var (k, v) in more) d[k] = v; return d; }
            object Read(string cmdlet, string identity, string property)
            {
                using (var exchange = new ExchangeClient(tenant))
                    return exchange.Execute(cmdlet, new Dictionary<string, object> { ["Identity"] = identity }).First().Properties[property].Value;
            }
            void Refused(int actionId, int reportId, Dictionary<string, object> toUpdate, Dictionary<string, object> source, string message)
            {
                var refused = Execute(actionId, reportId, toUpdate, source);
                Assert.False(refused.isSuccess);
                Assert.Equal(message, refused.message);
            }
            var notFound = "The operation couldn't be performed because object 'nobody@example.org' couldn't be found on 'example.org'.";

            var contact = With(t, ("o365.mailcontact:name", "Partner " + tag), ("o365.mailcontact:displayname", "Partner " + tag), ("o365.mailcontact:externalemailaddress", tag + "@partner.example"), ("o365.mailcontact:firstname", "Pat"));
            Assert.True(Execute(8210008, 8202, contact, new Dictionary<string, object>()).isSuccess);
            Assert.True(Execute(8210009, 8202, new Dictionary<string, object> { ["o365.mailcontact:displayname"] = "Pat " + tag }, With(t, ("o365.mailcontact:primarysmtpaddress", tag + "@partner.example"))).isSuccess);
            Assert.Equal("Pat " + tag, Read("Get-MailContact", tag + "@partner.example", "DisplayName"));
            Refused(8210008, 8202, contact, new Dictionary<string, object>(), $"The name \"Partner {tag}\" is already being used. Please try another name.");

            Assert.True(Execute(8210012, 8201, new Dictionary<string, object> { ["o365.mailbox:userlist"] = new List<string> { "admin@example.org" } }, bob).isSuccess);
            var admin = Read("Get-Mailbox", "admin@example.org", "Name");
            using (var exchange = new ExchangeClient(tenant))
                Assert.Contains(exchange.Execute("Get-MailboxPermission", new Dictionary<string, object> { ["Identity"] = "bob.baker@example.org" }), p => Equals(p.Properties["User"].Value, admin) && p.Properties["AccessRights"].Value.ToString().Contains("FullAccess"));
            Refused(8210012, 8201, new Dictionary<string, object> { ["o365.mailbox:userlist"] = new List<string> { "admin@example.org" } }, nobody, notFound);

            var rule = With(t, ("o365.inboxrule:mailboxguid", Read("Get-Mailbox", "bob.baker@example.org", "Guid").ToString()), ("o365.inboxrule:name", "Invoices " + tag),
                ("o365.inboxrule:conditions", new Dictionary<string, object> { ["SubjectContainsWords"] = "invoice" }), ("o365.inboxrule:actions", new Dictionary<string, object> { ["MarkAsRead"] = true }));
            Assert.True(Execute(8210017, 8201, rule, new Dictionary<string, object>()).isSuccess);
            var ruleIdentity = (string)Read("Get-InboxRule", "bob.baker@example.org\\Invoices " + tag, "Identity");
            Assert.True(Execute(8210020, 8201, new Dictionary<string, object>(), With(t, ("o365.inboxrule:identity", ruleIdentity))).isSuccess);
            Assert.Equal(false, Read("Get-InboxRule", ruleIdentity, "Enabled"));
            Refused(8210017, 8201, rule, new Dictionary<string, object>(), $"An Inbox rule with the name \"Invoices {tag}\" already exists.");

            var reply = new Dictionary<string, object> { ["o365.mailboxautoreplyconfiguration:autoreplystate"] = 1, ["o365.mailboxautoreplyconfiguration:internalmessage"] = "Away " + tag, ["o365.mailboxautoreplyconfiguration:externalaudience"] = 0 };
            Assert.True(Execute(8210029, 8201, reply, bob).isSuccess);
            Assert.Equal("Away " + tag, Read("Get-MailboxAutoReplyConfiguration", "bob.baker@example.org", "InternalMessage"));
            Refused(8210029, 8201, reply, nobody, notFound);

            Assert.True(Execute(8210044, 8201, new Dictionary<string, object> { ["o365.casmailbox:owaenabled"] = false }, bob).isSuccess);
            Assert.Equal(false, Read("Get-CASMailbox", "bob.baker@example.org", "OWAEnabled"));
            Refused(8210044, 8201, new Dictionary<string, object> { ["o365.casmailbox:owaenabled"] = false }, nobody, notFound);

            var transport = With(t, ("o365.transportrule:name", "Tag " + tag), ("o365.transportrule:conditions", new Dictionary<string, object> { ["o365.transportrule:subjectcontainswords"] = "secret" }),
                ("o365.transportrule:actions", new Dictionary<string, object> { ["o365.transportrule:prependsubject"] = "[" + tag + "] " }));
            Assert.True(Execute(8210023, 8202, transport, new Dictionary<string, object>()).isSuccess);
            Assert.True(Execute(8210026, 8202, new Dictionary<string, object>(), With(t, ("o365.transportrule:identity", "Tag " + tag))).isSuccess);
            Assert.Equal("[" + tag + "] ", Read("Get-TransportRule", "Tag " + tag, "PrependSubject"));
            Assert.Equal("Disabled", Read("Get-TransportRule", "Tag " + tag, "State"));
            Refused(8210023, 8202, transport, new Dictionary<string, object>(), $"The name \"Tag {tag}\" is already being used. Please try another name.");

            var security = "sec-" + tag.Substring(8) + "@example.org";
            var group = With(t, ("o365.mailenabledsecuritygroup:name", "Security " + tag), ("o365.mailenabledsecuritygroup:description", "Auditors"), ("o365.mailenabledsecuritygroup:primarysmtpaddress", security));
            Assert.True(Execute(8210033, 8202, group, new Dictionary<string, object>()).isSuccess);
            Assert.True(Execute(8210035, 8202, new Dictionary<string, object> { ["o365.mailenabledsecuritygroup:member"] = new List<string> { "bob.baker@example.org" } }, With(t, ("o365.mailenabledsecuritygroup:primarysmtpaddress", security))).isSuccess);
            Assert.Equal("MailUniversalSecurityGroup", Read("Get-DistributionGroup", security, "RecipientTypeDetails"));
            Assert.Equal("bob.baker@example.org", Read("Get-DistributionGroupMember", security, "PrimarySmtpAddress"));
            Refused(8210033, 8202, group, new Dictionary<string, object>(), $"The name \"Security {tag}\" is already being used. Please try another name.");

            var dynamicGroup = With(t, ("o365.dynamicdistributiongroup:name", "Everyone " + tag), ("o365.dynamicdistributiongroup:primarysmtpaddress", "all-" + tag.Substring(8) + "@example.org"), ("o365.dynamicdistributiongroup:includedrecipients", 1L));
            Assert.True(Execute(8210039, 8202, dynamicGroup, new Dictionary<string, object>()).isSuccess);
            Assert.Equal("MailboxUsers", Read("Get-DynamicDistributionGroup", "Everyone " + tag, "IncludedRecipients"));
            Refused(8210039, 8202, dynamicGroup, new Dictionary<string, object>(), $"The name \"Everyone {tag}\" is already being used. Please try another name.");

            // The mailbox, list and group rows: a shared mailbox made and converted, its litigation hold,
            // forwarding, quotas, send on behalf, address list and archive; the list's owners, members and address list;
            // the dynamic group's owner. A recipient that is none is refused as Exchange refuses it.
            var desk = "desk-" + tag.Substring(8) + "@example.org";
            var deskBox = With(t, ("o365.mailbox:primarysmtpaddress", desk), ("o365.mailbox:displayname", "Desk " + tag), ("o365.mailbox:name", "Desk " + tag));
            var onDesk = new Dictionary<string, object>(bob) { ["o365.mailbox:userprincipalname"] = desk, ["o365.mailbox:recipienttypedetails"] = 4 };
            var ghost = "Couldn't find object \"ghost@example.org\". Please make sure that it was spelled correctly or specify a different object.";
            var bobName = Read("Get-Mailbox", "bob.baker@example.org", "Name");
            var dl = With(t, ("o365.distributionlist:primarysmtpaddress", list + "@example.org"));
            var everyone = With(t, ("o365.dynamicdistributiongroup:primarysmtpaddress", "all-" + tag.Substring(8) + "@example.org"));
            Assert.True(Execute(8210050, 8201, deskBox, new Dictionary<string, object>()).isSuccess);
            Refused(8210050, 8201, deskBox, new Dictionary<string, object>(), $"The name \"Desk {tag}\" is already being used. Please try another name.");
            foreach (var (id, toUpdate, source, cmdlet, identity, property, expected, refusedWith) in new (int, Dictionary<string, object>, Dictionary<string, object>, string, string, string, object, (string, object))[]
            {
                (8210057, new Dictionary<string, object>(), onDesk, "Get-Mailbox", desk, "RecipientTypeDetails", "EquipmentMailbox", default),
                (8210058, new Dictionary<string, object> { ["o365.mailbox:litigationholdduration"] = TimeSpan.FromDays(365).Ticks }, onDesk, "Get-Mailbox", desk, "LitigationHoldEnabled", true, default),
                (8210060, new Dictionary<string, object> { ["o365.mailbox:forwardingaddress"] = "bob.baker@example.org", ["o365.mailbox:delivertomailboxandforward"] = true }, onDesk, "Get-Mailbox", desk, "ForwardingAddress", bobName, ("o365.mailbox:forwardingaddress", "ghost@example.org")),
                (8210063, new Dictionary<string, object> { ["o365.mailbox:prohibitsendquota"] = 2L << 30, ["o365.mailbox:issuewarningquota"] = 1L << 30, ["o365.mailbox:prohibitsendreceivequota"] = 3L << 30 }, onDesk, "Get-Mailbox", desk, "ProhibitSendQuota", "2 GB (2,147,483,648 bytes)", default),
                (8210064, new Dictionary<string, object> { ["o365.mailbox:grantsendonbehalfto"] = new List<string> { "bob.baker@example.org" } }, onDesk, "Get-Mailbox", desk, "GrantSendOnBehalfTo", bobName, ("o365.mailbox:grantsendonbehalfto", new List<string> { "ghost@example.org" })),
                (8210066, new Dictionary<string, object>(), onDesk, "Get-Mailbox", desk, "HiddenFromAddressListsEnabled", true, default),
                (8210068, new Dictionary<string, object>(), onDesk, "Get-Mailbox", desk, "ArchiveStatus", "Active", default),
                (8210072, new Dictionary<string, object> { ["o365.distributionlist:managedby"] = new List<string> { "bob.baker@example.org" } }, dl, "Get-DistributionGroup", list, "ManagedBy", bobName, ("o365.distributionlist:managedby", new List<string> { "ghost@example.org" })),
                (8210076, new Dictionary<string, object> { ["o365.distributionlist:hiddenfromaddresslistsenabled"] = true }, dl, "Get-DistributionGroup", list, "HiddenFromAddressListsEnabled", true, default),
                (8210082, new Dictionary<string, object> { ["o365.dynamicdistributiongroup:managedby"] = "bob.baker@example.org" }, everyone, "Get-DynamicDistributionGroup", "Everyone " + tag, "ManagedBy", bobName, ("o365.dynamicdistributiongroup:managedby", "ghost@example.org"))
            })
            {
                var report = id < 8210070 ? 8201 : 8202;
                var done = Execute(id, report, toUpdate, source);
                Assert.True(done.isSuccess, id + ": " + done.message);
                var read = Read(cmdlet, identity, property);
                Assert.Equal(expected.ToString(), (read is System.Collections.IEnumerable many && read is not string ? many.Cast<object>().Single() : read).ToString());
                if (refusedWith.Item1 != null)
                    Refused(id, report, new Dictionary<string, object>(toUpdate) { [refusedWith.Item1] = refusedWith.Item2 }, source, ghost);
                else
                    Refused(id, report, toUpdate, id == 8210068 ? onDesk : (source == onDesk ? nobody : With(t, ("o365.distributionlist:primarysmtpaddress", "nobody@example.org"))),
                        id == 8210068 ? $"The mailbox Desk {tag} is already enabled for archive." : notFound);
            }
            Assert.True(Execute(8210071, 8202, new Dictionary<string, object> { ["o365.distributionlist:member"] = new List<string> { "bob.baker@example.org" } }, dl).isSuccess);
            using (var exchange = new ExchangeClient(tenant))
                Assert.Empty(exchange.Execute("Get-DistributionGroupMember", new Dictionary<string, object> { ["Identity"] = list }));
            Refused(8210071, 8202, new Dictionary<string, object> { ["o365.distributionlist:member"] = new List<string> { "bob.baker@example.org" } }, With(t, ("o365.distributionlist:primarysmtpaddress", "nobody@example.org")), notFound);

            using (DelegationContext.User(Admin))
            {
                var task = TaskInfo.Get<ExchangeSyncJob>(tenant).PrepareNew(Admin, "Exchange");
                using (TaskContext.SetTaskContext(task))
                    new ExchangeSyncJob().Start(tenant);
            }
            Assert.Equal(1, Count<Mailbox>(8201, "CustomAttribute1", tag));
            Assert.Equal(1, Count<DistributionList>(8202, "PrimarySmtpAddress", list + "@example.org"));
            Assert.Equal(1, Count<DistributionList>(8202, "PrimarySmtpAddress", "sec-" + tag.Substring(8) + "@example.org"));
            Assert.Equal(1, Count<Mailbox>(8201, "PrimarySmtpAddress", desk));

            // Deleting the shared mailbox and the list: gone from Exchange, and a second delete finds nothing.
            foreach (var (id, report, source, identity) in new[] { (8210053, 8201, onDesk, desk), (8210070, 8202, dl, list + "@example.org") })
            {
                Assert.True(Execute(id, report, new Dictionary<string, object>(), source).isSuccess);
                Refused(id, report, new Dictionary<string, object>(), source, $"The operation couldn't be performed because object '{identity}' couldn't be found on 'example.org'.");
            }
        }

        // ManageAutomaticReply made on the tenant and a mailbox's address (not on a MailBoxManagement) reads the mailbox's
        // automatic reply with the mailbox's address and GUID.
        [Fact]
        public void AutomaticReplyMadeOnAnAddressReadsItsMailbox()
        {
            var reply = new Zalmevan.Office365.Mgmt.Functions.Exchange.ManageAutomaticReply(tenant, "bob.baker@example.org").Get();

            Assert.NotNull(reply);
            Assert.Equal("bob.baker@example.org", reply.PrimarySmtpAddress);
        }

        /// <summary>The rows of a report that a signed-in super admin reads, with one rule.</summary>
        private static int Count<T>(int reportId, string property, object value)
        {
            using (new SignedInRequest(Admin))
            {
                var result = (ReportsResult)new ReportsController().reports(reportId, 1, 10, new ReportDetails
                {
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<T>(property, ComparisonOperator.EQ, value) }
                }, getCount: true);
                return ((IPagedList)result.pagedList).CompactItems.Count;
            }
        }

        /// <summary>The product's management executor (what ManagementActionController runs once the licence check passes), run to its end.</summary>
        private static TaskDetail Execute(int actionId, int reportId, Dictionary<string, object> toUpdate, Dictionary<string, object> source)
        {
            using (DelegationContext.User(Admin))
            {
                MicroserviceContext.ForProduct(1);
                var executor = typeof(ManagementTaskContext).Assembly.GetType("Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementActionExecutor");
                var instance = Activator.CreateInstance(executor, BindingFlags.Public | BindingFlags.Instance, null, new object[] { actionId, toUpdate, null, true }, null);
                return (TaskDetail)executor.GetMethod("Execute", new[] { typeof(int), typeof(List<Dictionary<string, object>>) })
                    .Invoke(instance, new object[] { reportId, new List<Dictionary<string, object>> { source } });
            }
        }
    }
}
