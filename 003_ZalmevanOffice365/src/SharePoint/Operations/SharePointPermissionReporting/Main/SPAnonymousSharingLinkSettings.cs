/*
 * Anonymous sharing link options as flag values, with None 0 meaning no option is set.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

[Flags]
public enum SPAnonymousSharingLinkSettings
{
    None,
    Write,
    Read=2,
    Review=4,
    Expiry=8,
    Password=22,
    BlockDownload = 50

}
