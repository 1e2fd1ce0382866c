namespace Zalmevan.ProductCore.Essentials.QueryBuilder.Filters
{
    /// <summary>
    /// And is zero, since values follow position.
    /// </summary>
    public enum GroupOperator
    {
        // IntraOperatorType
        And,
        Or
    }
}
