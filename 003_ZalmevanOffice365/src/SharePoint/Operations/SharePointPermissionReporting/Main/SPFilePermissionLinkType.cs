using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// Each link type is one bit and they can combine.
/// </summary>
[Flags]
public enum SPFilePermissionLinkType
{
    None,
    anonymous,
    organization,
    users = 4,
    // The same scopes under the names the permission statistics use.
    none = None,
    Anonymous = anonymous,
    Organization = organization,
    Users = users,
    anonymous_users = 8,
}
