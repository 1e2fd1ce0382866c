namespace Zalmevan.ProductCore.Essentials.QueryBuilder.Filters
{
    /// <summary>
    /// Values follow position, so reordering changes any stored operators.
    /// </summary>
    public enum RuleOperator
    { // ValueOperatorType
        Equals,
        NotEqual,
        StartsWith,
        LessThan,
        LessOrEqual,
        GraterThan,
        GraterOrEqual,
        EndsWith,
        Contains,
        IsNull,
        NotNull
    }
}
