namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// A mapper's answer to an IAlternativeColumnInput: the column of its source that stands for
    /// the asked column, and the aggregation to apply to it.
    /// </summary>
    public interface IAlterntiveColumn
    {
        string getALtenativeColumnName();

        AggregationType getAltenativeAggregationType();
    }
}
