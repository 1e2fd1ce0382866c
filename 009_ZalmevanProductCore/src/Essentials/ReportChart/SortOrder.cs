namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    /// <summary>
    /// Sort direction of a chart or data-view attribute; NA and None both leave the attribute unsorted.
    /// </summary>
    public enum SortOrder
    {
        None,
        Asc,
        Desc,
        NA
    }
}
