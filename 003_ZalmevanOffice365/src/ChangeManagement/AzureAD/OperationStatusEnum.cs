namespace Zalmevan.Office365.ChangeManagement.AzureAD
{
    /// <summary>
    /// ResultStatusId of an audit record: AuditRecord stores 1 for a succeeded operation (and for
    /// one with no status).
    /// </summary>
    public enum OperationStatusEnum
    {
        Success = 1
    }
}
