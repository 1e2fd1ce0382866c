/*
 * Role bits: read 1, write 2; owner 4 and Owner 8 are separate bits.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

[Flags]
public enum SPFilePermissionRoles
{
    None,
    read,
    write,
    owner = 4,
    Owner = 8,
}
