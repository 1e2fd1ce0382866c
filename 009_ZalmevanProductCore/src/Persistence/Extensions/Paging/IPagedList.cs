namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    /// <summary>
    /// One page of rows, whatever its item type.
    /// </summary>
    public interface IPagedList
    {
    }
}
