namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    /// <summary>
    /// A page of report rows (PagedList&lt;T&gt;).
    /// </summary>
    public interface IPagedList
    {
        /// <summary>
        /// The page's rows, each keyed by attribute id.
        /// </summary>
        List<Dictionary<int, dynamic>> CompactItems { get; }
    }
}
