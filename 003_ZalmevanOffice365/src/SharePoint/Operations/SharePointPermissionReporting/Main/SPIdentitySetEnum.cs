/*
 * Identity kinds in a SharePoint identity set as flag values; None 0 means no kind is set.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;


[Flags]
public enum SPIdentitySetEnum
{
    None,
    Application,
    Device,
    User=4,
    Group=8,
    SiteUser=22,
    SiteGroup=50
}
