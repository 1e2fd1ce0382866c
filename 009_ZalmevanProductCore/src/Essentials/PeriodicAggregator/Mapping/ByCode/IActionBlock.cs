namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode
{
    /// <summary>
    /// Block that sets up its mapping in code.
    /// </summary>
    public interface IActionBlock
    {
        void Mapping();
    }
}
