namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    /// <summary>
    /// A page of report rows (PagedList&lt;T&gt;).
    /// </summary>
    public interface IPagedList
    {
    }
}
