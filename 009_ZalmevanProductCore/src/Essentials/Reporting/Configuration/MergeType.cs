namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// How a merged header joins its columns (MergeColumns.type, read from mergeType).
    /// </summary>
    public enum MergeType
    {
        SingleColumn,
        MultipleColumn
    }
}
