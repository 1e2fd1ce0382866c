namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// The link scopes as DataProcessor compares them with a permission's integer linkType when it
/// stamps the link added and deleted times: Direct is the anonymous link, Organization the
/// organization link and DocumentTeamMembers the link for specific people.
/// </summary>
public static class SPSharingLinkType
{
    public const int Direct = (int)SPFilePermissionLinkType.anonymous;
    public const int Organization = (int)SPFilePermissionLinkType.organization;
    public const int DocumentTeamMembers = (int)SPFilePermissionLinkType.users;
}
