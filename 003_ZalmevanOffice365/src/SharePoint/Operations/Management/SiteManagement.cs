/*
 * Creates SharePoint subsites and site collections, with helpers that generate batches of test
 * sites. Create adds a subsite under a parent web through an SPOClientContext.
 * CreateSiteCollection asks the tenant admin site for a new site collection through a plain
 * ClientContext. Both log and swallow every exception, so callers get no failure signal.
 */
using System;
using System.Linq.Expressions;

using Microsoft.SharePoint.Client;
using Microsoft.Online.SharePoint.TenantAdministration;

using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.SharePoint.Operations.Management
{
    public class SiteManagement
    {
        /// <summary>
        /// Creates "300Sites{current}" through "300Sites{n-1}" under the fixed /sites/NEW site. For
        /// example, current 3 and n 5 create 300Sites3 and 300Sites4, and current &gt;= n creates
        /// nothing.
        /// </summary>
        public static void CreateTestSites(string tenant, int n, int current)
        {
            for (int i = current; i < n; i++)
            {
                var siteName = $"300Sites{i}";
                var url = $"https://{tenant}.sharepoint.com/sites/NEW";

                Create(url, siteName);
            }
        }
        /// <summary>
        /// Makes a single site collection whose title uses "2000RootSites{n}" and whose URL ends in
        /// "300RootSites{n}". Here n selects a name, not a count. The -admin URL is passed because
        /// Tenant operations run against the admin site.
        /// </summary>
        public static void CreateTestSiteCollections(string tenant, int n = 10)
        {
            string names = $"2000RootSites{n}";
            CreateSiteCollection($"https://{tenant}-admin.sharepoint.com/", names, $"https://{tenant}.sharepoint.com/sites/300RootSites{n}");
        }
        /// <summary>
        /// Each new site becomes the parent of the next. For example, n 3 creates SiteR0 under
        /// siteName, SiteR1 under siteName/SiteR0, and SiteR2 under siteName/SiteR0/SiteR1.
        /// </summary>
        public static void CreateRecursiveTestSites(string tenant, int n = 10)
        {
            string url = $"https://{tenant}.sharepoint.com/teams/siteName";
            for (int i = 0; i < n; i++)
            {
                Create(url, $"SiteR{i}");
                url += $"/SiteR{i}";
            }
        }
        /// <summary>
        /// Returns null for a null URL. No credentials are set on the returned context.
        /// </summary>
        private static ClientContext GetContext(string siteUrl)
        {
            if (siteUrl != null)
            {
                ClientContext ctx = new ClientContext(siteUrl);
                return ctx;
            }
            return null;
        }
        /// <summary>
        /// The new web's relative URL and title are both siteName, and it inherits permissions from
        /// the parent. Template "STS#0" and language 1033 are the defaults.
        /// </summary>
        public static void Create(string parentSiteUrl, string siteName, string url = null, string template = "STS#0", int language = 1033)
        {
            try
            {
                Log.Info($"Creating Site - " + siteName + "...");

                SPOClientContext clientContext = new SPOClientContext(1);

                using (var ctx = clientContext.GetSiteClientContext(parentSiteUrl))
                {
                    var webCreationInformation = new WebCreationInformation();
                    webCreationInformation.Url = siteName;
                    webCreationInformation.Title = siteName;
                    webCreationInformation.Description = "Description";
                    webCreationInformation.UseSamePermissionsAsParentSite = true;
                    webCreationInformation.WebTemplate = template;
                    webCreationInformation.Language = language;

                    // Add only queues the creation, and the ExecuteQuery below sends it to the
                    // server.
                    var subWeb = ctx.Web.Webs.Add(webCreationInformation);
                    ctx.Load(subWeb);
                    ctx.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
        }
        public static void CreateSiteCollection(string parentSiteUrl, string siteName, string url, string template = "STS#0", int language = 1033)
        {
            try
            {
                Log.Info($"Creating Site - " + siteName + "...");
                using (var clientContext = GetContext(parentSiteUrl))
                {
                    var tenant = new Tenant(clientContext);

                    var siteCreationProperties = new SiteCreationProperties();

                    siteCreationProperties.Url = url;
                    siteCreationProperties.Title = siteName;
                    siteCreationProperties.StorageMaximumLevel = 100;
                    siteCreationProperties.Template = template;

                    // ExecuteQuery submits the creation request. Provisioning progress is carried
                    // by spoOperation, which this method does not read.
                    SpoOperation spoOperation = tenant.CreateSite(siteCreationProperties);
                    clientContext.ExecuteQuery();

                    Log.Info($"Created - " + siteName);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with a blank context string and not rethrown.
                Log.Exception(ex, " ");
            }
        }
    }
}
