namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// How a mapped column takes part in a projection: as a filter, a group key, an aggregate, or
    /// an SQL function. None (the default value) means not aggregated.
    /// </summary>
    public enum AggregationType
    {
        None,
        Filter,
        Group,
        Count,
        CountDistinct,
        Sum,
        Avg,
        Min,
        Max,
        SqlFunc,
        All,
        SimpleGroupBy,
    }
}
