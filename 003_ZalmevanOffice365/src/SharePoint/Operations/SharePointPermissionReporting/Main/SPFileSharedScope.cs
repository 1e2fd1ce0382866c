/*
 * Share scope bits: Self 1, AnyParent 2, Site 4 and users 8.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;


[Flags]
public enum SPFileSharedScope
{
    None,
    Self,
    AnyParent,
    Site = 4,
    users = 8,
}
