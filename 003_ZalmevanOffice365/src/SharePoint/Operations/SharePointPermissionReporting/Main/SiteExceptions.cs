using System.Net;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// Site collection failures by the HTTP status that the sites request answers with; the collector
/// throws that status as the exception message. Graph answers 403 for a tenant without a
/// SharePoint licence.
/// </summary>
public enum SiteExceptions
{
    NoLicense = HttpStatusCode.Forbidden
}
