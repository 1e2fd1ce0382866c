namespace Zalmevan.Office365.Operations.Setup.Tenant
{
    /// <summary>
    /// TenantInfo.SyncStatus: 0 until the tenant's sync is set going, 1 once it is
    /// (TenantManagement writes 1 on enable and 0 on disable).
    /// </summary>
    public enum SysAccountSetupSate
    {
        SYSACC_SETUP_NOT_INITIATED = 0,
        SYSACC_SETUP_INITIATED = 1
    }
}
