using System;
using System.Linq;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Xunit;
using Zalmevan.Office365.SharePoint.Extensions;

namespace Zalmevan.Tests.SharePoint
{
    /// <summary>
    /// The first step of the SharePoint collector (DataCollector.TestSites/GetSites): the tenant's
    /// site collections are listed through the admin site with ExecuteQueryWithRetry, against the
    /// in-memory SharePoint Online of the CSOM stand-in. DataCollector itself can't run here: its
    /// SPOClientContext asks Microsoft Graph for the tenant's SharePoint host, and every query it
    /// sends first fetches a certificate token from Microsoft sign-in, neither of which this machine has.
    /// </summary>
    public class SiteListingTests
    {
        const string AdminUrl = "https://sp4collector-admin.sharepoint.com";

        [Fact]
        public void CollectorListsTheTenantSitesThroughTheAdminSite()
        {
            var sites = new[] { "https://sp4collector.sharepoint.com/sites/finance", "https://sp4collector.sharepoint.com/sites/hr" };
            using (var admin = new ClientContext(AdminUrl))
            {
                var tenantToSetUp = new Tenant(admin);
                foreach (var url in sites)
                    tenantToSetUp.CreateSite(new SiteCreationProperties { Url = url, Title = url.Split('/').Last(), Owner = "admin@sp4collector.onmicrosoft.com", Template = "STS#3", StorageMaximumLevel = 1024 });
                admin.ExecuteQuery();
            }

            ClientContext client = new ClientContext(AdminUrl);
            Tenant tenant = new Tenant(client);
            var siteProperties = tenant.GetSitePropertiesFromSharePointByFilters(new SPOSitePropertiesEnumerableFilter { StartIndex = "0" });
            int response = client.ExecuteQueryWithRetry((Action<ClientContext>)(c =>
            {
                c.Load(siteProperties);
                client.Load(tenant, t => t.ResourceQuota, t => t.ResourceQuotaAllocated, t => t.StorageQuota, t => t.StorageQuotaAllocated);
            }));

            Assert.Equal(0, response);
            Assert.Equal(sites, siteProperties.Select(p => p.Url).OrderBy(u => u).ToArray());
        }
    }
}
