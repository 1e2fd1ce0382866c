namespace Zalmevan.ProductCore.Entity.Tracking
{
    /// <summary>
    /// Report ids with a fixed meaning: Empty (0) is "no report", as MonitoringEntityConfig.EntityReport
    /// holds it when the entity has no report.
    /// </summary>
    public enum SystemReports
    {
        Empty = 0
    }
}
