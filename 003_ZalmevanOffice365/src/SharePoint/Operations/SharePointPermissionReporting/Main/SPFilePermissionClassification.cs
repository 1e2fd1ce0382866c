/*
 * Share classes are bits; 3 means shared both internally and externally.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

[Flags]
public enum SPFilePermissionClassification
{
    None,
    sharedInternally,
    sharedExternally,
    sharedAnonymously = 4
}
