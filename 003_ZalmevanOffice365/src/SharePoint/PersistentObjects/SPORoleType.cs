/*
 * Site role bits, member kinds and site kinds.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using System;

namespace Zalmevan.Office365.SharePoint.PersistentObjects;

/// <summary>
/// Role bits are Owner 1, Admin 2, Member 4 and Visitor 8; for example, 5 means Owner plus Member.
/// </summary>
[Flags]
public enum ESpoUserRoleType
{
    None,
    Owner,
    Admin,
    Member = 4,
    Visitor = 8
}

public enum MemberType
{
    User = 1,
    SharePointGroup = 2,
    Group = 4
}

public enum spoSiteType
{
    OneDriveSite = 1,
    SharepointSite = 2,
}
