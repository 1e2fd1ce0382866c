namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Data source enum for audit data
    /// </summary>
    public enum AuditDataSource
    {
        /// <summary>
        /// Values are explicit from zero up to 7.
        /// </summary>
        ChangeTrack = 0,
        UnifiedAuditLog = 1,
        MessageTrace = 2,
        EventViewer = 3,
        AzureSyncJobForUser = 4,
        AzureSyncJobForMsolUser = 5,
        AzureSignIns = 6,
        GraphModuleExchange = 7,
        AuditLog = 8,
        AADMgtApi = 9,
        ActivityLogApi = 10,
        AuditLogs = 11,
        AzureLog = 12,
        Backend = 13,
        Cloud = 14,
        EntityLevel = 15,
        Exchange = 16,
        Office365Portal = 17,
        Report = 18,
    }
}
