using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CloudStorage;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;
using Csom = Microsoft.SharePoint.Client;
using SpoTenant = Microsoft.Online.SharePoint.TenantAdministration.Tenant;
using SharingCapabilities = Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities;
using SiteCreationProperties = Microsoft.Online.SharePoint.TenantAdministration.SiteCreationProperties;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace Zalmevan.Tests.SharePoint
{
    /// <summary>
    /// SharePoint through the stand-ins: the tenant of the stand-in's directory (Example Org, whose SharePoint is
    /// exampleorg.sharepoint.com by Graph's sites/root) with its service application as the tenant set-up leaves it
    /// (the seeded app registration, its secret and a certificate of its own for MSAL); the sites are the CSOM
    /// stand-in's.
    /// </summary>
    [Collection("Product start")]
    public class SharePointCollectorTests : IClassFixture<OnlineServicesStart>
    {
        private readonly OnlineServicesStart online;

        public SharePointCollectorTests(ProductStart start, OnlineServicesStart online) => this.online = online;

        static int Tenant()
        {
            var guid = Guid.Parse("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60");
            using (DelegationContext.App)
            {
                var tenant = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Eq("TenantGuid", guid));
                var id = tenant?.TenantId ?? SequenceIdGenerator.GetNextInt<TenantInfo>();
                if (tenant == null)
                {
                    Assert.True(DBService.Insert(new TenantInfo
                    {
                        TenantId = id, ScopeId = id, TenantGuid = guid, ScopeGuid = guid, TenantFriendlyName = "Example Org",
                        TenantName = "exampleorg.onmicrosoft.com", TenantConfigureTime = DateTime.UtcNow
                    }));
                    ScopeInfoCache<TenantInfo>.Initialize();
                }
                using var key = RSA.Create(2048);
                var certificate = new CertificateRequest("CN=appcert", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                System.IO.File.WriteAllBytes(Plugin.Office365.configDirectory + "\\" + id + "\\" + ServiceApplicationType.ZalmevanServiceApplication.CertName + ".pfx", certificate.Export(X509ContentType.Pfx, "cert-key-1"));
                ServiceApplicationInfoCache.Persist(new ServiceAppInfo
                {
                    tenantId = id, tenantName = "exampleorg.onmicrosoft.com", displayName = "Reporting portal", clientId = Guid.Parse("f6000000-0000-4000-8000-000000000001"),
                    tenantGuid = guid, key = "portal-secret-1", certKey = "cert-key-1", keyValidity = DateTime.UtcNow.AddYears(1), status = "OK", version = "1",
                    createdOn = DateTime.UtcNow, updatedOn = DateTime.UtcNow, serviceAppType = (int)ServiceApplicationName.ZalmeVanServiceApplication
                });
                return id;
            }
        }

        // Jobs 23 and 14: the storage set-up (office365/spoStorage/setupSpoStorage, a new site) creates its site under
        // the host that Graph names, through the CSOM stand-in; a collector run (its certificate token from the
        // sign-in stand-in through MSAL) then writes that site into the SharePoint site rows.
        [Fact]
        public void SiteCreatedByTheStorageSetUpIsCollectedIntoTheSiteRows()
        {
            var id = Tenant();
            var title = "Reports " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var setup = new SpoStorageObjects
            {
                SpoStorageInfo = new SpoStorageInfo { SiteTenantId = id, SiteTitle = title, SiteOwner = "admin@example.org" },
                SpoStorageSetupProperties = new SpoStorageSetupProperties { SetupType = SetupType.CreateNew, IsInitialSetup = true }
            };
            using (DelegationContext.App)
                Assert.Equal(ApiResponse.SUCCESS_CODE, ((ApiResponse)new SharePointStorageController().SetupSpoStorage(setup)).statusCode);
            var url = "https://exampleorg.sharepoint.com/sites/" + title.Replace(" ", "");
            Assert.Equal(url, setup.SpoStorageInfo.SiteUrl);

            TaskResult result;
            using (DelegationContext.App)
            {
                var task = TaskInfo.Get<SharePointSyncJob>(id, 0);
                task.PrepareNew(0, "SharePoint");
                using (TaskContext.SetTaskContext(task))
                {
                    // As SharePointSyncJob.Start runs the collector (before its entity tracking step).
                    var collector = new DataCollector(id);
                    collector.MarkInitialization();
                    result = collector.Collect(false);
                    collector.MarkCompletion();
                }
            }

            Assert.True(result.isSuccess);
            using (DelegationContext.App)
            {
                var site = DBService.FetchDatabaseItems<SpoSite>(Restrictions.Eq("tenantId", id)).Last(s => s.url == url);
                Assert.Equal(title, site.title);
                Assert.Equal("admin@example.org", site.owner);
            }
        }

        // Job 33 behind the licence check (the executor that api/management/action/selective hands a function to): a list and its settings,
        // a document library with a folder and files in it, its permissions and version limits, a site group's members, owner, settings and sharing, a site's and a OneDrive's admins, a site's sharing
        // and hub, a site's deletion, restore and purge, its recycle bin, and the tenant's OneDrive retention, sharing, quota, blocked types, file requests and access groups are changed
        // through their management rows and read back in the CSOM stand-in; what the stand-in refuses (a list, library or group title the site holds already, a retention outside 30-3650 days, a version limit over
        // 50000, a hub it lacks, a restore of a site not deleted, OneDrive sharing wider than SharePoint's, a list or group it lacks, someone the people picker doesn't find) ends in the task's error;
        // so do a folder under a path the site lacks, a permission on a library that inherits its site's, a member, admin, list user or access group to remove that isn't one, and file requests without anyone links.
        [Fact]
        public void ListsGroupsAndOneDriveAreManagedThroughTheirRows()
        {
            var tenantId = DirectoryManagementFunctionTests.Tenant(online);
            Tenant();
            var name = Guid.NewGuid().ToString("N").Substring(0, 8);
            var url = "https://exampleorg.sharepoint.com/sites/team" + name;
            var oneDrive = "https://exampleorg-my.sharepoint.com/personal/erin" + name + "_example_org";
            var hub = "https://exampleorg.sharepoint.com/sites/hub" + name;
            var admin = new Csom.ClientContext("https://exampleorg-admin.sharepoint.com");
            new SpoTenant(admin).CreateSite(new SiteCreationProperties { Url = url, Title = "Team " + name, Owner = "admin@example.org", Template = "STS#3" });
            new SpoTenant(admin).CreateSite(new SiteCreationProperties { Url = oneDrive, Title = "Erin", Owner = "admin@example.org", Template = "SPSPERS" });
            new SpoTenant(admin).CreateSite(new SiteCreationProperties { Url = hub, Title = "Hub " + name, Owner = "admin@example.org", Template = "SITEPAGEPUBLISHING#0" });
            admin.ExecuteQuery();
            Row On(string siteUrl, Row more) => new Row(more) { ["o365.tenant:id"] = tenantId, ["o365.sposite:url"] = siteUrl };
            JsonNode Run(int functionId, Row toUpdate) => DirectoryManagementFunctionTests.Run(functionId, 8301, new Row(), toUpdate);
            void Refused(string message, JsonNode detail)
            {
                Assert.False((bool)detail["isSuccess"]);
                Assert.Equal(message, (string)detail["message"]);
            }
            var web = new Csom.ClientContext(url).Web;

            var list = new Row { ["o365.spolist:title"] = "Tasks " + name, ["o365.spolist:basetemplate"] = 100, ["o365.spolist:description"] = "Open tasks" };
            Assert.True((bool)Run(8310006, On(url, list))["isSuccess"]);
            Assert.Equal("Open tasks", web.Lists.GetByTitle("Tasks " + name).Description);
            Refused("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.", Run(8310006, On(url, list)));
            Assert.True((bool)Run(8310007, On(url, new Row { ["o365.spolist:title"] = "Tasks " + name, ["o365.spolist:hidden"] = true }))["isSuccess"]);
            Assert.True(web.Lists.GetByTitle("Tasks " + name).Hidden);
            foreach (var (id, setting) in new[] { (8310073, "forcecheckout"), (8310074, "excludefromofflineclient"), (8310075, "disablegridediting"), (8310076, "enablemoderation") })
                Assert.True((bool)Run(id, On(url, new Row { ["o365.spolist:title"] = "Tasks " + name, ["o365.spolist:" + setting] = true }))["isSuccess"]);
            var tasks = web.Lists.GetByTitle("Tasks " + name);
            Assert.True(tasks.ForceCheckout && tasks.ExcludeFromOfflineClient && tasks.DisableGridEditing && tasks.EnableModeration);
            Refused($"List 'Minutes' does not exist at site with URL '{url}'.", Run(8310076, On(url, new Row { ["o365.spolist:title"] = "Minutes", ["o365.spolist:enablemoderation"] = true })));
            Assert.True((bool)Run(8310008, On(url, new Row { ["o365.spolist:title"] = "Tasks " + name }))["isSuccess"]);
            Assert.DoesNotContain(web.Lists, l => l.Title == "Tasks " + name);
            Assert.True((bool)Run(8310085, On(url, new Row()))["isSuccess"]);
            Assert.Contains(web.Lists, l => l.Title == "Tasks " + name);
            Assert.True((bool)Run(8310090, On(url, new Row { ["o365.spolist:title"] = "Tasks " + name }))["isSuccess"]);
            Assert.DoesNotContain(web.Lists, l => l.Title == "Tasks " + name);
            var library = new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spolist:description"] = "Signed records" };
            Assert.True((bool)Run(8310018, On(url, library))["isSuccess"]);
            Assert.Equal(Csom.BaseType.DocumentLibrary, web.Lists.GetByTitle("Records " + name).BaseType);
            Refused("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.", Run(8310018, On(url, library)));
            Assert.True((bool)Run(8310019, On(url, new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spolist:forcecheckout"] = true }))["isSuccess"]);
            Assert.True(web.Lists.GetByTitle("Records " + name).ForceCheckout);
            var folder = new Row { ["o365.driveitem:filename"] = "2026", ["o365.driveitem:weburl"] = "/sites/team" + name + "/Records " + name };
            Assert.True((bool)Run(8310021, On(url, folder))["isSuccess"]);
            Assert.Equal("2026", web.GetFolderByServerRelativeUrl("/sites/team" + name + "/Records " + name + "/2026").Name);
            Refused("File Not Found.", Run(8310021, On(url, new Row(folder) { ["o365.driveitem:weburl"] = "/sites/team" + name + "/Minutes" })));
            // A file uploaded from the server's disk into the folder, renamed and deleted; one uploaded into the library's root, and every file of the root deleted.
            var local = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "minutes-" + name + ".txt");
            System.IO.File.WriteAllText(local, "Minutes");
            var upload = new Row { ["o365.permission:targetedpath"] = local, ["o365.driveitem:weburl"] = "/sites/team" + name + "/Records " + name + "/2026" };
            Assert.True((bool)Run(8310080, On(url, upload))["isSuccess"]);
            Assert.True((bool)Run(8310082, On(url, new Row { ["o365.driveitem:weburl"] = upload["o365.driveitem:weburl"] + "/minutes-" + name + ".txt", ["o365.driveitem:filename"] = "approved.txt" }))["isSuccess"]);
            Assert.Equal(7, web.GetFileByServerRelativeUrl(upload["o365.driveitem:weburl"] + "/approved.txt").Length);
            Assert.True((bool)Run(8310083, On(url, new Row { ["o365.driveitem:weburl"] = upload["o365.driveitem:weburl"] + "/approved.txt" }))["isSuccess"]);
            Assert.Empty(web.GetFolderByServerRelativeUrl((string)upload["o365.driveitem:weburl"]).Files);
            Refused("File Not Found.", Run(8310080, On(url, new Row(upload) { ["o365.driveitem:weburl"] = "/sites/team" + name + "/Minutes" })));
            Assert.True((bool)Run(8310081, On(url, new Row { ["o365.permission:targetedpath"] = local, ["o365.spolist:title"] = "Records " + name }))["isSuccess"]);
            Assert.Single(web.Lists.GetByTitle("Records " + name).RootFolder.Files);
            Assert.True((bool)Run(8310084, On(url, new Row { ["o365.driveitem:weburl"] = "/sites/team" + name + "/Records " + name }))["isSuccess"]);
            Assert.Empty(web.Lists.GetByTitle("Records " + name).RootFolder.Files);
            Assert.True((bool)Run(8310022, On(url, new Row { ["o365.driveitem:weburl"] = "/sites/team" + name + "/Records " + name + "/2026" }))["isSuccess"]);
            Assert.Empty(web.Lists.GetByTitle("Records " + name).RootFolder.Folders);
            var members = new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spoweb:permissionlevel"] = 1, ["o365.spolist:members"] = new List<string> { "bob@example.org" } };
            Refused("This operation is not allowed on an object that inherits permissions.", Run(8310023, On(url, members)));
            Assert.True((bool)Run(8310025, On(url, new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spoweb:inheritfromparent"] = false }))["isSuccess"]);
            Assert.True((bool)Run(8310023, On(url, members))["isSuccess"]);
            var records = web.Lists.GetByTitle("Records " + name);
            Assert.Equal("Contribute", records.RoleAssignments.Single(a => a.Member.Title == "bob@example.org").RoleDefinitionBindings.Single().Name);
            var read = new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spoweb:permissionlevel"] = 0, ["o365.spoweb:userid"] = "bob@example.org" };
            Assert.True((bool)Run(8310077, On(url, read))["isSuccess"]);
            Assert.Equal("Read", records.RoleAssignments.Single(a => a.Member.Title == "bob@example.org").RoleDefinitionBindings.Single().Name);
            Assert.True((bool)Run(8310024, On(url, new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spolist:members"] = new List<string> { "bob@example.org" } }))["isSuccess"]);
            Assert.DoesNotContain(records.RoleAssignments, a => a.Member.Title == "bob@example.org");
            Refused("Can not find the principal with id: " + web.SiteUsers.Single(u => u.Email == "bob@example.org").Id, Run(8310077, On(url, read)));
            var versions = new Row { ["o365.spolist:title"] = "Records " + name, ["o365.spolist:versionhistorylimit"] = 1, ["o365.spolist:majorversionlimit"] = 100, ["o365.spolist:expireversionsafterdays"] = 60 };
            Assert.True((bool)Run(8310070, On(url, versions))["isSuccess"]);
            Assert.Equal((100, 60), (records.MajorVersionLimit, records.VersionPolicies.DefaultExpireAfterDays));
            Refused("The major version limit must be between 0 and 50000.", Run(8310070, On(url, new Row(versions) { ["o365.spolist:majorversionlimit"] = 60000 })));
            Assert.Equal(100, records.MajorVersionLimit);
            Assert.True((bool)Run(8310020, On(url, new Row { ["o365.spolist:title"] = "Records " + name }))["isSuccess"]);
            Assert.DoesNotContain(web.Lists, l => l.Title == "Records " + name);

            var group = new Row
            {
                ["o365.sposite:group.title"] = "Reviewers " + name, ["o365.sposite:group.description"] = "Review", ["o365.sposite:group.owner"] = "admin@example.org",
                ["o365.sposite:group.members"] = new List<string> { "admin@example.org" }, ["o365.sposite:group.grouprole"] = 1
            };
            Assert.True((bool)Run(8310010, On(url, group))["isSuccess"]);
            Refused("The specified name is already in use.", Run(8310010, On(url, group)));
            var bob = new Row { ["o365.sposite:group.title"] = "Reviewers " + name, ["o365.sposite:group.members"] = new List<string> { "bob@example.org" }, ["o365.sposite:group.owner"] = "bob@example.org" };
            Assert.True((bool)Run(8310011, On(url, bob))["isSuccess"]);
            Assert.Contains(web.SiteGroups.GetByName("Reviewers " + name).Users, u => u.Email == "bob@example.org");
            Assert.True((bool)Run(8310061, On(url, bob))["isSuccess"]);
            Assert.Equal("bob@example.org", web.SiteGroups.GetByName("Reviewers " + name).OwnerTitle);
            Assert.True((bool)Run(8310060, On(url, bob))["isSuccess"]);
            Assert.DoesNotContain(web.SiteGroups.GetByName("Reviewers " + name).Users, u => u.Email == "bob@example.org");
            Refused("User bob@example.org is not present in the site group", Run(8310060, On(url, bob)));
            // Site access granted through the group (the people picker finds bob), and the group's description and settings.
            Assert.True((bool)Run(8310079, On(url, bob))["isSuccess"]);
            Assert.Contains(web.SiteGroups.GetByName("Reviewers " + name).Users, u => u.Email == "bob@example.org");
            Refused("Please specify at least one user or group to share with.", Run(8310079, On(url, new Row(bob) { ["o365.sposite:group.members"] = new List<string> { "nobody@example.org" } })));
            var settings = new Row { ["o365.sposite:group.title"] = "Reviewers " + name, ["o365.sposite:group.description"] = "Final review", ["o365.sposite:group.allowmemberseditmembership"] = true };
            Assert.True((bool)Run(8310078, On(url, settings))["isSuccess"]);
            Assert.True(web.SiteGroups.GetByName("Reviewers " + name) is { Description: "Final review", AllowMembersEditMembership: true });
            Refused("Group cannot be found.", Run(8310078, On(url, new Row(settings) { ["o365.sposite:group.title"] = "Auditors " + name })));
            Assert.True((bool)Run(8310012, On(url, new Row { ["o365.sposite:group.title"] = "Reviewers " + name }))["isSuccess"]);
            Assert.DoesNotContain(web.SiteGroups, g => g.Title == "Reviewers " + name);

            Assert.True((bool)Run(8310014, On(oneDrive, new Row { ["o365.spoweb:siteadmins"] = new List<string> { "bob@example.org" } }))["isSuccess"]);
            Assert.True(new Csom.ClientContext(oneDrive).Web.SiteUsers.Single(u => u.Email == "bob@example.org").IsSiteAdmin);
            var admins = new Row { ["o365.spoweb:siteadmins"] = new List<string> { "bob@example.org" } };
            Assert.True((bool)Run(8310062, On(url, admins))["isSuccess"]);
            Assert.True(web.SiteUsers.Single(u => u.Email == "bob@example.org").IsSiteAdmin);
            Assert.True((bool)Run(8310063, On(url, admins))["isSuccess"]);
            Assert.False(web.SiteUsers.Single(u => u.Email == "bob@example.org").IsSiteAdmin);
            Refused("The user bob@example.org is not an admin.", Run(8310063, On(url, admins)));

            // The site's sharing, its hub, and the deletion, restore and purge of a site.
            Assert.True((bool)Run(8310069, On(url, new Row { ["o365.spositeproperties:sharingcapability"] = 1 }))["isSuccess"]);
            Assert.Equal(SharingCapabilities.ExternalUserSharingOnly, new SpoTenant(admin).GetSitePropertiesByUrl(url, true).SharingCapability);
            Assert.True((bool)Run(8310067, On(hub, new Row { ["o365.spositeproperties:registerashubsite"] = true }))["isSuccess"]);
            var hubId = new SpoTenant(admin).GetHubSitePropertiesByUrl(hub).ID;
            var join = new Row { ["o365.spositeproperties:registerashubsite"] = true, ["o365.sposite:parenthubsiteid"] = hubId.ToString() };
            Assert.True((bool)Run(8310068, On(url, join))["isSuccess"]);
            Assert.Equal(hubId, new SpoTenant(admin).GetSitePropertiesByUrl(url, true).HubSiteId);
            var stray = Guid.NewGuid();
            Refused($"Hub site {stray} not found.", Run(8310068, On(url, new Row(join) { ["o365.sposite:parenthubsiteid"] = stray.ToString() })));
            Assert.True((bool)Run(8310064, On(hub, new Row()))["isSuccess"]);
            Assert.Equal("Recycled", new SpoTenant(admin).GetDeletedSitePropertiesByUrl(hub).Status);
            Assert.True((bool)Run(8310065, On(hub, new Row()))["isSuccess"]);
            Assert.Equal("Hub " + name, new Csom.ClientContext(hub).Web.Title);
            Refused("Cannot find deleted site " + hub + ".", Run(8310065, On(hub, new Row())));
            Assert.True((bool)Run(8310064, On(hub, new Row()))["isSuccess"] && (bool)Run(8310066, On(hub, new Row()))["isSuccess"]);
            Assert.Throws<Csom.ServerException>(() => new SpoTenant(admin).GetDeletedSitePropertiesByUrl(hub));

            Assert.True((bool)Run(8310017, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:orphanedpersonalsitesretentionperiod"] = 90 })["isSuccess"]);
            Assert.Equal(90, new SpoTenant(admin).OrphanedPersonalSitesRetentionPeriod);
            Refused("The retention period of orphaned personal sites must be between 30 and 3650 days.", Run(8310017, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:orphanedpersonalsitesretentionperiod"] = 10 }));
            Assert.Equal(90, new SpoTenant(admin).OrphanedPersonalSitesRetentionPeriod);
            // OneDrive's sharing, no wider than the tenant's SharePoint sharing, and its storage quota.
            new SpoTenant(admin).SharingCapability = SharingCapabilities.ExternalUserSharingOnly;
            Assert.True((bool)Run(8310071, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:odbsharingcapability"] = 3 })["isSuccess"]);
            Assert.Equal(SharingCapabilities.ExistingExternalUserSharingOnly, new SpoTenant(admin).ODBSharingCapability);
            Refused("The OneDrive sharing capability can't be more permissive than the SharePoint sharing capability.", Run(8310071, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:odbsharingcapability"] = 2 }));
            Assert.True((bool)Run(8310072, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:onedrivestoragequota"] = 5368709120L })["isSuccess"]);
            Assert.Equal(5120, new SpoTenant(admin).OneDriveStorageQuota);
            // OneDrive's blocked file types, its file requests (only with sharing to anyone and anyone links that edit) and the groups its access is restricted to.
            Assert.True((bool)Run(8310086, new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:excludedfileextensionsforsyncclient"] = "exe,bat" })["isSuccess"]);
            Assert.Equal(new[] { "exe", "bat" }, new SpoTenant(admin).ExcludedFileExtensionsForSyncClient);
            var requests = new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:corerequestfileslinkenabled"] = true, ["o365.spotenant:corerequestfileslinkexpirationindays"] = 7 };
            Refused("File Requests can't be enabled due to the following issue(s):  External sharing setting: Not set to 'Anyone.'  Folder permissions: Must be set to 'View, Edit, and Upload.' Please ensure these settings are updated and try again.", Run(8310087, requests));
            new SpoTenant(admin) { SharingCapability = SharingCapabilities.ExternalUserAndGuestSharing, FolderAnonymousLinkType = Microsoft.Online.SharePoint.TenantManagement.AnonymousLinkType.Edit };
            Assert.True((bool)Run(8310087, requests)["isSuccess"]);
            Assert.Equal((true, 7), (new SpoTenant(admin).OneDriveRequestFilesLinkEnabled, new SpoTenant(admin).OneDriveRequestFilesLinkExpirationInDays));
            var securityGroup = Guid.NewGuid().ToString();
            var restriction = new Row { ["o365.tenant:id"] = tenantId, ["o365.spotenant:securitygroup"] = new List<string> { securityGroup } };
            Assert.True((bool)Run(8310088, restriction)["isSuccess"]);
            Assert.Contains(securityGroup, new SpoTenant(admin).AllowSelectSGsInODBListInTenant);
            Assert.True((bool)Run(8310089, restriction)["isSuccess"]);
            Refused($"[\"Group {securityGroup} does not exist.\"]", Run(8310089, restriction));

            // Drive items and their sharing links through Graph (the Graph stand-in's own drives), read back there.
            JsonNode Graph(string path) => online.Graph("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60", path);
            JsonNode Shared(string itemUrl, string part) => Graph("shares/u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(itemUrl)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "/" + part);
            Row Item(string itemUrl, Row more) => new Row(more) { ["o365.tenant:id"] = tenantId, ["o365.driveitem:weburl"] = itemUrl };
            var docs = url + "/Shared Documents";
            Assert.True((bool)Run(8310027, Item(docs, new Row { ["o365.driveitem:filename"] = "Plans" }))["isSuccess"]);
            Assert.True((bool)Run(8310029, Item(docs + "/Plans", new Row { ["o365.driveitem:filename"] = "Plans 2026" }))["isSuccess"]);
            Assert.Equal(0, (int)Shared(docs + "/Plans 2026", "driveItem")["folder"]["childCount"]);
            // A file uploaded under the name of a folder there: Graph refuses the upload, and so does the task.
            Assert.True((bool)Run(8310027, Item(docs, new Row { ["o365.driveitem:filename"] = "Minutes.txt" }))["isSuccess"]);
            var clash = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "upload-" + name, "Minutes.txt");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(clash));
            System.IO.File.WriteAllText(clash, "Plans");
            Refused("The specified item name already exists.", Run(8310028, Item(docs, new Row { ["o365.permission:targetedpath"] = clash })));
            var people = new Row { ["o365.permission:type"] = 1, ["o365.permission:recipients"] = new List<string> { "nobody@example.org" } };
            Refused("The recipient 'nobody@example.org' could not be resolved to a user.", Run(8310033, Item(docs + "/Plans 2026", people)));
            Assert.True((bool)Run(8310033, Item(docs + "/Plans 2026", new Row(people) { ["o365.permission:recipients"] = new List<string> { "carol.chen@example.org" } }))["isSuccess"]);
            var shared = Shared(docs + "/Plans 2026", "driveItem");
            var permissions = Graph("sites/" + shared["parentReference"]["siteId"] + "/drives/" + shared["parentReference"]["driveId"] + "/items/" + shared["id"] + "/permissions");
            Assert.Equal("carol.chen@example.org", (string)permissions["value"].AsArray().Single()["grantedToIdentitiesV2"][0]["user"]["email"]);
            Assert.True((bool)Run(8310041, Item("https://exampleorg-my.sharepoint.com/personal/bob_baker_example_org/Documents", new Row { ["o365.driveitem:filename"] = "Notes " + name }))["isSuccess"]);
            Assert.Equal("Notes " + name, (string)Shared("https://exampleorg-my.sharepoint.com/personal/bob_baker_example_org/Documents/Notes " + name, "driveItem")["name"]);
        }

        // Users added to a site's owners and to its members in one task (SharePointManagement.AddUserToSiteGroupInRootSite,
        // both steps on the task's one instance) go each to their own group.
        [Fact]
        public void UsersAddedToTheOwnersAndTheMembersInOneTaskGoToTheirOwnGroups()
        {
            var tenantId = DirectoryManagementFunctionTests.Tenant(online);
            Tenant();
            var url = "https://exampleorg.sharepoint.com/sites/team" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var admin = new Csom.ClientContext("https://exampleorg-admin.sharepoint.com");
            new SpoTenant(admin).CreateSite(new SiteCreationProperties { Url = url, Title = "Team", Owner = "admin@example.org", Template = "STS#3" });
            admin.ExecuteQuery();

            using (DelegationContext.App)
            using (var task = new ManagementTaskContext(0, 0))
            {
                task.NewItem<SpoSite>(new Row(), new Row());
                task.NewSequence(null, "Add users", 0);
                var site = new SharePointManagement(tenantId, url);
                site.AddUserToSiteGroupInRootSite(0, new List<string> { "bob.baker@example.org" });
                site.AddUserToSiteGroupInRootSite(1, new List<string> { "carol.chen@example.org" });
                Assert.True(site.Execute());
            }

            var web = new Csom.ClientContext(url).Web;
            Assert.Equal(new[] { "bob.baker@example.org" }, web.AssociatedOwnerGroup.Users.Select(u => u.Email).Where(e => e != "admin@example.org"));
            Assert.Equal(new[] { "carol.chen@example.org" }, web.AssociatedMemberGroup.Users.Select(u => u.Email));
        }

        // A report's upload to the SharePoint storage (SpoUploader, with the schedule's name, overwriting): a name
        // written wholly in another script ("\u041e\u0442\u0447\u0451\u0442", "\u0411\u044e\u0434\u0436\u0435\u0442") keeps a folder of its own, so the next such
        // report's overwrite leaves its file.
        [Fact]
        public void ReportNamedInAnotherScriptKeepsItsOwnStorageFolder()
        {
            var id = Tenant();
            var setup = new SpoStorageObjects
            {
                SpoStorageInfo = new SpoStorageInfo { SiteTenantId = id, SiteTitle = "Store " + Guid.NewGuid().ToString("N").Substring(0, 8), SiteOwner = "admin@example.org" },
                SpoStorageSetupProperties = new SpoStorageSetupProperties { SetupType = SetupType.CreateNew, IsInitialSetup = true }
            };
            using (DelegationContext.App)
            {
                Assert.Equal(ApiResponse.SUCCESS_CODE, ((ApiResponse)new SharePointStorageController().SetupSpoStorage(setup)).statusCode);
                Assert.True(CloudStorageManager.UpdateCloudStorageInfo(CloudPlatform.SHAREPOINT, id, setup.SpoStorageInfo));
                Assert.True(new SharePointCloudPlatform(id).CreateList(SharePointCloudPlatform.DefaultZalmeVanLibraryName, Csom.ListTemplateType.DocumentLibrary));
                string Upload(string name, string file)
                {
                    var folder = System.IO.Directory.CreateTempSubdirectory().FullName;
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, file), "a,b");
                    return new SharePointOperations().UploadFileWithSharingLink(id, name, folder, ModulesEnum.TeamsBotReport, SubModulesEnum.TeamsBotReports,
                        DateTime.UtcNow, new SharingLinkInfo { Scope = SharingLinkScope.Specific }, true).UploadUrl;
                }
                var first = Upload("\u041e\u0442\u0447\u0451\u0442", "a.csv");
                Upload("\u0411\u044e\u0434\u0436\u0435\u0442", "b.csv");
                Assert.EndsWith("/\u041e\u0442\u0447\u0451\u0442", first);
                Assert.Contains(new SharePointCloudPlatform(id).ListFiles(first).OfType<Csom.File>(), f => f.Name == "a.csv");
            }
        }

        // Files uploaded to a tenant's own storage site, not the product site, are listed (for a Teams message) with
        // the address of that site.
        [Fact]
        public void FilesOnATenantSiteAreListedWithThatSite()
        {
            using (DelegationContext.App)
            {
                var id = SequenceIdGenerator.GetNextInt<TenantInfo>();
                Assert.True(CloudStorageManager.UpdateCloudStorageInfo(CloudPlatform.SHAREPOINT, id,
                    new SpoStorageInfo { SiteTenantId = id, SiteScope = SiteScope.TenantLevel, SiteUrl = "https://fabrikam.sharepoint.com/sites/Store" }));
                var upload = new SpoUploaderResponse(true, "Success", "Data Store/TeamsBotReport/TeamsBotReports/Users",
                    new Dictionary<string, SharingLinkCreationResponse> { ["Users.csv"] = new SharingLinkCreationResponse(true, "https://fabrikam.sharepoint.com/:x:/s/Store/a", "Success") });

                var file = Assert.Single(upload.GetSPOFileInfoList(id, (tenantId, webLocation) => webLocation));
                Assert.Equal("https://fabrikam.sharepoint.com/sites/Store/Data Store/TeamsBotReport/TeamsBotReports/Users/Users.csv", file.WebLocation);
            }
        }
    }

    [Collection("Product start")]
    public class SharePointStartedServerTests
    {
        private readonly RealStart start;

        public SharePointStartedServerTests(RealStart start) => this.start = start;

        private int Sites(string title) => DirectoryCollectionTests.Rows(start.Client, 8301,
            new JsonObject { ["easyFilterForServer"] = new JsonArray(new JsonObject { ["id"] = 830103, ["condition"] = 86, ["value"] = title }) }).Count;

        /// <summary>Runs SharePoint collections (api/task/execute; one that a set-up queued may be running) until the site report holds the title.</summary>
        private void CollectUntil(int tenantId, string title)
        {
            for (var i = 0; i < 60 && Sites(title) != 1; i++, Thread.Sleep(2000))
                start.Client.GetStringAsync("/api/task/execute/SharePointSyncJob/" + tenantId).Wait();
        }

        // Jobs 23, 14 and 33 on the tenant that RealStart added, with advanced reporting and management turned on: the
        // storage set-up's new site (office365/spoStorage/setupSpoStorage) is collected into the SharePoint Sites report
        // (8301); renaming it through api/management/action/multiRowsEdit changes its title in the CSOM stand-in, which
        // the next collection brings into the report.
        [Fact]
        public void SiteIsCollectedIntoTheSiteReportAndItsRenameAfterTheNextCollection()
        {
            var client = start.Client;
            var tenantId = DirectoryCollectionTests.TenantId(client);
            client.DefaultRequestHeaders.Remove("ZalmeVan-PortalData");
            client.DefaultRequestHeaders.Add("ZalmeVan-PortalData", "{\"productIds\":[1]}");
            Assert.Equal("Success", (string)JsonNode.Parse(client.GetStringAsync("/office365/tenant/management/enableAdvanceReporting?tenantId=" + tenantId).Result)["status"]);
            Assert.Equal("true", client.GetStringAsync($"/office365/serviceApps/enableModule?tenantId={tenantId}&module=64").Result);
            var title = "Board " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var setup = new JsonObject
            {
                ["SpoStorageInfo"] = new JsonObject { ["SiteTenantId"] = tenantId, ["SiteTitle"] = title, ["SiteOwner"] = RealStart.Admin },
                ["SpoStorageSetupProperties"] = new JsonObject { ["SetupType"] = 0, ["IsInitialSetup"] = true }
            };
            var made = JsonNode.Parse(client.PostAsync("/office365/spoStorage/setupSpoStorage", new StringContent(setup.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            var url = (string)made["data"]["SiteUrl"];

            CollectUntil(tenantId, title);
            Assert.Equal(1, Sites(title));

            var rename = new JsonArray(new JsonObject
            {
                ["data"] = new JsonObject { ["830102"] = tenantId, ["830104"] = url },
                ["toUpdate"] = new JsonObject { ["830103"] = new JsonObject { ["newValue"] = title + " renamed" } }
            });
            Assert.Equal("true", client.PostAsync("/api/management/action/multiRowsEdit?reportId=8301", new StringContent(rename.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            CollectUntil(tenantId, title + " renamed");
            Assert.Equal(1, Sites(title + " renamed"));
            Assert.Equal(0, Sites(title));
        }
    }
}
