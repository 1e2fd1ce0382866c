namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    /// <summary>
    /// A computed stat row. The aggregation stages hand it to the post-collection callbacks and then persist it.
    /// </summary>
    public interface ICrunchedStat
    {
        void Persist();
    }
}
