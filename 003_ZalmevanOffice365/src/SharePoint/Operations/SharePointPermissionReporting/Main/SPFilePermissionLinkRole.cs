using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// Each role is one bit, so blocksDownload can combine with view, giving 9.
/// </summary>
[Flags]
public enum SPFilePermissionLinkRole
{
    None,
    view,
    edit,
    review = 4,
    blocksDownload = 8,
    // The same roles under the names the permission statistics use.
    View = view,
    Read = view,
    Write = edit,
    Review = review
}
