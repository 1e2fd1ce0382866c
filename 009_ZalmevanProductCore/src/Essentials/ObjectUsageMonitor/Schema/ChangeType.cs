namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    /// <summary>
    /// None is the zero value; not the same as DynamicTable ChangeType.
    /// </summary>
    public enum ChangeType
    {
        None = 0,
        Added = 1,
        Removed = 2
    }
}
