namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// The sharing link kinds as the inheritance statistics compare them with a permission's
/// linkType, which holds the SPFilePermissionLinkType scope of the link.
/// </summary>
public enum SPLinkType
{
    AnonymousView = SPFilePermissionLinkType.anonymous,
    OrganizationView = SPFilePermissionLinkType.organization,
    Specificpeople = SPFilePermissionLinkType.users
}
