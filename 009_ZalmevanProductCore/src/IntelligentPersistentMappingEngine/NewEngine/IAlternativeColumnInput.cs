namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// The column (with its aggregation, and for a filter its value) that a caller asks a source
    /// mapper to translate into an IAlterntiveColumn.
    /// </summary>
    public interface IAlternativeColumnInput
    {
        string getColumnName();

        AggregationType getAggregationType();

        bool isFitler();

        object getValue();

        Filter getFilter();
    }
}
