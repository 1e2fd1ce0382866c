namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    /// <summary>
    /// NotSelected is the zero value.
    /// </summary>
    public enum PeriodicDataCruncherRunTime
    {
        NotSelected = 0, PgSql = 1,
        Incremental = 2,
    }
}
