namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// A source mapper that maps the columns of a source type onto a target type.
    /// </summary>
    public interface IColumnMapper
    {
    }
}
