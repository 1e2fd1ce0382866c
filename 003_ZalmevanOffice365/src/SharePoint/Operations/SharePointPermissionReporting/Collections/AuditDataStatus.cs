namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

/// <summary>
/// The outcome of a tenant's site sync as TenantDeltaLinks stores it in lastSyncStatus. That column
/// also takes LastSyncStatus.dofullSync, so Success and Failed keep the LastSyncStatus values and
/// LicenseExpired follows after them.
/// </summary>
public enum AuditDataStatus
{
    Success = LastSyncStatus.success,
    Failed = LastSyncStatus.failed,
    LicenseExpired = LastSyncStatus.onProgress + 1
}
