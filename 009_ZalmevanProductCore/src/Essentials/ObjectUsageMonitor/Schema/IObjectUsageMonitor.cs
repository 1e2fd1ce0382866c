namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    /// <summary>
    /// Marks a stored object whose inserts, updates and deletes through DBOperations update the
    /// usage records of the objects it refers to.
    /// </summary>
    public interface IObjectUsageMonitor
    {
    }
}
