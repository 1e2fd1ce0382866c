namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum ExecutionLogType
    {
        None = 0,
        General = 1,
        ReportExport = 2,
        FileUpload = 3,
        Notify = 4
    }
}
