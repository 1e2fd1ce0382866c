using System;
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
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Office365;
using Zalmevan.Tests.Start;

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
        public SharePointCollectorTests(ProductStart start, OnlineServicesStart online) { }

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
