/*
 * Permission kinds are single bits from 1 to 32; None 0 means no kind is set.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

[Flags]
public enum SPFilePermissionType
{
    None,
    Link,
    DirectAccess,
    Group = 4,
    User = 8,
    Direct = 16,
    SharingLink = 32,
    
}
