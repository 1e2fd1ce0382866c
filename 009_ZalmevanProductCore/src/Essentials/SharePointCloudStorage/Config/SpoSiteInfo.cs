/*
 * Holds the scope, tenant id, title and URL of a SharePoint site returned by the upload handler.
 */
namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public class SpoSiteInfo
{
    public int SiteScope{ get; set; }
    public int SiteTenantId { get; set; }
    public string SiteTitle { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public SpoSiteInfo(int siteScope, int siteTenantId, string siteTitle, string siteUrl)
    {
        SiteScope = siteScope;
        SiteTenantId = siteTenantId;
        SiteTitle = siteTitle;
        SiteUrl = siteUrl;
    }
}
