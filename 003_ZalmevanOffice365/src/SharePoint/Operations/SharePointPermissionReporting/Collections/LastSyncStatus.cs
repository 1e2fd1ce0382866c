/*
 * Sync states are numbered 1 to 4 with no zero member, alongside failure reasons NoLicense 0 and
 * InternalError 1.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public enum LastSyncStatus
{
    success = 1,
    failed = 2,
    dofullSync = 3,
    onProgress = 4
}

/// <summary>
/// Sync failure reasons
/// </summary>
public enum syncFailureReason
{
    NoLicense,
    InternalError
}
